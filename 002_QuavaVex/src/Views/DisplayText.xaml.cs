// Debug window that shows the text handed to it as its context (status and backup reports).
using QuavaVex.Util;

namespace QuavaVex.Views
{
    public partial class DisplayText : IStringContextContainer
    {
        public DisplayText()
        {
            InitializeComponent();
        }

        public void SetContext(string context)
        {
            text.Text = context;
        }
    }
}
