/*
 * View model of the address book settings page: the address book's text size.
 */
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Models;

namespace QuavaVex.ViewModels
{
    public class AddressbookSettingsControlViewModel : BindableBase
    {
        public Enums.FontSize AddressBookFontSize
        {
            get { return MailSettings.Instance.AddressBookFontSize; }
            set
            {
                MailSettings.Instance.AddressBookFontSize = value;
                OnPropertyChanged(() => AddressBookFontSize);
            }
        }
    }
}
