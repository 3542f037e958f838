// Debug window (command showAddressControlTester) that hosts one AddressControl for trying it out.
namespace QuavaVex.Views
{
    public partial class AddressControlTester
    {
        public AddressControlTester()
        {
            InitializeComponent();
        }
    }
}
