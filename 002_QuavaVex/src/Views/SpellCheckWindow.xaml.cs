/*
 * Code-behind for the spell-check window, whose view model is wired by the Prism locator set in
 * XAML; the constructor gives that view model the window's Close method so it can close the
 * window.
 */
using QuavaVex.ViewModels;
using QuavaVex.ExtensionMethods;
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for SpellCheckWindow.xaml
    /// </summary>
    public partial class SpellCheckWindow : Microsoft.Practices.Prism.Mvvm.IView
    {
        #region Properties

        private SpellCheckWindowViewModel Model
        {
            get { return DataContext as SpellCheckWindowViewModel; }
        }

        #endregion

        #region Constructors

        public SpellCheckWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which sets DataContext through the auto-wire;
            // before that call Model is null.
            Model.CloseAction = Close;
            // The check starts once the window is shown, after the opener has set the context.
            Loaded += (sender, e) => Model.LoadedCommand.Execute(null);
        }

        #endregion
    }
}
