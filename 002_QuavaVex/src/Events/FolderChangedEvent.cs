/*
 * Defines the Prism publish/subscribe events and payload classes that the mail side of the client
 * uses. They announce changes to folders, the folder list and folder contents, as well as message
 * selection, index changes, closing and deletion, list navigation requests, child window
 * activation or closing, and feature toggles. Each event class is an empty subclass of
 * PubSubEvent<T>, so all behavior lives in the payload: a publisher builds a payload and every
 * subscriber reads that same instance. Most payloads are filled once through a constructor and
 * have private setters. MessageClosedEventArgs and MessageIndexChangedEventArgs are instead
 * settable bags filled after construction.
 */
using QuavaVex.MailInterfaces;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuavaVex.Events
{
    public class FolderChangedEvent : PubSubEvent<MailFolderBase> { }

    public class FolderListChangedEvent : PubSubEvent<ObservableCollection<MailFolderBase>> { }

    public class FolderCreatedEvent : PubSubEvent<MailFolderBase> { }

    public class FolderContentsChangedData
    {
        public string FolderName { get; private set; }
        public IEnumerable<IMailInfo> AddedOrUpdated { get; private set; }
        public IEnumerable<string> Deleted { get; private set; }
        public bool ClearDatabindingList { get; private set; }
        public bool IgnoreDuplicates { get; private set; }

        /// <summary>
        /// Only the folder name is required. Both lists default to null rather than empty, so a
        /// subscriber must null-check them before enumerating. Both flags default to false.
        /// </summary>
        public FolderContentsChangedData(string inFolderName, IEnumerable<IMailInfo> inAddedOrUpdated = null, IEnumerable<string> inDeleted = null, bool inClearDatabindingList = false, bool inIgnoreDuplicates = false)
        {
            FolderName = inFolderName;
            AddedOrUpdated = inAddedOrUpdated;
            Deleted = inDeleted;
            ClearDatabindingList = inClearDatabindingList;
            IgnoreDuplicates = inIgnoreDuplicates;
        }
    }

    public class FolderContentsChangedEvent : PubSubEvent<FolderContentsChangedData> { }

    public class EmailListNavigationRequest
    {
        /// <summary>
        /// The argument order differs from the property order: eventHandlerId comes fourth but
        /// fills HandlerId. When not given, targetIndex is -1 and openMail is true.
        /// </summary>
        public EmailListNavigationRequest(string requestorId, string currentMessageId, bool previous, string eventHandlerId, int targetIndex = -1, bool openMail = true)
        {
            HandlerId = eventHandlerId;
            RequestorId = requestorId;
            CurrentMessageId = currentMessageId;
            Previous = previous;
            TargetIndex = targetIndex;
            OpenMail = openMail;
        }

        public string RequestorId
        {
            get; private set;
        }

        public string CurrentMessageId
        {
            get; private set;
        }

        public bool Previous
        {
            get; private set;
        }

        public string HandlerId
        {
            get; private set;
        }

        public int TargetIndex
        {
            get; private set;
        }

        /// <summary>
        /// Unlike the other properties, OpenMail can change after construction. Because every
        /// subscriber receives the same request instance, a change made by one subscriber is seen
        /// by the subscribers that run after it.
        /// </summary>
        public bool OpenMail
        {
            get; set;
        }
    }

    public class MessageClosedEvent : PubSubEvent<MessageClosedEventArgs>
    {

    }

    public class MessageClosedEventArgs
    {
        public string MessageId
        {
            get; set;
        }
        public string EventHandlerId
        {
            get; set;
        }
    }
    public class MessageIndexChangedEvent : PubSubEvent<MessageIndexChangedEventArgs>
    {
    }
    public class MessageIndexChangedEventArgs
    {
        public string MessageId { get; set; }
        public int Index { get; set; }
        public string PublisherId { get; set; }
        public bool CanGoPrevious { get; set; }
        public bool CanGoNext { get; set; }
    }
    public class MdiEventData
    {
        public enum MdiCommand
        {
            Activated,
            Closed
        }

        public MdiCommand Cmd { get; private set; }
        public System.Windows.Window MdiWindow { get; private set; }

        /// <summary>
        /// mdiChild defaults to null, so a payload can carry a command without a window attached.
        /// </summary>
        public MdiEventData(MdiCommand inCmd, System.Windows.Window mdiChild = null)
        {
            Cmd = inCmd;
            MdiWindow = mdiChild;
        }
    }

    public class MdiEvent : PubSubEvent<MdiEventData> { }

    class MessageListChangedEvent : PubSubEvent<MessageListChangedEventArgs> { }

    public class MessageListChangedEventArgs
    {
        public MessageListChangedEventArgs(MailFolderBase folder, int messageCount)
        {
            Folder = folder;
            MessageCount = messageCount;
        }
        public MailFolderBase Folder { get; private set; }
        public int MessageCount { get; private set; }
    }

    public class MessageSelectedEvent : PubSubEvent<MessageSelectedEventArgs>
    {

    }

    public class MessageSelectedEventArgs
    {
        public MessageSelectedEventArgs(string targetId, IMailInfo message, bool canGoPrevious, bool canGoNext, int index)
        {
            TargetId = targetId;
            Message = message;
            CanGoPrevious = canGoPrevious;
            CanGoNext = canGoNext;
            Index = index;
        }

        public string TargetId { get; private set; }
        public IMailInfo Message { get; private set; }
        public bool CanGoPrevious { get; private set; }
        public bool CanGoNext { get; private set; }
        public int Index { get; private set; }
    }

    public class EmailListNavigationRequestedEvent : PubSubEvent<EmailListNavigationRequest>
    {

    }

    public class MessageDeletedEvent : PubSubEvent<MessageDeletedEventArgs>
    {

    }

    public class MessageDeletedEventArgs
    {
        /// <summary>
        /// params lets callers pass uids inline or as a ready array. Calling it with no uids gives
        /// an empty array, not null. The array is stored as given, so later changes to a caller's
        /// array show through Uids.
        /// </summary>
        public MessageDeletedEventArgs(string folder, params string[] uids)
        {
            Folder = folder;
            Uids = uids;
        }

        public IEnumerable<string> Uids { get; private set; }
        public string Folder { get; private set; }
    }

    /// <summary>
    /// Holds only the Id enum that ToggleFeatureEvent carries as its payload.
    /// </summary>
    public class ToggaleableFeatrues
    {
        public enum Id
        {
            DebugMenu
        };
    }

    public class ToggleFeatureEvent : PubSubEvent<ToggaleableFeatrues.Id> { }
}
