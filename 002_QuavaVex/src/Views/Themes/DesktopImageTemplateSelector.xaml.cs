/*
 * Picks the XAML data template for each item in a desktop image list by looking up a resource key
 * on the container element. ThemeData items map to BitmapImage, FileImage or AddButton, depending
 * on which image source they carry, with a WithDelete suffix when the item can be deleted.
 * Attached mail parts get a thumbnail template, and anything else gets the add button.
 */
using QuavaVex.Models;
using QuavaVex.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views.Themes
{
    public class DesktopImageTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            ThemeData themeData = item as ThemeData;

            if (null != element && null != themeData)
            {
                string dataTemplateKey;
                if (null != themeData.BitmapImageSource)
                {
                    dataTemplateKey = "BitmapImage";
                }
                else if (!string.IsNullOrEmpty(themeData.FileName))
                {
                    dataTemplateKey = "FileImage";
                }
                else
                {
                    dataTemplateKey = "AddButton";
                }

                // The add-button tile never gets a delete variant. For example, a deletable
                // ThemeData with only FileName set resolves to FileImageWithDelete, while an empty
                // one stays AddButton.
                if (themeData.CanDelete && dataTemplateKey != "AddButton")
                {
                    dataTemplateKey = dataTemplateKey + "WithDelete";
                }

                return element.FindResource(dataTemplateKey) as DataTemplate;
            }
            else if (item is QuavaVex.Models.AttachedMailPart)
            {
                return element?.FindResource("AttachedThumbnailImage") as DataTemplate;
            }
            else
            {
                return element?.FindResource("AddButton") as DataTemplate;
            }
        }
    }
}
