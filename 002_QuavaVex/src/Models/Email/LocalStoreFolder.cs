using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Models.Email.JWS;
using QuavaVex.MailInterfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace QuavaVex.Models.Email
{
    [Table(Name = "localStoreFolders")]
    public class LocalStoreFolder
    {
        private string _folder;

        [Column(IsPrimaryKey = true, Name = "folder")]
        public string Folder
        {
            set
            {
                _folder = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            }
            get
            {
                return _folder;
            }
        }

        [Column(Name = "isOutgoing")]
        public bool IsOutgoing { get; set; }

        public LocalStoreFolder() { }

        public LocalStoreFolder(string folderPath)
        {
            Folder = folderPath;
        }

        public int MailCount => GetMailCount(null);
        public int UnreadMailCount => GeUnreadMailCount(null);

        public string FolderLeafName
        {
            get
            {
                var parts = SplitFolderParts();
                return parts.Length == 0 ? string.Empty : parts[parts.Length - 1];
            }
        }


        public int GetMailCount(DataContext context = null)
        {
            if (context == null)
            {
                context = Database.Instance.UserContext;
            }

            var emailLocalFolders = Database.Instance.GetTable<EmailLocalFolders>(context);
            return emailLocalFolders == null ? 0 : emailLocalFolders.Where(row => row.Folder == Folder).Count();
        }

        public int GeUnreadMailCount(DataContext passedContext = null)
        {
            int unreadCount = 0;

            Database.Instance.WithUserContext((DataContext context) =>
            {
                var emailLocalFolders = Database.Instance.GetTable<EmailLocalFolders>(context);
                var emailRows = Database.Instance.GetTable<EmailRow>(context).Where(row => !(row.IsRead ?? false));

                if (emailLocalFolders != null && emailRows != null)
                {
                    unreadCount = emailLocalFolders.Where(local => local.Folder == Folder)
                                        .Join(emailRows, local => local.uid, email => email.uid, (local, email) => email).Count();
                }
            }, passedContext, null);

            return unreadCount;
        }

        public string[] SplitFolderParts()
        {
            return (!string.IsNullOrEmpty(Folder) ? Folder : string.Empty).Split('\n');
        }

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("LocalStoreFolder");

        public static void LoadLocalFolders(ObservableCollection<MailFolderBase> AllMailFolders, DataContext context)
        {
            if (JwsSupport.UseJwsApi())
                return;

            if (AllMailFolders != null && context != null)
            {
                string outgoingFolderName = Properties.Resources.LocalEmailSent.Replace("\r\n", "\n");
                string incomingFolderName = Properties.Resources.LocalEmailRead.Replace("\r\n", "\n");

                // so that metadata is valid
                Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder, isOutgoing) VALUES (@p0, 0);", context, "p", new object[] { incomingFolderName });
                Database.Instance.Execute("INSERT OR IGNORE INTO localStoreFolders (folder, isOutgoing) VALUES (@p0, 1);", context, "p", new object[] { outgoingFolderName });

                var localFolderTable = Database.Instance.GetTable<LocalStoreFolder>(context);
                MakeBaseLocalFolder(localFolderTable, true);

                var localFolders = localFolderTable.OrderBy(localFolder => localFolder.Folder).ToList();

                foreach (var localFolder in localFolders)
                {
                    var parts = localFolder.SplitFolderParts();
                    var pathSoFar = "";
                    MailFolder parentFolder = null;

                    for (int i = 0; i < parts.Length - 1; ++i)
                    {
                        pathSoFar = pathSoFar + (pathSoFar.Length > 0 ? "\n" : "") + parts[i];

                        var folderCollection = (parentFolder != null) ? parentFolder.SubFolders : AllMailFolders;
                        var existing = folderCollection.Where((MailFolderBase folder) => folder.Path == pathSoFar && folder.IsLocal).SingleOrDefault() as MailFolder;

                        if (existing == null) // doesn't exist, create it
                        {
                            var newLocalFolder = new LocalStoreFolder { Folder = pathSoFar };
                            Database.Instance.InsertNew(newLocalFolder, context);

                            var newFolder = new MailFolder(newLocalFolder) { Parent = parentFolder };
                            folderCollection.Add(newFolder);
                            parentFolder = newFolder;
                        }
                        else
                        {
                            parentFolder = existing;
                        }
                    }

                    // add like normal
                    var coll = (parentFolder != null) ? parentFolder.SubFolders : AllMailFolders;
                    var exists = coll.Where((MailFolderBase folder) => folder.Path == localFolder.Folder && folder.IsLocal).SingleOrDefault() as MailFolder;
                    if (exists == null)
                    {
                        var newFolder = new MailFolder(localFolder) { Type = MailFolderType.LocalPersonal, Parent = parentFolder };
                        if (newFolder.Path == Properties.Resources.LocalEmailRoot)
                        {
                            newFolder.Type = MailFolderType.LocalSaved;
                            newFolder.IsExpanded = true;
                        }
                        else if (newFolder.Path == outgoingFolderName)
                        {
                            newFolder.Type = MailFolderType.LocalSent;
                        }
                        else if (newFolder.Path == incomingFolderName)
                        {
                            newFolder.Type = MailFolderType.LocalRead;
                        }
                        coll.Add(newFolder);
                    }
                }
            }
        }

        public static void RenameFolder(MailFolderBase folder, string newName, DataContext context)
        {
            if (folder != null && context != null)
            {
                var localFolders = Database.Instance.GetTable<LocalStoreFolder>(context);

                if (localFolders != null)
                {
                    newName = newName.Trim();
                    var localSubFolders = localFolders.Where(f => f.Folder.StartsWith(folder.Path + "\n") || f.Folder == folder.Path).ToList();

                    if (localSubFolders.Any())
                    {
                        string oldPath = folder.Path;
                        var lastIndex = oldPath.LastIndexOf("\n");
                        string newPath = string.Empty;

                        if (lastIndex > -1)
                        { newPath = oldPath.Substring(0, lastIndex + 1) + newName; }
                        else
                        { newPath = newName; }

                        localFolders.DeleteAllOnSubmit(localSubFolders);
                        var regex = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(oldPath));
                        foreach (var sub in localSubFolders)
                        {
                            localFolders.InsertOnSubmit(new LocalStoreFolder(regex.Replace(sub.Folder, newPath, 1)));
                        }

                        Database.Instance.Submit(context, false, false);
                        folder.UpdateLocal(newPath);
                    }
                }
            }
        }

        public static void DeleteFolder(MailFolderBase folder, DataContext context)
        {
            if (folder != null && context != null)
            {
                var localFolders = Database.Instance.GetTable<LocalStoreFolder>(context);

                if (localFolders != null)
                {
                    var folderPaths = folder.SubFolders.SelectManyNested(f => f.SubFolders).Select(f => f.Path).ToList();
                    folderPaths.Add(folder.Path);

                    var localFoldersToDelete = localFolders.Where(localFolder => folderPaths.Contains(localFolder.Folder));
                    if (localFoldersToDelete.Any())
                    {
                        localFolders.DeleteAllOnSubmit(localFoldersToDelete);
                        Database.Instance.Submit(context, false, false);
                    }
                }
            }
        }

        public static MailFolderBase GetLocalRootFolder() => EmailModel.Instance.LocalSavedRoot;

        public static bool CreateFolder(MailFolderBase parent, string newName, DataContext context)
        {
            bool successfulAdd = false;

            if (parent != null && context != null && !string.IsNullOrWhiteSpace(newName))
            {
                newName = newName.Trim();
                var localFolders = Database.Instance.GetTable<LocalStoreFolder>(context);

                if (localFolders != null)
                {
                    try
                    {
                        var newLocalFolder = new LocalStoreFolder(parent.Path + "\n" + newName);
                        localFolders.InsertOnSubmit(newLocalFolder);
                        Database.Instance.Submit(context, false, false);

                        if (parent.SubFolders == null)
                        {
                            parent.SubFolders = new Util.ObservableCollectionWithAppend<MailFolderBase>(null);
                            parent.SubFolders.AutoEnableCollectionSynchronization(false);
                        }

                        var newMailFolder = new MailFolder(newLocalFolder);
                        parent.SubFolders.Add(newMailFolder);

                        successfulAdd = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception while trying to add folder {0} to {1}", newName, parent.Path);
                    }
                }
            }

            return successfulAdd;
        }

        public static void MoveFolder(MailFolderBase folder, MailFolderBase destination, DataContext context, string folderNameOverride = "")
        {
            if (folder != null && destination != null && context != null)
            {
                var localFolders = Database.Instance.GetTable<LocalStoreFolder>(context);

                if (localFolders != null)
                {
                    string existingPath = folder.Path;

                    var folderPaths = folder.SubFolders.SelectManyNested(f => f.SubFolders).Select(f => f.Path).ToList();
                    folderPaths.Add(folder.Path);

                    var localFoldersToMove = localFolders.Where(m => folderPaths.Contains(m.Folder));
                    localFolders.DeleteAllOnSubmit(localFoldersToMove);

                    string folderName = string.Empty;
                    if (string.IsNullOrWhiteSpace(folderNameOverride))
                    {
                        folderName = folder.DisplayName;
                    }
                    else
                    {
                        folderName = folderNameOverride;
                    }

                    foreach (var item in localFoldersToMove)
                    {
                        var newPath = string.Empty;

                        newPath = destination.Path + "\n" + folderName;
                        if (item.Folder != existingPath)
                        {
                            newPath = newPath + item.Folder.Substring(existingPath.Length);
                            folder.SubFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(l => l.Path == item.Folder).UpdateLocal(newPath);
                        }
                        else
                        {
                            folder.UpdateLocal(newPath);
                        }
                        LocalStoreFolder newLocalFolder = new LocalStoreFolder(newPath);
                        localFolders.InsertOnSubmit(newLocalFolder);
                    }

                    Database.Instance.Submit(context, false, false);

                    if (folder.Parent != null)
                    {
                        folder.Parent.SubFolders.Remove(folder);
                    }

                    destination.SubFolders.Add(folder);
                    folder.Parent = destination;
                    destination.IsExpanded = true;
                }
            }
        }

        private static bool MakeBaseLocalFolder(Table<LocalStoreFolder> localFolderTable = null, bool saveIfCreated = false)
        {
            bool madeLocalFolders = false;
            if (localFolderTable == null)
            {
                localFolderTable = Database.Instance.GetTable<LocalStoreFolder>(Database.Instance.UserContext);
                saveIfCreated = true;
            }

            var baseLocal = localFolderTable.Where(row => row.Folder == Properties.Resources.LocalEmailRoot).SingleOrDefault();
            if (baseLocal == null)
            {
                baseLocal = new LocalStoreFolder(Properties.Resources.LocalEmailRoot);
                Database.Instance.InsertNew(baseLocal, localFolderTable.Context);
                madeLocalFolders = true;
            }

            if (saveIfCreated && madeLocalFolders)
            {
                Database.Instance.Submit(localFolderTable.Context, false, false);
            }

            return madeLocalFolders;
        }

        public static void MakeLocalAutoFolder(bool outgoing, DataContext context)
        {
            bool madeLocalFolders = false;
            if (context != null)
            {
                var localFolderTable = Database.Instance.GetTable<LocalStoreFolder>(context);

                madeLocalFolders = MakeBaseLocalFolder(localFolderTable);

                var localEmailSentFolder = new LocalStoreFolder(outgoing ? Properties.Resources.LocalEmailSent
                                                                        : Properties.Resources.LocalEmailRead)
                {
                    IsOutgoing = outgoing
                };
                var existingLocalSentFolder = localFolderTable.Where(row => row.Folder == localEmailSentFolder.Folder).SingleOrDefault();

                if (existingLocalSentFolder == null) // need to create it
                {
                    Database.Instance.InsertNew(localEmailSentFolder, context);
                    madeLocalFolders = true;
                }
                else if (outgoing != existingLocalSentFolder.IsOutgoing) // need to update the meta-data
                {
                    existingLocalSentFolder.IsOutgoing = outgoing;
                    madeLocalFolders = true;
                }

                if (madeLocalFolders)
                {
                    Database.Instance.Submit(context, false, false);
                }
            }
            else
            {
                _logger.Error("MakeLocalAutoFolder failed because context is NULL");
            }

            if (madeLocalFolders)
            {
                EmailModel.Instance.ReloadLocalFolders();
            }
        }
    }
}
