/*
 * Warning dialog shown before mail with pictures; the yes button sets DialogResult to true, first
 * turning off the warning in the shared MailSettings when the checkbox is ticked; the no button sets it to false.
 */
using System.Windows;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    /// <summary>
    /// This window simply optionally gets a checkbox for not getting warned again about Neighborhood Watch.
    /// </summary>
	public partial class NeighborhoodWatch : Window
	{
        public NeighborhoodWatch()
		{
			this.InitializeComponent();
        }

        void yesButton_Click(object sender, RoutedEventArgs e)
        {
            if (doNotShowWarningCheckbox.IsChecked == true)
                MailSettings.Instance.WarnBeforeEmailWithPictures = false;
            DialogResult = true;
            
        }

        void noButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
