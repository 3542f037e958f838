/*
 * Displays the mail folder tree beside the message area and keeps the tree's selection, context
 * menu, column width and drag highlighting in step with an IModelForDetailMailBox held in
 * DataContext. Two global events drive selection from outside, both on the UI thread. A changed
 * folder list reapplies the model's selected folder, and a folder selection event selects that
 * folder in the tree. When the user picks a folder, the tree's context menu is swapped for one
 * matching that folder's edit permissions. Hiding the folder panel shrinks its column to zero, and
 * showing it restores the default width.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using QuavaVex.Events;
using QuavaVex.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.PubSubEvents;
using GongSolutions.Wpf.DragDrop;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for DetailMailBoxView.xaml
    /// </summary>
    public partial class DetailMailBoxView : UserControl, Microsoft.Practices.Prism.Mvvm.IView
    {
        public DetailMailBoxView()
        {
            this.InitializeComponent();

            this.mailFolderColumnDef.Width = new GridLength(DefaultMailFolderWidth);

            GlobalEventHandler.Instance.GetEvent<FolderListChangedEvent>().Subscribe((allFolders) =>
                {
                    // Forces the selection to be reapplied even when the tree's SelectedItem
                    // already equals the model's folder, and does not move keyboard focus to the
                    // tree.
                    this.UpdateSelectedFolder(true, false);
                },
                    ThreadOption.UIThread);

            GlobalEventHandler.Instance.GetEvent<FolderSelectionChangedEvent>().Subscribe(this.SelectFolder, ThreadOption.UIThread);
        }

        private void SelectFolder(MailFolderBase folder)
        {
            TreeViewUtility.SelectItems(this.folderTreeView, folder);
        }

        private IModelForDetailMailBox Model
        {
            get
            {
                // Null when DataContext is unset or of another type; UpdateSelectedFolder and
                // folderTreeView_GotFocus read its members directly, so they expect a model to be
                // present.
                return this.DataContext as IModelForDetailMailBox;
            }
        }

        #region Folder related events

        private readonly List<MenuItem> moveToSubMenu = new List<MenuItem>();
        private List<MenuItem> MoveToSubMenu
        {
            get { return this.moveToSubMenu; }
        }

        public const String MoveToTag = "MoveTo";
        public const String SaveToTag = "SaveTo";

        public const double MinMailFolderWidth = 150.0;
        public const double DefaultMailFolderWidth = 192.0;


        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var folder = e.NewValue as MailFolderBase;

            if (folder != null)
            {
                RefreshFolderContextMenus(folder);
            }
        }

        private void folderTreeView_GotFocus(object sender, RoutedEventArgs e)
        {
            // Runs only when the tree gets focus with nothing selected while the model has a
            // folder. The selection is made later through StartOnUiThread and is skipped if no
            // tree node exists for that folder.
            if (this.folderTreeView.SelectedItem == null && Model.SelectedFolder != null)
            {
                this.StartOnUiThread(() =>
                {
                    var item = TreeViewUtility.FindNode(Model.SelectedFolder, this.folderTreeView);

                    if (item != null && !item.IsSelected)
                    {
                        item.IsSelected = true;
                    }
                });
            }
        }

        private void mailFolders_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Model != null)
            {
                // Reads the model's FolderListVisible rather than the event's new value. MinWidth
                // is cleared too, because otherwise a column of width 0 would be held at 150 by
                // its minimum.
                if (Model.FolderListVisible)
                {
                    this.mailFolderColumnDef.MinWidth = MinMailFolderWidth;
                    this.mailFolderColumnDef.Width = new GridLength(DefaultMailFolderWidth);
                }
                else
                {
                    this.mailFolderColumnDef.MinWidth = 0;
                    this.mailFolderColumnDef.Width = new GridLength(0);
                }
            }
        }

        private void UpdateSelectedFolder(bool reapplySelectedItem = false, bool focusFolderTree = true)
        {
            // Does nothing while JwsSupport.UseJwsApi() is true.
            if (!JwsSupport.UseJwsApi())
            {
                if (reapplySelectedItem || this.folderTreeView.SelectedItem != Model.SelectedFolder)
                {
                    var item = TreeViewUtility.FindNode(Model.SelectedFolder, this.folderTreeView);

                    if (item != null)
                    {
                        // SetCurrentValue changes IsSelected without replacing any binding or
                        // style setter on the item, unlike a plain assignment.
                        item.SetCurrentValue(TreeViewItem.IsSelectedProperty, true);

                        if (focusFolderTree)
                        {
                            if (!this.folderTreeView.IsFocused)
                                this.folderTreeView.Focus();
                        }
                    }
                }
            }
        }

        private void RefreshFolderContextMenus(MailFolderBase folder)
        {
            bool success = false;
            if (folder != null)
            {
                // The permission value itself is the resource key, so each
                // FolderEditPermissionEnum value with a ContextMenu in the tree's resources gets
                // that menu.
                FolderEditPermissionEnum permissions = folder.GetFolderEditPermissions();

                if (this.folderTreeView.Resources.Contains(permissions))
                {
                    this.folderTreeView.ContextMenu = this.folderTreeView.Resources[permissions] as ContextMenu;
                    success = true;
                }
            }


            // A null folder, a permission with no resource, or a resource that isn't a ContextMenu
            // all leave the tree with no context menu, so the previous folder's menu never stays.
            if (!success)
            {
                this.folderTreeView.ContextMenu = null;
            }
        }
        #endregion

        private void MailFromContactsOnlyOn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the spam page of settings; the away message handler below does the same for
            // its own page.
            CommandHandler.Instance.HandleCommand(new CommandData("settings", "mail - spam"));
        }

        private void MailAwayMessageOn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommandHandler.Instance.HandleCommand(new CommandData("settings", "mail - awayMessage"));
        }

        //set the IsDragging property to true when dragging over a Folder
        private void FolderTreeView_OnDragOver(object sender, DragEventArgs e)
        {
            TreeViewItem tviItem;
            if ((tviItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject)) != null)
                TreeViewUtility.SetIsDragging(tviItem, true);

            // The model (an IDropTarget) decides whether the folder under the pointer takes the dragged mail.
            var dropTarget = DataContext as IDropTarget;
            if (dropTarget != null)
            {
                var dropInfo = new DropInfo(sender, e, null, EventType.None);
                dropTarget.DragOver(dropInfo);
                e.Effects = dropInfo.Effects;
                e.Handled = true;
            }
        }
        //set the IsDragging property to false when not dragging over a Folder
        private void FolderTreeView_OnDragLeave(object sender, DragEventArgs e)
        {
            TreeViewItem tviItem;
            if ((tviItem = TreeViewUtility.FindTreeViewItem(e.OriginalSource as DependencyObject)) != null)
                TreeViewUtility.SetIsDragging(tviItem, false);
        }

        /// <summary>Clears the highlight like a leave, then hands the dropped mail to the model.</summary>
        private void FolderTreeView_OnDrop(object sender, DragEventArgs e)
        {
            FolderTreeView_OnDragLeave(sender, e);
            var dropTarget = DataContext as IDropTarget;
            if (dropTarget != null)
            {
                dropTarget.Drop(new DropInfo(sender, e, null, EventType.None));
                e.Handled = true;
            }
        }
    }
}
