/*
 * Code-behind for a contact page control that only loads its markup.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;
using System.Windows.Markup;

namespace QuavaVex.Views
{
    public partial class ContactPage : UserControl
    {
        public ContactPage()
        {
            this.InitializeComponent();
        }
    }
}
