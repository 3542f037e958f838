/*
 * Builds WPF submenus of destination folders (remote-saved folders, local saved folders and
 * favorites folders) by filling a supplied MenuItem or ItemsControl with items that carry an
 * action command and the target folder as their parameter. The two folder builders compute a cache
 * string first and return early when CacheManager.CurrentFolderContextMenuId already holds that
 * string under their key; they write the string only after a complete build. Local and favorite
 * folders are added recursively: a folder with children becomes a submenu whose first entry
 * repeats the folder itself, followed by its children and an optional create-folder entry. When
 * JwsSupport.UseJwsApi() is true, subfolders are ordered case-insensitively by display name;
 * otherwise they keep source order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using QuavaVex.Enums;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util.Favorites.v2;
using Separator = System.Windows.Controls.Separator;

namespace QuavaVex.Util
{
    public class ContextMenuHandler
    {
        public static void BuildMenuForLanravexDestinations(string prefix, IEnumerable<MailFolderBase> mailFolders, MenuItem savedOnLanravex, MailFolderBase messageLocation, System.Windows.Input.ICommand actionCommand, System.Windows.Input.ICommand createCommand)
        {
            if (mailFolders == null)
            {
                return;
            }
            // The cache key joins the menu item's hash code and the message location path, e.g.
            // hash 12345 and path "Saved/Work" give "12345Saved/Work"; a null part adds nothing,
            // so the key is at worst an empty string, never null.
            var myCacheId = (savedOnLanravex?.GetHashCode().ToString() + messageLocation?.Path);
            string cacheId = null;
            if (CacheManager.CurrentFolderContextMenuId != null)
            {
                // A null prefix is looked up as the empty string, the same key used when storing
                // below; if the key is absent, cacheId becomes null and cannot equal the non-null
                // key.
                CacheManager.CurrentFolderContextMenuId.TryGetValue(prefix ?? "", out cacheId);
                if (cacheId == myCacheId)
                {
                    // No need to rebuild this contextMenu
                    return;
                }
            }

            // Only the first RemoteSaved folder in the list is used as the root whose subfolders
            // become entries.
            MailFolderBase remoteSavedFolder = mailFolders.FirstOrDefault(f => f.Type == MailFolderType.RemoteSaved);

            if (savedOnLanravex == null)
            {
                return;
            }

            // A null messageLocation also counts as not local here, so the menu is emptied and
            // hidden unless the message is known to be local and a remote root exists.
            if (remoteSavedFolder == null || messageLocation?.IsLocal != true)
            {
                savedOnLanravex.Items.Clear();
                savedOnLanravex.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            savedOnLanravex.Items.Clear();

            // The root gets its own direct entry only when the message is not already in the root
            // folder.
            if (messageLocation == null || messageLocation.Type != MailFolderType.RemoteSaved)
            {
                savedOnLanravex.Items.Add(new MenuItem { Header = remoteSavedFolder.DisplayName, Command = actionCommand, CommandParameter = remoteSavedFolder });
                savedOnLanravex.Items.Add(new Separator());
            }

            IEnumerable<MailFolderBase> source;

            // The folder currently holding the message is left out of the list, so a message
            // cannot be sent to where it already is.
            if (JwsSupport.UseJwsApi())
                source = from f in remoteSavedFolder.SubFolders where messageLocation == null || f.Path != messageLocation.Path orderby f.DisplayName.ToLower() select f;
            else
                source = from f in remoteSavedFolder.SubFolders where messageLocation == null || f.Path != messageLocation.Path select f;

            foreach (MailFolderBase folder in source)
            {
                savedOnLanravex.Items.Add(new MenuItem {Header = folder.DisplayName, Command = actionCommand, CommandParameter = folder});
            }

            if (createCommand != null)
            {
                // This counts every subfolder, including the one excluded above, so the separator
                // is added whenever the root has any subfolders.
                if (remoteSavedFolder.SubFolders.Count > 0)
                {
                    savedOnLanravex.Items.Add(new Separator());
                }

                // Creation targets the remote root and passes false, where the local builder
                // passes true.
                var createMenuItem = new MenuItem { Header = Resources.CreateFolderOnLanravexCommand, Command = createCommand, CommandParameter = new CreateFolderParams(remoteSavedFolder, false), IsEnabled = true };
                savedOnLanravex.Items.Add(createMenuItem);
            }

            savedOnLanravex.Visibility = System.Windows.Visibility.Visible;

            // The key is recorded only after a full build; every early return leaves the cache
            // unchanged, so the next call tries again.
            if (CacheManager.CurrentFolderContextMenuId!=null)
            {
                CacheManager.CurrentFolderContextMenuId[prefix ?? ""] = myCacheId;
            }
        }
        
        public static void BuildMenuForMyPcDestinations(string prefix, IEnumerable<MailFolderBase> mailFolders, bool? isOutgoing, MenuItem savedOnMyPc, System.Windows.Input.ICommand actionCommand, System.Windows.Input.ICommand createCommand, params MailFolderBase[] excludedFolders)
        {
            #region Save the contextMenuId for later caching

            // The cache string starts with the menu item's hash and appends the hash of each
            // excluded folder's non-empty path, e.g. "12345" then "-678" gives "12345-678";
            // savedOnMyPc must be non-null for this call.
            int myCacheId = savedOnMyPc.GetHashCode();
            var cacheStr = myCacheId.ToString();
            if (excludedFolders != null)
                foreach (var excludedFolder in excludedFolders)
                {
                    if (!string.IsNullOrEmpty(excludedFolder?.Path))
                    {
                        cacheStr += excludedFolder.Path.GetHashCode();
                    }
                }

            #endregion

            #region Check if we should rebuild the context menu

            // The "MyPc" prefix keeps this key apart from the remote menu's key for the same
            // prefix; if the dictionary is null, cacheId stays empty and never equals the
            // non-empty cache string.
            var uniqueId = "MyPc"+prefix;
            var cacheId = string.Empty;
            CacheManager.CurrentFolderContextMenuId?.TryGetValue(uniqueId, out cacheId);
            if (cacheId == cacheStr)
            {
                // No need to rebuild this contextMenu
                return;
            }

            #endregion

            // Without a LocalSaved root in mailFolders, the menu is emptied, hidden and left
            // uncached.
            MailFolderBase localSavedFolder = mailFolders != null ? mailFolders.FirstOrDefault(f => f.Type == MailFolderType.LocalSaved) : null;
            if (savedOnMyPc == null || localSavedFolder == null)
            {
                savedOnMyPc?.Items.Clear();
                savedOnMyPc.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            savedOnMyPc.Items.Clear();

            #region Saved in Mail Folder

            // The first entry's parameter is the LocalEmailRoot resource string with CRLF line
            // breaks turned into LF, not a folder object.
            var menuItem = new MenuItem() { Header = Resources.ReadMailSavedOnMyPcCommand, Command = actionCommand, CommandParameter = Resources.LocalEmailRoot.Replace("\r\n","\n") };
            savedOnMyPc.Items.Add(menuItem);
            savedOnMyPc.Items.Add(new Separator());

            #endregion

            #region Incoming Mail

            // An existing local read folder goes through AddFoldersToMenu, so it can become a
            // submenu and honour exclusions; otherwise a plain entry passes the path string
            // itself.
            var incomingFolder = EmailModel.Instance.GetLocalFolder(MailFolderBase.LocalReadPath);
            if (incomingFolder != null)
                AddFoldersToMenu(savedOnMyPc, new MailFolderBase[] { incomingFolder }, actionCommand, createCommand, excludedFolders);
            else
                savedOnMyPc.Items.Add(new MenuItem { Header = Resources.IncomingSavedMailCommand, Command = actionCommand, CommandParameter = MailFolderBase.LocalReadPath, IsEnabled = true } );

            #endregion

            #region Mail You've Sent

            var sentFolder = EmailModel.Instance.GetLocalFolder(MailFolderBase.LocalSentPath);
            if (sentFolder != null)
                AddFoldersToMenu(savedOnMyPc, new MailFolderBase[] { sentFolder }, actionCommand, createCommand, excludedFolders);
            else
                savedOnMyPc.Items.Add(new MenuItem { Header = Resources.MailYouveSentCommand, Command = actionCommand, CommandParameter = MailFolderBase.LocalSentPath });

            // The last top-level item is now the sent-mail entry (AddFoldersToMenu nests children
            // under it), so isOutgoing, when given, sets whether that entry is enabled.
            if (isOutgoing != null && savedOnMyPc.Items[savedOnMyPc.Items.Count - 1] is MenuItem)
            {
                ((MenuItem)savedOnMyPc.Items[savedOnMyPc.Items.Count - 1]).IsEnabled = isOutgoing.Value;
            }

            #endregion

            #region Personal Folders

            // Personal folders come from EmailModel.Instance.AllMailFolders rather than the
            // mailFolders argument, and only LocalPersonal children of the LocalSaved folder are
            // listed.
            var personalFolder = EmailModel.Instance.AllMailFolders.FirstOrDefault(f => f.Type == MailFolderType.LocalSaved);
            if (personalFolder != null)
            {
                IEnumerable<MailFolderBase> personalSubFolders;
                if (JwsSupport.UseJwsApi())
                    personalSubFolders = from f in personalFolder.SubFolders where f.Type == MailFolderType.LocalPersonal orderby f.DisplayName.ToLower() select f;
                else
                    personalSubFolders = from f in personalFolder.SubFolders where f.Type == MailFolderType.LocalPersonal select f;

                AddFoldersToMenu(savedOnMyPc, personalSubFolders, actionCommand, createCommand, excludedFolders);
            }

            #endregion

            if (createCommand != null)
            {
                savedOnMyPc.Items.Add(new Separator());
                var createMenuItem = new MenuItem { Header = Resources.CreateFolderOnMyPcCommand, Command = createCommand, CommandParameter = new CreateFolderParams(EmailModel.Instance.LocalSavedRoot, true), IsEnabled = true };
                savedOnMyPc.Items.Add(createMenuItem);
            }

            savedOnMyPc.Visibility = System.Windows.Visibility.Visible;

            if (CacheManager.CurrentFolderContextMenuId != null)
            {
                CacheManager.CurrentFolderContextMenuId[uniqueId] = cacheStr;
            }
        }

        /// <summary>
        /// Adds one item per folder; a folder with subfolders becomes a submenu whose first entry
        /// repeats the folder, disabled if excluded, then a separator, its children recursively,
        /// and a create entry when createCommand is set. A leaf folder is disabled when excluded.
        /// Exclusion uses default equality on the folder objects, not on paths.
        /// </summary>
        private static void AddFoldersToMenu(MenuItem parentMenuItem, IEnumerable<MailFolderBase> folders, System.Windows.Input.ICommand saveLocalCommand,
            System.Windows.Input.ICommand createCommand, params MailFolderBase[] excludedFolders)
        {
            if (parentMenuItem != null)
            {
                foreach (MailFolderBase folder in folders)
                {
                    var item = new MenuItem { Header = folder.DisplayName, Command = saveLocalCommand, CommandParameter = folder };
                    parentMenuItem.Items.Add(item);

                    if (folder.SubFolders != null && folder.SubFolders.Any())
                    {
                        item.Items.Add(new MenuItem {Header = item.Header, Command = item.Command, CommandParameter = item.CommandParameter, IsEnabled = !excludedFolders.Contains(item.CommandParameter)});
                        item.Items.Add(new Separator());

                        AddFoldersToMenu(item, folder.SubFolders, saveLocalCommand, createCommand, excludedFolders);

                        if (createCommand != null)
                        {
                            item.Items.Add(new Separator());
                            var createMenuItem = new MenuItem { Header = Resources.CreateFolderOnMyPcCommand, Command = createCommand, CommandParameter = new CreateFolderParams(folder, true), IsEnabled = true };
                            item.Items.Add(createMenuItem);
                        }

                    }
                    else if (excludedFolders.Contains(folder))
                    {
                        item.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lists only Folder-type favorites. A folder with at least one Folder child becomes a
        /// submenu with no command of its own: a repeat entry that saves into it, its folder
        /// children, and a create entry whose parameter is that folder. Any other folder, including
        /// one with only non-folder children or none at all, saves into itself directly. With
        /// trackMetric false, every created item gets IsTrackedProperty set to false; separators do
        /// not.
        /// </summary>
        private static void AddFavoriteFoldersToMenu(ItemsControl parentMenuItem, IEnumerable<IFavoriteItem> folders, System.Windows.Input.ICommand saveCommand, System.Windows.Input.ICommand createCommand, bool trackMetric = true)
        {
            if (parentMenuItem != null)
            {
                var subfolders = from f in folders where f.Type == FavoriteAssetType.Folder select f;
                foreach (IFavoriteItem folder in subfolders)
                {
                    var item = new MenuItem { Header = folder.Name };

                    if (!trackMetric)
                        item.SetValue(MetricsProperties.IsTrackedProperty, false);

                    if (folder.Children != null)
                    {
                        if (folder.Children.Any(c => c.Type == FavoriteAssetType.Folder))
                        {
                            var nestedIndicator = new MenuItem { Header = item.Header, Command = saveCommand, CommandParameter = folder };

                            if (!trackMetric)
                                nestedIndicator.SetValue(MetricsProperties.IsTrackedProperty, false);

                            item.Items.Add(nestedIndicator);
                            item.Items.Add(new Separator());

                            AddFavoriteFoldersToMenu(item, folder.Children, saveCommand, createCommand, trackMetric);

                            item.Items.Add(new Separator());
                            var createItem = new MenuItem { Header = Resources.AddFavoriteCreateFolder, Command = createCommand, CommandParameter = folder };
                            if (!trackMetric)
                                createItem.SetValue(MetricsProperties.IsTrackedProperty, false);

                            item.Items.Add(createItem);
                        }
                        else
                        {
                            item.Command = saveCommand;
                            item.CommandParameter = folder;
                        }
                    }
                    else
                    {
                        item.Command = saveCommand;
                        item.CommandParameter = folder;
                    }
                    parentMenuItem.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Rebuilds the favorites menu on each call with no cache check: a top entry that saves
        /// with a null parameter, the favorite folders from FavoritesHandlerV2.Instance.Favorites,
        /// and a create entry that also passes null; here null stands for the favorites top level.
        /// </summary>
        public static void BuildMenuForAddFavorite(ItemsControl saveToFavoriteMenu, System.Windows.Input.ICommand saveCommand, System.Windows.Input.ICommand createFolderCommand, bool trackMetric = true)
        {
            if (saveToFavoriteMenu != null)
            {
                saveToFavoriteMenu.Items.Clear();

                var item = new MenuItem { Header = Resources.FavoritePlaces, Command = saveCommand, CommandParameter = null };
                if (!trackMetric)
                    item.SetValue(MetricsProperties.IsTrackedProperty, false);

                saveToFavoriteMenu.Items.Add(item);
                saveToFavoriteMenu.Items.Add(new Separator());

                AddFavoriteFoldersToMenu(saveToFavoriteMenu, FavoritesHandlerV2.Instance.Favorites, saveCommand, createFolderCommand, trackMetric);

                saveToFavoriteMenu.Items.Add(new Separator());

                item = new MenuItem { Header = Resources.AddFavoriteCreateFolder, Command = createFolderCommand, CommandParameter = null };
                if (!trackMetric)
                    item.SetValue(MetricsProperties.IsTrackedProperty, false);

                saveToFavoriteMenu.Items.Add(item);
            }
        }
    }
}
