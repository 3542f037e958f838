/*
 * Code-behind for the editor window, which hosts a BrowserControl named editor and tells the view
 * model when the editor page is ready.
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
            // The XAML compiler attaches no handler named on an element of this assembly's own types.
            editor.OnReady += editor_OnReady;
        }

        private void editor_OnReady(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.TextEditorViewModel)?.EditorReadyCommand.Execute(editor);
        }
    }
}
