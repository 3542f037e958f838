using System.Collections.Generic;

namespace QuavaVex.Models
{
    public class SavedMessageInfo
    {
        public string Subject { get; set; }
        public string Timestamp { get; set; }
    }

    public class MessageSavedEventArgs
    {
        public MessageSavedEventArgs(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; private set; }
        public List<SavedMessageInfo> MessagesInfo { get; set; }
        public int Saved { get; set; }
        public int Total { get; set; }
        public bool Preparing { get; set; }
    }
}
