/*
 * Shows recent mail in a quick access panel. The view model exists only while the control is
 * loaded: it is created on Loaded and dropped on Unloaded, so each reopening starts fresh.
 * Clicking a list item opens that mail and closes the popup that holds the panel.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuavaVex.Views.QAP.Mail
{
    /// <summary>
    /// Interaction logic for MailQap.xaml
    /// </summary>
    public partial class MailQap : UserControl
    {
        public MailQap()
        {
            InitializeComponent();
            Loaded += MailQap_Loaded;
            Unloaded += MailQap_Unloaded;
        }

        private void MailQap_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DataContext = null;
        }

        private void MailQap_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DataContext = new MailQapViewModel();
        }

        /// <summary>
        /// Does nothing when there is no view model. The item's content is passed as IMailInfo, so
        /// non-mail content reaches the command as null. The popup is closed only when this control
        /// is its direct child.
        /// </summary>
        private void OnItemClicked(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item)
            {
                var vm = ViewModel;
                if (vm != null)
                {
                    vm.OpenMailCommand.Execute(item.Content as IMailInfo);
                    if (this.Parent is System.Windows.Controls.Primitives.Popup parentPopup)
                    {
                        parentPopup.IsOpen = false;
                    }
                }
            }
        }

        private MailQapViewModel ViewModel => DataContext as MailQapViewModel;
    }
}
