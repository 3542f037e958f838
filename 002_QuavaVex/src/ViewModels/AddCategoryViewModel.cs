/*
 * Backs the add-contact-category dialog. Add is enabled only while the name has non-blank text,
 * and the email model decides whether the name can be added. On success the dialog closes, the
 * name joins the model's categories and a ContactCategoryAdded event carries it; otherwise the
 * model's message is shown.
 */
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Windows;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class AddCategoryViewModel : BindableBase
    {
        private string categoryName;

        public AddCategoryViewModel()
        {
            AddCommand = new DelegateCommand(AddCategory, CanAddCategory);
            CancelCommand = new DelegateCommand(CloseView);
        }

        public string CategoryName
        {
            get {
                return categoryName;
            }
            set
            {
                // SetProperty returns true only when the value actually changed, so the Add
                // button's enabled state is re-evaluated only then.
                if (SetProperty(ref categoryName, value))
                {
                    ((DelegateCommand)AddCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set by the view to close the dialog; if it is never set, both commands leave the dialog
        /// open.
        /// </summary>
        public Action CloseAction { get; set; }

        public ICommand AddCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        private bool CanAddCategory()
        {
            return !string.IsNullOrWhiteSpace(CategoryName);
        }

        /// <summary>
        /// Closing is requested before the event is published. A rejected name keeps the dialog
        /// open and shows the model's message in an information box titled with the NewCategory
        /// resource.
        /// </summary>
        private void AddCategory()
        {
            if (EmailModel.Instance.CanAddCategory(CategoryName, out string message))
            {
                CloseView();
                EmailModel.Instance.AddCategory(CategoryName);
                GlobalEventHandler.Instance.GetEvent<ContactCategoryAdded>().Publish(CategoryName);
                return;
            }

            DialogHandler.ShowMessage(Properties.Resources.NewCategory, message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Does nothing when no close action is set; otherwise the action is passed to
        /// StartOnUiThread rather than called directly.
        /// </summary>
        private void CloseView()
        {
            if (CloseAction != null)
            {
                this.StartOnUiThread(() =>
                {
                    CloseAction();
                }, false);
            }
        }
    }
}
