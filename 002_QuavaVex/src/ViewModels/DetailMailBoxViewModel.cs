/*
 * Backs the mailbox view: it tracks the selected mail folder, shows or hides the folder list,
 * enables folder commands from the folder's edit permission, and handles drag and drop of messages
 * and local folders onto folders. The constructor wires everything up. It creates the child
 * MailListViewModel, hooks the shared folder collection, and subscribes to the global refresh and
 * folder-list events so the busy indicator and the first selection follow the mail model. Setting
 * SelectedFolder passes the folder to the list view model, refreshes command availability and
 * raises SelectedFolderChanged. UnsubscribeEvents must be called to detach the global and
 * collection handlers this instance registers.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.DropData;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using enumMail = QuavaVex.Enums.MailFolderType;
using QuavaVex.Util.Commands;

namespace QuavaVex.ViewModels
{
    public class DetailMailBoxViewModel : BindableBase, IDropTarget, IDragSource, Views.IModelForDetailMailBox
    {
        /// <summary>
        /// Shortest time the busy indicator stays up once shown, so a quick refresh does not make
        /// it flash on and off.
        /// </summary>
        private const int MinProgressIndicatorShowTime = 1000; // milliseconds

        private bool folderListVisible;
        private MailFolderBase selectedFolder;
        private bool isBusy;
        private SubscriptionToken subscriptionToken;
        private SubscriptionToken folderSubscriptionToken;
        private DateTime refreshStartTime;
        private string statusMessage = string.Empty;
        private string _mailViewLabel;
        private bool _isPictures;
        private ICollection _lastSearchImageCollection;
        private ICollectionView _mailSearchImages;

        internal event EventHandler<MailFolderBase> SelectedFolderChanged;

        /// <summary>
        /// The list view model is created first because the display-type command, the visibility
        /// setter and the selection logic all dereference it. The folder-list visibility is
        /// restored from PrefsHandler, and the busy state is taken from any refresh already running
        /// in EmailModel.
        /// </summary>
        public DetailMailBoxViewModel()
        {
            MailListViewModel = new MailListViewModel();
            HideFolderListCommand = new DelegateCommand(() => { this.SetFolderListVisibility(false); });
            ShowFolderListCommand = new DelegateCommand(() => { this.SetFolderListVisibility(true); });

            CreateFolderCommand = new DelegateCommand(this.CreateFolder, this.CanCreateFolder);
            DeleteFolderCommand = new DelegateCommand(this.DeleteFolder, this.CanDeleteFolder);
            RenameFolderCommand = new DelegateCommand(this.RenameFolder, this.CanRenameFolder);
            MoveFolderCommand = new DelegateCommand(this.MoveFolder, this.CanMoveFolder);
            // Receives the view mode name from the view. The match ignores case because the
            // parameter is lowered first. An unrecognised name leaves the label unchanged but
            // still sets IsPictures to false and raises MailViewLabel.
            DisplayType = new DelegateCommand<string>((type) =>
            {
                var lowerType = type.ToLower();
                // IsPictures is set before the switch for every input, so leaving picture mode
                // needs no separate step.
                IsPictures = lowerType.CompareTo("pictures") == 0;


                switch (lowerType)
                {
                    case "pictures":
                        _mailViewLabel = Properties.Resources.MailListingCategoryPictures;
                        // Picture and header modes leave file viewing through EndFilePreview.
                        // Files mode only turns attachments on and keeps any open preview.
                        EndFilePreview();
                        break;

                    case "headers":
                        _mailViewLabel = Properties.Resources.MailListingCategoryHeaders;
                        EndFilePreview();
                        break;

                    case "files":
                        _mailViewLabel = Properties.Resources.MailListingCategoryFiles;
                        MailListViewModel.ShowFileAttachments = true;
                        break;
                }

                OnPropertyChanged(() => MailViewLabel);
            }
                );
            // Passes the string command through to the global CommandHandler. CanExecute returns
            // true for every command, so bound controls are never disabled by it.
            CommandHandlerCommand = new DelegateCommand<string>(
                // Execute
                (cmd) =>
                {
                    CommandHandler.Instance.HandleCommand(cmd);
                },
                // CanExecute
                (cmd) =>
                {
                    return true;
                });

            // Lets the first folder load pick an initial selection. FolderCollectionChanged
            // removes this handler once a folder is selected.
            EmailModel.Instance.AllMailFolders.CollectionChanged += FolderCollectionChanged;

            // New is the folder type that FolderCollectionChanged looks up when the first folders
            // arrive and nothing is selected yet.
            CurrentFolderType = Enums.MailFolderType.New;
            MailListViewModel.SetMailFoldersVisible = this.SetFolderListVisibility;
            this.SetFolderListVisibility(PrefsHandler.ShowMailFolderList);

            // Subscribe to event indicating visible email list has changed. Display busy indicator and message (if any).
            IsBusy = EmailModel.Instance.RefreshingMailbox;
            if (IsBusy)
            {
                StatusMessage = Resources.Loading;
            }
            // Without a current application and dispatcher, no global events are subscribed, so
            // both tokens stay null. UnsubscribeEvents checks for that.
            if ((Application.Current != null) && (Application.Current.Dispatcher != null))
            {
                // Handled on the UI thread, and only when the reported state differs from IsBusy.
                // Repeated notifications of the same state are ignored, and so is a null argument.
                subscriptionToken = GlobalEventHandler.Instance.GetEvent<Events.MailBoxRefreshEvent>().Subscribe(
                    args =>
                    {
                        if ((args != null) && (args.Refreshing != IsBusy))
                        {
                            if (args.Refreshing)
                            {
                                this.IsBusy = true;
                                this.StatusMessage = args.Message;
                            }
                            else
                            {
                                // Wait a bit before ending busy indicator if busy indicator has been displayed for a very short time.
                                // This prevents the indicator from quickly flashing on/off on the screen.

                                TimeSpan indicatorUpTime = DateTime.Now.Subtract(refreshStartTime);
                                // For example, a refresh that ends 300 ms after IsBusy became true
                                // waits another 700 ms. The indicator is then cleared only if
                                // EmailModel has not started another refresh. The continuation
                                // runs on the captured UI synchronization context.
                                if (indicatorUpTime.TotalMilliseconds < MinProgressIndicatorShowTime)
                                {
                                    TimeSpan remainingWaitTime = TimeSpan.FromMilliseconds(MinProgressIndicatorShowTime);
                                    remainingWaitTime = remainingWaitTime.Subtract(indicatorUpTime);
                                    Task t = Task.Delay((int)remainingWaitTime.TotalMilliseconds).ContinueWith(
                                        task =>
                                        {
                                            // Remove busy indicator if not currently performing a manual refresh
                                            if (!EmailModel.Instance.RefreshingMailbox)
                                            {
                                                this.IsBusy = false;
                                            }
                                        }, TaskScheduler.FromCurrentSynchronizationContext());
                                }
                                else
                                {
                                    // The indicator has already been up for at least
                                    // MinProgressIndicatorShowTime, so it is cleared at once.
                                    this.IsBusy = false;
                                }
                            }
                        }
                    }, ThreadOption.UIThread);
                if (JwsSupport.UseJwsApi())
                {
                    folderSubscriptionToken = GlobalEventHandler.Instance.GetEvent<Events.FolderListChangedEvent>().Subscribe(
                        (allFolders) =>
                        {
                            // Select the root InBox folder or the built-in Favorites folder when the folder list is (re)created (after login)
                            if (SelectedFolder == null)
                            {
                                // Chooses the first sub-folder of the first top-level folder. The
                                // null-conditional operators give a null selection if the list or
                                // its sub-folders are null.
                                SelectedFolder = allFolders?[0]?.SubFolders?[0];
                                OnPropertyChanged(() => MailFolders);
                            }
                        },
                        ThreadOption.UIThread);
                }
            }
        }

        /// <summary>
        /// Lazily falls back to the headers label until DisplayType picks a mode.
        /// </summary>
        public string MailViewLabel
        {
            get
            {
                if (_mailViewLabel == null)
                {
                    _mailViewLabel = Properties.Resources.MailListingCategoryHeaders;
                }
                return _mailViewLabel;
            }
        }

        /// <summary>
        /// Reads false whenever mail views are unavailable, even after true was stored. For
        /// example, when the user is signed out, true is kept in _isPictures but not exposed.
        /// </summary>
        public bool IsPictures
        {
            get
            {
                return _isPictures && AreMailViewsAvailable;
            }
            set
            {
                _isPictures = value;
                OnPropertyChanged(() => IsPictures);
            }
        }

        /// <summary>
        /// Lets a tab switch elsewhere in the view drop picture mode.
        /// </summary>
        public void TabChangedByTabAction()
        {
            IsPictures = false;
        }
                
        /// <summary>
        /// Rebuilds the default collection view only when the message cache hands out a different
        /// collection instance, compared by reference. Otherwise the cached view is returned.
        /// Returns null when the JWS API is not in use.
        /// </summary>
        public ICollectionView MailSearchImages
        {
            get
            {
                if (JwsSupport.UseJwsApi())
                {
                    if (_lastSearchImageCollection != JwsSupport.Instance.MessageCache.SearchFolderImages)
                    {
                        _lastSearchImageCollection = JwsSupport.Instance.MessageCache.SearchFolderImages;
                        _mailSearchImages = CollectionViewSource.GetDefaultView(_lastSearchImageCollection);
                    }
                    return _mailSearchImages;
                }

                return null;
            }
        }

        public bool IsOffline
        {
            get
            {
                return !UserAccount.Active.IsSignedIn;
            }
        }

        /// <summary>
        /// Requires both a signed-in account and the JWS API. IsPictures depends on this value.
        /// </summary>
        public bool AreMailViewsAvailable
        {
            get
            {
                return UserAccount.Active.IsSignedIn && JwsSupport.UseJwsApi();
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating if a busy indicator should be displayed
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
            set
            {
                // refreshStartTime is recorded only when the value actually changes to true, so
                // the minimum-display timer counts from the moment the indicator first appeared.
                if (this.SetProperty(ref this.isBusy, value, "IsBusy") && value)
                {
                    this.refreshStartTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Gets or sets the message to be displayed near the busy indicator
        /// </summary>
        public string StatusMessage
        {
            get { return this.statusMessage; }
            set { this.SetProperty(ref this.statusMessage, value, "StatusMessage"); }
        }

        /// <summary>
        /// Kept in step with SelectedFolder.Type, and read by Drop to decide whether the visible
        /// list needs a refresh.
        /// </summary>
        public enumMail CurrentFolderType { get; set; }

        /// <summary>
        /// Exposes the shared folder collection owned by EmailModel directly, so views bind to the
        /// same instance this class listens to.
        /// </summary>
        public ObservableCollectionWithAppend<MailFolderBase> MailFolders
        {
            get
            {
                return EmailModel.Instance.AllMailFolders;
            }
        }

        public bool FolderListVisible
        {
            get
            {
                return this.folderListVisible;
            }

            set
            {
                this.SetProperty(ref this.folderListVisible, value, "FolderListVisible");
            }
        }

        public MailFolderBase SelectedFolder
        {
            get
            {
                return this.selectedFolder;
            }

            set
            {
                // SetProperty returns false for an unchanged reference, so reselecting the same
                // folder does not rerun the change handling.
                if (this.SetProperty(ref this.selectedFolder, value, "SelectedFolder"))
                {
                    this.OnSelectedFolderChanged(value);
                }
            }
        }

        public MailListViewModel MailListViewModel { get; set; }

        /// <summary>
        /// Vertical padding shrinks as the mailbox font grows: 3 for Large, 1 for ExtraLarge, and 5
        /// for any other size.
        /// </summary>
        public Thickness FolderHeaderPadding
        {
            get
            {
                if (MailSettings.Instance.MailboxFontSize == Enums.FontSize.Large)
                {
                    return new Thickness(5, 3, 0, 3);
                }
                else if (MailSettings.Instance.MailboxFontSize == Enums.FontSize.ExtraLarge)
                {
                    return new Thickness(5, 1, 0, 1);
                }

                return new Thickness(5, 5, 0, 5);
            }
        }

        public ICommand HideFolderListCommand { get; private set; }
        public ICommand ShowFolderListCommand { get; set; }
        public ICommand CreateFolderCommand { get; set; }
        public ICommand DeleteFolderCommand { get; set; }
        public ICommand RenameFolderCommand { get; set; }
        public ICommand MoveFolderCommand { get; set; }
        public ICommand DisplayType { get; set; }
        public ICommand CommandHandlerCommand { get; set; }


        #region Event Cleanup

        /// <summary>
        /// Detaches everything the constructor registered. Removing the collection handler is
        /// harmless if FolderCollectionChanged already removed it, because removing an absent
        /// delegate does nothing in C#.
        /// </summary>
        public void UnsubscribeEvents()
        {
            if (subscriptionToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<Events.MailBoxRefreshEvent>().Unsubscribe(subscriptionToken);
            }

            if (folderSubscriptionToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<Events.FolderListChangedEvent>().Unsubscribe(folderSubscriptionToken);
            }

            EmailModel.Instance.AllMailFolders.CollectionChanged -= FolderCollectionChanged;
        }

        #endregion // Event Cleanup

        #region Activate/Deactivate Handling

        /// <summary>
        /// Flag indicating if the child MDI window for this view model has been Activated
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "View model cannot become static (see below).")]
        public bool MdiWindowActivated { get; set; }

        /// <summary>
        /// Set the activated or deactivated flag for the list. This triggers the list
        /// to Refresh if it was deactivated but has become activated.
        /// This method can be removed if some change causes the list to be registered
        /// for internal Refresh events on initial creation (regardless of Activated/Deactivated).
        /// </summary>
        /// <param name="activated">True if the MDI window associated with these ListOptions is being Activated.</param>
        public void OnActivatedChanged(bool activated)
        {
	        // The list view model is told first, and then the flag and its change notification are
	        // updated.
	        MailListViewModel?.OnActivatedChanged(activated);
            MdiWindowActivated = activated;
            OnPropertyChanged(() => MdiWindowActivated);
        }

        #endregion // Activate/Deactivate Handling

        /// <summary>
        /// Built-in local folders are matched on exact Path strings, where nested levels are joined
        /// by a newline. Only local folders with one of these four paths count.
        /// </summary>
        private bool IsBuiltInLocalFolderSelected
        {
            get
            {
                // The built-in local folders "Saved on My PC" cannot be renamed or deleted.
                return ((SelectedFolder != null) && SelectedFolder.IsLocal && (SelectedFolder.Path == "Saved on My PC" ||
                                                                               SelectedFolder.Path == "Saved on My PC\nMail Waiting To Be Sent" ||
                                                                               SelectedFolder.Path == "Saved on My PC\nMail You've Sent" ||
                                                                               SelectedFolder.Path == "Saved on My PC\nIncoming/Saved Mail"));
            }
        }

        /// <summary>
        /// Runs on every change to the shared folder collection until a folder is selected. It then
        /// records that folder's type and unsubscribes itself, so it only sets the initial
        /// selection. While the collection is empty, nothing happens.
        /// </summary>
        public void FolderCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((SelectedFolder == null) && (0 < EmailModel.Instance.AllMailFolders.GetCount()))
            {
                SelectedFolder = EmailModel.Instance.AllMailFolders.GetFolder(CurrentFolderType);
            }

            if (SelectedFolder != null)
            {
                CurrentFolderType = SelectedFolder.Type;
                EmailModel.Instance.AllMailFolders.CollectionChanged -= FolderCollectionChanged;
            }
        }

        /// <summary>
        /// Keeps the list view model and the command states in step with the new selection. A null
        /// folder skips the list update but still refreshes the rename, delete and move commands
        /// and raises SelectedFolderChanged. Those commands are cast to DelegateCommand, so
        /// assigning another ICommand type to their public setters would make this method throw.
        /// </summary>
        private void OnSelectedFolderChanged(MailFolderBase folder)
        {
            if (folder != null)
            {
                CurrentFolderType = folder.Type;
                // The attachment preview is closed only when the folder really differs, by Id or
                // by Type, from the list's current folder.
                if ((MailListViewModel?.CurrentFolder?.Id != folder.Id) ||
                        (MailListViewModel?.CurrentFolder?.Type != folder.Type))
                {
                    CloseFilePreview();
                }
                MailListViewModel.CurrentFolder = folder;
            }

            ((DelegateCommand)RenameFolderCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)DeleteFolderCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)MoveFolderCommand).RaiseCanExecuteChanged();
            SelectedFolderChanged?.Invoke(this, folder);

            // Returns keyboard focus to the mail list after every selection change.
            MailListViewModel.InFocus = true;
        }

        /// <summary>
        /// Called when a favorite conflicts with an existing favorite's name.
        /// </summary>
        /// <param name="invalidName">The name to is conflicting</param>
        /// <param name="newName">The name to use instead.</param>
        /// <returns>True if conflict was handled, false otherwise</returns>
        private bool OnNameConflicted(MailFolderBase folder, IEnumerable<string> invalidNames, out string newName)
        {
            // Callback used by MoveLocalFolders. It returns true with the dialog's new name only
            // when the dialog result is true. Otherwise newName stays empty and false is returned.
            var result = false;
            newName = string.Empty;
            var dlg = new FavoriteNameConflict(folder.DisplayName, invalidNames);
            if (dlg.ShowDialog() == true)
            {
                newName = dlg.NewName;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Updates the bound flag and the list view model, and saves the choice to PrefsHandler so
        /// the constructor restores it next time. The list view model calls this through
        /// SetMailFoldersVisible.
        /// </summary>
        private void SetFolderListVisibility(bool visible)
        {
            FolderListVisible = visible;
            if (MailListViewModel != null)
            {
                MailListViewModel.MailFoldersHidden = !visible;
            }
            PrefsHandler.ShowMailFolderList = visible;
        }

        #region Folder Command Handlers
        /// <summary>
        /// Creating a folder is allowed with the Create, CreateAndSave or Full permission of the
        /// selected folder.
        /// </summary>
        private bool CanCreateFolder()
        {
            var editPerm = FolderEditPermission;
            return (editPerm == Enums.FolderEditPermissionEnum.Create) ||
                   (editPerm == Enums.FolderEditPermissionEnum.CreateAndSave) ||
                   (editPerm == Enums.FolderEditPermissionEnum.Full);
        }

        /// <summary>
        /// The false flag and the true flag in RenameFolder are the only differences between the
        /// create and rename requests sent to CommandHandler.
        /// </summary>
        private void CreateFolder()
        {
            CommandData cmd = new MailFolderActionCommand(SelectedFolder, false);
            CommandHandler.Instance.HandleCommand(cmd);
        }

        /// <summary>
        /// Only the Full permission enables the move command.
        /// </summary>
        private bool CanMoveFolder()
        {
            return FolderEditPermission == Enums.FolderEditPermissionEnum.Full;
        }

        private void MoveFolder()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

        /// <summary>
        /// Renaming needs the DeleteAndRename or Full permission, and is refused for the four
        /// built-in local folders whatever the permission.
        /// </summary>
        private bool CanRenameFolder()
        {
            var editPerm = FolderEditPermission;
            return ((editPerm == Enums.FolderEditPermissionEnum.DeleteAndRename) ||
                    (editPerm == Enums.FolderEditPermissionEnum.Full)) && !IsBuiltInLocalFolderSelected;

        }

        private void RenameFolder()
        {
            CommandData cmd = new MailFolderActionCommand(SelectedFolder, true);
            CommandHandler.Instance.HandleCommand(cmd);
        }

        private bool CanDeleteFolder()
        {
            var editPerm = FolderEditPermission;
            return ((editPerm == Enums.FolderEditPermissionEnum.DeleteAndRename) ||
                    (editPerm == Enums.FolderEditPermissionEnum.Full)) && !IsBuiltInLocalFolderSelected;
        }

        /// <summary>
        /// Asks for confirmation before deleting the selected folder. Any answer other than OK
        /// cancels. A failed delete reports the error message through the callback.
        /// </summary>
        private void DeleteFolder()
        {
            var msg = Resources.DeleteFolderConfirmationPrompt;
            // Under JWS, a different prompt is used, and a folder whose TotalMessageCount is above
            // zero is refused before any prompt appears.
            if (JwsSupport.UseJwsApi())
            {
                msg = Resources.DeleteFolderJwsConfirmationPrompt;
                if (0 < SelectedFolder.TotalMessageCount)
                {
                    // Folder can't be deleted if JWS thinks it has messages.
                    DialogHandler.ShowLanravexMessage(Resources.Delete, Resources.UnableToDeleteNotEmpty);
                    return;
                }
            }
            var userResult = DialogHandler.ShowLanravexMessage(Resources.Delete, msg);
            if (userResult == Views.MessageBoxEx.SelectedButton.OK)
            {
                EmailModel.Instance.DeleteFolder(SelectedFolder, (success, errorMessage) =>
                {
                    if (!success)
                    {
                        DialogHandler.ShowMessage(Resources.Error, errorMessage,
                                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                });
            }
        }

        /// <summary>
        /// Permissions come from the selected folder each time they are read, so the commands track
        /// the current selection.
        /// </summary>
        private Enums.FolderEditPermissionEnum FolderEditPermission
        {
            get { return SelectedFolder.GetFolderEditPermissions(); }
        }
        #endregion // Folder Command Handlers

        /// <summary>
        /// Check if a dragged email can be dropped onto the destination folder
        /// </summary>
        /// <param name="draggedEmail">The dragged email drop data.</param>
        /// <param name="destination">The drop destination folder.</param>
        /// <returns>True if the drop can be accepted.</returns>
        private bool CanAcceptDraggedMail(DraggedEmail draggedEmail,
                                                MailFolderBase destination)
        {
            // Every condition must hold: a valid drag, a destination that is not the same folder
            // instance as the source, and a destination type compatible with the source type.
            bool result = (destination != null) &&
                            (draggedEmail != null) && draggedEmail.IsValid &&
                            (destination != draggedEmail.SourceFolder) &&
                            destination.Type.IsCompatibleDropTargetFor(draggedEmail.SourceFolder.Type);

            return result;
        }

        /// <summary>
        /// Determine if a local folder can be dropped onto another local folder.
        /// </summary>
        /// <param name="mailFolder">The mail folder being dragged.</param>
        /// <param name="destination">The drop destination folder.</param>
        /// <returns>True if the drop can be accepted.</returns>
        private bool CanAcceptDraggedFolder(MailFolderBase mailFolder,
                                                MailFolderBase destination)
        {
            // Only a LocalPersonal folder may be dropped, and only onto a local destination. The
            // destination must not be the folder itself or its current parent, since that would
            // change nothing. It must also not be found among the dragged folder's sub-folders as
            // gathered by SelectManyNested, so a folder cannot be moved beneath itself.
            bool result = (destination != null) &&
                            (mailFolder != null) &&
                            destination.IsLocal && mailFolder.Type == Enums.MailFolderType.LocalPersonal &&
                            (mailFolder != destination) && (mailFolder.Parent != destination) &&
                            !mailFolder.SubFolders.SelectManyNested(f => f.SubFolders).Contains(destination);

            return result;
        }

        /// <summary>
        /// Discard the file viewing mode (hide preview and return to email selection mode).
        /// </summary>
        /// <returns>True if the file preview was visible, false if not.</returns>
        public bool EndFilePreview()
        {
            // Unlike CloseFilePreview, this also turns off ShowFileAttachments, which returns the
            // list to message mode.
            bool previewClosed = (MailListViewModel.PreviewAttachment != null);
            MailListViewModel.ShowFileAttachments = false;
            MailListViewModel.PreviewAttachment = null;

            return previewClosed;
        }

        /// <summary>
        /// Close the file preview (if visible).
        /// </summary>
        /// <returns>True if the file preview was visible, false if not.</returns>
        public bool CloseFilePreview()
        {
            // Clears only the preview and leaves the attachment listing mode as it is.
            bool wasPreviewVisible = (MailListViewModel.PreviewAttachment != null);
            MailListViewModel.PreviewAttachment = null;

            return wasPreviewVisible;
        }

        /// <summary>
        /// Determine if the dragged email can be dropped in the target location.
        /// </summary>
        /// <param name="dropInfo">The drag/drop information.</param>
        public void DragOver(IDropInfo dropInfo)
        {
            // Both kinds of acceptable drop show the Link effect. Anything else, including a
            // target that is not a folder, shows None.
            var destinationFolder = dropInfo.TargetItem as MailFolderBase;
            if (CanAcceptDraggedMail(dropInfo.Data as DraggedEmail, destinationFolder) ||
                CanAcceptDraggedFolder(dropInfo.Data as MailFolderBase, destinationFolder))
            {
                dropInfo.Effects = DragDropEffects.Link;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Handle the completion of a drag/drop operation within this control.
        /// </summary>
        /// <param name="dropInfo">The drag/drop information.</param>
        public void Drop(IDropInfo dropInfo)
        {
            // Message drops are handled first. A folder drop is reached only when the data is not
            // a valid DraggedEmail and the target is a folder.
            var draggedEmail = dropInfo.Data as DraggedEmail;
            var destination = dropInfo.TargetItem as MailFolderBase;
            if ((draggedEmail != null) && draggedEmail.IsValid && (destination != null))
            {
                MailFolderBase source = draggedEmail.SourceFolder;
                // A drop onto a folder with the same Path and Type as the source does nothing.
                if ((source.Path != destination.Path) ||
                    (source.Type != destination.Type))
                {
                    // The chosen action runs inside PreserveListSelectionAfterAction so the list
                    // selection survives the change.
                    MailListViewModel.PreserveListSelectionAfterAction(() =>
                    {
                        // The destination type decides the action. Deleted and Spam act on message
                        // uids within the source path. New and Old use dedicated moves. Remote
                        // types move directly. Local types move or save depending on where the
                        // messages come from.
                        switch (destination.Type)
                        {
                            case enumMail.Deleted:
                                EmailModel.Instance.DeleteMessages(source.Path,
                                                                   draggedEmail.SelectedEMail.Select(
                                                                       d => d.uid), true);
                                break;
                            case enumMail.Spam:
                                EmailModel.Instance.ReportSpam(source.Path, draggedEmail.SelectedEMail.Select(d => d.uid));
                                break;
                            case enumMail.New:
                                EmailModel.Instance.MoveMessagesToNewFolder(source, draggedEmail.SelectedEMail.ToArray());
                                // Moving into New refreshes the visible list only when the Old
                                // folder is shown, and moving into Old does so only when New is
                                // shown.
                                if (CurrentFolderType == enumMail.Old)
                                {
                                    // Remove this item from the UI
                                    MailListViewModel.MailList.Refresh();
                                }
                                break;
                            case enumMail.Old:
                                EmailModel.Instance.MoveMessagesToOldFolder(source, draggedEmail.SelectedEMail.ToArray());
                                if (CurrentFolderType == enumMail.New)
                                {
                                    // Remove this item from the UI
                                    MailListViewModel.MailList.Refresh();
                                }
                                break;
                            case enumMail.Inbox:
                            case enumMail.SavedIMs:
                            case enumMail.RemoteSaved:
                            case enumMail.RemotePersonal:
                                // Move to another remote folder.
                                EmailModel.Instance.MoveMessages(source, destination, draggedEmail.SelectedEMail);
                                break;
                            case enumMail.LocalPersonal:
                            case enumMail.LocalSaved:
                            case enumMail.LocalSent:
                            case enumMail.LocalRead:
                                // Messages from a local folder are moved, while messages from a
                                // remote folder are saved into the local destination through
                                // SaveMessagesToLocalFolder.
                                if (source.IsLocal)
                                {
                                    // Move to another local folder
                                    EmailModel.Instance.MoveMessages(source, destination, draggedEmail.SelectedEMail);
                                }
                                else
                                {
                                    EmailModel.Instance.SaveMessagesToLocalFolder(source, draggedEmail.SelectedEMail,
                                        destination, false);
                                }
                                break;
                            // The Sent destination acts only on messages dragged from Deleted,
                            // which go to New. Drops from any other source do nothing.
                            case enumMail.Sent:
                                if (draggedEmail.SourceFolder.Type == enumMail.Deleted)
                                {
                                    // Undelete into Sent folder: move to New mail instead
                                    EmailModel.Instance.MoveMessagesToNewFolder(source, draggedEmail.SelectedEMail.ToArray());
                                }
                                break;
                        }
                    });
                }
            }
            else if (destination != null)
            {
                var dragFolder = dropInfo.Data as MailFolderBase;
                if (dragFolder != null)
                {
                    // OnNameConflicted is passed in so a name clash with an existing folder can be
                    // resolved through a dialog during the move. The dragged folder is then
                    // selected.
                    EmailModel.Instance.MoveLocalFolders(destination, OnNameConflicted, dragFolder);
                    
                    // Select the new folder after it is dropped
                    SelectedFolder = dragFolder;
                }
            }
        }

        // Drag Operations

        /// <summary>
        /// Determines if the specified drag info represents a local que folder.
        /// </summary>
        /// <param name="dragInfo">The drag info.</param>
        /// <returns><c>true</c> if <c>dragInfo</c> is a local queue; otherwise, <c>false</c>.</returns>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            // Allowed only when every source item is a LocalPersonal folder. Cast throws if any
            // item is not a MailFolderBase. A null SourceItems blocks the drag, but an empty list
            // passes, because All is true for no items.
            var folders = dragInfo.SourceItems?.Cast<MailFolderBase>().ToList();
            return folders != null && folders.All(d => d.Type == Enums.MailFolderType.LocalPersonal);
        }

        /// <summary>
        /// Called when a drag operation was cancelled during operation.
        /// </summary>
        public void DragCancelled()
        {
        }

        /// <summary>
        /// Called when a Drop operation completed sucessfully.
        /// </summary>
        /// <param name="dropInfo">The drop info.</param>
        public void Dropped(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Called when the drag operation should be started, letting the ViewModel
        /// specify the data of the drag operation and the drag effect.
        /// </summary>
        /// <param name="dragInfo">The drag info.</param>
        public void StartDrag(IDragInfo dragInfo)
        {
            // The payload is the currently selected folder rather than the source items, and the
            // Link effect matches the one DragOver uses.
            dragInfo.Effects = DragDropEffects.Link;
            dragInfo.Data = SelectedFolder;
        }

        /// <summary>
        /// This method is called when the Drag/Drop operation is finished. For Move operations, the view model
        /// can then remove the items from its collection.
        /// </summary>
        /// <param name="operationResult">The result of the DoDragDrop method.</param>
        /// <param name="dragInfo">The drag info.</param>
        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
        }

        // Handle exception from ConnectionOperation
        public bool TryCatchOccurredException(Exception exception)
        {
            // Returns false for any exception passed in.
            return false;
        }
    }
}
