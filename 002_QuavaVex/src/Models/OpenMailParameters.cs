/*
 * Carries what is needed to open one mail: the folder list, the current folder, the message
 * header, and navigation state such as index, total count and whether moving next or previous is
 * allowed.
 */
using QuavaVex.MailInterfaces;
using QuavaVex.Util;

namespace QuavaVex.Models
{
    public class OpenMailParameters
    {
        /// <summary>
        /// The navigation panel is shown unless a caller sets this to false.
        /// </summary>
        private bool showNavigationPanel = true;
        public ObservableCollectionWithAppend<MailFolderBase> Folders { get; set; }
        public MailFolderBase CurrentFolder { get; set; }
        public IMailInfo MailHeader { get; set; }
        public string ListNavigationRequestHandlerId { get; set; }
        public bool CanGoNext { get; set; }
        public bool CanGoPrevious { get; set; }
        public int Index { get; set; }
        public int MessageCount { get; set; }
        public bool ShowNavigationPanel
        {
            get
            {
                return showNavigationPanel;
            }
            set
            {
                showNavigationPanel = value;
            }
        }
    }
}
