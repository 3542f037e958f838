/*
 * Code-behind for a details page control that only loads its markup.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace QuavaVex.Views
{
    public partial class DetailsPage : UserControl
    {
        public DetailsPage()
        {
            this.InitializeComponent();
        }
    }
}
