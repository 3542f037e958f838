/*
 * Drives a dialog that either creates a mail folder or renames an existing one. SetContext must be
 * called first: it chooses rename or create mode, stores the folder and, when renaming, prefills
 * the folder's current name. SaveCommand sends the request to the shared email model. The model's
 * callback either shows the error in a message box or closes the view on the UI thread.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Windows;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class CreateFolderViewModel : BindableBase, IObjectContextContainer
    {
        public Action CloseViewAction { get; set; }

        private string newFolderName;
        private bool renaming;

        public CreateFolderViewModel()
        {
            SaveCommand = new DelegateCommand(() =>
            {
                if (IsRenaming)
                {
                    // Folder is the folder being renamed here, and the folder passed to
                    // CreateFolder in the other branch.
                    EmailModel.Instance.RenameFolder(Folder, NewFolderName, new AddresBookCallbackHandler(OnFolderActionCallback));
                }
                else
                {
                    EmailModel.Instance.CreateFolder(Folder, NewFolderName, OnFolderActionCallback);
                }
            });

            CancelCommand = new DelegateCommand(CloseView);
        }

        public ICommand SaveCommand { get; set; }
        public string NewFolderName
        {
            get { return newFolderName; }
            set
            {
                // CanSave depends on the name, so it is announced only when the stored value
                // actually changes.
                if (base.SetProperty(ref newFolderName, value))
                {
                    OnPropertyChanged(() => CanSave);
                }
            }
        }

        public ICommand CancelCommand { get; set; }
        public bool IsRenaming
        {
            get { return renaming; }
            set
            {
                // This does not announce CanSave. SetContext sets this before prefilling the name,
                // and the name change then refreshes CanSave.
                base.SetProperty(ref renaming, value);
            }
        }

        /// <summary>
        /// In create mode, any non-blank name is accepted. When renaming, the trimmed name must
        /// differ from the folder's current name, and the comparison is case-sensitive. For
        /// example, " Inbox " against "Inbox" is rejected, while "inbox" is allowed.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(NewFolderName) &&
            (
                Folder == null 
                || string.Compare(Folder.DisplayName.Trim(), NewFolderName.Trim()) != 0
                || !IsRenaming
            );
        private MailFolderBase Folder { get; set; }

        private void OnFolderActionCallback(bool success, string error)
        {
            if (!success)
            {
                DialogHandler.ShowMessage(Properties.Resources.Error, error, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                CloseView();
            }
        }

        private void CloseView()
        {
            if (CloseViewAction != null)
            {
                // The close action runs on the UI thread, whichever thread the callback came from.
                // If no action is set, nothing happens.
                ExtensionMethods.ExtensionMethods.StartOnUiThread(() => CloseViewAction());
            }
        }

        public void SetContext(object context)
        {
            // Any other kind of context is ignored and leaves the current state unchanged.
            if (context is IMailFolderActionParameters actionParameters)
            {
                IsRenaming = actionParameters.Rename;
                Folder = actionParameters.Folder;

                if (IsRenaming)
                {
                    NewFolderName = Folder.DisplayName;
                }
            }
        }
    }
}
