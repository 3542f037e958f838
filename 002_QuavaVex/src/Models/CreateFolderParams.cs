/*
 * Holds a parent mail folder and a local flag, both set once in the constructor and read-only
 * afterwards.
 */
using CefSharp;
using System.Windows;

namespace QuavaVex.Models
{
    public class CreateFolderParams
    {
        public CreateFolderParams(MailInterfaces.MailFolderBase parent, bool isLocal)
        {
            Parent = parent;
            IsLocal = isLocal;
        }

        public bool IsLocal { get; private set; }

        public MailInterfaces.MailFolderBase Parent { get; private set; }
    }
}
