/*
 * Contract for turning a collection of folder objects, or a single data object, into MailFolder
 * models.
 */
using System.Collections.Generic;
using QuavaVex.Models;

namespace QuavaVex.Converters
{
    public interface IMailFolderConverter
    {
        IEnumerable<MailFolder> ReadInFolderList(IEnumerable<object> folderCollection);
        IEnumerable<MailFolder> ParseMailFolders(object data);
    }
}
