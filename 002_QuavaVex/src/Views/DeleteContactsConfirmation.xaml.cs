/*
 * Code-behind for the delete-contacts confirmation window, which gives its view model the window's
 * Close method as CloseViewAction.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Markup;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    public partial class DeleteContactsConfirmation : Window, IView
    {
        public DeleteContactsConfirmation()
        {
            this.InitializeComponent();
            // Needs the view model already in DataContext; otherwise Model is null and this line
            // throws.
            this.Model.CloseViewAction = Close;
        }

        object IView.DataContext
        {
            get
            {
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        private DeleteContactsConfirmationViewModel Model { get { return this.DataContext as DeleteContactsConfirmationViewModel; } }
    }
}
