// Debug window (command showAddressControlTester) that hosts one AddressControl for trying it out,
// with the address-book suggestions and new-address handling that the compose window gives its controls.
using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public partial class AddressControlTester
    {
        public AddressControlTester()
        {
            InitializeComponent();
            addressControl.AvailableList = EmailModel.Instance.CreateObservableAddressBookTypeahead();
            addressControl._createObjectDelegate += address => new AddressData(address.NormalizeLanravexScreenName());
        }
    }
}
