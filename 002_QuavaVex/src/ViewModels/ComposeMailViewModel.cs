/*
 * Backs a compose-mail window whose body is an HTML editor in an embedded Chromium browser, and
 * turns recipients, subject, attachments and inline images into an IMailData for sending, saving
 * or auto-saving. The view reaches the editor only through script calls: ComposeMailString is the
 * start URL with the initial content encoded in its query, and GetEditorContentAsync reads the
 * body back. Recipient, subject and attachment edits call TriggerAutoSave, which debounces and
 * writes drafts once CreateSnapshotIfNeeded has taken a baseline. Sending runs OnCommand, then
 * RequestEditContent, then PrepareMailData and InternalPrepareMailData, and hands the result to
 * EmailModel. The nested handlers feed dragged, dropped and pasted files into AttachAndEmbed or
 * AddAttachments.
 */
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.Email;
using QuavaVex.Util.Commands;
using CefSharp;
using GongSolutions.Wpf.DragDrop;
using Microsoft.ApplicationInsights;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuavaVex.ViewModels
{
    public class ComposeMailViewModel : BindableBase, Util.ICanPrint, IHtmlEditor, Util.IWindowLocator, IDisposable, Util.IWindowListing
    {
        #region private static members

        /// <summary>
        /// Shared logger for the paste, temp-file cleanup and send-error paths; it uses the same
        /// logger name as the instance logger below.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ComposeMailViewModel");

        /// <summary>
        /// Matches an opening tag's class attribute up to a mceNonEditable or mceEditable token. It
        /// captures the tag start, any class text before the token, and the token itself. One or
        /// more word characters directly before the token stay uncaptured. SetFields uses "$1$2$3"
        /// for drafts, so class="xmceEditable" becomes class="mceEditable". It uses "$1$2"
        /// otherwise, which drops the token. A class of just "mceEditable" does not match, because
        /// at least one word character must come before it.
        /// </summary>
        private static Regex _restoreMceEditable = new Regex(
            @"(<[^>]*?class="")([^>""]*?)\w+?(mceNonEditable|mceEditable)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// One shared converter: ConvertBack turns a delimited address string into a
        /// List&lt;string&gt;, and Convert turns a list back into one string for the text-field
        /// address mode.
        /// </summary>
        private static Converters.StringListToDelimitedStringConverter emailListConverter = new Converters.StringListToDelimitedStringConverter();

        /// <summary>
        /// The pattern text comes from the resources. SetFields removes every match from an
        /// incoming subject before putting its own reply or forward prefix in front.
        /// </summary>
        private static Regex subjectPrefixMatch = new Regex(Properties.Resources.MailSubjectPrefixRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole title of the form :word:, such as ":smile:". Titles like ":two words:"
        /// or "x:smile:" do not match.
        /// </summary>
        private static Regex emojiShortcodeMatch = new Regex("^:\\w+:$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #endregion

        #region private members

        /// <summary>
        /// Delay in milliseconds that Task.Delay waits between the last edit and an auto-save. The
        /// log lines divide it by 1000 to show seconds.
        /// </summary>
        private int autoSaveInterval;

        /// <summary>
        /// Length limit that TrimDisplaySubject hands to TruncateWithEllipsis when a subject
        /// appears in the close prompt.
        /// </summary>
        private const int MaxCharacters = 30;
        private const int Threshold = 30;
        /// <summary>
        /// Same logger name as _logger. The auto-save, send and editor-content paths log through
        /// this one.
        /// </summary>
        private NLog.Logger logger = NLog.LogManager.GetLogger("ComposeMailViewModel");

        private const int AutoCompleteStartDelay = 250;

        /// <summary>
        /// Placeholders, each filled by SetComposeMailMessage: {0} prefix, {1} message, {2} quote
        /// flag, {3} re-edit flag, {4} signature, {5} mailto flag, {6} font CSS. The constructor
        /// may append a language parameter before the first format call, so every URL built from
        /// this carries it.
        /// </summary>
        private string urlFormat = @"waol-embed://QuavaVex.htmlresources.zip/StartEditor.html?prefix={0}&message={1}&message={1}&quote={2}&reedit={3}&signature={4}&isMailto={5}&fontCSS={6}";
        /// <summary>
        /// Editor start URL until SetComposeMailMessage replaces it with the formatted urlFormat.
        /// The constructor adds the language query here as well.
        /// </summary>
        private string _composeMailString = @"waol-embed://QuavaVex.htmlresources.zip/StartEditor.html";

        // language content
        private string _currentLanguage = "";
        // end language

        private string sendToKeyword;
        private string copyToKeyword;
        private string subject;

        /// <summary>
        /// Set by PlainTextBody after one trailing line break is ignored. A change refreshes the
        /// command states.
        /// </summary>
        private bool hasMessageBody;
        private string plainTextBody;
        private ComposeMailOption composeOption;
        private ObservableCollection<IAttachmentInfo> attachments = new ObservableCollection<IAttachmentInfo>();
        /// <summary>
        /// Maps each content id to the image source URL of a local or embedded image found in the
        /// body. CleanupBodyAndUpdateInlineImages clears and rebuilds it, and every reader or
        /// rebuilder locks on this dictionary.
        /// </summary>
        private readonly Dictionary<string, string> inlineImages = new Dictionary<string, string>();
        /// <summary>
        /// Images produced by the latest BuildInlineImagesList call. They are serialised to JSON
        /// for the editor's insertImages script.
        /// </summary>
        private readonly List<InlineImage> lastInsertedImages = new List<InlineImage>();
        /// <summary>
        /// Optimized image copies written by Util.ImageUtil. CleanupTempImageFiles deletes them
        /// after a successful send or save, or when the user discards the message.
        /// </summary>
        private readonly List<string> tempImageFiles = new List<string>();
        /// <summary>
        /// Counter behind the "DWEB.&lt;n&gt;" content ids. It is seeded from the clock ticks and
        /// incremented for every id that BuildInlineImagesList and CleanupBodyAndUpdateInlineImages
        /// hand out, so ids do not repeat within one instance.
        /// </summary>
        private long nextImageId = DateTime.Now.Ticks;
        private bool plainTextMode;
        private string sendTo;
        private string copyTo;
        private bool isVisible;
        private bool isSending;
        private int ccColumnSpan = 1;
        private Visibility bccLabelVisible = Visibility.Collapsed;
        private Visibility bccFieldVisible = Visibility.Collapsed;
        private Visibility bccAddressControlVisible = Visibility.Collapsed;
        private string bcc;
        private string bccKeyword;
        private Visibility bccButtonVisible;
        private bool usingNewAddressControl = false;
        private bool isBusy = false;
        private bool isEditorReady = false;
        private string _pendingText;
        private bool draftSaved;
        /// <summary>
        /// Auto-save session key. It is passed to EmailModel's auto-save, send, save and cleanup
        /// calls and is matched by IsMatch. SetFields replaces it with the stored id when a
        /// recovered auto-save is loaded.
        /// </summary>
        private string sessionId = Guid.NewGuid().ToString();
        /// <summary>
        /// Baseline that HasUnsavedChanges compares against. CreateSnapshotIfNeeded sets it first,
        /// and each successful auto-save replaces it. While it is null, AreSnapshotsDifferent
        /// returns false, so no auto-save is written.
        /// </summary>
        private IMailData lastSaved = null;
        /// <summary>
        /// Guards autoSaveTriggered, which timer continuations and the UI thread both read and
        /// write.
        /// </summary>
        private object autoSaveLock = new object();
        private bool autoSaveTriggered = false;
        private bool saveInProgress = false;
        /// <summary>
        /// Guards saveInProgress for the same cross-thread use.
        /// </summary>
        private object saveInProgressLock = new object();
        /// <summary>
        /// Replaced every time an auto-save is scheduled. Cancelling the old source stops its
        /// pending delay, which is how rapid edits collapse into a single save.
        /// </summary>
        private CancellationTokenSource autoSaveCancellation = new CancellationTokenSource();
        private bool disposed = false;
        private int uploadProgressPercentage = 0;
        private bool showProgress = false;
        /// <summary>
        /// Csid from the IMailData given to SetFields. It is copied into every container that
        /// PrepareMailData creates.
        /// </summary>
        private string csid = null;
        private ObservableCollection<string> _sendToSuggestions;
        private string _composeTitle;
        private bool isExpanded;

        #region address control
        private bool _expandGroupsOnSend;
        /// <summary>
        /// Megabytes of cleaned body text plus inline images. AdjustMailSizeFromJavascriptCallback
        /// sets it, and MailSize adds it to the attachment total.
        /// </summary>
        private double _bodyAndImageSize;
        /// <summary>
        /// Strictly increasing value passed to the limiter with each size-update request.
        /// </summary>
        private long _counter;
        /// <summary>
        /// Receives each size-update request from TriggerAutoSave and SelectImageSource, together
        /// with AdjustMailSize as its callback.
        /// </summary>
        private Util.LimitUpdates<long> _mailSizeUpdateLimiter = new Util.LimitUpdates<long>(0L, 2000, false, null);
        /// <summary>
        /// Written by the MailSize getter and read by AttachmentsOverLimit. The limit check
        /// therefore reflects the last time MailSize was read.
        /// </summary>
        private double _mailSize;
        /// <summary>
        /// Text typed into the To address control that has not yet become a recipient.
        /// InternalPrepareMailData adds it as an extra recipient.
        /// </summary>
        private string _toAddressControlSearchText;
        private string _ccAddressControlSearchText;
        private string _bccAddressControlSearchText;
        /// <summary>
        /// Recipient lists of the new address control. When that control is on, they are the source
        /// of To, Cc and Bcc for every save and send.
        /// </summary>
        private ObservableCollection<AddressData> _toRecipientsAddressControl;
        private ObservableCollection<AddressData> _ccRecipientsAddressControl;
        private ObservableCollection<AddressData> _bccRecipientsAddressControl;
        #endregion address control

        #endregion private members

        /// <summary>
        /// Wires the commands, builds the first editor URL and hooks the change handlers. The order
        /// matters: the language is appended to urlFormat before SetComposeMailMessage formats it,
        /// and the address-control preference is read before any code that depends on
        /// UsingNewAddressControl.
        /// </summary>
        public ComposeMailViewModel()
        {
            attachments.CollectionChanged += Attachments_CollectionChanged;
            autoSaveInterval = Util.PrefsHandler.AutoSaveInterval;
            Settings = Models.MailSettings.Instance;

            // The UI culture name decides the language parameter, and "en-US" in any letter case
            // becomes empty so nothing is added. For "fr-FR", urlFormat gains "&language=fr-FR"
            // and the start URL gains "?language=fr-FR".
            string language = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            if (language.ToLower() == "en-us")
            {
                language = "";
            }
            if (!string.IsNullOrWhiteSpace(language))
            {
                // _currentLanguage starts empty, so any non-empty culture passes this check on the
                // first run.
                if (language != _currentLanguage)
                {
                    _currentLanguage = language;
                    urlFormat += "&language=" + language;
                    _composeMailString += "?" + "language=" + language;
                }
            }

            // Flips the local expanded flag and reports it through ExpandExtras. ExpandExtras
            // stays null until SetExpandExtras is called.
            ToggleExpandCommand = new DelegateCommand(
                () =>
                {
                    isExpanded = !isExpanded;
                    ExpandExtras?.Invoke(isExpanded);
                });

            // Both send commands go through OnCommand with a named command, so validation, spell
            // check and the auto-save wait happen in one place. CanSend decides whether they are
            // enabled.
            SendNowCommand = new DelegateCommand(
                () =>
                {
                    OnCommand(new Util.CommandData("sendNow"));
                },
                CanSend);

            SendLaterCommand = new DelegateCommand(
                () =>
                {
                    OnCommand(new Util.CommandData("sendLater"));
                },
                CanSend);

            PrintCommand = new DelegateCommand<string>(
                (cmd) =>
                {
                    OnPrint(cmd);
                },
                (cmd) => { return CanExecuteCommand(cmd); }
                );

            ToggleWindowExpansion = new DelegateCommand(OnToggleWindowExpansion);

            SelectFilesToAttachCommand = new DelegateCommand(
                SelectFilesToAttach,
                CanAttachFiles);

            SelectFilesToDetachCommand = new DelegateCommand(SelectFilesToDetach);
            RunSpellCheckCommand = new DelegateCommand(RunSpellCheck);
            // Takes one attachment as its parameter. RemoveAttachments asks for confirmation
            // before removing it.
            RemoveSelectedAttachmentsCommand = new DelegateCommand<Models.IAttachmentInfo>(RemoveAttachments);
            RemoveAllAttachmentsCommand = new DelegateCommand(DetachAllAttachments);
            SelectImageSourceCommand = new DelegateCommand(SelectImageSource);

            OpenAddressBookCommand = new DelegateCommand(() =>
            {
                Util.CommandHandler.Instance.HandleCommand(new Util.CommandData("addressBook"));
            });

            AlignLeftCommand = new DelegateCommand(AlignLeft);
            AlignRightCommand = new DelegateCommand(AlignRight);
            AlignCenterCommand = new DelegateCommand(AlignCenter);
            InsertImagesCommand = new DelegateCommand(InsertImages);
            SetTextBackgroundColorCommand = new DelegateCommand(SetTextBackgroundColor);
            BoldCommand = new DelegateCommand(BoldText);
            ItalicsCommand = new DelegateCommand(ItalicsText);
            UnderlineCommand = new DelegateCommand(UnderlineText);
            InsertHyperlinkCommand = new DelegateCommand(InsertHyperlink);
            // Runs the editor script directly, so SetEditor must have run first.
            InsertPictureCommand = new DelegateCommand(() => Editor.GetBrowser().MainFrame.EvaluateScriptAsync("browseImages();"));
            InsertTextFileCommand = new DelegateCommand(InsertTextFile);
            UndoCommand = new DelegateCommand(Undo);
            RedoCommand = new DelegateCommand(Redo);
            ShowBccCommand = new DelegateCommand(ShowBcc);
            SetUpSignaturesCommand = new DelegateCommand(ShowSignaturesSettings);
            InsertSignatureCommand = new DelegateCommand<Models.Email.MailSignature>(UpdateOrInsertSignature);
            PasteCommand = new DelegateCommand(() => { DoPaste(); });
            EditorReadyCommand = new DelegateCommand(InsertPendingText);
            // Opens the attachment's file. The locate variant below also passes true as the second
            // argument to Util.FileUtility.OpenFile.
            OpenAttachmentCommand = new DelegateCommand<IAttachmentInfo>(attachment =>
            {
                if (attachment != null)
                {
                    Util.FileUtility.OpenFile(attachment.Path);
                }
            });

            LocateAttachmentCommand = new DelegateCommand<IAttachmentInfo>(attachment =>
            {
                if (attachment != null)
                {
                    Util.FileUtility.OpenFile(attachment.Path, true);
                }
            });

            // Feature preferences: the new address control is on by default, and group expansion
            // on send is off by default.
            UsingNewAddressControl = Models.PrefCache.Instance.GetPref("Feature.UseNewAddressControl", true);
            ExpandGroupsOnSend = Models.PrefCache.Instance.GetPref("Feature.ExpandGroupsOnSend", false);
            // A non-empty template from the preferences starts the editor with fixed sample prefix
            // and message text, quoting requested, and the template. Without one, the body starts
            // empty with the default signature and quoting off.
            string template = LoadMailTemplate();
            if (!string.IsNullOrWhiteSpace(template))
            {
                SetComposeMailMessage("From TestUser@fake.example", "Line 1<br>Line 2", string.Empty, true, false, false, template);
            }
            else
            {
                SetComposeMailMessage(string.Empty, string.Empty, DefaultSignature, false);
            }

            // Subscribed here and removed again in CloseComposeMail or Dispose. The handler
            // reloads signatures and clears the busy flag.
            Models.UserAccount.ActiveUserChanged += OnActiveUserChanged;

            // Signatures are announced now only if a user is already signed in. Otherwise
            // OnActiveUserChanged announces them after sign-in completes.
            if (Models.UserAccount.Active.IsSignedIn)
            {
                LoadSignaturesList();
            }

            Models.BusinessMetrics.Instance.TrackView(Enums.BusinessMetricType.Mail, "Write Mail{0}", "cmps_newMail", string.Empty, string.Empty, Enums.PageType.Utility, Enums.PreviewPane.None);
            
            CommandBindings = new CommandBindingCollection();
            // Register a handler for the global Paste command so we can check the clipboard and embed inline images
            CommandBinding cb = new CommandBinding(ApplicationCommands.Paste, OnPaste, CanPaste);
            // The binding is kept in CommandBindings for the view and also registered at class
            // level for this type. Pastes inside the editor reach DoPaste through PasteOverride
            // instead.
            CommandBindings.Add(cb);
            CommandManager.RegisterClassCommandBinding(typeof(QuavaVex.ViewModels.ComposeMailViewModel), cb);
            // Auto-save stays off until CreateSnapshotIfNeeded takes a baseline.
            SnapshotCreated = false;
            // The editor handler accepts drops and script calls and embeds images. The
            // attachments-list handler only adds attachments.
            EditorDropHandler = new AttachAndEmbedDropHandler(this);
            AttachmentsListDropHandler = new AttachDropHandler(this);
            
            // The address collections are created after SetComposeMailMessage has run.
            // CollectionChanged on each one triggers an auto-save. Only these instances are
            // hooked, so a collection assigned later through a property setter raises no
            // auto-save.
            _toRecipientsAddressControl = new ObservableCollection<AddressData>();
            _ccRecipientsAddressControl = new ObservableCollection<AddressData>();
            _bccRecipientsAddressControl = new ObservableCollection<AddressData>();
            
            _toRecipientsAddressControl.CollectionChanged += OnRecipientsChanged;
            _ccRecipientsAddressControl.CollectionChanged += OnRecipientsChanged;
            _bccRecipientsAddressControl.CollectionChanged += OnRecipientsChanged;

            // Starts loading the address book typeaheads that SendToSuggestions later reads from
            // EmailModel.
            Models.EmailModel.Instance.StartLoadingAddressBookTypeaheads();
        }

        #region Expanded/Collapsed members

        public bool HasExtras
        {
            get
            {
                // Read from the preferences on every access and true by default. It sets the
                // extras column width and adds "&extras" to the editor URL.
                return Models.PrefCache.Instance.GetPref("TestConfig.ShowExtras", true, true);
            }
        }

        public GridLength ExpandColumnLength
        {
            get
            {
                // Hidden extras give a zero-width column; otherwise the column is 15 pixels wide.
                if (!HasExtras)
                {
                    return new GridLength(0, GridUnitType.Pixel);
                }

                return new GridLength(15, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Turned on by OnProgressChanged during an upload and turned off by HandleSendError.
        /// </summary>
        public bool ShowProgress
        {
            get
            {
                return showProgress;
            }
            private set
            {
                SetProperty(ref showProgress, value);
            }
        }

        public int UploadProgressPercentage
        {
            get
            {
                return uploadProgressPercentage;
            }
            private set
            {
                SetProperty(ref uploadProgressPercentage, value);
            }
        }

        /// <summary>
        /// Set by SetFields for a recovered auto-save. CanClose then treats the message as changed
        /// even when it matches the snapshot.
        /// </summary>
        private bool AutoSaveRecovery { get; set; }

        /// <summary>
        /// The last draft-save continuation. OnCommand and the discard path in CanClose await it,
        /// and TriggerAutoSave waits on it before a retry.
        /// </summary>
        private Task WrapUpAutoSaveTask { get; set; }

        #endregion Expanded/Collapsed members

        #region async save members

        /// <summary>
        /// Set once when an edit arrives during a save, so only one retry is scheduled. It is
        /// cleared when the save finishes or finds nothing to save.
        /// </summary>
        private bool AutoSaveTriggeredWhileSaving
        {
            get
            {
                lock (autoSaveLock)
                {
                    return autoSaveTriggered;
                }
            }
            set
            {
                lock (autoSaveLock)
                {
                    autoSaveTriggered = value;
                }
            }
        }

        /// <summary>
        /// True from the moment an auto-save starts checking for changes until its continuation
        /// ends. While it is set, a new trigger schedules a retry instead of a second save.
        /// </summary>
        private bool SaveInProgress
        {
            get
            {
                lock (saveInProgressLock)
                {
                    return saveInProgress;
                }
            }
            set
            {
                lock (saveInProgressLock)
                {
                    saveInProgress = value;
                }
            }
        }

        public bool DraftSaved
        {
            get
            {
                return draftSaved;
            }
            // Also raises ComposeMailTitle, because the title switches to its saved form while
            // this is true.
            private set
            {
                SetProperty(ref draftSaved, value);
                OnPropertyChanged("ComposeMailTitle");
            }
        }

        #endregion async save members

        #region Drag and Drop

        // Primary drag/drop handler. Handles most drag types and accepts JS interop.
        public AttachAndEmbedDropHandler EditorDropHandler { get; private set; }

        // Special case handler for controls that need a restrictive handler (e.g. the attachments list)
        public GongSolutions.Wpf.DragDrop.IDropTarget AttachmentsListDropHandler { get; private set; }

        #endregion Drag and Drop

        #region Clipboard

        // Provides a way to override paste handling (e.g. The main TinyMCE editor
        // needs to call DoPaste() directly in order to check for image data)
        public CommandBindingCollection CommandBindings
        {
            get;
            private set;
        }

        #endregion Clipboard

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            private set
            {
                SetProperty(ref isBusy, value);
            }
        }

        public bool IsEditorReady
        {
            get
            {
                return isEditorReady;
            }
            // Only a real change runs InsertPendingText, and that call does nothing while the flag
            // is false. Text buffered by Insert is therefore written as soon as the editor reports
            // ready.
            set
            {
                if (SetProperty(ref isEditorReady, value))
                {
                    InsertPendingText();
                }
            }
        }

        /// <summary>
        /// Baseline captured by CreateSnapshotIfNeeded. CanClose compares the current content
        /// against it to decide whether to prompt.
        /// </summary>
        private IMailData MessageSnapshot { get; set; }

        /// <summary>
        /// Set once a baseline has been requested. TriggerAutoSave does nothing while this is
        /// false, and SetFields resets it after loading new content.
        /// </summary>
        private bool SnapshotCreated { get; set; }

        public bool HasSignatures
        {
            get
            {
                // A null Signatures collection counts as having none.
                return Signatures != null && Signatures.Count > 0;
            }
        }

        public ObservableCollection<Models.Email.MailSignature> Signatures
        {
            get
            {
                return Models.EmailModel.Instance.Signatures;
            }
        }

        public string DraftUid {get;set;}

        private string DefaultSignature
        {
            // Content of the default signature, or an empty string when none is set. It is passed
            // to SetComposeMailMessage.
            get
            {
                if (Models.EmailModel.Instance.DefaultSignature != null)
                {
                    return Models.EmailModel.Instance.DefaultSignature.Content;
                }
                return string.Empty;
            }
        }

        public MailSettings Settings { get; private set; }

        public Visibility BccButtonVisible
        {
            get
            {
                return bccButtonVisible;
            }
            set
            {
                SetProperty(ref bccButtonVisible, value);
            }
        }

        public int CcColumnSpan
        {
            get
            {
                return ccColumnSpan;
            }
            set
            {
                SetProperty(ref ccColumnSpan, value);
            }
        }

        public Visibility BccLabelVisible
        {
            get
            {
                return bccLabelVisible;
            }
            set
            {
                SetProperty(ref bccLabelVisible, value);
            }
        }

        public Visibility BccFieldVisible
        {
            get
            {
                // Visible only in the old text-field mode after ShowBcc. BccAddressControlVisible
                // is the counterpart for the new control, so only one Bcc editor shows at a time.
                if (!usingNewAddressControl && bccFieldVisible == Visibility.Visible)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
            set
            {
                SetProperty(ref bccFieldVisible, value);
            }
        }

        public Visibility BccAddressControlVisible
        {
            get
            {
                if (usingNewAddressControl && bccAddressControlVisible == Visibility.Visible)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
            set
            {
                SetProperty(ref bccAddressControlVisible, value);
            }
        }

        public bool UsingNewAddressControl
        {
            get
            {
                return usingNewAddressControl;
            }
            set
            {
                SetProperty(ref usingNewAddressControl, value);
            }
        }

        /// <summary>
        /// Read by every InternalPrepareMailData call. The setter raises no change notification.
        /// </summary>
        public bool ExpandGroupsOnSend
        {
            get
            {
                return _expandGroupsOnSend;
            }
            set
            {
                _expandGroupsOnSend = value;
            }
        }

        /// <summary>
        /// Attaching is blocked only while a send is under way.
        /// </summary>
        private bool CanAttachFiles()
        {
            return !IsSending;
        }

        private bool IsSending
        {
            get
            {
                return isSending;
            }
            set
            {
                // A change refreshes the command states, so attach and detach follow the sending
                // state.
                if (SetProperty(ref isSending, value))
                {
                    RefreshButtonStates();
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                SetProperty(ref isVisible, value);
            }
        }

        private static Converters.StringListToDelimitedStringConverter EmailListConverter
        {
            get
            {
                return emailListConverter;
            }
        }

        public bool PlainTextMode
        {
            get
            {
                return plainTextMode;
            }
            set
            {
                SetProperty(ref plainTextMode, value);
            }
        }

        public List<InlineImage> LastInsertedImages
        {
            get
            {
                return lastInsertedImages;
            }
        }

        public Dictionary<string, string> InlineImages
        {
            get
            {
                return inlineImages;
            }
        }

        /// <summary>
        /// A value of the source email's Id or null if there is no source (e.g. new mail, mailto, etc)
        /// </summary>
        public string SourceId{get;set;}

        /// <summary>
        /// Convenience property that we use to reflect the state of whether there are any
        /// attachments to remove from the attachments list.
        /// </summary>
        public bool CanDetachFiles
        {
            get
            {
                // Raised again on attachment changes and from RefreshButtonStates.
                return !IsSending && Attachments.Count > 0;
            }
        }

        /// <summary>
        /// We bind this to the message Attachments list and use it for updating our display and state
        /// (e.g. PlainText CC text, observable property, etc) that need to change in response to changes
        /// in the message list.
        /// </summary>
        public ObservableCollection<IAttachmentInfo> Attachments
        {
            get
            {
                return attachments;
            }
        }

        /// <summary>
        /// Every add, remove or replace in the attachment list re-announces the size and limit
        /// properties. DisplayMailSize is raised before the colour and error properties, so a
        /// binding that re-reads it refreshes _mailSize before AttachmentsOverLimit runs.
        /// </summary>
        void Attachments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(() => DisplayMailSize);
            OnPropertyChanged(() => AtachmentMessageColor);
            OnPropertyChanged(() => AtachmentShowError);
            OnPropertyChanged(() => CanDetachFiles);
        }

        /// <remarks>
        /// Updates the _bodyAndImageSize member and dynamic properties (currently MailSize, DisplayMailSize.
        /// This handles both cases (normal and missing image data)
        /// </remarks>
        public void AdjustMailSizeFromJavascriptCallback(string messageBody)
        {
            // The size is the character count of the cleaned body plus the byte size of every
            // inline image, divided by 1,000,000. For a 200,000-character body and one
            // 800,000-byte image, that gives (200,000 + 800,000) / 1,000,000 = 1.0 MB. Cleaning
            // also rebuilds InlineImages, so this runs under the same lock that
            // InternalPrepareMailData takes.
            double size;
            lock (inlineImages)
            {
                size = (CleanupBodyAndUpdateInlineImages(messageBody)).Length;
                if (InlineImages != null)
                {
                    foreach (KeyValuePair<string, string> inlineImage in InlineImages)
                    {
                        // An image that cannot be turned into an attachment adds nothing, because
                        // of the null-conditional fallback to 0.
                        LocalAttachment attachment = LocalAttachment.CreateFromInlineImage(inlineImage.Value, inlineImage.Key);
                        size += (attachment?.Size ?? 0);
                    }
                }
            }
            size /= 1000000.0;
            // Notifications are raised only when the size actually changed.
            if (_bodyAndImageSize != size)
            {
                _bodyAndImageSize = size;
                OnPropertyChanged(() => MailSize);
                OnPropertyChanged(() => DisplayMailSize);
            }
        }

        /// <summary>
        /// Reads the editor content asynchronously and computes the size in a continuation of that
        /// script task.
        /// </summary>
        public void AdjustMailSize(long count)
        {
            Task<JavascriptResponse> jsTask = GetEditorContentAsync();
            if (jsTask != null)
            {
                jsTask.ContinueWith(t =>
                {
                    JavascriptResponse response = t.Result;
                    // A failed script response contributes its Message, a successful one its
                    // Result as text, and a missing response a null body.
                    string messageBody = response?.Success == false ? response.Message : response?.Result != null ? ((object)response.Result).ToString() : null;
                    AdjustMailSizeFromJavascriptCallback(messageBody);
                });
            }
        }

        public double MailSize
        {
            get
            {
                // Sums the attachment sizes in megabytes and adds the body-plus-inline size.
                // Attachments of 1,500,000 and 2,500,000 bytes with _bodyAndImageSize 0.2 give 1.5
                // + 2.5 + 0.2 = 4.2, which DisplayMailSize shows as "4.2 MB". The total is also
                // stored in _mailSize for AttachmentsOverLimit.
                _mailSize = 0;
                if (attachments != null)
                {
                    foreach (IAttachmentInfo attachment in attachments)
                    {
                        if (attachment != null)
                        {
                            _mailSize += (attachment.Size / 1000000.0); // Change bytes to megabytes
                        }
                    }
                    _mailSize += _bodyAndImageSize;
                }
                return _mailSize;
            }
        }

        public string DisplayMailSize
        {
            get
            {

                return string.Format("{0:0.0} MB", MailSize);

            }
        }

        public bool AttachmentsOverLimit()
        {
            // Over the limit only when the stored size is greater than 25 MB; exactly 25.0 still
            // passes. For example, 24.0 MB of attachments plus a 1.5 MB body gives 25.5, which
            // turns the size red and shows the error.
            return (25d < _mailSize);
        }

        public Brush AtachmentMessageColor
        {
            get
            {
                if (AttachmentsOverLimit())
                {
                    return Brushes.Red;
                }
                return Brushes.Black;
            }
        }

        public Visibility AtachmentShowError
        {
            get
            {
                if (AttachmentsOverLimit())
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public ComposeMailOption ComposeOption
        {
            get
            {
                return composeOption;
            }
            set
            {
                SetProperty(ref composeOption, value);
            }
        }

        /// <summary>
        /// A reference or copy of the message we are replying to or forwarding. Can be null for Compose Mail.
        /// </summary>
        public IReadMailInfo ParentMessage { get; set; }

        public string PlainTextBody
        {
            get
            {
                return plainTextBody;
            }
            set
            {
                // Only a real change recomputes HasMessageBody, and at most one trailing line
                // break is ignored. "Hi\r\n" and "Hi\n" count as "Hi", and "\r\n" alone counts as
                // empty. "Hi\r\n\r\n" keeps one break, so it still has a body.
                if (SetProperty(ref plainTextBody, value))
                {
                    string bodyTextTrimmed = value;

                    // If the editor content ends with a trailing newline
                    // (that it is not data), ignore it.
                    if (!string.IsNullOrEmpty(bodyTextTrimmed))
                    {
                        int lastIndex = bodyTextTrimmed.Length - 1;

                        if (bodyTextTrimmed.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                        {
                            bodyTextTrimmed = bodyTextTrimmed.Substring(0, bodyTextTrimmed.Length - Environment.NewLine.Length);
                        }
                        else if (bodyTextTrimmed.LastIndexOf(Convert.ToChar(10)) == lastIndex)
                        {
                            bodyTextTrimmed = bodyTextTrimmed.Substring(0, lastIndex);
                        }
                    }

                    HasMessageBody = !string.IsNullOrEmpty(bodyTextTrimmed);
                }
            }
        }

        public bool HasMessageBody
        {
            get
            {
                return hasMessageBody;
            }
            set
            {
                if (SetProperty(ref hasMessageBody, value))
                {
                    RefreshButtonStates();
                }
            }
        }


        public Action CloseViewAction { get; set; }

        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                // Only a real change refreshes the command states and triggers an auto-save.
                if (SetProperty(ref subject, value))
                {
                    RefreshButtonStates();
                    TriggerAutoSave();
                }
            }
        }

        public string SendTo
        {
            get
            {
                return sendTo;
            }
            set
            {
                // In the new-control mode, the parsed list replaces the To control's contents,
                // each entry normalized. The sendTo field is not touched, so the getter returns
                // the value last stored in text-field mode. Clearing and each add raise
                // CollectionChanged, and each raise triggers an auto-save.
                if (UsingNewAddressControl)
                {
                    IEnumerable<string> recipients = new List<string>();
                    List<string> recipientsList = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as List<string>;

                    // The To Recipients AddressControl property is THE reference for 
                    // the recipients list.  The actual current recipients are displayed
                    // and maintained in the AddressControl.
                    ToRecipientsAddressControl.Clear();
                    foreach (string recipient in recipientsList)
                    {
                        ToRecipientsAddressControl.Add(new Controls.AddressData(QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(recipient)));
                    }
                }
                else if (SetProperty(ref sendTo, value, "SendTo"))
                {
                    // Text-field mode: only a real change re-parses the string into ToRecipients
                    // and normalizes each entry in place.
                    ToRecipients = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as IList<string>;
                    ConvertScreenNamesToFullEmailAddresses(ToRecipients);
                }

                // Runs in both modes so the send and attach states follow the recipient change.
                RefreshButtonStates();
            }
        }

        public string CopyTo
        {
            get
            {
                return copyTo;
            }
            set
            {
                // Same flow as SendTo, applied to the Cc control or to CcRecipients.
                if (UsingNewAddressControl)
                {
                    IEnumerable<string> recipients = new List<string>();
                    List<string> recipientsList = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as List<string>;

                    // The To Recipients AddressControl property is THE reference for 
                    // the recipients list.  The actual current recipients are displayed
                    // and maintained in the AddressControl.
                    CcRecipientsAddressControl.Clear();
                    foreach (string recipient in recipientsList)
                    {
                        CcRecipientsAddressControl.Add(new Controls.AddressData(QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(recipient)));
                    }
                }
                else if (SetProperty(ref copyTo, value))
                {
                    CcRecipients = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as IList<string>;
                    ConvertScreenNamesToFullEmailAddresses(CcRecipients);
                }

                RefreshButtonStates();
            }
        }

        public string Bcc
        {
            get
            {
                return bcc;
            }
            set
            {
                // Same flow as SendTo, applied to the Bcc control or to BccRecipients.
                if (UsingNewAddressControl)
                {
                    IEnumerable<string> recipients = new List<string>();
                    List<string> recipientsList = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as List<string>;

                    // The To Recipients AddressControl property is THE reference for 
                    // the recipients list.  The actual current recipients are displayed
                    // and maintained in the AddressControl.
                    BccRecipientsAddressControl.Clear();
                    foreach (string recipient in recipientsList)
                    {
                        BccRecipientsAddressControl.Add(new Controls.AddressData(QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(recipient)));
                    }
                }
                else if (SetProperty(ref bcc, value))
                {
                    BccRecipients = EmailListConverter.ConvertBack(value, null, null, CultureInfo.InvariantCulture) as IList<string>;
                    ConvertScreenNamesToFullEmailAddresses(BccRecipients);
                }

                RefreshButtonStates();
            }
        }

        public IList<string> ToRecipients
        {
            get;
            private set;
        }

        public String ToAddressControlSearchText
        {
            get
            {
                return _toAddressControlSearchText;
            }
            set
            {
                _toAddressControlSearchText = value;
            }
        }

        public String CcAddressControlSearchText
        {
            get
            {
                return _ccAddressControlSearchText;
            }
            set
            {
                _ccAddressControlSearchText = value;
            }
        }

        public String BccAddressControlSearchText
        {
            get
            {
                return _bccAddressControlSearchText;
            }
            set
            {
                _bccAddressControlSearchText = value;
            }
        }

        public ObservableCollection<Controls.AddressData> ToRecipientsAddressControl
        {
            get
            {
                return _toRecipientsAddressControl;
            }
            set
            {
                _toRecipientsAddressControl = value;
            }
        }
        public ObservableCollection<Controls.AddressData> CcRecipientsAddressControl
        {
            get
            {
                return _ccRecipientsAddressControl;
            }
            set
            {
                _ccRecipientsAddressControl = value;
            }
        }
        public ObservableCollection<Controls.AddressData> BccRecipientsAddressControl
        {
            get
            {
                return _bccRecipientsAddressControl;
            }
            set
            {
                _bccRecipientsAddressControl = value;
            }
        }

        public IList<string> CcRecipients
        {
            get;
            private set;
        }

        public IList<string> BccRecipients
        {
            get;
            private set;
        }

        public string SelectedSendTo
        {
            get;
            set;
        }

        public string SelectedCopyTo
        {
            get;
            set;
        }

        public string SelectedBcc
        {
            get;
            set;
        }

        public BrowserControl Editor
        {
            get;
            private set;
        }

        public Action<bool>  ExpandExtras
        {
            get;
            private set;
        }
        
        public void SetEditor(BrowserControl inEditor)
        {
            // Must run before any command that executes script, since those dereference Editor.
            // The drop handler serves as the browser's drag handler, which records dragged paths,
            // and as the script object "EditorHost" that the page calls back into.
            Editor = inEditor;

            // Handle paste override in the CefSharp editor. The CommandBinding we have added to the ViewModel
            // doesn't propagate to the browser, because it's not part of the same visual hierarchy.
            // Drag and drop will get handled by the JavaScript interop if we set a drag handler.
            Editor.PasteOverride += DoPaste;
            Editor.SetDragHandler(EditorDropHandler);
            Editor.RegisterJsObject("EditorHost", EditorDropHandler);
        }

        public void SetExpandExtras(Action<bool>  inExpander)
        {
            ExpandExtras = inExpander;
        }

        /// <summary>
        /// Detaches the paste override before dropping the reference. Commands that run script need
        /// SetEditor again after this.
        /// </summary>
        public void ClearEditor()
        {
            if (Editor != null)
            {
                Editor.PasteOverride -= DoPaste;
                Editor = null;
            }
        }

        /// <summary>
        /// Rebuilds the editor start URL from the given content and raises ComposeMailString so the
        /// view can reload the editor. PlainTextBody is set only when prefix or message has text.
        /// With both, its text is "prefix&lt;br&gt;message"; with one, just that one; with neither,
        /// the previous value stays.
        /// </summary>
        public void SetComposeMailMessage(
            string prefix = "",
            string message = "",
            string signature = "",
            bool quoteMessage = true,
            bool reEdit = false,
            bool isMailto = false,
            string template = null,
            bool setUnEditable = false)
        {
            if (!string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(message))
            {
                PlainTextBody = Util.TextFilter.Instance.HtmlToText(prefix + "<br>" + message);
            }
            else if (!string.IsNullOrWhiteSpace(prefix))
            {
                PlainTextBody = Util.TextFilter.Instance.HtmlToText(prefix);
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                PlainTextBody = Util.TextFilter.Instance.HtmlToText(message);
            }

            string quote = null;

            // The quote flag is "True" only when quoting is requested, the blue-bar reply style is
            // on, and a message exists. A reply with an empty body therefore gets "False".
            if (quoteMessage &&
                Models.MailSettings.Instance.ReplyQuoteStyleBlueBar &&
                !string.IsNullOrEmpty(message))
            {
                quote = "True";
            }
            else
            {
                quote = "False";
            }

            // The wrapper div is removed only from the copy that goes into the URL. PlainTextBody
            // above was computed from the message as passed in.
            message = Util.TextFilter.Instance.RemoveLANRAVEXMsgWrapperDiv(message);

            // Explicitly encode the content. CEF can handle this OK so we update them here.
            _composeMailString = string.Format(urlFormat,
                      Util.TextFilter.Instance.EncodeUriComponent(prefix),
                      Util.TextFilter.Instance.EncodeUriComponent(message),
                      quote,
                      reEdit ? "True" : "False",
                      Util.TextFilter.Instance.EncodeUriComponent(signature),
                      isMailto ? "True" : "False",
                      Util.TextFilter.Instance.EncodeUriComponent(Models.MailSettings.Instance.FontCSS));

            // Optional parts follow the formatted URL in this order: a template, "&extras" when
            // HasExtras is true, and "&setUnEditable" when SetFields stripped editable prefixes.
            if (!string.IsNullOrEmpty(template))
            {
                _composeMailString += "&template=" + Util.TextFilter.Instance.EncodeUriComponent(template);
            }

            if (HasExtras)
            {
                _composeMailString += "&extras";
            }

            if (setUnEditable)
            {
                _composeMailString += "&setUnEditable";
            }

            OnPropertyChanged(() => ComposeMailString);
        }

        /// <summary>
        /// Bound by the view as the editor start URL. SetComposeMailMessage announces its changes.
        /// </summary>
        public string ComposeMailString
        {
            get
            {
                return _composeMailString;
            }
        }

        #region Email Address Group

        public string SendToKeyword
        {
            get
            {
                return sendToKeyword;
            }
            set
            {
                sendToKeyword = value;
                UpdateEmailSuggesstionList(value.Trim(), SelectedSendTo, sendToKeyword, null);
            }
        }

        public string CopyToKeyword
        {
            get
            {
                return copyToKeyword;
            }
            set
            {
                copyToKeyword = value;
                UpdateEmailSuggesstionList(value.Trim(), SelectedCopyTo, copyToKeyword, null);
            }
        }

        public string BccKeyword
        {
            get
            {
                return bccKeyword;
            }
            set
            {
                bccKeyword = value;
                UpdateEmailSuggesstionList(value.Trim(), SelectedBcc, bccKeyword, null);
            }
        }

        public ObservableCollection<string> SendToSuggestions
        {
            get
            {
                // Created from EmailModel on first read. ResetSendToSuggestions drops it and
                // raises the change, so the next read builds a new collection.
                if (_sendToSuggestions == null)
                {
                    _sendToSuggestions = Models.EmailModel.Instance.CreateObservableAddressBookEmailTypeahead();
                }
                return _sendToSuggestions;
            }
        }
        public void ResetSendToSuggestions()
        {
            _sendToSuggestions = null;
            OnPropertyChanged(() => SendToSuggestions);
        }

        #endregion Email Address Group

        #region Compose Title

        /// <summary>
        ///  Pattern: Write Mail[ - Saved]
        ///  By doing this, the string shown in the window title will be translatable
        /// </summary>
        public string ComposeMailTitle
        {
            get
            {
                string s = string.Empty;
                // Empty while no screen name is active. Otherwise it uses the saved or unsaved
                // resource format with the screen name, depending on DraftSaved.
                if (!string.IsNullOrEmpty(Models.UserAccount.ActiveScreenname))
                {
                    if (DraftSaved)
                    {
                        s = string.Format(Properties.Resources.ComposeMailTitleStatusSaved, Models.UserAccount.ActiveScreenname);
                    }
                    else
                    {
                        s = string.Format(Properties.Resources.ComposeMailTitle, Models.UserAccount.ActiveScreenname);
                    }
                }

                return s;
            }
            set
            {
                _composeTitle = value;
                OnPropertyChanged("ComposeMailTitle");
            }
        }

        #endregion Compose Title

        #region Question C Commands

        public ICommand SendNowCommand { get; set; }

        public ICommand SendLaterCommand { get; set; }

        public ICommand OpenAddressBookCommand { get; set; }

        public ICommand PrintCommand { get; set; }

        public ICommand ToggleWindowExpansion { get; set; }

        public ICommand ToggleExpandCommand { get; set; }

        public ICommand SelectFilesToAttachCommand { get; set; }

        public ICommand SelectFilesToDetachCommand { get; set; }

        public ICommand RunSpellCheckCommand { get; set; }

        public ICommand RemoveSelectedAttachmentsCommand { get; set; }

        public ICommand RemoveAllAttachmentsCommand { get; set; }

        public ICommand ManageSignaturesCommand { get; set; }

        public ICommand ApplySignatureCommand { get; set; }

        public ICommand SelectImageSourceCommand { get; set; }

        public ICommand AlignLeftCommand { get; set; }

        public ICommand AlignRightCommand { get; set; }

        public ICommand AlignCenterCommand { get; set; }

        public ICommand InsertImagesCommand { get; set; }

        public ICommand SetTextBackgroundColorCommand { get; set; }

        public ICommand BoldCommand { get; set; }

        public ICommand ItalicsCommand { get; set; }

        public ICommand UnderlineCommand { get; set; }

        public ICommand InsertHyperlinkCommand { get; set; }

        public ICommand InsertPictureCommand { get; set; }

        public ICommand InsertTextFileCommand { get; set; }

        public ICommand UndoCommand { get; set; }

        public ICommand RedoCommand { get; set; }

        public ICommand ShowBccCommand { get; private set; }

        public ICommand SetUpSignaturesCommand { get; private set; }

        public ICommand InsertSignatureCommand { get; private set; }

        public ICommand PasteCommand { get; private set; }

        public ICommand EditorReadyCommand { get; private set; }

        public ICommand OpenAttachmentCommand { get; private set; }

        public ICommand LocateAttachmentCommand { get; private set; }

        #endregion Question C Commands

        #region Find Auto Correctd Email Addresses Group

        /// <summary>
        /// Returns true when there are balid recipients that were corrected to a valid emple address. We use this to determine whether to display the alert about the corrections.
        /// </summary>
        /// <param name="summary">An out param containing a dictionary of the auto corrections that have been performed.</param>
        /// <returns></returns>
        public bool HasAutoCorrections(out Dictionary<Enums.EmailAddressAutoCorrectAction, EmailAddressAutoCorrectCount> summary)
        {
            // Adds one entry for each correction action, other than NoAction, that at least one
            // recipient shows. Counts run across the To, Cc and Bcc controls and are split into
            // address book entries and typed entries. Because HasFlag is used, an address with two
            // action flags counts under both. For example, one typed address flagged A and B plus
            // one address book entry flagged A give A = {AddressBook 1, ManualEntry 1} and B =
            // {AddressBook 0, ManualEntry 1}.
            summary = new Dictionary<Enums.EmailAddressAutoCorrectAction, EmailAddressAutoCorrectCount>();

            foreach (Enums.EmailAddressAutoCorrectAction action in Enum.GetValues(typeof(Enums.EmailAddressAutoCorrectAction)))
            {
                // NoAction is skipped; if its value is zero, HasFlag would match every address.
                if (action == Enums.EmailAddressAutoCorrectAction.NoAction)
                {
                    // SKip testing for NoAction addresses
                    continue;
                }

                int addressBook =
                    ToRecipientsAddressControl.Count(
                        address => address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true) +
                    CcRecipientsAddressControl.Count(
                        address => address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true) +
                    BccRecipientsAddressControl.Count(
                        address => address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true);

                int manualEntry =
                    ToRecipientsAddressControl.Count(
                        address => !address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true) +
                    CcRecipientsAddressControl.Count(
                        address => !address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true) +
                    BccRecipientsAddressControl.Count(
                        address => !address.IsInAddressBook && address.CorrectionPerformed.HasFlag(action) == true);

                // Actions that no recipient triggered are left out, so an empty summary means no
                // corrections and the method returns false.
                if (manualEntry > 0 || addressBook > 0)
                {
                    summary[action] = new EmailAddressAutoCorrectCount()
                    {
                        Action = action,
                        AddressBook = addressBook,
                        ManualEntry = manualEntry
                    };
                }
            }

            return summary.Count > 0;
        }

        #endregion Find Auto Correctd Email Addresses Group

        #region Compose Mail Utitilities Group

        private string LoadMailTemplate()
        {
            string template = null;
            // The preference picks one of four built-in HTML templates by key. Any other non-empty
            // value is used as template markup itself, and an empty value passes null on. Whatever
            // is chosen goes through ConvertTemplate before it is returned.
            string editArea = Models.PrefCache.Instance.GetPref("TestConfig.MailEditContent", string.Empty, true);
            switch (editArea)
            {
                // A fixed-width table of non-editable cells around one editable body cell. Its
                // class names are the ones that _restoreMceEditable looks for.
                case "stationery":
                    template = "\r\n<div class=\"divTable mceNonEditable\"  style=\"width: 528px; height: 100%; margin: auto;\"><div class=\"divTableBody mceNonEditable\">\r\n" +
                                  "    <div class=\"divTableRow mceNonEditable\">\r\n" +
                                  "      <div class=\"divTableCell mceNonEditable\" ><img src=\"https://cdn.desktop.example/cdn/mailextras/stationery/images/tpsreport-head1.gif\" width=\"528\" height=\"105\"></div>\r\n" +
                                  "    </div>\r\n" +
                                  "    <div class=\"divTableRow mceNonEditable\">\r\n" +
                                  "      <div class=\"divTableCell mceNonEditable\"  style=\"margin: auto; background-image: url('https://cdn.desktop.example/cdn/mailextras/stationery/images/tpsreport-bodybk.gif'); background-repeat:no-repeat;\">\r\n" +
                                  "        <div class=\"divTable mceNonEditable\"  style=\"width: 430px; margin: auto;\"><div class=\"divTableBody mceNonEditable\">\r\n" +
                                  "          <div class=\"divTableRow mceNonEditable\">\r\n" +
                                  "            <div class=\"divTableCell mceNonEditable\"  style=\"height: 450px; background-repeat:no-repeat;\"><div comp_role=\"body\" class=\"mceEditable\" style=\"font-family:Times, Serif; font-size:12pt; color:#000000; height:100%;\">Personalize your message here....</div></div>\r\n" +
                                  "          </div>\r\n" +
                                  "        </div></div></div>\r\n" +
                                  "    </div>\r\n" +
                                  "    <div class=\"divTableRow mceNonEditable\">\r\n" +
                                  "      <div class=\"divTableCell mceNonEditable\" ><img src=\"https://cdn.desktop.example/cdn/mailextras/stationery/images/tpsreport-footer.gif\" width=\"528\" height=\"35\"></div>\r\n" +
                                  "    </div>\r\n" +
                                  "  </div></div>";
                    break;
                // "tile" and "stretch" differ only in background sizing and body height: "stretch"
                // adds background-size: cover and 100% height, while "tile" uses 80%.
                case "tile":
                    template = @"
<html>
<head>
<title>LANRAVEX Background</title>
<meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">

</head>
<body unselectable=on topmargin=""0"" leftmargin=""0"" rightmargin=""0"" bottommargin=""0"" style=""background-image: url('https://cdn.desktop.example/cdn/toolbar/icons/sprite_128.png'); min-height:100%"">
<div comp_role=""body"" contentEditable=""true"" style=""height: 80%;"">
</table>
</body>
</html>";
                    break;
                case "stretch":
                    template = @"
<html>
<head>
<title>LANRAVEX Background</title>
<meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">

</head>
<body unselectable=on topmargin=""0"" leftmargin=""0"" rightmargin=""0"" bottommargin=""0"" style=""background-image: url('https://cdn.desktop.example/cdn/toolbar/icons/sprite_128.png'); background-size: cover; min-height:100%"">
<div comp_role=""body"" contentEditable=""true"" style=""height: 100%;"">
</table>
</body>
</html>";
                    break;
                // Inserts a non-editable span holding a link to a sound file.
                case "sound":
                    template = @"
<span class=""mceNonEditable"">
<a href=""https://cdn.desktop.example/cdn/sounds/Base/Celebrity/Chewbacca_mail.mp3"">►</a>
<!--
embed works in compose but does not send
<embed height=""55"" width=""220""src='https://cdn.desktop.example/cdn/sounds/Base/Celebrity/Chewbacca_mail.mp3' autostart='false' loop='false' type='audio/mpeg' /> 

audio controls / source works in compose but does not send
<audio controls>
  <source src=""https://cdn.desktop.example/cdn/sounds/Base/Celebrity/Chewbacca_mail.mp3"" type=""audio/mpeg"">
</audio>
-->
</span>";
                    break;

                default:
                    if (!string.IsNullOrEmpty(editArea))
                    {
                        template = editArea;
                    }
                    break;
            }
            return Util.TextFilter.Instance.ConvertTemplate(template);
        }

        private void InsertPendingText()
        {
            // Called when the editor turns ready and by EditorReadyCommand. It writes the buffered
            // text once and clears it, so a second call does nothing.
            if (IsEditorReady && !string.IsNullOrEmpty(_pendingText))
            {
                Insert(_pendingText);
                _pendingText = null;
            }
        }

        private void OnRecipientsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset in the three recipient lists counts as an edit for
            // auto-save.
            TriggerAutoSave();
        }

        private bool HasUnsavedChanges(out IMailData draft)
        {
            // Reads the current editor content as a snapshot, skipping the attachment file checks,
            // and compares it with lastSaved. The result is false while no baseline exists. The
            // draft is handed back so the caller saves exactly what was compared.
            draft = PrepareMailData(GetEditorContentAsync(), snapshot: true);
            return draft != null ? AreSnapshotsDifferent(lastSaved, draft) : false;
        }

        #region Compose Mail Autosave Group

        /// <summary>
        /// Called after every edit. It first queues a mail size refresh. Then, if auto-save is
        /// enabled, nothing is being sent, a baseline exists and the object is not disposed, it
        /// either schedules a retry behind a running save or restarts a debounce delay. With a 5000
        /// ms interval, edits at 0 ms and 3000 ms cancel the first delay and save once at 8000 ms.
        /// The isSaving flag only adds a log line on retries.
        /// </summary>
        public void TriggerAutoSave(bool isSaving = false)
        {
            _mailSizeUpdateLimiter?.ApplyChange(++_counter, AdjustMailSize, false);

            if (Models.MailSettings.Instance.AutoSaveDraft)
            {
                if (!IsSending && SnapshotCreated && !disposed)
                {
                    // Captured here on the calling thread so the retry and save-result
                    // continuations come back to the UI. The calling thread must have a
                    // synchronization context.
                    TaskScheduler uiThreadContext = TaskScheduler.FromCurrentSynchronizationContext();
                    if (isSaving)
                    {
                        logger.Warn("Auto save triggered while saving for id: {0}", sessionId);
                    }

                    // While a save is running, the first trigger sets the flag and schedules one
                    // retry. Later triggers do nothing until the flag clears, since the retry
                    // reads the newest content anyway.
                    if (SaveInProgress)
                    {
                        if (!AutoSaveTriggeredWhileSaving)
                        {
                            AutoSaveTriggeredWhileSaving = true;
                            // If the last save continuation is still running, a pool thread waits
                            // up to 10 seconds for it and then retries on the UI thread. On
                            // timeout, or when no continuation is running, the retry comes after
                            // one interval.
                            if (WrapUpAutoSaveTask != null && !WrapUpAutoSaveTask.IsCompleted)
                            {
                                Task.Run(() =>
                                {
                                    logger.Warn("Auto save triggered while saving for id {0}. Waiting up to 10 seconds for current save task to complete", sessionId);
                                    if (WrapUpAutoSaveTask.Wait(10000))
                                    {
                                        this.StartOnUiThread(() => { TriggerAutoSave(isSaving: true); }, true);
                                    }
                                    else
                                    {
                                        logger.Error<string, float>("Save task timed out for id: {0}. Trigger again after {1} seconds", sessionId, (autoSaveInterval / 1000f));

                                        Task.Delay(autoSaveInterval).ContinueWith( 
                                            t => { TriggerAutoSave(isSaving: true); }, 
                                            uiThreadContext);
                                    }
                                });
                            }
                            else
                            {
                                logger.Warn<string, float>("Auto save triggered while saving for id {0}. Wait {1} seconds and trigger", sessionId, (autoSaveInterval / 1000f));

                                Task.Delay(autoSaveInterval).ContinueWith(
                                    t => { TriggerAutoSave(isSaving: true); },
                                    uiThreadContext);
                            }
                        }
                    }
                    else
                    {
                        // Cancelling the previous source ends its pending delay with a Canceled
                        // status. The status check in that delay's continuation then skips the
                        // save.
                        autoSaveCancellation.Cancel(false);
                        autoSaveCancellation = new CancellationTokenSource();

                        // Marks the title as unsaved from the first edit after a save.
                        DraftSaved = false;

                        try
                        {
                            Task.Delay(autoSaveInterval, autoSaveCancellation.Token).ContinueWith(
                                t =>
                                {
                                    try
                                    {
                                        // A disposed view, or a delay that was cancelled by a
                                        // newer edit, skips both the check and the save.
                                        if (!disposed && t.Status == TaskStatus.RanToCompletion)
                                        {
                                            // Set before the content read, so triggers that arrive
                                            // during the check queue a retry instead of starting a
                                            // second save.
                                            SaveInProgress = true;
                                            IMailData draft = null;

                                            if (HasUnsavedChanges(out draft) && draft != null)
                                            {
                                                // Updates the size from the draft body, which also
                                                // rebuilds InlineImages.
                                                AdjustMailSizeFromJavascriptCallback(draft.MessageBody ?? "");
                                                draft.DraftUid = DraftUid;
                                                // The result continuation runs on the UI thread
                                                // through uiThreadContext. It is stored so that
                                                // sending and closing can wait for it.
                                                WrapUpAutoSaveTask =
                                                    Models.EmailModel.Instance.AutoSaveDraft(
                                                        sessionId,
                                                        draft,
                                                        autoSaveCancellation.Token,
                                                        false).ContinueWith(
                                                        async (task) =>
                                                        {
                                                            // task.RanToCompletion doesn't indicate if SavedMessage is not null so we need to check explicitly
                                                            if (task.Status == TaskStatus.RanToCompletion)
                                                            {
                                                                // The task can finish with a null result, so the id
                                                                // and attachment merge check for it explicitly.
                                                                // lastSaved and DraftSaved are still set in that
                                                                // case.
                                                                if (task.Result != null)
                                                                {
                                                                    // The returned id becomes DraftUid for later saves
                                                                    // and for IsMatch, and it is copied to the parent
                                                                    // message.
                                                                    DraftUid = task.Result.Id;

                                                                    if (ParentMessage != null)
                                                                    {
                                                                        ParentMessage.uid = DraftUid;
                                                                    }

                                                                    IEnumerable<IAttachmentInfo> savedAttachments = task.Result.Attachments;
                                                                    // The newly saved object has the full metadata of the draft saved to remote's attachment and inlines. Merge that info back into the local copy with the latest changes.
                                                                    if (savedAttachments != null && Attachments != null)
                                                                    {
                                                                        // Each local attachment is swapped for the saved
                                                                        // entry with the same name, so later saves see the
                                                                        // server metadata. A local "a.pdf" becomes the saved
                                                                        // "a.pdf" entry, while names the save did not return
                                                                        // stay local. Replacing by index keeps the list
                                                                        // order.
                                                                        for (int i = 0; i < Attachments.Count; i++)
                                                                        {
                                                                            if (!Attachments[i].IsRemote)
                                                                            {
                                                                                IAttachmentInfo lookup = savedAttachments.FirstOrDefault(a => a.Name == Attachments[i].Name);
                                                                                if (lookup != null)
                                                                                {
                                                                                    Attachments[i] = lookup;
                                                                                }
                                                                            }
                                                                        }
                                                                    }

                                                                    // Inline entries from the save are sent to the
                                                                    // editor as escaped JSON, so its image URLs can be
                                                                    // refreshed.
                                                                    IEnumerable<IAttachmentInfo> inlines = task.Result.Inlines;
                                                                    if (Editor != null && inlines != null && inlines.Any())
                                                                    {
                                                                        IBrowser browser = Editor.GetBrowser();
                                                                        if (browser != null && browser.MainFrame != null)
                                                                        {
                                                                            await browser.MainFrame.EvaluateScriptAsync("refreshInlineImagesUrls('" + HttpUtility.JavaScriptStringEncode(inlines.ToJson()) + "');");
                                                                        }
                                                                    }
                                                                }

                                                                // The saved draft becomes the new baseline for
                                                                // HasUnsavedChanges.
                                                                lastSaved = draft;

                                                                // Signal to our tabbed window manager that we have a valid save
                                                                DraftSaved = true;
                                                            }

                                                            // Clearing both flags lets the next trigger schedule
                                                            // a normal save.
                                                            AutoSaveTriggeredWhileSaving = false;
                                                            SaveInProgress = false;
                                                        },
                                                        uiThreadContext);
                                            }
                                            else
                                            {
                                                // Nothing changed, so both flags are cleared without
                                                // saving.
                                                AutoSaveTriggeredWhileSaving = false;
                                                SaveInProgress = false;
                                            }
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        // An exception while checking or starting the save clears
                                        // SaveInProgress; the retry flag keeps its value.
                                        logger.Error(ex2, "Error during auto-save");
                                        SaveInProgress = false;
                                    }
                                });
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Error starting delay timer");
                            SaveInProgress = false;
                        }
                    }
                }
            }
        }

        #endregion Compose Mail Autosave Group

        #region Copy Paste Group

        private void DoPaste()
        {
            // Files on the clipboard go to AttachAndEmbed, but only when no image or audio data is
            // present as well. Everything else goes to the browser's own paste, which needs Editor
            // to be set.
            if (Clipboard.ContainsFileDropList() && !Clipboard.ContainsImage() && !Clipboard.ContainsAudio())
            {
                try
                {
                    AttachAndEmbed(Clipboard.GetFileDropList().Cast<string>());
                }
                catch (Exception exp)
                {
                    _logger.Error(exp, "Exception in DoPaste.");
                }
            }
            else
            {
                Editor.BrowserPaste();
            }
        }

        private void OnPaste(object sender, ExecutedRoutedEventArgs e)
        {
            DoPaste();
        }

        private void CanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            // Leaves CanExecute unset when there is no editor, so paste stays disabled until
            // SetEditor runs.
            if (Editor != null)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        #endregion Copy Paste Group

        #region Mail Image Resize Group

        private MailSettings.MailImageOptions PromptForImageOptions()
        {
            // Asks only when no image option has been saved. The PictureQuality dialog, owned by
            // the top child window, is shown through StartOnUiThread, and its selection becomes
            // the result.
            MailSettings.MailImageOptions imageOptions = Models.MailSettings.Instance.GetImageInsertOption();
            if (imageOptions == MailSettings.MailImageOptions.Unset)
            {
                this.StartOnUiThread(() =>
                {
                    Views.PictureQuality pictureQuality = new Views.PictureQuality();
                    pictureQuality.Owner = Util.WindowManager.Instance.TopChildWindow();
                    pictureQuality.ShowDialog();
                    imageOptions = pictureQuality.GetSelectedOption();
                }, true);
            }
            return imageOptions;
        }

        public Task AttachAndEmbed(IEnumerable<string> files)
        {
            // Image files are optimized and inserted inline on a pool thread. Files that are not
            // images are collected and attached in a continuation on the caller's synchronization
            // context, so this must be called from the UI thread. For example, x.png and y.docx
            // become one inline image and one attachment. In plain-text mode the background step
            // is skipped, nonImages stays empty and nothing is attached.
            List<string> nonImages = new List<string>();
            MailSettings.MailImageOptions selectedOptions = Models.MailSettings.Instance.GetImageInsertOption();

            return Task.Run(() =>
            {
                if (!PlainTextMode)
                {
                    List<string> imageList = BuildInlineImagesList(files, nonImages);

                    if (Editor != null && imageList.Count > 0)
                    {
                        var browser = Editor.GetBrowser();
                        if (browser != null && browser.MainFrame != null)
                        {
                            // The editor receives JSON of the content ids and paths in
                            // LastInsertedImages and inserts those images. The script task is not
                            // awaited.
                            Task t1 = browser.MainFrame.EvaluateScriptAsync("insertImages('" + HttpUtility.JavaScriptStringEncode(LastInsertedImages.ToJson()) + "');");
                        }
                    }
                }
            }).ContinueWith(t =>
            {
                AddAttachments(nonImages);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        #endregion Mail Image Resize Group

        internal void CreateSnapshotIfNeeded()
        {
            // Runs once per loaded content, since SetFields resets the flag. The read runs on a
            // pool thread because PrepareMailData blocks for up to 3 seconds on the editor script.
            // The result becomes the close-prompt baseline, and also the auto-save baseline when
            // none exists yet. IsBusy is cleared even if the read throws.
            if (!SnapshotCreated)
            {
                SnapshotCreated = true;
                Task.Run(() =>
                {
                    try
                    {
                        MessageSnapshot = PrepareMailData(GetEditorContentAsync(), snapshot: true);
                        if (lastSaved == null)
                        {
                            lastSaved = MessageSnapshot;
                        }
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });
            }
        }

        public bool CanClose(out bool userCancel)
        {
            // Returns true when the window may close now. Without a ready editor there is nothing
            // to keep, so the auto-saved draft is dropped. Otherwise: no change returns true;
            // Don't Save returns true and discards; Cancel returns false with userCancel set; Save
            // returns false while RequestEditContent(false) saves a draft, and
            // SendLaterEditedContent then closes the window on success.
            if (IsEditorReady == false)
            {
                Models.EmailModel.Instance.CleanUpAutoSavedDraft(sessionId);
                userCancel = false;
                return true;
            }

            IMailData draft = PrepareMailData(GetEditorContentAsync(), snapshot: true);
            if (MessageSnapshot == null)
            {
                // A missing baseline is replaced by an empty container so the comparison can still
                // run.
                MessageSnapshot = Models.EmailModel.CreateMailDataContainer();
            }
            // A recovered auto-save always counts as changed, so the user is asked before it is
            // discarded.
            bool hasChanges = AreSnapshotsDifferent(MessageSnapshot, draft) || AutoSaveRecovery;
            bool showDialogResult = false;
            userCancel = false;

            if (hasChanges)
            {
                string subject = TrimDisplaySubject(Subject);
                string prompt = string.Format(Properties.Resources.ComposeMailCloseWindowPrompt, subject);
                Views.MessageBoxEx.SelectedButton result = Util.DialogHandler.ShowLanravexMessage(Properties.Resources.ComposeMailSaveMailTitle, prompt, "", true, true, "",  "", "", "", false, null, null, false);
                switch (result)
                {
                    case Views.MessageBoxEx.SelectedButton.No:
                        showDialogResult = true;
                        // If we're auto saving it's possible that a save is in progress.
                        // If so and we're discarding we need to cancel the save, wait for it to complete then delete it.
                        if (Models.MailSettings.Instance.AutoSaveDraft)
                        {
                            // The discard waits on a pool thread for any running save to finish
                            // before deleting the auto-saved draft and temp images, so that save
                            // cannot land after the delete.
                            Task.Run(async () =>
                            {
                                if (ShouldWaitForAutoSaveToComplete)
                                {
                                    await WrapUpAutoSaveTask;
                                }
                                Models.EmailModel.Instance.CleanUpAutoSavedDraft(sessionId);
                                CleanupTempImageFiles();
                            });
                        }
                        break;
                    case Views.MessageBoxEx.SelectedButton.Cancel:
                        userCancel = true;
                        break;
                    default:
                        RequestEditContent(false);
                        break;
                }
            }
            else
            {
                Models.EmailModel.Instance.CleanUpAutoSavedDraft(sessionId);
            }

            return (!hasChanges || showDialogResult);
        }

        public static string TrimDisplaySubject(string value)
        {
            // A blank subject shows the NoSubject resource. Any other subject is truncated to
            // MaxCharacters and wrapped in double quotes, so Hello becomes "Hello".
            return string.IsNullOrWhiteSpace(value) ? Properties.Resources.NoSubject : string.Format("\"{0}\"", value.TruncateWithEllipsis(MaxCharacters));
        }

        private bool ShouldWaitForAutoSaveToComplete
        {
            get
            {
                // Waiting is needed only while a save is running and its continuation exists.
                return SaveInProgress && WrapUpAutoSaveTask != null;
            }
        }

        private bool AreSnapshotsDifferent(Models.IMailData a, Models.IMailData b)
        {
            // Compares To, Cc and Bcc as comma-joined text, then the subject, attachments and
            // body, stopping at the first difference. A null on either side counts as no
            // difference. Attachments differ when either list has an item the other lacks, using
            // Except's equality. Null attachment lists are replaced with empty lists on both
            // objects.
            bool result = false;
            if (a != null && b != null)
            {
                result = a.Tos.ConvertToString(",") != b.Tos.ConvertToString(",");
                if (result == false)
                {
                    result |= a.CCs.ConvertToString(",") != b.CCs.ConvertToString(",");
                }
                if (result == false)
                {
                    result |= a.BCCs.ConvertToString(",") != b.BCCs.ConvertToString(",");
                }
                if (result == false)
                {
                    result |= a.Subject != b.Subject;
                }

                // Diff attachments by name and inline attachment by content id
                if (result == false)
                {
                    if (a.Attachments == null)
                    {
                        a.Attachments = new List<IAttachmentInfo>();
                    }

                    if (b.Attachments == null)
                    {
                        b.Attachments = new List<IAttachmentInfo>();
                    }

                    result |=
                        b.Attachments.Except(a.Attachments).Any() ||
                        a.Attachments.Except(b.Attachments).Any();
                }

                if (result == false)
                {
                    result = (a.MessageBody != b.MessageBody);
                }
            }

            return result;
        }

        #endregion Compose Mail Utitilities Group
        
        #region Insert Into Editor Group
        public void Insert(string content, bool bypassReadyCheck = false)
        {
            // Before the editor is ready, content is buffered and appended: Insert("a") then
            // Insert("b") leave "ab", which is written in one call once IsEditorReady turns true.
            // When ready or bypassed, the content goes straight to the insert script, escaped for
            // a JavaScript string, with 1 for plain text or 0 for HTML.
            if (bypassReadyCheck || IsEditorReady)
            {
                Editor.GetBrowser().MainFrame.EvaluateScriptAsync(string.Format("insert(\"{0}\", {1});", HttpUtility.JavaScriptStringEncode(content), plainTextMode ? 1 : 0));
            }
            else if (_pendingText != null)
            {
                _pendingText += content;
            }
            else
            {
                _pendingText = content;
            }
        }

        public void InsertMarkupOrPlainText(string markup, string text)
        {
            // Picks the plain or HTML form according to the current mode.
            Insert(plainTextMode ? text : markup);
        }

        public void InsertLink(string url, string title = "", bool onlyOne = true, string leadin = "", string trailer = "", string inputSubject = "")
        {
            // HTML mode inserts the lead-in, a line break, the anchor, a line break and the
            // trailer. A blank title makes the URL its own link text. Plain-text mode inserts only
            // the URL. An empty subject is filled from inputSubject, or else from a resource
            // format containing the title.
            string link = string.Format("{0}<A href=\"{1}\">{2}</a>", "<br>", url, string.IsNullOrWhiteSpace(title) ? url : title);
            InsertMarkupOrPlainText(leadin + link + "<br>" + trailer, url);
            if (string.IsNullOrWhiteSpace(Subject))
            {
                if (string.IsNullOrEmpty(inputSubject))
                {
                    Subject = string.Format(Properties.Resources.CheckOutFavoriteLinkFormatString, title);
                }
                else
                {
                    Subject = inputSubject;
                }
            }
        }
        #endregion Insert Into Editor Group

        #region Signature Group

        private void UpdateOrInsertSignature(Models.Email.MailSignature signature)
        {
            // A null signature does nothing. The content is escaped for the single-quoted script
            // argument.
            if (signature != null)
            {
                Editor.GetBrowser().MainFrame.EvaluateScriptAsync("updateOrInsertSignature('" + HttpUtility.JavaScriptStringEncode(signature.Content) + "');");
            }
        }
        #endregion Signature Group

        private void OnActiveUserChanged(object sender, Models.UserAccount.ActiveUserChangedEventArgs e)
        {
            // Both sign-in completion and sign-out end the busy state; only sign-in reloads the
            // signatures.
            if (e.Change == Models.UserAccount.UserChange.signedInComplete)
            {
                LoadSignaturesList();
                IsBusy = false;
            }
            else if (e.Change == Models.UserAccount.UserChange.signedOut)
            {
                IsBusy = false;
            }
        }

        private void LoadSignaturesList()
        {
            // Signatures is read live from EmailModel, so reloading only means raising the change
            // notifications.
            OnPropertyChanged(() => Signatures);
            OnPropertyChanged(() => HasSignatures);
        }

        private void ShowSignaturesSettings()
        {
            Util.CommandHandler.Instance.HandleCommand("{\"command\":\"settings\",\"args\":\"mail-signature\"}");
        }

        private void ShowBcc()
        {
            // Sets both Bcc visibilities; the getters show only the one that matches the
            // address-control mode. The Cc field widens to two columns and the Bcc button hides.
            CcColumnSpan = 2;
            BccLabelVisible = Visibility.Visible;
            BccFieldVisible = Visibility.Visible;
            BccAddressControlVisible = Visibility.Visible;
            BccButtonVisible = Visibility.Collapsed;
        }

        #region Font Group
        /// <summary>
        /// Each formatting method below runs one script in the editor page and assumes Editor is
        /// set.
        /// </summary>
        private void Redo()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("redo()");
        }

        private void Undo()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("undo()");
        }

        private void InsertHyperlink()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("insertHyperlink();");
        }

        private void InsertTextFile()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("insertTextFile();");
        }

        private void UnderlineText()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("tinyMCE.execCommand('Underline', false, 'editArea');");
        }

        private void ItalicsText()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("tinyMCE.execCommand('Italic', false, 'editArea');");
        }

        private void BoldText()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("tinyMCE.execCommand('Bold', false, 'editArea');");
        }

        private void SetTextBackgroundColor()
        {
            // Raises the "comingSoon" command instead of changing any colour.
            Util.CommandHandler.Instance.HandleCommand(new Util.CommandData("comingSoon"));
        }

        private void InsertImages()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("browseImages();");
        }

        private void AlignRight()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("justifyRight();");
        }

        private void AlignLeft()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("justifyLeft();");
        }

        private void AlignCenter()
        {
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync("justifyCenter();");
        }
        #endregion Font Group

        private void SelectImageSource()
        {
            // The chosen files only fill LastInsertedImages here. The size refresh passes true
            // where TriggerAutoSave passes false.
            IEnumerable<string> selector = Util.DialogHandler.ShowBrowseImagesDialog(true);
            BuildInlineImagesList(selector);
            _mailSizeUpdateLimiter?.ApplyChange(++_counter, AdjustMailSize, true);
        }

        public string OptimizeImage(string imageFile, ref MailSettings.MailImageOptions imageOptions)
        {
            // The maximum width comes from the Edit.MaxImageWidth preference, 1000 by default.
            // imageOptions is passed by reference, so an option picked through
            // PromptForImageOptions for one image carries over to the next in the same loop.
            // Temporary copies are recorded in tempImageFiles.
            int maxImageWidth = (int)Models.PrefCache.Instance.GetPref("Edit.MaxImageWidth", 1000L, true);
            return Util.ImageUtil.OptimizeImage(imageFile, ref imageOptions, maxImageWidth,
                tempImageFiles, PromptForImageOptions);
        }

        private List<string> BuildInlineImagesList(IEnumerable<string> selectedImages, List<string> outNonImages = null)
        {
            // Clears LastInsertedImages, then gives each file whose optimized path is non-empty a
            // new "DWEB.<n>" content id. When OptimizeImage returns an empty path, the original
            // file goes to outNonImages if one was supplied. Starting at nextImageId 500, [a.jpg,
            // b.pdf] gives LastInsertedImages [("DWEB.500", optimized a.jpg)], nonImages [b.pdf]
            // and nextImageId 501. Only the optimized paths are returned.
            LastInsertedImages.Clear();
            List<string> optimizedImages = new List<string>();

            if (selectedImages.Any())
            {
                MailSettings.MailImageOptions imageOptions = Models.MailSettings.Instance.GetImageInsertOption();
                foreach (string imageFile in selectedImages)
                {
                    string filePath = OptimizeImage(imageFile, ref imageOptions);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        optimizedImages.Add(filePath);
                        string contentId = string.Format("{0}.{1}", "DWEB", nextImageId);
                        LastInsertedImages.Add(new InlineImage(contentId, filePath));
                        nextImageId++;
                    }
                    else if (!string.IsNullOrEmpty(imageFile) && outNonImages != null)
                    {
                        outNonImages.Add(imageFile);
                    }
                }
            }

            return optimizedImages;
        }

        public List<string> BuildInlineImagesList(params string[] selectedImages)
        {
            // Passes no list, so files that are not images are dropped.
            return BuildInlineImagesList(selectedImages, null);
        }

        private void RunSpellCheck()
        {
            StartSpellCheck();
        }

        private void SelectFilesToDetach()
        {
            // Hands the live Attachments collection to the removeMailAttachments command.
            Util.CommandHandler.Instance.HandleCommand(new Util.CommandData("removeMailAttachments"), Attachments);
        }

        private void SelectFilesToAttach()
        {
            AddAttachments(Util.DialogHandler.ShowOpenFileDialog(Properties.Resources.AllFilesExtensionFilter, true));
        }

        private void AddAttachments(IEnumerable<string> sources)
        {
            // Skips blank paths and paths already attached. Where is evaluated lazily while items
            // are being added, so a path repeated in the same call is skipped after its first add.
            // One TriggerAutoSave follows the whole batch; the collection handler only refreshes
            // the size properties.
            foreach (string item in
                sources.Where(item => !Attachments.Any(a => a.Path == item)))
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    Attachments.Add(LocalAttachment.CreateFromFile(new FileInfo(item)));
                }
            }

            TriggerAutoSave();
        }

        private void DetachAllAttachments()
        {
            // The list is cleared only after Yes, which raises one Reset change and one auto-save.
            if (Util.DialogHandler.ShowMessage(
                Properties.Resources.DetachFileWindowTitle,
                Properties.Resources.DetachAllFilesConfimrationMessage,
                MessageBoxButton.YesNo,
                MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
            {
                Attachments.Clear();
                TriggerAutoSave();
            }
        }

        private void RemoveAttachments(IAttachmentInfo attachment)
        {
            // A null parameter does nothing. Otherwise the user confirms, the attachment is
            // removed, and one auto-save follows.
            if (attachment != null)
            {
                if (Util.DialogHandler.ShowMessage(
                    Properties.Resources.DetachFileWindowTitle,
                    Properties.Resources.DetachSelectedFilesConfirmationMessage,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    Attachments.Remove(attachment);
                    TriggerAutoSave();
                }
            }
        }

        #region ICommand handlers group.
        public void OnPrint(string cmd)
        {
            // Prints through TinyMCE's mcePrint command in the editor page.
            Task<JavascriptResponse> t = Editor.GetBrowser().MainFrame.EvaluateScriptAsync("tinymce.execCommand('mcePrint', false, 'editArea');");
        }

        public void OnToggleWindowExpansion()
        {
            Task<JavascriptResponse> t = Editor.GetBrowser().MainFrame.EvaluateScriptAsync("toggleExtras();");
        }

        public async void OnCommand(Util.CommandData cmd)
        {
            // Handles the send commands itself and forwards all others to the command handler.
            // sendNow and sendLater first validate the addresses, and sendNow may divert into a
            // spell check whose completion returns here as sendNowSpellCheckDone. Otherwise the
            // code marks sending, sets busy, waits for any running auto-save and requests the
            // editor content. The wait keeps a send from overlapping a draft save of the same
            // session.
            if (cmd != null)
            {
                if (cmd.command == "sendNow" || cmd.command == "sendLater")
                {
                    if (ValidateAddresses() == false)
                    {
                        return;
                    }

                    // The spell check runs only for sendNow, with the setting on and a body
                    // present; sendLater never runs it.
                    if (cmd.command == "sendNow" && Models.MailSettings.Instance.SpellCheckBeforeSend && HasMessageBody)
                    {
                        StartSpellCheck(sendOnComplete: true);
                    }
                    else
                    {
                        IsSending = true;

                        // In text-field mode the fields are rewritten from the parsed lists, so
                        // they show the normalized addresses. Bcc is rewritten only when it has
                        // entries.
                        if (!UsingNewAddressControl) 
                        {
                            SendTo = EmailListConverter.Convert(ToRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                            CopyTo = EmailListConverter.Convert(CcRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                            if (BccRecipients != null && BccRecipients.Any())
                            {
                                Bcc = EmailListConverter.Convert(BccRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                            }
                        }
                        // Setting IsBusy is wrapped so a Win32 or other exception while raising
                        // the change is logged and the send continues.
                        try
                        {
                            if (!IsBusy)
                            {
                                IsBusy = true;
                            }
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            _logger.Error(ex, $"Win32 exception while setting isbusy true for sendNow or sendLater.  NativeErrorCode {ex.NativeErrorCode}.  ErrorCode {ex.ErrorCode}");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"Exception while setting isbusy true for sendNow or sendLater");
                        }

                        if (ShouldWaitForAutoSaveToComplete)
                        {
                            await WrapUpAutoSaveTask;
                        }

                        RequestEditContent(cmd.command == "sendNow");
                    }
                }
                else if (cmd.command == "sendNowSpellCheckDone")
                {
                    // Same path as a plain send after the spell check: the addresses are validated
                    // again, no second check runs, and it always sends now.
                    if (ValidateAddresses() == false)
                    {
                        return;
                    }

                    IsSending = true;

                    if (!UsingNewAddressControl)
                    {
                        SendTo = EmailListConverter.Convert(ToRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                        CopyTo = EmailListConverter.Convert(CcRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                        if (BccRecipients != null && BccRecipients.Any())
                        {
                            Bcc = EmailListConverter.Convert(BccRecipients, typeof(string), null, CultureInfo.InvariantCulture).ToString();
                        }
                    }
                    
                    try
                    {
                        if (!IsBusy)
                        {
                            IsBusy = true;
                        }
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        _logger.Error(ex, "Win32 exception while setting isbusy true for sendNowSpellCheckDone");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception while setting isbusy true  for sendNowSpellCheckDone");
                    }

                    if (ShouldWaitForAutoSaveToComplete)
                    {
                        await WrapUpAutoSaveTask;
                    }

                    RequestEditContent(true);
                }
                else
                {
                    Util.CommandHandler.Instance.HandleCommand(cmd);
                }
            }
        }

        private bool ValidateAddresses()
        {
            // Checks To, then Cc, then Bcc, and reports only the first invalid entry of the first
            // list that has one, in a message specific to that list. Returns true only when all
            // three lists are valid.
            Controls.AddressData invalid = 
                ToRecipientsAddressControl.FirstOrDefault(a => !a.IsValid);

            if (invalid != null)
            {
                Util.DialogHandler.ShowLanravexMessage(
                    Properties.Resources.Error,
                    string.Format(Properties.Resources.InvalidEmailAddressInToError, invalid.DisplayText));
            }
            else
            {
                invalid = 
                    CcRecipientsAddressControl.FirstOrDefault(a => !a.IsValid);

                if (invalid != null)
                {
                    Util.DialogHandler.ShowLanravexMessage(
                        Properties.Resources.Error,
                        string.Format(Properties.Resources.InvalidEmailAddressInCcError, invalid.DisplayText));
                }
                else
                {
                    invalid = 
                        BccRecipientsAddressControl.FirstOrDefault(a => !a.IsValid);

                    if (invalid != null)
                    {
                        Util.DialogHandler.ShowLanravexMessage(
                            Properties.Resources.Error,
                            string.Format(Properties.Resources.InvalidEmailAddressInBccError, invalid.DisplayText));
                    }
                }
            }

            return invalid == null;
        }

        public bool CanExecuteCommand(string cmd)
        {
            return true;
        }

        #endregion ICommand handlers group.

        public void ConvertScreenNamesToFullEmailAddresses(IList<string> emailAddresses)
        {
            // Replaces an entry in place only when normalization changes it, so the list must be
            // writable. string.Compare here is culture-sensitive and case-sensitive.
            if (emailAddresses != null)
            {
                for (int i = 0; i < emailAddresses.Count; i++)
                {
                    string currentAddress = emailAddresses[i];
                    string convertedAddress = QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(currentAddress);

                    if (0 != string.Compare(currentAddress, convertedAddress))
                    {
                        emailAddresses[i] = convertedAddress;
                    }
                }
            }
        }

        private void RefreshButtonStates()
        {
            // NOTE - FLOW: It was failing each time in the Execute on DelegateCommand where the CommandParameter wasn't being cast to T (Object), so using the base and letting it do the cast
            (SendNowCommand as DelegateCommand).RaiseCanExecuteChanged();
            (SendLaterCommand as DelegateCommand).RaiseCanExecuteChanged();
            (SelectFilesToAttachCommand as DelegateCommand).RaiseCanExecuteChanged();
            // The three commands above are cast to the non-generic DelegateCommand, so they must
            // keep the types the constructor assigns or the cast yields null.
            OnPropertyChanged(() => CanDetachFiles);
        }

        private bool CanSend()
        {
            // Always true, so the send commands stay enabled; validation happens in OnCommand.
            return true;
        }

        private bool HasValidRecipients
        {
            get
            {
                // True when any of the three lists for the active mode has at least one entry.
                // Null lists count as empty.
                if (UsingNewAddressControl)
                {
                    if ((ToRecipientsAddressControl != null && ToRecipientsAddressControl.Any()) ||
                        (CcRecipientsAddressControl != null && CcRecipientsAddressControl.Any()) ||
                        (BccRecipientsAddressControl != null && BccRecipientsAddressControl.Any()))
                    {
                        return true;
                    }

                    return false;
                }

                if ((ToRecipients != null && ToRecipients.Any()) ||
                    (CcRecipients != null && CcRecipients.Any()) ||
                    (BccRecipients != null && BccRecipients.Any()))
                {
                    return true;
                }

                return false;
            }
        }
        private string SeparatorIfNeeded(string current)
        {
            // "a@x" gives ","; "a@x, " and blank text give "".
            string separator = string.Empty;
            if (!string.IsNullOrWhiteSpace(current) && !current.Trim().EndsWith(","))
            {
                separator = ",";
            }
            return separator;
        }

        private string AppendEmailAddresses(string current, IList<IEmailAddress> toAppend)
        {
            // Joins the new addresses with the converter and appends them, after a comma when
            // needed. An empty join leaves current unchanged. With current "a@x" and one address
            // b@y, the result is "a@x," followed by the converter's output for b@y.
            StringBuilder temp = new StringBuilder(current);
            string addresses = EmailListConverter.Convert(toAppend.Select(e => e.Email), null, null, CultureInfo.InvariantCulture).ToString();
            if (!string.IsNullOrWhiteSpace(addresses))
            {
                temp.Append(SeparatorIfNeeded(current));
                temp.Append(addresses);
            }

            return temp.ToString();
        }
        public void SetFields(IMailData data)
        {
            // Loads a message into the view: recipients, subject, body, attachments and ids. For a
            // recovered auto-save it adopts the stored session id, so later auto-saves and the
            // final cleanup target the same draft. It ends by resetting SnapshotCreated, which
            // pauses auto-save until CreateSnapshotIfNeeded takes a new baseline of this content.
            if (data != null)
            {
                if (data.AutoSaveRecovery)
                {
                    sessionId = data.AutoSaveId;
                    AutoSaveRecovery = true;

                    // NOTE - FLOW: We can't rebuild the inline contents from a draft, but since we may have already been using an inline then
                    //   automatically saving and then restoring, we need to remove any stale inlines we already have references to.
                    if (data.Attachments != null)
                    {
                        // Walks backwards so RemoveAt does not skip the next item. Local entries
                        // with a content id are inline images that cannot be rebuilt from a draft,
                        // so they are removed.
                        for (int i = data.Attachments.Count - 1; i >= 0; i--)
                        {
                            IAttachmentInfo attachment = data.Attachments[i];
                            if (attachment != null && !attachment.IsRemote && !string.IsNullOrWhiteSpace(attachment.ContentId))
                            {
                                attachment.ContentId = Models.EmailModel.RemoveInlineAttachmentPrefix(attachment.ContentId);
                                data.Attachments.RemoveAt(i);
                            }
                        }
                    }
                }
                else
                {
                    AutoSaveRecovery = false;
                }

                csid = data.Csid;
                // Runs before the Bcc list is read below.
                data.RefreshBccList();

                if (data.Tos != null)
                {
                    // The new-control mode adds each To address normalized. Text-field mode
                    // appends to the current text, so repeated calls add to what is already there.
                    if (UsingNewAddressControl && ToRecipientsAddressControl != null)
                    {
                        foreach (var r in data.Tos)
                        {
                            ToRecipientsAddressControl.Add(
                                new Controls.AddressData(
                                    QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(r.Email)));
                        }
                    }
                    else
                    {
                        SendTo = AppendEmailAddresses(SendTo, data.Tos);
                    }
                }

                if (data.CCs != null)
                {
                    if (UsingNewAddressControl && CcRecipientsAddressControl != null)
                    {
                        foreach (var r in data.CCs)
                        {
                            CcRecipientsAddressControl.Add(
                                new Controls.AddressData(
                                    QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(r.Email)));
                        }
                    }
                    else
                    {
                        CopyTo = AppendEmailAddresses(CopyTo, data.CCs);
                    }
                }

                if (data.BCCs != null)
                { 
                    if (UsingNewAddressControl && BccRecipientsAddressControl != null)
                    {
                        foreach (var r in data.BCCs)
                        {
                            BccRecipientsAddressControl.Add(
                                new Controls.AddressData(
                                    QuavaVex.ExtensionMethods.ExtensionMethods.NormalizeLanravexScreenName(r.Email)));
                        }
                    }
                    else
                    {
                        Bcc = AppendEmailAddresses(Bcc, data.BCCs);
                    }

                }

                // Quoting applies only to fresh replies and forwards, never to a recovered
                // auto-save.
                bool quote = !data.AutoSaveRecovery &&
                    (data.ComposeOption == ComposeMailOption.Forward
                    || data.ComposeOption == ComposeMailOption.Reply
                    || data.ComposeOption == ComposeMailOption.ReplyAll);

                // An existing subject is kept. Otherwise a missing reply prefix is filled from the
                // Reply or Forward resource, and null parts become empty. The incoming subject is
                // stripped by subjectPrefixMatch before the prefix is put in front.
                if (string.IsNullOrWhiteSpace(Subject))
                {
                    if (quote && string.IsNullOrWhiteSpace(data.ReplyPrefix))
                    {
                        switch (data.ComposeOption)
                        {
                            case ComposeMailOption.Reply:
                            case ComposeMailOption.ReplyAll:
                                data.ReplyPrefix = Properties.Resources.ReplySubjectStringPrefix;
                                break;
                            case ComposeMailOption.Forward:
                                data.ReplyPrefix = Properties.Resources.ForwardedSubjectStringPrefix;
                                break;
                        }
                    }

                    if (data.ReplyPrefix == null)
                    {
                        data.ReplyPrefix = string.Empty;
                    }

                    if (data.Subject == null)
                    {
                        data.Subject = string.Empty;
                    }

                    Subject = data.ReplyPrefix +
                        subjectPrefixMatch.Replace(data.Subject, string.Empty);
                }

                if (!string.IsNullOrEmpty(data.MessageBody))
                {
                    try
                    {
                        bool setUnEditable = false;
                        // A draft body keeps the class token and loses only the word characters
                        // before it. If anything was removed the body got shorter, and the editor
                        // URL gets setUnEditable. Other bodies lose the token itself. For example,
                        // class="xmceEditable" becomes class="mceEditable" in a draft and class=""
                        // otherwise.
                        if (data.ComposeOption == ComposeMailOption.Draft)
                        {
                            int originalLength = data.MessageBody.Length;
                            data.MessageBody = _restoreMceEditable.Replace(data.MessageBody, "$1$2$3");
                            setUnEditable = data.MessageBody.Length < originalLength;
                        }
                        else
                        {
                            data.MessageBody = _restoreMceEditable.Replace(data.MessageBody, "$1$2");
                        }

                        // Re-edit is flagged when the message has a draft id or is a recovered
                        // auto-save. The mailto flag follows the compose option.
                        SetComposeMailMessage(
                            data.QuotedMessagePrefix,
                            data.MessageBody,
                            DefaultSignature,
                            quote,
                            !string.IsNullOrEmpty(data.DraftUid) || data.AutoSaveRecovery,
                            data.ComposeOption == ComposeMailOption.Mailto,
                            null,
                            setUnEditable);
                    }
                    catch (Exception x)
                    {
                        // A failure here only logs and clears busy; the remaining fields are still
                        // loaded.
                        IsBusy = false;
                        logger.Error(x, "SetComposeMailMessage failed.");
                    }
                }

                // ParentMessage, SourceId and DraftUid are overwritten only by non-null or
                // non-empty values.
                if (data.ParentMessage != null)
                { 
                    ParentMessage = data.ParentMessage;
                }
                ComposeOption = data.ComposeOption;
                if (!string.IsNullOrEmpty(data.Id))
                {
                    SourceId = data.Id;
                }

                if (!string.IsNullOrEmpty(data.DraftUid))
                {
                    DraftUid = data.DraftUid;
                }

                if (data.ShowParentAttachments && data.Attachments != null)
                {
                    // The parent's attachments are added as given, without any file checks.
                    foreach (IAttachmentInfo attachment in data.Attachments)
                    {
                        Attachments.Add(attachment);
                    }
                }

                // On recovery, local files are attached again from their paths through
                // AddAttachments, which skips duplicates. Remote entries are added directly.
                if (AutoSaveRecovery && data.Attachments != null)
                {
                    IEnumerable<IAttachmentInfo> localAttachments = data.Attachments.Where(a => !a.IsRemote);
                    if (localAttachments.Any())
                    {
                        AddAttachments(localAttachments.Select(a => a.Path));
                    }

                    // Remote inlines won't work in a new draft but the HTML is preserved for the next time it's saved.
                    data.Attachments.Where(a => a.IsRemote).ToList().ForEach(Attachments.Add);
                }

                // Bcc is revealed when either mode has Bcc content.
                if (!string.IsNullOrWhiteSpace(Bcc) ||
                    (UsingNewAddressControl && BccRecipientsAddressControl != null && BccRecipientsAddressControl.Count > 0))
                {
                    ShowBcc();
                }

                // Invalidate the snapshot.
                SnapshotCreated = false;
            }
        }

        #region Email Address Supplemental Group
        private void UpdateEmailSuggesstionList(string userInput, string selectedItem, string keyword, ObservableCollection<string> suggestionsList)
        {
        }
        #endregion Email Address Supplemental Group

        #region Email Preview Generator Group

        public IMailData InternalPrepareMailData(string messageBody, bool snapshot = false, IMailData inMailData = null)
        {
            // Copies the view state into a mail container. For a send or save (snapshot false) it
            // also rewrites the body, turns inline images into attachments, and checks that every
            // local attachment file exists and is not locked. A missing file, or Cancel at the
            // locked prompt, shows a message and throws OperationCanceledException. Snapshots skip
            // these steps and leave InlineImages untouched.
            IMailData mailData = inMailData != null ? inMailData : Models.EmailModel.CreateMailDataContainer();

            mailData.MessageBody = messageBody;
            mailData.Subject = Subject;
            
            // Set the recipients in the mail data
            if (UsingNewAddressControl && ToRecipientsAddressControl != null)
            {
                mailData.Tos = new List<IEmailAddress>();

                // This fixes the problem with the last recipient not being transmitted
                // when the To recipients didn't have a separator character (;) when isBusy 
                // or the recipient was not valid (caused warning message).
                // The GoTextEntry (or its use by the AddressControl) is not clearing
                // the entry when the recipient is accepted because the GoTextEntry
                // places a delayed request to the ViewModel.
                string joiner = ToAddressControlSearchText;
                // Text still typed in the control is added as a recipient ahead of the accepted
                // ones.
                if (false == string.IsNullOrWhiteSpace(joiner))
                {
                    mailData.Tos.Add(new Models.EmailAddress()
                    {
                        userInputForm = joiner.NormalizeLanravexScreenName()
                    });
                }
                foreach (Controls.AddressData rec in ToRecipientsAddressControl)
                {
                    // With ExpandGroupsOnSend, a group is replaced by the members of its address
                    // book distribution list. Any exception is logged, and the group then adds
                    // only the members reached before it.
                    if (rec.IsGroup && ExpandGroupsOnSend)
                    {
                        try
                        {
                            IAddressBookEntry g = Models.EmailModel.Instance.AddressBook.GetFirstOrDefault(d => d.Id == rec.ContactID);
                            foreach (string n in g.DistroList)
                            {
                                mailData.Tos.Add(new Models.EmailAddress()
                                {
                                    userInputForm = n.NormalizeLanravexScreenName()
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Exception while expanding group.");
                        }
                    }
                    else
                    {
                        mailData.Tos.Add(new Models.EmailAddress()
                        {
                            userInputForm = rec.TargetAddress.NormalizeLanravexScreenName()
                        });
                    }
                }
            }
            else if (ToRecipients != null)
            {
                // Text-field mode copies the parsed strings as they are, with no group expansion.
                mailData.Tos = ToRecipients.Select<string, IEmailAddress>(e => new Models.EmailAddress() { userInputForm = e }).ToList();
            }

            if (UsingNewAddressControl && CcRecipientsAddressControl != null)
            {
                mailData.CCs = new List<IEmailAddress>();

                string joiner = CcAddressControlSearchText;
                if (false == string.IsNullOrWhiteSpace(joiner))
                {
                    mailData.CCs.Add(new Models.EmailAddress()
                    {
                        userInputForm = joiner.NormalizeLanravexScreenName()
                    });
                }
                foreach (Controls.AddressData rec in CcRecipientsAddressControl)
                {
                    if (rec.IsGroup && ExpandGroupsOnSend)
                    {
                        try
                        {
                            IAddressBookEntry g = Models.EmailModel.Instance.AddressBook.GetFirstOrDefault(d => d.Id == rec.ContactID);
                            foreach (string n in g.DistroList)
                            {
                                mailData.CCs.Add(new Models.EmailAddress()
                                {
                                    userInputForm = n.NormalizeLanravexScreenName()
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Exception while expanding group.");
                        }
                    }
                    else
                    {
                        mailData.CCs.Add(new Models.EmailAddress()
                        {
                            userInputForm = rec.TargetAddress.NormalizeLanravexScreenName()
                        });
                    }
                }
            }
            else if (CcRecipients != null)
            {
                mailData.CCs = CcRecipients.Select<string, IEmailAddress>(e => new Models.EmailAddress() { userInputForm = e }).ToList();
            }

            if (UsingNewAddressControl && BccRecipientsAddressControl != null)
            {
                mailData.BCCs = new List<IEmailAddress>();

                string hider = BccAddressControlSearchText;
                if (false == string.IsNullOrWhiteSpace(hider))
                {
                    mailData.BCCs.Add(new Models.EmailAddress()
                    {
                        userInputForm = hider.NormalizeLanravexScreenName()
                    });
                }
                foreach (Controls.AddressData rec in BccRecipientsAddressControl)
                {
                    if (rec.IsGroup && ExpandGroupsOnSend)
                    {
                        try
                        {
                            IAddressBookEntry g = Models.EmailModel.Instance.AddressBook.GetFirstOrDefault(d => d.Id == rec.ContactID);
                            foreach (string n in g.DistroList)
                            {
                                mailData.BCCs.Add(new Models.EmailAddress()
                                {
                                    userInputForm = n.NormalizeLanravexScreenName()
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Exception while expanding group.");
                        }
                    }
                    else
                    {
                        mailData.BCCs.Add(new Models.EmailAddress()
                        {
                            userInputForm = rec.TargetAddress.NormalizeLanravexScreenName()
                        });
                    }
                }
            }
            else if (BccRecipients != null)
            {
                mailData.BCCs = BccRecipients.Select<string, IEmailAddress>(e => new Models.EmailAddress() { userInputForm = e }).ToList();
            }

            mailData.From = Models.EmailModel.GetActiveUserEmailAddress();
            mailData.ParentMessage = ParentMessage;
            mailData.Id = SourceId;
            mailData.DraftUid = DraftUid;
            mailData.ComposeOption = ComposeOption;
            mailData.PlainTextMode = PlainTextMode;

            if (Attachments != null)
            {
                // ToList makes a new list, so the inline attachments added below do not change
                // Attachments.
                mailData.Attachments = Attachments.ToList<IAttachmentInfo>();
            }

            if (mailData.Attachments == null)
            {
                mailData.Attachments = new List<IAttachmentInfo>();
            }

            if (snapshot == false)
            {
                // The lock stops AdjustMailSizeFromJavascriptCallback from rebuilding InlineImages
                // while this loop reads it.
                lock (inlineImages)
                {
                    CleanUpMailData(mailData);

                    // NOTE - FLOW: Moved this, need it for inlines now but should always be local
                    foreach (KeyValuePair<string, string> inlineImage in InlineImages)
                    {
                        // An inline image that yields no attachment stops the send or save after a
                        // message.
                        LocalAttachment attachment = LocalAttachment.CreateFromInlineImage(inlineImage.Value, inlineImage.Key);
                        if (attachment == null)
                        {
                            // Check for path to see if this was a remote path (i.e. it had been saved
                            // and the inlines already copied. We won't have a local version of the file
                            string valueLookup = inlineImage.Value;
                            if (snapshot == false &&
                                InlineImages.ContainsValue(valueLookup))
                            {
                                // User attributes an error: There's a bug where image paths are getting prepended with the working directory so these will not ever exist.
                                Util.DialogHandler.ShowLanravexMessage(
                                    Properties.Resources.ComposeMailTitle,
                                    string.Format(Properties.Resources.ComposeMailAttachmentNotFoundFormatString, inlineImage.Value));
                                throw new OperationCanceledException(
                                    string.Format(
                                        "Aborted send/save because attachment '{0}' was not found.",
                                        Path.GetFileName(inlineImage.Value)));
                            }
                        }
                        else
                        {
                            mailData.Attachments.Add(attachment);
                        }
                    }
                }
            }

            if (!snapshot)
            {
                // Iterates a copy of the list and covers both regular and inline local
                // attachments; remote ones are skipped.
                foreach (IAttachmentInfo attachment in 
                    mailData.Attachments.Where(a => a != null && !a.IsRemote).ToList<IAttachmentInfo>())
                {
                    string truncatedName = Path.GetFileName(attachment.Path);

                    // Names longer than 30 characters are cut to their first 30 plus "..." for the
                    // message.
                    if (truncatedName.Length > 30)
                    {
                        truncatedName = truncatedName.Substring(0, 30) + "...";
                    }

                    if (File.Exists(attachment.Path) == false)
                    {
                        Util.DialogHandler.ShowLanravexMessage(
                            Properties.Resources.ComposeMailTitle,
                            string.Format(Properties.Resources.ComposeMailAttachmentNotFoundFormatString, truncatedName));
                        throw new OperationCanceledException(
                            string.Format(
                                "Aborted send/save because attachment '{0}' was not found.",
                                Path.GetFileName(attachment.Path)));
                    }
                    else
                    {
                        // The locked prompt repeats until the file is free or the user picks
                        // Cancel.
                        while (attachment.Path.IsFileLocked())
                        {
                            Views.MessageBoxEx.SelectedButton result =  
                                Util.DialogHandler.ShowLanravexMessage(
                                    Properties.Resources.ComposeMailTitle, 
                                    string.Format(Properties.Resources.ComposeMailAttachmentLockedErrorFormatString, truncatedName),
                                    "", false, true, Properties.Resources.Retry);
                            if (result == Views.MessageBoxEx.SelectedButton.Cancel)
                            {
                                throw new OperationCanceledException(
                                    string.Format(
                                            "User canceled send/save because '{0}' was locked.",
                                            Path.GetFileName(attachment.Path)));
                            }
                        }
                    }
                }
            }

            return mailData;
        }

        /// <summary>
        //  For GetEditorContentAsync to work, this method must be called on the UI thread.
        /// </summary>
        /// <returns></returns>
        private IMailData PrepareMailData(Task<JavascriptResponse> t, bool snapshot = false)
        {
            // Blocks for up to 3 seconds on the editor script, then builds the container through
            // InternalPrepareMailData. A null response throws OperationCanceledException. On
            // timeout or fault it logs, records a diagnostic, and returns a container holding only
            // Csid, so a snapshot taken then looks empty.
            IMailData mailData = Models.EmailModel.CreateMailDataContainer();
            mailData.Csid = csid;

            if (t != null)
            {
                bool executed = t.Wait(3000);
                if (executed && t.IsFaulted == false)
                {
                    JavascriptResponse response = t.Result;
                    if (response == null)
                    {
                        throw new OperationCanceledException("Aborted send/save because the mail editor content was not available.");
                    }
                    string messageBody = response.Success ? (response.Result == null ? null : response.Result.ToString()) : response.Message;
                    InternalPrepareMailData(messageBody, snapshot, mailData);
                }
                else
                {
                    string message = "Unknown";
                    if (executed && t.Status == TaskStatus.RanToCompletion && t.Result != null)
                    {
                        message = t.Result.Message;
                    }
                    logger.Error("Failed to get mail editor content: Executed: {0} Message: {1} Task Status: {2}", executed, message, t.Status);
                    if (t.Exception != null)
                    {
                        logger.Error(t.Exception, "PrepareMailData - an AggregateException with InnterExceptions");
                        foreach (Exception ex in t.Exception.InnerExceptions)
                        {
                            logger.Error(ex, "PrepareMailData - An inner exception.");
                        }
                    }
                    Models.Metrics.Instance.TrackDiagnostic("PrepareMailDataError", new Dictionary<string, string>() { { "c_str1", executed.ToString() }, { "c_str2", t.Status.ToString() } });
                }
            }

            return mailData;
        }

        private bool IsMalformedLanravexUrl(string url)
        {
            return  url != null &&
                    url.StartsWith("lanravex://1722", StringComparison.InvariantCultureIgnoreCase) &&
                    url.Length > "lanravex://1722".Length &&
                    false == url.StartsWith("lanravex://1722:", StringComparison.InvariantCultureIgnoreCase);
        }

        private bool IsEmojiOneNode(HtmlAgilityPack.HtmlNode node)
        {
            // True for an img whose class is exactly "emojione", with non-empty alt text and a
            // title such as ":smile:".
            return    string.Compare("img", node?.Name, StringComparison.InvariantCultureIgnoreCase) == 0
                   && 
                      node?.GetAttributeValue("class", "N/A") == "emojione"
                   &&
                    !string.IsNullOrEmpty(node?.GetAttributeValue("alt", ""))
                    &&
                    emojiShortcodeMatch.IsMatch(node?.GetAttributeValue("title", ""));
        }

        // Collects all local URIs in the text, then visits every img tag, retains the unique id, and removes any local file references
        // since we will need to redirect that when we actually save the file.
        private string CleanupBodyAndUpdateInlineImages(string messageBody)
        {
            // Clears and rebuilds InlineImages on every call, so it lists only images in the
            // current body; callers hold the inlineImages lock. Only img and a nodes are visited.
            // Each call issues new content ids, because nextImageId keeps growing.
            InlineImages.Clear();
            string filtered = Util.TextFilter.Instance.TraverseHtmlNodesWithReplace(
                messageBody, 
                node => 
                {
                    HtmlAgilityPack.HtmlNode replacement = null;
                    if ("img" == node.Name.ToLower() && node.Attributes.Contains("src"))
                    {
                        // The src is URL-decoded before the file check. A path that makes
                        // File.Exists throw is treated as not a file.
                        string url = HttpUtility.UrlDecode(node.Attributes["src"].Value);
                        bool isFile = false;
                        try
                        {
                            isFile = File.Exists(url);
                        }
                        catch (System.Exception)
                        {
                            isFile = false;
                        }
                        // Existing local files and waol-embed URLs get a fresh "DWEB.<n>" id on
                        // the node and an InlineImages entry mapping that id to the decoded URL.
                        // Other sources are left as they are.
                        if (url != null && (isFile == true || url.StartsWith("waol-embed:/")))
                        {
                            // Save the images in the editor to a set of unique attachment names we can sub for the absolute
                            // URLs to image files. These files will get attached and sub'd automatically
                            string contentId = string.Format("{0}.{1}", "DWEB", nextImageId++);
                            node.SetAttributeValue("id", contentId);
                            InlineImages[contentId] = url;
                        }
                        else if (IsEmojiOneNode(node))
                        {
                            // Replace the EmojiOne html with just the unicode typographic character:
                            // For some reason the g2a servers do crazy transformations when converting
                            // unicode to UTF-7 if there are HTML tags
                            replacement = HtmlAgilityPack.HtmlNode.CreateNode(node?.GetAttributeValue("alt", string.Empty));
                        }
                    }
                    else if (string.Compare("a", node?.Name, StringComparison.InvariantCultureIgnoreCase) == 0 && node.Attributes.Contains("href"))
                    {
                        // Update malformed lanravex protocol URLs (e.g. lanravex://1722/users) where the colon is omitted after the port number
                        string originalUrl = node.Attributes["href"].Value;
                        if (IsMalformedLanravexUrl(originalUrl))
                        {
                            node.SetAttributeValue("href", originalUrl.Insert("lanravex://1722".Length, ":"));
                        }
                    }

                    // A non-null return replaces the node. Null keeps it, possibly with changed
                    // attributes.
                    return replacement;
                }, 
                new string[] { "img", "a" });

            return filtered;
        }

        public void CleanUpMailData(IMailData mailData)
        {
            mailData.MessageBody = CleanupBodyAndUpdateInlineImages(mailData.MessageBody);
        }
        #endregion Email Preview Content Generator Group

        #region New Email Sender Group
        private void TrackAutoCorrections()
        {
            // Sends one metric event per corrected address. For example, ManualEntry 2 and
            // AddressBook 1 for one action give three events under the same name.
            Dictionary<Enums.EmailAddressAutoCorrectAction, EmailAddressAutoCorrectCount> summary;
            if (HasAutoCorrections(out summary))
            {
                if (summary != null)
                {
                    foreach (EmailAddressAutoCorrectCount count in summary.Values)
                    {
                        if (count.Action != Enums.EmailAddressAutoCorrectAction.NoAction)
                        {
                            string metric = string.Format("EmailAddressAutoCorrect_{0}", count.Action);

                            for (int i = 0; i < count.ManualEntry; i++)
                            {
                                Models.Metrics.Instance.TrackEvent(metric, new Dictionary<string, string>() { { "c_str1", "ManualEntry" } });
                            }

                            for (int i = 0; i < count.AddressBook; i++)
                            {
                                Models.Metrics.Instance.TrackEvent(metric, new Dictionary<string, string>() { { "c_str1", "AddressBook" } });
                            }
                        }
                    }
                }
            }
        }

        private void SendNowEditedContent(Task<JavascriptResponse> t)
        {
            // Runs as a continuation of the editor script task, and the send-result callback is
            // marshalled to the dispatcher before it touches view state. PrepareMailData can throw
            // before anything is sent. OperationCanceledException resets IsSending so the user can
            // try again. UnauthorizedAccessException also switches the user. Every failure clears
            // busy.
            try
            {
                IsBusy = true;
                OnProgressChangedInit();
                
                Models.EmailModel.Instance.SendMessage(
                    PrepareMailData(t),
                    (success, errorMessage) =>
                    {
                        if (Application.Current != null && Application.Current.Dispatcher != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                           {
                               IsBusy = false;
                               if (success)
                               {
                                   if (Models.MailSettings.Instance.ConfirmEmailSend)
                                   {
                                       Util.CommandHandler.Instance.HandleCommand("{\"form\": \"QuavaVex.Views.MailSent\"}");
                                   }
                                   CloseComposeMail(success: true);
                               }
                               else if (!string.IsNullOrWhiteSpace(errorMessage))
                               {
                                   HandleSendError(errorMessage);
                               }
                           }));
                        }

                        // Correction metrics are tracked after every send result, whether it
                        // succeeded or not.
                        TrackAutoCorrections();
                    },
                    sessionId,
                    OnProgressChanged,
                    true);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    Util.CommandHandler.Instance.HandleCommand("switchUser");
                    IsSending = false;
                }
                else if (ex is OperationCanceledException)
                {
                    IsSending = false;
                }

                logger.Error(ex, "Failed to send message");
                IsBusy = false;
            }
        }
        /// <summary>
        /// Starts at -1 so the first progress report always shows, even 0 percent.
        /// </summary>
        private int lastProgressDisplayedPercent = -1;
        private void OnProgressChangedInit()
        {
            lastProgressDisplayedPercent = -1;
        }

        private void OnProgressChanged(Util.UploadProgress overallProgress)
        {
            // Only a change in percentage reaches the UI.
            if (lastProgressDisplayedPercent != overallProgress.Percentage)
            {
                lastProgressDisplayedPercent = overallProgress.Percentage;
                this.StartOnUiThread(()=>
                {
                    ShowProgress = true;
                    UploadProgressPercentage = overallProgress.Percentage;
                }, false);
            }
        }

        private void SendLaterEditedContent(Task<JavascriptResponse> t)
        {
            // Saves the message as a draft. On success the window closes first, and then the
            // confirmation window opens. Only OperationCanceledException resets IsSending here.
            try
            {
                IsBusy = true;
                OnProgressChangedInit();
                
                Models.EmailModel.Instance.SaveDraftMessage(
                    PrepareMailData(t),
                    (success, errorMessage) =>
                    {
                        if (Application.Current != null && Application.Current.Dispatcher != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (success)
                                {
                                    CloseComposeMail(success: true);
                                    Util.CommandHandler.Instance.HandleCommand(new Util.CommandData("QuavaVex.Views.ConfirmMailSavedWindow"));
                                }
                                else if (!string.IsNullOrWhiteSpace(errorMessage))
                                {
                                    HandleSendError(errorMessage);
                                }
                                IsBusy = false;
                            }));
                        }

                        TrackAutoCorrections();
                    },
                    true,
                    sessionId,
                    OnProgressChanged);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    IsSending = false;
                }
                logger.Error(ex, "Failed to save message");
                IsBusy = false;
            }
        }
        #endregion New Email Sender Group

        private void CleanupTempImageFiles()
        {
            // Failed deletes are logged and the list is cleared anyway, so those files are not
            // retried.
            lock (tempImageFiles)
            {
                foreach (string item in tempImageFiles)
                {
                    try
                    {
                        File.Delete(item);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception while deleting temp image file: {0}", item);
                    }
                }

                tempImageFiles.Clear();
            }
        }

        private void CloseComposeMail(bool success = false)
        {
            // Temp images are deleted only after a successful send or save. The close action is
            // invoked and then cleared, so a second call does nothing.
            Models.UserAccount.ActiveUserChanged -= OnActiveUserChanged;
            if (success)
            {
                CleanupTempImageFiles();
            }
            CloseViewAction?.Invoke();
            CloseViewAction = null;
        }

        private void HandleSendError(string errorMessage)
        {
            // Shows the error, then resets the sending and progress state so the user can fix the
            // problem and send again.
            Util.DialogHandler.ShowMessage(
                Properties.Resources.Error, 
                errorMessage, 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);

            IsSending = false;
            ShowProgress = false;
            UploadProgressPercentage = 0;
        }

        private Task<JavascriptResponse> GetEditorContentAsync()
        {
            // Plain-text mode reads the textarea value, and HTML mode reads TinyMCE's content.
            // Without a browser it returns a completed task with a null result, which
            // PrepareMailData reports as unavailable content.
            string jsCommand = string.Empty;

            if (PlainTextMode)
            {
                jsCommand = "document.getElementById('editArea').value";
            }
            else
            {
                jsCommand = "tinyMCE.get('editArea').getContent();";
            }

            IBrowser browser = null;
            if (Editor != null)
            {
                browser = Editor.GetBrowser();
            }
            if (browser != null)
            {
                return browser.MainFrame.EvaluateScriptAsync(jsCommand);
            }

            return Task.FromResult<JavascriptResponse>(null);
        }

        public void RequestEditContent(bool sendNow = true)
        {
            // Sends now or saves as a draft in a continuation of the content read.
            Task<JavascriptResponse> jsTask = GetEditorContentAsync();
            if (jsTask != null)
            {
                if (sendNow)
                {
                    jsTask.ContinueWith(SendNowEditedContent);
                }
                else
                {
                    jsTask.ContinueWith(SendLaterEditedContent);
                }
            }
        }

        public async void StartSpellCheck(bool sendOnComplete = false)
        {
            // Gets the word and index lists from the editor's getAllText script and opens the
            // modal spell check window with them. If the result is not a dictionary, no window
            // opens, so a send that was waiting on the check does not continue.
            Task<JavascriptResponse> jsTask = Editor.GetBrowser().MainFrame.EvaluateScriptAsync("getAllText();");
            await jsTask;

            IDictionary<string, object> returnedWordInfo = (jsTask.Result?.Result) as IDictionary<string, object>;
            if (returnedWordInfo != null)
            {
                returnedWordInfo.TryGetValue("words", out object words);
                returnedWordInfo.TryGetValue("indices", out object indices);

                SpellCheckTransfer transfer = new SpellCheckTransfer(this, (words as List<object>), (indices as List<object>));
                transfer.SendWhenDone = sendOnComplete;
                Util.CommandHandler.Instance.HandleCommand(new Util.CommandData()
                {
                    form = "QuavaVex.Views.SpellCheckWindow",
                    forceNewWindow = false,
                    modal = true,
                    ContextObject = transfer
                });
            }
        }
        public void SpellCheckFinished(bool canceled = false)
        {
            // Unless cancelled, resumes the send through OnCommand, which validates the addresses
            // again.
            if (!canceled)
            {
                OnCommand(new Util.CommandData("sendNowSpellCheckDone"));
            }
        }
        public void SelectWord(object editorChildNodesIndices, int offset = 0)
        {
            // The index text is "node offset word" separated by spaces, with missing parts read as
            // 0. For example, "3 10 5" with offset 2 runs selectWord(3, 12, 5).
            string[] indexes = (editorChildNodesIndices as string).Split(' ');
            string mErrNum = indexes[0];
            int offForRead = int.Parse(indexes.Length > 1 ? indexes[1] : "0") + offset;
            string mErrWord = indexes.Length > 2 ? indexes[2] : "0";
            Editor.GetBrowser().MainFrame.EvaluateScriptAsync(string.Format("selectWord({0}, {1}, {2});", mErrNum, offForRead, mErrWord));
        }

        public int ReplaceWord(string text, object editorChildNodesIndices, int offset = 0)
        {
            // Uses the same index format, taking the third part as offTo. It returns offset +
            // replacement length - offTo. For example, "3 10 15" with offset 0 and text "cat" runs
            // replaceText("cat", 3, 10, 15) and returns 0 + 3 - 15 = -12.
            string[] indexes = (editorChildNodesIndices as string).Split(' ');
            string mErrNum = indexes[0];
            int offForRead = int.Parse(indexes.Length > 1 ? indexes[1] : "0") + offset;
            int offTo = int.Parse(indexes.Length > 2 ? indexes[2] : "0");
            string mErrWord = HttpUtility.JavaScriptStringEncode(text);

            Editor.GetBrowser().MainFrame.EvaluateScriptAsync(string.Format("replaceText(\"{0}\", {1}, {2}, {3});", mErrWord, mErrNum, offForRead, offTo));

            // The value passed back must not exceed range of the modified word
            // NOTE - FLOW: This can be negative as the hotword replacement is shorter than the original.
            return offset + text.Length - offTo;
        }

        public void AddWordToDictionary(string word)
        {
            // Adds the word to the browser's spelling dictionary. A blank word or a missing editor
            // or browser does nothing.
            if (!string.IsNullOrWhiteSpace(word) && Editor != null)
            {
                IBrowser browser = Editor.GetBrowser();
                if (browser != null)
                {
                    browser.AddWordToDictionary(word);
                }
            }
        }

        public void PrintWindow()
        {
            OnPrint(null);
        }


        public async void PrintPreview()
        {
            // Needs a successful script response. The HTML goes to the print preview command, with
            // the subject as its title.
            JavascriptResponse response = await GetEditorContentAsync();
            if (response != null && response.Success)
            {
                Util.CommandHandler.Instance.HandleCommand(new PrintPreviewCommand(new PrintPreviewParameters()
                {
                    Html = response.Result.ToString(),
                    Type = PrintPreviewParameters.ContentType.HTML,
                    Title = this.Subject
                }));
            }
        }

        #region ICanPrint Members

        public bool CanPreviewPrint
        {
            get
            {
                return true;
            }
        }

        #endregion ICanPrint Members

        #region IWindowLocator Impl Group
        public bool IsMatch(object id)
        {
            // Matches on the draft id or the session id. The id must be a string equal to one of
            // them, and blank values never match.
            return (!string.IsNullOrWhiteSpace(DraftUid) && DraftUid.Equals(id)) ||
                (!string.IsNullOrWhiteSpace(sessionId) && sessionId.Equals(id));
        }

        #endregion IWindowLocator Impl Group


        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            // Cleans up only when disposing is true. It removes the user-change and attachment
            // handlers, then cancels the pending auto-save delay before disposing its source.
            // disposed is set afterwards, and TriggerAutoSave and the delay continuation both
            // check it. Errors are logged, not thrown.
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        Models.UserAccount.ActiveUserChanged -= OnActiveUserChanged;
                        if (attachments != null)
                        {
                            attachments.CollectionChanged -= Attachments_CollectionChanged;
                        }
                        if (autoSaveCancellation != null)
                        {
                            autoSaveCancellation.Cancel();
                            autoSaveCancellation.Dispose();
                        }
                        disposed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error disposing cancellation source.");
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region IWindowListing Members

        string Util.IWindowListing.DisplayName
        {
            get
            {
                // Uses the subject, or the NoSubject resource when it is blank, inside the window
                // name format.
                string result = string.Empty;
                if (!string.IsNullOrWhiteSpace(Subject))
                {
                    result = Subject;
                }
                else
                {
                    result = Properties.Resources.NoSubject;
                }
                return string.Format(Properties.Resources.ComposeMailWindowNameFormat, result);
            }
        }

        #endregion

        #region Private to Public Nested Classes
        /// <summary>
        /// Drop target for the attachments list: it adds files as attachments and never embeds
        /// them.
        /// </summary>
        private class AttachDropHandler : IDropTarget
        {
            protected ComposeMailViewModel Parent { get; set; }
            public AttachDropHandler(ComposeMailViewModel parent)
            {
                Parent = parent;
            }

            #region IDropTarget Impl Group.
            public virtual void DragOver(IDropInfo dropInfo)
            {
                // Favorite drop data is shown as a link, and file lists as a copy; anything else
                // is refused. The data is expected to be a DataObject.
                if (((System.Windows.DataObject)dropInfo.Data).HasFavoriteDropData())
                {
                    dropInfo.Effects = DragDropEffects.Link;
                }
                else if ((dropInfo.Data as System.Windows.DataObject).GetFileDropList().Count > 0)
                {
                    dropInfo.Effects = DragDropEffects.Copy;
                }
                else
                {
                    dropInfo.Effects = DragDropEffects.None;
                }
            }

            public virtual void Drop(IDropInfo dropInfo)
            {
                // Attaches every dropped path through AddAttachments, which skips paths already
                // attached.
                Parent.AddAttachments((dropInfo.Data as System.Windows.DataObject).GetFileDropList().Cast<string>());
            }
            #endregion IDropTarget Impl Group.
        }
        /// <summary>
        /// Serves the editor in two roles. As the CefSharp drag handler it records the paths of
        /// files dragged into the browser. As the script object, its lower-case methods are called
        /// by the editor page. The page reports the dropped file names through handleDroppedFiles,
        /// which maps them back to the full paths recorded at drag enter.
        /// </summary>
        public class AttachAndEmbedDropHandler : IDragHandler
        {
            /// <summary>
            /// Full paths from the last drag enter, or null. handleDroppedFiles consumes and clears
            /// them.
            /// </summary>
            private List<string> savedFileNames;

            protected ComposeMailViewModel Parent { get; set; }
            public AttachAndEmbedDropHandler(ComposeMailViewModel parent)
            {
                Parent = parent;
            }

            #region Js Accessors Group
            public bool insertTabs()
            {
                // Exposes the InsertTab mail setting to the editor script.
                return Models.MailSettings.Instance.InsertTab;
            }

            public void downloadString(string uri, IJavascriptCallback javascriptCallback)
            {
                // Downloads text for the editor page on a pool thread and always answers through
                // the callback, disposing it afterwards. URIs that are not absolute http or https,
                // and download failures, give an empty string. If the callback itself fails after
                // a successful download, it is not called again.
                Task.Run(async () =>
                {
                    using (javascriptCallback)
                    {
                        if (!IsWebUri(uri))
                        {
                            await javascriptCallback.ExecuteAsync("");
                            return;
                        }

                        using (WebClient client = new WebClient())
                        {
                            bool hasJsonString = false;
                            try
                            {
                                // Revalidate makes the cache check with the server before reusing
                                // a cached copy.
                                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                                    System.Net.Cache.RequestCacheLevel.Revalidate);
                                string jsonString = client.DownloadString(uri);
                                hasJsonString = true;
                                await javascriptCallback.ExecuteAsync(jsonString);
                            }
                            catch (Exception)
                            {
                                if (hasJsonString == false)
                                {
                                    await javascriptCallback.ExecuteAsync("");
                                }
                            }
                        }
                    }
                });
            }

            private static bool IsWebUri(string uri)
            {
                Uri target;
                // Only absolute http and https URIs count.
                return Uri.TryCreate(uri, UriKind.Absolute, out target) &&
                    (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp);
            }

            public string getExtensionUrl(string type)
            {
                // Builds the index URL from the base preference. With base "B/" and cobrand
                // "fr-fr" the result is "B/stationery/fr-fr_index.json"; with "en-us" or an empty
                // cobrand it is "B/stationery/index.json".
                string baseUrl = Models.PrefCache.Instance.GetPref(
                     "TestConfig.BaseCdnUrl",
                     "https://cdn.desktop.example/cdn/mailextras/", true);

                // still using old name
                baseUrl += "stationery/";

                // this is how markets are set
                string language = Util.UpdateHandler.Cobrand.ToLower();
                // The check uses StartsWith, so any value beginning with "en-us" also gets no
                // prefix.
                if (!string.IsNullOrEmpty(language) && !language.StartsWith("en-us"))
                {
                    baseUrl = baseUrl + language + "_";
                }

                baseUrl = baseUrl + "index.json";

                return baseUrl;
            }

            public void reportMetric(string id, string str1 = null, string str2 = null)
            {
                Dictionary<string, string> props = null;
                // Properties are sent only when str1 has text, and str2 only together with str1.
                // Otherwise the event is tracked with null properties.
                if (!string.IsNullOrWhiteSpace(str1))
                {
                    props = new Dictionary<string, string>();
                    props["c_str1"] = str1;
                    if (!string.IsNullOrWhiteSpace(str2))
                    {
                        props["c_str2"] = str2;
                    }
                }

                Models.Metrics.Instance.TrackEvent(id, props);
            }
            public void handleDroppedFiles(string names)
            {
                // Runs on the editor's dispatcher. names holds file names separated by carriage
                // returns, and each recorded path whose file name is among them is attached or
                // embedded. For example, recorded C:\a\x.png and C:\b\y.txt with names "x.png"
                // give [C:\a\x.png]. The recorded list is cleared, so a later drop needs a new
                // drag enter.
                Parent.Editor.Dispatcher.BeginInvoke(new Action(() =>
                {
                    string[] droppedNames = names.Split('\r');
                    List<string> matchingFiles = new List<string>();
                    foreach (string item in savedFileNames)
                    {
                        if (droppedNames.Contains(Path.GetFileName(item)))
                        {
                            matchingFiles.Add(item);
                        }
                    }
                    savedFileNames = null;

                    if (matchingFiles != null && matchingFiles.Count > 0)
                    {
                        Parent.AttachAndEmbed(matchingFiles);
                    }
                }));
            }
            #endregion Js Accessors Group

            #region IDragHandler Members

            public bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, CefSharp.Enums.DragOperationsMask mask)
            {
                // Records the dragged file paths, or null when there are none. Returns false so
                // the browser continues with its default drag handling.
                if (dragData.FileNames != null && dragData.FileNames.Count > 0)
                {
                    savedFileNames = new List<string>(dragData.FileNames);
                }
                else
                {
                    savedFileNames = null;
                }
                return false;
            }

            void IDragHandler.OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
            {
            }

            #endregion IDragHandler Members
        }

        #endregion Private to Public Nested Classes
    }
}
