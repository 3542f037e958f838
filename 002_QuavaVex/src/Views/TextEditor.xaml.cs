/*
 * Code-behind for the editor window, which hosts a BrowserControl named editor; it only loads its
 * XAML.
 */
using QuavaVex.ExtensionMethods;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for TextEditor.xaml
    /// </summary>
    public partial class TextEditor : Microsoft.Practices.Prism.Mvvm.IView
    {
        public TextEditor()
        {
            InitializeComponent();
        }
    }
}
