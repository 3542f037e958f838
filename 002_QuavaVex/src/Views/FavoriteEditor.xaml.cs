/*
 * A window that, once the XAML's Prism auto-wiring has set its view model, hands that model
 * delegates for closing and focusing the window.
 */
using System.Windows;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for FavoriteEditor.xaml
    /// </summary>
    public partial class FavoriteEditor : Window, IView
    {
        private FavoriteEditorViewModel Model => DataContext as FavoriteEditorViewModel;


        public FavoriteEditor()
        {
            InitializeComponent();
            Model.CloseAction = this.Close;
            Model.Focus = this.Focus;
        }
    }
}
