/*
 * Print preview window that hosts a browser control. It hands the control to its view model for
 * rendering and restores its saved placement, falling back to fixed defaults.
 */
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

using QuavaVex.ViewModels;
using QuavaVex.Util;

using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for PrintPreview.xaml
    /// </summary>
    public partial class PrintPreview : WindowWithPosition, IView
    {
        public PrintPreview()
        {
            InitializeComponent();
            // The view model comes from the XAML DataContext, which InitializeComponent creates.
            // This line must follow that call or Model would be null.
            Model.PreviewHost = webRenderer;
        }

        public override bool LoadWindowPosition()
        {
            // Fallback placement passed to the base class when no saved position applies.
            return LoadWindowPosition(new WindowPosition() { top = .2, height = 1.0, width = 1020 });
        }

        private PrintPreviewViewModel Model
        {
            // Null if the DataContext is replaced by anything other than a PrintPreviewViewModel.
            get { return this.DataContext as PrintPreviewViewModel; }
        }
    }
}
