/*
 * Turns the raw folder list from a JSON response into a tree of MailFolder objects.
 * ParseMailFolders deserializes the text and passes the "folders" array to ReadInFolderList. That
 * method reads each entry as a positional object array, links children to parents and returns only
 * the root folders. It then reorders and completes the tree: for accounts migrated to OATH it
 * sorts the roots and puts the remote-saved folder last, creating it if needed. It attaches root
 * personal folders under the remote-saved folder and makes sure Inbox has New and Old subfolders.
 */
using QuavaVex.Attributes;
using QuavaVex.Converters;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas;
using QuavaVex.Models;
using QuavaVex.Properties;
using NLog;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.MailInterfaces;

namespace QuavaVex.Jas
{
    public class JasMailFolderConverter : IMailFolderConverter
    {
        /// <summary>
        /// A single static logger, shared by every instance, that logs under the name
        /// "MailFolderParser".
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("MailFolderParser");
        /// <summary>
        /// A method to sort through the raw folder data and
        /// produce a collection of MailFolder data back
        /// </summary>
        /// <param name="folders"></param>
        /// <returns></returns>
        public IEnumerable<MailFolder> ReadInFolderList(IEnumerable<object> folders)
        {
            // Holds only the root folders; subfolders are reached through SubFolders. Stays empty
            // when folders is null.
            var allFolders = new List<MailFolder>();
            
            if (folders != null)
            {
                // Root-level personal folders are collected here instead of in allFolders. They
                // are attached later only if a remote-saved folder exists; otherwise they do not
                // appear in the result.
                List<MailFolder> remoteSavedSubFolders = new List<MailFolder>();
                // Each entry is read by position: 0 path, 1 display name, 2 parent path, 6 unread
                // count, 7 total count, 8 type name, 11 id.
                foreach (object[] folderData in folders)
                {
                    // Folders whose type has InvisibleAttribute are skipped before any MailFolder
                    // is created for them.
                    MailFolderType folderType = ConvertStringToEnum(folderData[8].ToString());
                    var invisible = folderType.GetEnumAttribute<InvisibleAttribute>();
                    if (invisible != null)
                        continue;

                    string parentFolder = folderData[2] != null ? folderData[2].ToString() : "";
                    string folder = folderData[0] != null ? folderData[0].ToString() : "";
                    string displayName = folderData[1] != null ? folderData[1].ToString() : "";

                    string folderId = folderData[11].ToString();
                    // An entry that names itself as its own parent is logged and skipped; linking
                    // it would make the folder its own child.
                    if (folder == parentFolder)
                    {
                        _logger.Error("Invalid Mail Folder Path Detected. Path: {0} Parent: {1}", folder, parentFolder);
                        continue;
                    }
                    // The lookup is by id, so an entry seen twice updates the same folder. The
                    // folder joins the root list only when it has no parent and is not a personal
                    // folder.
                    var child = FindFolder(allFolders, folder, folderId, true, string.IsNullOrWhiteSpace(parentFolder) && folderType != MailFolderType.RemotePersonal);
                    child.Type = folderType;
                    if (string.IsNullOrWhiteSpace(parentFolder) == false)
                    {
                        // The parent is found by path. If it has not been seen yet, it is created
                        // with an empty id and added to the root list.
                        var parent = FindFolder(allFolders, parentFolder);
                        parent.SubFolders.Add(child);
                        child.Parent = parent;
                    }
                    else
                    {
                        if (child.Type == MailFolderType.RemotePersonal)
                        {
                            remoteSavedSubFolders.Add(child);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(displayName) == false)
                        child.DisplayName = displayName;

                    int count = 0;
                    // A count that does not parse as an integer leaves the existing value
                    // unchanged.
                    if (int.TryParse(folderData[6].ToString(), out count))
                        child.UnreadMessageCount = count;
                    if (int.TryParse(folderData[7].ToString(), out count))
                        child.TotalMessageCount = count;       
                }

                MailFolder remoteSavedFolder = allFolders.FirstOrDefault(f => f.Type == MailFolderType.RemoteSaved);
                if (EmailModel.Instance.AccountMigratedToOath)
                {
                    // Removing the folder here lets the Add below place it last, after the sort.
                    if (remoteSavedFolder != null)
                    {
                        //move remote saved to the end of the list
                        allFolders.Remove(remoteSavedFolder);
                    }
                    else
                    {
                        //remote saved doesn't exist, create it
                        string remoteSavedFolderName = MailFolderType.RemoteSaved.GetJasType(false);
                        remoteSavedFolder = new MailFolder(remoteSavedFolderName, string.Empty);
                        remoteSavedFolder.Type = MailFolderType.RemoteSaved;
                        // Asks the server to create the folder. The local folder is used straight
                        // away, and a failure is only logged from the callback.
                        EmailModel.Instance.CreateFolder(null, remoteSavedFolderName, (bool success, string error) =>
                        {
                            if (success == false)
                            {
                                if (string.IsNullOrWhiteSpace(error))
                                    error = "UNKNOWN";
                                _logger.Error("Failed to create Saved on LANRAVEX folder. Error: {0}", error);
                            }
                        }, true);
                    }
                    allFolders = allFolders.OrderBy(o => o.Type == MailFolderType.Inbox ? "\u0001" : o.DisplayName).ToList();
                    allFolders.Add(remoteSavedFolder);

                    // Root personal folders are sorted by name only on this path; otherwise they
                    // keep the order in which they arrived.
                    remoteSavedSubFolders = remoteSavedSubFolders.OrderBy(o => o.DisplayName).ToList();
                }

                if (remoteSavedFolder != null)
                {
                    // The display name is replaced by the localized resource, whether the folder
                    // came from the data or was created above.
                    remoteSavedFolder.DisplayName = Resources.RemoteSavedRootFolderName;
                    foreach (MailFolder remoteSub in remoteSavedSubFolders)
                    {
                        remoteSavedFolder.SubFolders.Add(remoteSub);
                        remoteSub.Parent = remoteSavedFolder;
                    }
                }

                // Gives Inbox New and Old subfolders when the data did not supply them; both reuse
                // the inbox path and the id "1".
                var inbox = allFolders.FirstOrDefault(f => f.Type == MailFolderType.Inbox);
                if (inbox != null)
                {
                    var newFolder = inbox.SubFolders.FirstOrDefault(f => f.Type == MailFolderType.New);
                    if (newFolder == null)
                    {
                        newFolder = new MailFolder(inbox.Path, "1")
                        {
                            DisplayName = Resources.NewMailFolder,
                            Type = MailFolderType.New,
                        };
                        inbox.SubFolders.Add(newFolder);
                    }

                    var oldFolder = inbox.SubFolders.FirstOrDefault(f => f.Type == MailFolderType.Old);
                    if (oldFolder == null)
                    {
                        oldFolder = new MailFolder(inbox.Path, "1")
                        {
                            DisplayName = Resources.OldMailFolder,
                            Type = MailFolderType.Old,
                        };
                        inbox.SubFolders.Add(oldFolder);
                    }
                }
            }

            return allFolders;
        }


        /// <summary>
        /// Never returns null: it returns an empty list when data is not a string or
        /// deserialization yields null. The text is expected to be a JSON array whose first element
        /// is an object holding a "folders" array.
        /// </summary>
        public IEnumerable<MailFolder> ParseMailFolders(object data)
        {
            IEnumerable<MailFolder> allFolders = null;

            if (data is string)
            {
                string json = data.ToString();
                var resp = new JavaScriptSerializer().SafeDeserialize<List<object>>(json);
                if (resp != null)
                {
                    var rawData = resp[0] as Dictionary<string, object>;
                    allFolders = ReadInFolderList(rawData["folders"] as IEnumerable<object>);
                }
            }

            if (allFolders == null)
            {
                allFolders = new List<MailFolder>();
            }

            return allFolders;
        }

        /// <summary>
        /// Searches by id when one is given and by path otherwise. When create is set, a missing
        /// folder is built from path and folderId and added to folders only if addToList is true; a
        /// folder that is not added is still returned.
        /// </summary>
        private static MailFolder FindFolder(IList<MailFolder> folders, string path, string folderId = "", bool create = true, bool addToList = true)
        {
            MailFolder folder = !string.IsNullOrEmpty(folderId) ? folders.FirstOrDefault(d => d.Id == folderId) : folders.FirstOrDefault(d => d.Path == path);
            if (folder == null && create)
            {
                folder = new MailFolder(path, folderId);

                if (addToList)
                    folders.Add(folder);
            }

            return folder;
        }

        /// <summary>
        /// Compares the text case-insensitively with the JasTypeAttribute of each MailFolderType.
        /// Text with no match maps to RemotePersonal, which ReadInFolderList treats as a personal
        /// folder.
        /// </summary>
        internal static MailFolderType ConvertStringToEnum(string folderType)
        {
            foreach (MailFolderType value in System.Enum.GetValues(typeof(MailFolderType)))
            {

                var attribute = value.GetEnumAttribute<JasTypeAttribute>();
                if (attribute != null && string.Compare(attribute.Value, folderType, true) == 0)
                    return value;
            }

            return MailFolderType.RemotePersonal;
        }
    }
}
