/*
 * Chooses between two templates set from XAML for the list on the mail settings signatures tab:
 * mail signatures get the signature item template and every other item gets the default.
 */
using QuavaVex.Models.Email;
using QuavaVex.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views.Settings.Mail
{
    public class SignatureListTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Choose the correct data template for the list item on the Mail Settings Signatures tab
        /// </summary>
        /// <param name="item">object representing a mail signature or another list item</param>
        /// <param name="container"></param>
        /// <returns>DataTemplate the corresponding template for the item type from the XAML</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is MailSignature)
            {
                return SignatureItemTemplate;
            }

            return DefaultTemplate;
        }

        /// <summary>
        /// Both templates are plain settable properties meant to be assigned in XAML; an unassigned
        /// one makes SelectTemplate return null for that kind of item.
        /// </summary>
        public DataTemplate SignatureItemTemplate { get; set; }
        public DataTemplate DefaultTemplate { get; set; }
    }
}
