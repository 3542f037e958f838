/*
 * Keeps the mail folder tree in EmailModel.Instance.AllMailFolders in step with host folders from
 * JwsSupport and with local folders stored in the localStoreFolders table. UpdateAllFolders
 * rebuilds the whole list in a fixed order: special host folders, then the "saved" host folder
 * filled by UpdateSavedOnLanravexFolders, then local folders from AddOrReplaceAllLocalFolders.
 * AddOrReplaceAllLocalFolders builds the local hierarchy through EnsureFolder from
 * newline-separated paths. The smaller methods add, remove or rename one folder under its parent
 * and notify that parent. Every method except EnsureFolder ends by clearing
 * CacheManager.CurrentFolderContextMenuId.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Documents;

namespace QuavaVex.Jws
{
    public class JwsToFolderColllection
    {
        static NLog.Logger _logger = NLog.LogManager.GetLogger("JwsToFolderColllection");
        /// <summary>
        /// Uses toRemove.Parent, or EmailModel.Instance.FindParent when that is null. Only the
        /// first subfolder with a matching Id is removed, and the parent is notified on the calling
        /// thread. Nothing is removed when there is no parent or no match.
        /// </summary>
        public static void RemoveFolderInAllMailFolders(MailFolderBase toRemove)
        {
            var parent = toRemove?.Parent ?? EmailModel.Instance.FindParent(toRemove);

            if (parent?.SubFolders != null)
            {
                for (int i = 0; i < parent.SubFolders.Count; i++)
                {
                    // The break after RemoveAt stops the loop before its index can go stale.
                    if (parent.SubFolders[i].Id == toRemove?.Id)
                    {
                        parent.SubFolders.RemoveAt(i);
                        parent.NotifySubfolderHasChanged();
                        break;
                    }
                }
            }

            // Clearing this after each tree change keeps a cached context-menu folder id from
            // being reused against the changed tree.
            CacheManager.CurrentFolderContextMenuId?.Clear();
        }

        /// <summary>
        /// Unlike removal, the parent is notified through StartOnUiThread. Nothing is added when
        /// FindParent returns null or the parent has no SubFolders.
        /// </summary>
        public static void AddFolderToAllMailFolders(MailFolderBase toAdd)
        {
            MailFolderBase parent = EmailModel.Instance.FindParent(toAdd);

            if (parent?.SubFolders != null)
            {
                parent.SubFolders.Append(toAdd);
                ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                    {
                        parent.NotifySubfolderHasChanged();
                    });
            }

            CacheManager.CurrentFolderContextMenuId?.Clear();
        }

        /// <summary>
        /// The parent comes from update, but the child is looked up by folderId. Only its Path is
        /// copied from update, and that copy runs inside the UI-thread action. Returns the found
        /// folder, or null when there is no parent or no match.
        /// </summary>
        public static MailFolderBase RenameFolderInAllMailFolders(string folderId, MailFolderBase update)
        {
            MailFolderBase toChange = null;
            MailFolderBase parent = EmailModel.Instance.FindParent(update);

            if (parent != null)
            {
                toChange = parent.SubFolders?.Where(folder => folder.Id == folderId)?.FirstOrDefault();
                if (toChange != null)
                {
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                        {
                            toChange.Path = update.Path;

                            parent.NotifySubfolderHasChanged();
                        });
                }
            }

            CacheManager.CurrentFolderContextMenuId?.Clear();
            return toChange;
        }

        /// <summary>
        /// Returns the folder for a newline-separated path and links it under its ancestors; a null
        /// or whitespace path yields null. Lookup order is localFolders by id, then
        /// JwsSupport.GetFolder, then a new local folder whose name and id are the full path.
        /// SingleOrDefault throws if localFolders holds two folders with the same id.
        /// </summary>
        public static JwsFolder EnsureFolder(string folderPath, List<JwsFolder> localFolders = null, bool isOutgoing = false)
        {
            JwsFolder folder = null;

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                folder = localFolders?.SingleOrDefault(row => row.id == folderPath);

                // A folder already in localFolders is returned as is, so its parent linking and
                // UpdateFolder call are not repeated.
                if (folder == null)
                {
                    folder = JwsSupport.Instance.GetFolder(folderPath);
                    if (folder == null)
                    {
                        folder = new JwsFolder()
                        {
                            name = folderPath,
                            id = folderPath,
                            IsOutgoing = isOutgoing,
                            isLocal = true
                        };
                    }

                    // Levels are split at the last '\n'. For example, "A\nB\nC" recurses on
                    // "A\nB", which recurses on "A", so C goes under B and B under A. Ancestors
                    // are ensured with isOutgoing false.
                    int slashIndex = folderPath.LastIndexOf('\n');
                    if (-1 < slashIndex)
                    {
                        folder.Parent = EnsureFolder(folderPath.Substring(0, slashIndex), localFolders);

                        // The Contains check keeps a folder that is ensured again from being added
                        // twice to its parent.
                        if (folder.Parent != null && !folder.Parent.SubFolders.Contains(folder))
                        {
                            folder.Parent.SubFolders.Add(folder);
                        }
                    }

                    // Only parentless folders start expanded. A path such as "\nB" has an empty
                    // prefix, so the recursion returns null and B counts as top-level.
                    folder.IsExpanded = folder.Parent == null;
                    JwsSupport.Instance.UpdateFolder(folder);

                    // Adding the folder here, including ancestors made by the recursion, lets
                    // later calls with the same list find it.
                    localFolders?.Add(folder);
                }
            }

            return folder;
        }

        /// <summary>
        /// Without an active screen name this only logs a count of 0 and clears the cache.
        /// </summary>
        public static void AddOrReplaceAllLocalFolders()
        {
            int localFolderCount = 0;
            string activeScreenname = UserAccount.ActiveScreenname;

            if (!string.IsNullOrEmpty(activeScreenname))
            {
                // Only the last top-level entry is checked, and it is removed when it is local.
                var lastFolder = EmailModel.Instance.AllMailFolders.LastOrDefault();

                if (true == lastFolder?.IsLocal)
                {
                    EmailModel.Instance.AllMailFolders.Remove(lastFolder);
                }

                List<JwsFolder> localFolderList = new List<JwsFolder>();
                IEnumerable<JwsFolder> topLevelLocalFolders = null;

                Database.Instance.WithUserContext(context =>
                {
                    var table = context.GetTable<LocalStoreFolder>();
                    var orderedFolders = table.OrderBy(row => row.Folder);

                    // If any of the root, read or sent resource folders is missing, all three are
                    // inserted. INSERT OR IGNORE leaves existing rows untouched, and the ordered
                    // query is rebuilt after submitting.
                    if (!table.Any(item => item.Folder == Resources.LocalEmailRoot) || !table.Any(item => item.Folder == Resources.LocalEmailRead) || !table.Any(item => item.Folder == Resources.LocalEmailSent))
                    {
                        Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder) VALUES (@p0);", context, "@p", Resources.LocalEmailRoot);
                        Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder) VALUES (@p0);", context, "@p", Resources.LocalEmailRead);
                        Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder) VALUES (@p0);", context, "@p", Resources.LocalEmailSent);
                        Database.Instance.Submit(context);

                        orderedFolders = context.GetTable<LocalStoreFolder>().OrderBy(row => row.Folder);
                    }

                    // Ordering by path puts a parent ahead of its children, because a string sorts
                    // before any longer string it prefixes. localFolderCount counts table rows,
                    // not ancestors created by the recursion.
                    foreach (var folder in orderedFolders)
                    {
                        EnsureFolder(folder.Folder, localFolderList, folder.IsOutgoing);
                        localFolderCount++;
                    }

                    // This query is deferred and is evaluated after the callback, once
                    // localFolderList is complete.
                    topLevelLocalFolders = localFolderList.Where(row => row.Parent == null);
                }, activeScreenname);

                if (true == topLevelLocalFolders?.Any())
                {
                    EmailModel.Instance.AllMailFolders.Append(topLevelLocalFolders);
                }
            }

            _logger.Warn("Making the folder list: \"Saved on My PC\" folder count: {0}", localFolderCount);

            CacheManager.CurrentFolderContextMenuId?.Clear();
        }

        /// <summary>
        /// Refills the saved folder's SubFolders with each qualifying non-local host folder and
        /// sets that folder's Parent to it. Missing arguments are fetched from JwsSupport or
        /// searched in the list. Returns the saved folder; when it is null, nothing changes.
        /// </summary>
        public static JwsFolder UpdateSavedOnLanravexFolders(List<JwsFolder> allHostFolders = null, JwsFolder savedOnLanravexFolder = null)
        {
            if (null == allHostFolders)
            {
                allHostFolders = JwsSupport.Instance.GetAllJwsFolders();
            }

            // A folder qualifies when its id is longer than one character or sorts after
            // SPAM_FOLDER by string.Compare, and its Path is not "saved" in any letter case. The
            // query is deferred until the loop.
            var nonSystemFolders = allHostFolders.Where(jwsFolder => (jwsFolder.id.Length > 1 || string.Compare(jwsFolder.id, JwsSupport.Instance.SPAM_FOLDER) > 0) && "saved" != jwsFolder.Path.ToLower()).OrderBy(folder => folder.DisplayName.ToLower());  // Sort order is supposed to be case insensitive (displayed as: Net Mall, NETMALL)
            if (null == savedOnLanravexFolder)
            {
                savedOnLanravexFolder = allHostFolders.Where(folder => (folder.Id.Length > 1 || string.Compare(folder.Id, JwsSupport.Instance.SPAM_FOLDER) > 0) && "saved" == folder.Path.ToLower()).FirstOrDefault();
            }

            var nonInfoBoardFolderCount = 0;
            // Each qualifying folder is appended this many times in total. For example, a value of
            // 3 appends each folder three times and adds 3 to the count; the default of 1 appends
            // it once.
            int numSavedFolders = (Int32)PrefCache.Instance.GetPref("TestConfig.MailLoadMultiplyFolders", 1L, true);

            if (savedOnLanravexFolder != null)
            {
                savedOnLanravexFolder.SubFolders?.Clear();

                foreach (var folder in nonSystemFolders)
                {
                    if (!folder.isLocal)
                    {
                        folder.Parent = savedOnLanravexFolder;
                        savedOnLanravexFolder.SubFolders?.Append(folder);
                        nonInfoBoardFolderCount++;

                        if (1 < numSavedFolders)
                        {
                            for (int i = 1; i < numSavedFolders; i++)
                            {
                                savedOnLanravexFolder.SubFolders?.Append(folder);
                                nonInfoBoardFolderCount++;
                            }
                        }
                    }
                }

                // The folder is expanded only when it ends up with at least one child.
                savedOnLanravexFolder.IsExpanded = (savedOnLanravexFolder.SubFolders?.Any() == true);
            }

            _logger.Warn("Making the folder list: Saved on LANRAVEX child folder count: {0}", nonInfoBoardFolderCount);

            CacheManager.CurrentFolderContextMenuId?.Clear();
            return savedOnLanravexFolder;
        }

        public static void UpdateAllFolders(bool userChange)
        {
            var allHostFolders = JwsSupport.Instance.GetAllJwsFolders();
            // Special folders are ordered by TypeSortOrder, and the first of them is treated as
            // the inbox below.
            List<JwsFolder> mainFolders = allHostFolders.Where(jwsFolder => JwsSupport.Instance.SpecialFolderIds.Contains(jwsFolder.id)).OrderBy(row => row.TypeSortOrder).ToList();
            JwsFolder saveOnLanravexFolder = allHostFolders.Where(jwsFolder => JwsSupport.Instance.SpecialFolderIds.Contains(jwsFolder.id) == false && "saved" == jwsFolder.Path.ToLower()).FirstOrDefault();

            // When the host has no saved folder, a placeholder named "Saved" with id "999" is
            // created and added to allHostFolders.
            if (null == saveOnLanravexFolder)
            {
                saveOnLanravexFolder = new JwsFolder()
                {
                    name = "Saved",
                    id = "999"
                };
                allHostFolders.Add(saveOnLanravexFolder);
            }

            // Inbox new/old children are added only while the first main folder has no subfolders,
            // so repeated rebuilds do not add them twice.
            if (mainFolders.Any() && mainFolders[0].SubFolders.Count == 0)
            {
                mainFolders[0].SubFolders?.Append(
                    JwsSupport.Instance.CreateInboxNewFolder(mainFolders[0], mainFolders[0].Path), JwsSupport.Instance.CreateInboxOldFolder(mainFolders[0], mainFolders[0].Path));
                mainFolders[0].IsExpanded = true;
            }

            saveOnLanravexFolder = UpdateSavedOnLanravexFolders(allHostFolders, saveOnLanravexFolder);

            EmailModel.Instance.AllMailFolders.ClearIfNeeded();

            _logger.Warn("Making the folder list: \"main\" folder count: {0}", mainFolders.Count);

            // These appends, followed by AddOrReplaceAllLocalFolders, set the top-level order:
            // main folders, then the saved folder, then local folders.
            EmailModel.Instance.AllMailFolders.Append(mainFolders);
            EmailModel.Instance.AllMailFolders.Append(saveOnLanravexFolder);
            AddOrReplaceAllLocalFolders();

            // The event is published once all three groups are in the list.
            GlobalEventHandler.Instance.GetEvent<Events.FolderListChangedEvent>().Publish(EmailModel.Instance.AllMailFolders);

            ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                if (true == mainFolders.Any())
                {
                    EmailModel.Instance.AdjustNewMailCount(mainFolders[0]);
                }

                if (true == userChange)
                {
                    JwsFolder drafts = JwsSupport.Instance.GetFolder(JwsSupport.Instance.DRAFTS_FOLDER);

                    if (true == MailSettings.Instance.RemindIfUnsentDrafts)
                    {
                        int draftsCount = drafts?.total ?? 0;
                        // The non-modal DraftsReminder opens only for a user-driven update, with
                        // the reminder setting on, a positive drafts total and safe mode off.
                        if (0 < draftsCount && false == UserAccount.SafeMode)
                        {
                            CommandHandler.Instance.HandleCommand(new CommandData()
                            {
                                form = typeof(DraftsReminder).ToString(),
                                forceNewWindow = false,
                                canSavePosition = false,
                                modal = false
                            });
                        }
                    }
                }

                // This flag is set at the end of the UI action whether or not a reminder was
                // shown.
                UserAccount.Active.IsMailReady = true;
            });

            CacheManager.CurrentFolderContextMenuId?.Clear();
        }
    }
}
