/*
 * Backs a window that shows one mail message, either through the JWS message API or through the
 * local database with a fallback to fetching from the host. Selecting, loading, navigating,
 * printing and saving all pass through DisplayedMail: setting it runs RefreshMailDetails, which
 * loads the adjusted body and hands it to the view through the LoadMessageInView callback.
 * Navigation state comes from global events filtered by this instance's id, the list handler id,
 * the current folder and the current uid. Once a mail has started loading, DisableNavigation drops
 * those subscriptions. Printing and saving render a template-filled copy of the body in a second
 * browser, PrintableEmailGenerator, and continue in its frame-load handlers.
 */
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.Email;
using QuavaVex.Models.FileDownloads;
using QuavaVex.MailInterfaces;
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Jws;
using CefSharp;
using HtmlAgilityPack;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web;
using System.Windows.Controls;
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.ExtensionMethods;
using Newtonsoft.Json.Linq;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Acts as the view model for one read-mail window, the open-mail target, the window-list entry
    /// and a listener for browser events. Most state here is shared between the constructor's event
    /// handlers, the command lambdas and the asynchronous browser callbacks. Several of those
    /// callbacks may run off the UI thread, so they marshal view updates through StartOnUiThread or
    /// the dispatcher.
    /// </summary>
    public class ReadMailViewModel : BindableBase, IOpenMail, IWindowListing, IBrowserEventListener
    {
        #region GetSelectedContentScript
        /// <summary>
        /// Runs in the mail browser and returns the HTML of the first selected range, cloned into a
        /// detached div. When nothing is selected, or the selection clones to empty markup, it
        /// returns the whole body's innerHTML instead. Replies and forwards therefore quote only
        /// the selection when there is one.
        /// </summary>
        private const string GetSelectedContentScript = @"
    (function() {
        var selectedMarkup = '';
        var selection = window.getSelection();
        if (selection.rangeCount > 0) {
            range = selection.getRangeAt(0);
            var clonedSelection = range.cloneContents();
            var div = document.createElement('div');
            div.appendChild(clonedSelection);

            // Any non-empty markup is valid.  (Empty will return '')." + @"
            selectedMarkup = div.innerHTML;
        }
        if (!selectedMarkup) {
            selectedMarkup = document.body.innerHTML;
        }
        return selectedMarkup;
    })();";
        #endregion
        /// <summary>
        /// Limit used by SaveToFile when it suggests a file name: the download directory combined
        /// with the subject is kept within this many characters before the extension is added.
        /// </summary>
        private const int Max_Path_Length_Excluding_Extension = 250;
        private const string Pdf_Extension = ".pdf";
        private const string Txt_Extension = ".txt";
        private readonly string MailHost;
        private static Logger _logger = LogManager.GetLogger("ReadMailViewModel");
        /// <summary>
        /// Lazily reads PrintMailTemplate.html from the embedded zip resource and caches it in the
        /// static field, so every instance shares one read. If the resource or entry is missing, or
        /// reading throws, the cache stays empty and the read is tried again on the next access.
        /// The empty result then makes GeneratePrintableEmail return an empty string.
        /// </summary>
        private string templateContent
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_templateContent))
                    {
                        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaVex.htmlresources.zip"))
                        {
                            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                            {
                                var archiveEntry = archive.GetEntry("PrintMailTemplate.html");
                                if (archiveEntry != null)
                                {
                                    using (var sr = new StreamReader(archiveEntry.Open()))
                                    {
                                        _templateContent = sr.ReadToEnd();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "ReadMailViewModel.templateContent - Unable to readin QuavaVex.HTMLResources.zip/PrintMailTemplate.html");
                }

                return _templateContent;
            }
        }
        /// <summary>
        /// Static cache shared by every ReadMailViewModel; empty means the template has not yet
        /// been read successfully.
        /// </summary>
        private static string _templateContent = "";


        private bool isMessageLoaded;

        private bool towerAdVisible;

        private bool bannerAdVisible;
        private string bannerAdUrl;
        /// <summary>
        /// Assigned only in the constructor, as the ad URL with the business metric applied. Each
        /// refresh appends a new cache buster to this base, so the stored URL never accumulates
        /// busters.
        /// </summary>
        private readonly string _bannerAdUrlBase;
        private string towerAdUrl;
        private readonly string _towerAdUrlBase;

        /// <summary>
        /// DisplayedMail holds the full message with body and attachments, and MailHeader holds the
        /// list-row header. MessageUid, marking, deleting and saving go through MailHeader;
        /// rendering, printing and attachments go through DisplayedMail.
        /// </summary>
        private IReadMailInfo _displayedMail;
        private IMailInfo mailHeader;
        private bool isDownloading;
        private MailFolderBase messageLocation;
        private ObservableCollectionWithAppend<MailFolderBase> mailFolders;
        /// <summary>
        /// Navigation starts enabled; DisableNavigation turns all three off for good once a mail
        /// load has started.
        /// </summary>
        private bool hasMailboxContext = true;
        private bool canGoPrevious = true;
        private bool canGoNext = true;
        /// <summary>
        /// Random per-instance id; MessageSelectedEvent is handled only when its TargetId equals
        /// this value, so several open read windows do not react to each other's selections.
        /// </summary>
        private readonly string viewModelId = Guid.NewGuid().ToString();
        private bool hasBlockedContents;
        /// <summary>
        /// One-based position shown to the user; RefreshNavigationControls stores the zero-based
        /// list index plus one.
        /// </summary>
        private int index = 1;

        /// <summary>
        /// Gets or sets a value indicating whether or not the email has blocked contents.  Block contents are images and links.
        /// </summary>
        public bool HasBlockedContents
        {
            get
            {
                return hasBlockedContents;
            }

            private set
            {
                SetProperty(ref hasBlockedContents, value);
            }
        }

        /// <summary>
        /// Gets or sets the path of the file the mail is saved to.
        /// </summary>
        private string Filename { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user has requested save HTML, TXT 
        /// or PDF.  The UI reacts to this property to display a modal.
        /// </summary>
        public bool IsSaving { get; private set; }

        /// <summary>
        /// Gets or sets browser used to generate the print HTML.  The UI is 
        /// responsible for making sure this is not null.
        /// </summary>
        public BrowserControl PrintableEmailGenerator { get; set; }

        /// <summary>
        /// Gets or sets the Action to set focus on this read mail view
        /// </summary>
        public Action FocusAction { get; set; }

        /// <summary>
        /// Number of messages in the current folder's list, fed by MessageListChangedEvent and
        /// LoadMail; zero hides the next/previous controls.
        /// </summary>
        private int messageCount = 0;

        /// <summary>
        /// Tokens kept so that DisableNavigation can unsubscribe each constructor subscription
        /// individually.
        /// </summary>
        private SubscriptionToken messageSelectedToken;
        private SubscriptionToken messageIndexChangedToken;
        private SubscriptionToken messageDeletedToken;
        private SubscriptionToken folderChangedToken;
        private SubscriptionToken mailboxClosedToken;
        private SubscriptionToken mailboxTabChangedToken;
        private SubscriptionToken messageListChangedToken;

        ///<summary>
        /// Constructor of ReadMailViewModel.
        /// It wires commands, property changes and event handlers.
        /// </summary>
        public ReadMailViewModel()
        {
            // Read once per instance; WebRequestor.Instance must already be available when the
            // view model is built.
            MailHost = "https://" + WebRequestor.Instance.MailHost;
            _bannerAdUrlBase = string.Empty;
            _towerAdUrlBase = string.Empty;

            // Opens the add-favorite dialog for the mailbox, passing the two commands below as the
            // dialog's choices: add the mailbox link to the toolbar carousel, or mail the link.
            FavoriteCommand = new DelegateCommand(() => CommandHandler.Instance.HandleCommand(new CommandData()
            {
                // The add-favorite dialog saves the mailbox as a favorite, or hands it to this view's toolbar and mail commands.
                form = typeof(Views.AddFavorite).ToString(),
                ContextObject = new Models.Favorites.AddFavoriteParameters(string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname),
                    CommandHandler.CommandDataToUrl(new CommandData("mailbox")), () => FavoriteToCarouselCommand.Execute(null), () => FavoriteToMail.Execute(null))
            }, null));
            FavoriteToCarouselCommand = new DelegateCommand(() => ToolbarHandler.Instance.AddItemToCarousel(CommandHandler.CommandDataToUrl(new CommandData("mailbox")), null,
                string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname), true, ToolbarItemData.ItemSources.UserGenerated));
            FavoriteToMail = new DelegateCommand(() => this.AddUrlToMail(CommandHandler.CommandDataToUrl(new CommandData("mailbox")),
                string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname)));
            // Closing the window ends list navigation so that this instance stops reacting to list
            // events.
            WindowClosing = new DelegateCommand<object>(OnWindowClosing);
            ReportSpamCommand = new DelegateCommand<object>(OnReportSpamCommand);
            DownloadSelectedItemCommand = new DelegateCommand<IAttachmentInfo>(DownloadSelectedAttachment);
            OpenSelectedItemCommand = new DelegateCommand<IAttachmentInfo>(OpenSelectedAttachment);
            ShowSelectedItemCommand = new DelegateCommand<IAttachmentInfo>(ShowSelectedItem);
            LockPreviewCommand = new DelegateCommand<IAttachmentInfo>(LockPreviewItem);
            DownloadAllCommand = new DelegateCommand(DownloadAllAttachments, CanDownload);
            SendMailCommand = new DelegateCommand<IMailData>(r => SendMail(ComposeMailOption.New, null));
            // When the attachment preview was locked, UnlockAttachmentPreview hides it and reloads
            // the body with "?reply" appended to the id, and the reply is not started here.
            // AfterMailLoad maps the word reply, forward or replyAll back to a compose option once
            // the body is back. When no preview was locked, the reply starts at once. Forward and
            // ReplyAll below follow the same pattern.
            ReplyMailCommand = new DelegateCommand<BrowserControl>(browserCtl =>
            {
                if (!UnlockAttachmentPreview(false, "?reply"))
                {
                    SendMail(ComposeMailOption.Reply, browserCtl);
                }
            });

            ForwardMailCommand = new DelegateCommand<BrowserControl>(browserCtl =>
            {
                if (!UnlockAttachmentPreview(false, "?forward"))
                {
                    SendMail(ComposeMailOption.Forward, browserCtl);
                }
            });

            ReplyAllCommand = new DelegateCommand<BrowserControl>(browserCtl =>
            {
                if (!UnlockAttachmentPreview(false, "?replyAll"))
                {
                    SendMail(ComposeMailOption.ReplyAll, browserCtl);
                }
            });

            // In a folder of type Old, the list moves on to the next item first and navigation is
            // switched off, because the marked message no longer belongs there. The header is
            // marked unseen in every case.
            MarkUnreadCommand = new DelegateCommand(() =>
            {
                if (MessageLocation?.Type == MailFolderType.Old)
                {
                    SelectNextListItem();
                    DisableNavigation();               
                }

                EmailModel.Instance.MarkMessagesAsUnseen(MessageLocation, new[] { MailHeader });
            });

            DeleteCommand = new DelegateCommand<object>(DeleteMail);
            // Starts folder creation, local or on the server, and subscribes SaveMessage to
            // FolderCreatedEvent. The save then happens when the new folder is reported, and
            // SaveMessage unsubscribes itself afterwards. A null argument does nothing.
            SaveToNewFolderCommand = new DelegateCommand<CreateFolderParams>((CreateFolderParams arg) =>
            {
                if (arg != null)
                {
                    if (arg.IsLocal)
                    {
                        CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(EmailModel.Instance.LocalSavedRoot, false), null);
                    }
                    else
                    {
                        CommandHandler.Instance.HandleCommand(new CommandData("createFolder"), null);
                    }

                    // SaveMessage is subscribed before the folder-creation command completes, so
                    // the event from the new folder reaches it.
                    GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Subscribe(SaveMessage);
                }
            });

            // handles case where the user selects from the dropdown - send is handled in save to new folder
            SaveMessageOnLanravexCommand = new DelegateCommand<MailFolderBase>(SaveMessage);

            // Both navigation commands publish a request carrying this view's id, the current uid
            // and the list handler id; the list side answers with MessageSelectedEvent targeted at
            // ViewModelId.
            GoToPreviousMessageCommand = new DelegateCommand(() =>
            {
                GlobalEventHandler.Instance.GetEvent<EmailListNavigationRequestedEvent>().Publish(new EmailListNavigationRequest(ViewModelId, MessageUid, true, ListNavigationHandlerId, -1, true));
            });
            GoToNextMessageCommand = new DelegateCommand(() =>
            {
                GlobalEventHandler.Instance.GetEvent<EmailListNavigationRequestedEvent>().Publish(new EmailListNavigationRequest(ViewModelId, MessageUid, false, ListNavigationHandlerId, -1, true));
            });
            ShowBlockedContentsCommand = new DelegateCommand(ShowBlockedContents);
            CloseMailCommand = new DelegateCommand(OnCloseMail);
            AddAddressCommand = new DelegateCommand(() =>
            {
                EmailModel.NewAddressContactFromMailInfo(MailHeader, true);
            });

            PrintCommand = new DelegateCommand<IWebBrowser>((IWebBrowser browser) =>
            {
                Print(browser, false);
            });
            SaveMessageLocalCommand = new DelegateCommand<object>(SaveMessageLocal);

            // Applies only to JWS messages: drops the SenderInUserAddressBook antispam status,
            // pushes the changed flags to the server, and notifies the listener passed as the
            // parameter. Exceptions from the listener are ignored, so the schema change stands
            // even if the notification fails.
            RemoveSpamMarkCommand = new DelegateCommand<object>((object listener) =>
            {
                JwsMessageData jwsMail = MailHeader as JwsMessageData;
                if (jwsMail != null)
                {
                    jwsMail.RemoveAntispamStatus("SenderInUserAddressBook");
                    JwsSupport.Instance.ChangeSchema(jwsMail, null, null, null);
                    try
                    {
                        (listener as INotifyMailChanged)?.NoitifyOfAChange(jwsMail);
                    }
                    catch (Exception)
                    {
                    }
                }

            });
            RemoveSenderFromAbCommand = new DelegateCommand<object>(RemoveSenderFromAbImpl);

            // The placement preference is parsed case-insensitively into AdPlacementType; an empty
            // or unparsable value keeps the tower-only default.
            string adPlacement = PrefCache.Instance.GetPref("Pref.ReadMailAdPlacement", "", true);
            AdPlacementType adlocation = AdPlacementType.TowerAdOnly;
            if (!string.IsNullOrWhiteSpace(adPlacement))
            {
                if (Enum.TryParse(adPlacement, true, out AdPlacementType enumLocation))
                {
                    adlocation = enumLocation;
                }
            }

            int adRefreshRate = AdRefresher.DefaultMinMsecsForAutoRefresh;
            string adUrl;

            // With no WPF application or dispatcher, ads are switched off entirely, the URL is
            // about:blank and the refresh rate is zero.
            if (Application.Current?.Dispatcher != null)
            {
                adUrl = new AdUrlBuilder(Properties.Resources.Ad_ReadMail_Tower_Params).ToString();
                
                if (!string.IsNullOrWhiteSpace(Properties.Resources.Ad_ReadMail_Tower_Params_Alt))
                {
                    // The refresh interval comes from the A/B test value whenever alternate tower
                    // parameters exist, and the chosen interval is reported to metrics.
                    adRefreshRate = int.Parse(AbTest.Get20SecondAdAbTest().GetValue());
                    
                    // Alternate tower parameters are used only while the A/B test has not expired
                    // and its value differs from the default primary value. For example, a value
                    // of "20" against a default of "30" before expiry picks the alternate URL.
                    if (DateTime.UtcNow <= AbTest.Get20SecondAdAbTest().Expiration && ((adRefreshRate.ToString()) != (AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)))
                    {
                        adUrl = new AdUrlBuilder(Properties.Resources.Ad_ReadMail_Tower_Params_Alt).ToString();
                    }
                    Metrics.Instance.TrackEvent("ReadMailAdRefreshTime", new Dictionary<string, string> { { "c_str1", adRefreshRate.ToString() } });
                }
                // Each slot is shown only for ad-supported accounts: TowerAdOnly shows the tower,
                // BannerAdOnly shows the banner, and Both shows the two.
                TowerAdVisible = UserAccount.Active.IsAdSupported && (adlocation == AdPlacementType.TowerAdOnly || adlocation == AdPlacementType.Both);
                BannerAdVisible = UserAccount.Active.IsAdSupported && (adlocation == AdPlacementType.BannerAdOnly || adlocation == AdPlacementType.Both);
            }
            else
            {
                TowerAdVisible = false;
                BannerAdVisible = false;
                adUrl = "about:blank"; 
                adRefreshRate = 0;
            }

            // AllowAd is true only when ads are allowed and the window is visible. Both start
            // false or hidden, so the displayed URLs are normally assigned later by
            // _adRefresher_RefreshAd.
            if (TowerAdVisible)
            {
                _towerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(adUrl, BusinessMetricType.Mail);
                if (AllowAd)
                {
                    TowerAdUrl = _towerAdUrlBase.ApplyCacheBuster();
                }
            }
            if (BannerAdVisible)
            {
                string url = new AdUrlBuilder(Properties.Resources.Ad_ReadMail_Banner_Params).ToString();
                _bannerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(url, BusinessMetricType.Mail);
                if (AllowAd)
                {
                    BannerAdUrl = _bannerAdUrlBase.ApplyCacheBuster();
                }
            }


            // The refresher raises RefreshAd on its own schedule; OnActivatedChanged and message
            // selection feed it triggers.
            _adRefresher = new AdRefresher("readMailAd", adRefreshRate);

            _adRefresher.RefreshAd += _adRefresher_RefreshAd;

            // Only list changes for the current folder update the count, checked by reference
            // equality in ShouldHandleMessageListChangedEvent.
            messageListChangedToken = GlobalEventHandler.Instance.GetEvent<MessageListChangedEvent>().Subscribe(
                       (messageListChangedArgs) =>
                       {
                           MessageCount = messageListChangedArgs.MessageCount;
                       }, ThreadOption.PublisherThread, false, ShouldHandleMessageListChangedEvent);

            // Handles deletion of the displayed message. If a next message exists and the user
            // wants the next mail shown after a delete, the list is asked to select it; otherwise
            // navigation ends. A null argument also ends navigation.
            Action<MessageDeletedEventArgs> onDeleted = (args) =>
            {
                if (args != null)
                {
                    if (args.Folder == MessageLocation.Path && args.Uids.Contains(MessageUid))
                    {
                        if (CanGoNext && MailSettings.Instance.DisplayNextOnDelete)
                        {
                            // Index is one-based, so Index - 1 is the zero-based slot the current
                            // message occupies. After the removal that slot holds the following
                            // message; for example, Index 4 requests slot 3.
                            GlobalEventHandler.Instance.GetEvent<EmailListNavigationRequestedEvent>().Publish(new EmailListNavigationRequest(ViewModelId, MessageUid, false, ListNavigationHandlerId, Index - 1, true));// -1 because message will be removed from list
                        }
                        else
                        {
                            DisableNavigation();
                        }
                    }
                }
                else
                {
                    DisableNavigation();
                }
            };

            // The delete handler updates bound properties, so it runs on the UI thread when a
            // dispatcher exists and on the publisher's thread otherwise.
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                messageDeletedToken = GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Subscribe(
                    onDeleted, ThreadOption.UIThread, false, ShouldHandleDeleteEvent);
            }
            else
            {
                messageDeletedToken = GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Subscribe(
                    onDeleted, ThreadOption.PublisherThread, false, ShouldHandleDeleteEvent);
            }

            // A folder change, a closed mailbox or a switched mailbox tab each means the list this
            // window navigated no longer matches, so navigation is ended.
            folderChangedToken = GlobalEventHandler.Instance.GetEvent<FolderChangedEvent>().Subscribe((folder) =>
            {
                DisableNavigation();
            });

            mailboxClosedToken = GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Subscribe((obj) =>
            {
                DisableNavigation();
            });

            mailboxTabChangedToken = GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Subscribe((index) =>
            {
                DisableNavigation();
            });

            // Handles the list's answer to a navigation request: loads the chosen mail, counts a
            // view for the ad refresher and business metrics, and returns focus to the read view.
            messageSelectedToken = GlobalEventHandler.Instance.GetEvent<MessageSelectedEvent>().Subscribe(eventArgs =>
            {
                UpdateDisplayMail(eventArgs);
                _adRefresher.ActionTrigger();
                BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, "Read Mail{0}", "msgRd_newMail", "", "", PageType.Utility, PreviewPane.None);
                FocusAction?.Invoke();
            }, ThreadOption.PublisherThread, false, ShouldHandleMessageSelectedEvent);

            // Updates only the navigation controls when the list reports a new position for the
            // displayed message.
            messageIndexChangedToken = GlobalEventHandler.Instance.GetEvent<MessageIndexChangedEvent>().Subscribe(
                (args) => { HandleIndexChanged(args); }, ThreadOption.PublisherThread, false, ShouldHandleIndexChangedEvent);

            // Removes any leftover temp PDF at this instance's path before it can be reused for
            // printing.
            CleanUpPdf();
        }

        /// <summary>
        /// Moves the displayed JWS message to the spam folder. The uid is first removed from the
        /// local message cache. After the move the local object's folder is pointed at the spam
        /// folder, or only its folderId when the folder or its info is missing, navigation is ended
        /// and the listener is told. The callback returns true whether or not its own steps threw.
        /// </summary>
        private void MarkMailAsSpam(JwsMessageData jwsMail, INotifyMailChanged mailListener)
        {
            var uids = new List<string> { this.MessageUid };

            JwsSupport.Instance.MessageCache.RemoveFromFolder(jwsMail.folderId, uids); // Locally remove the message from the source folder as a workaround of server folder status delay

            JwsSupport.Instance.MoveMessages(jwsMail.folderId, JwsSupport.Instance.SPAM_FOLDER, uids, null, null,
                (data, request) =>
                {
                    try
                    {
                        var spamFolder = JwsSupport.Instance.GetFolder(JwsSupport.DEFAULT_SPAM_FOLDER);
                        if (spamFolder != null && jwsMail.folder != null)
                        {
                            jwsMail.folder.id = spamFolder.Id;
                            jwsMail.folder.name = spamFolder.name;
                        }
                        else
                        {
                            jwsMail.folderId = JwsSupport.DEFAULT_SPAM_FOLDER;
                        }
                        DisableNavigation();
                        mailListener?.NoitifyOfAChange(jwsMail);
                    }
                    catch (Exception)
                    {
                    }
                    return true;
                });
        }
        /// <summary>
        /// Handles JWS messages with a sender address only. If the address book has an editable
        /// entry (one with an EditToken) matching the sender, the user must confirm deleting it;
        /// the entry is then deleted on the server and locally, ContactsUpdated is published, and
        /// the mail goes to spam. Declining leaves both contact and mail untouched. Without an
        /// editable entry, the mail goes to spam directly.
        /// </summary>
        private void RemoveSenderFromAbImpl(object listener)
        {
            var jwsMail = MailHeader as JwsMessageData;
            var sEmail = jwsMail?.fromEmail;
            if (!string.IsNullOrEmpty(sEmail))
            {
                var abEntry = EmailModel.Instance.AddressBook.GetFirstOrDefault(entry => entry.MatchesEmail(sEmail));

                if (abEntry != null && abEntry.EditToken != null)
                {
                    string confirmationMessage = string.Format(Properties.Resources.AreYouSureYouWantToDeleteSelectedContactForEmail, sEmail);
                    bool confirmed = MessageBoxResult.Yes == DialogHandler.ShowMessage(Properties.Resources.AddressBook, confirmationMessage, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirmed)
                    {
                        EmailModel.Instance.DeleteContactsAsync(new string[] { abEntry?.EditToken });
                        EmailModel.Instance.AddressBook.RemoveValue(abEntry);
                        GlobalEventHandler.Instance.GetEvent<ContactsUpdated>().Publish(new List<string> { abEntry.Id });
                        MarkMailAsSpam(jwsMail, listener as INotifyMailChanged);
                    }
                }
                else
                {
                    MarkMailAsSpam(jwsMail, listener as INotifyMailChanged);
                }
            }
        }

        /// <summary>
        /// Continues a reply, forward or reply-all deferred by an attachment-preview unlock. Any
        /// other query, or a missing browser, does nothing. After composing, _lastHostUrl is
        /// cleared so the next preview is not treated as already shown.
        /// </summary>
        public void AfterMailLoad(string query, BrowserControl browserCtl = null)
        {
            if (browserCtl == null)
            {
                return;
            }
            ComposeMailOption option = ComposeMailOption.Invalid;
            switch (query)
            {
                case "reply":
                    option = ComposeMailOption.Reply;
                    break;
                case "forward":
                    option = ComposeMailOption.Forward;
                    break;
                case "replyAll":
                    option = ComposeMailOption.ReplyAll;
                    break;
            }
            if (ComposeMailOption.Invalid != option)
            {
                SendMail(option, browserCtl);
                _lastHostUrl = string.Empty;
            }
        }

        #region Private Helpers

        /// <summary>
        /// Asks the list to move to the following message (the non-previous direction) without a
        /// context change. This only happens while the window still has mailbox context.
        /// </summary>
        private void SelectNextListItem()
        {
            if (HasMailboxContext)
            {
                GlobalEventHandler.Instance.GetEvent<EmailListNavigationRequestedEvent>().Publish(new EmailListNavigationRequest(ViewModelId, MessageUid, false, ListNavigationHandlerId, -1, false));
            }
        }

        #endregion

        #region ICommand Properties
        public ICommand WindowClosing { get; private set; }

        private void OnWindowClosing(object obj)
        {
            DisableNavigation();
        }
        public ICommand ReportSpamCommand { get; set; }
        public ICommand DownloadSelectedItemCommand { get; set; }

        public ICommand OpenSelectedItemCommand { get; set; }

        public ICommand ShowSelectedItemCommand { get; set; }

        public ICommand LockPreviewCommand { get; set; }

        public ICommand DownloadAllCommand { get; set; }

        public ICommand SendMailCommand { get; set; }
        public ICommand ReplyMailCommand { get; set; }
        public ICommand ForwardMailCommand { get; set; }
        public ICommand ReplyAllCommand { get; set; }
        public ICommand MarkUnreadCommand { get; set; }
        public ICommand DeleteCommand { get; set; }
        public ICommand SaveMessageOnLanravexCommand { get; set; }
        public ICommand SaveToNewFolderCommand { get; set; }
        public ICommand GoToPreviousMessageCommand { get; set; }
        public ICommand GoToNextMessageCommand { get; set; }
        public ICommand ShowBlockedContentsCommand { get; set; }
        public ICommand CloseMailCommand { get; set; }
        public ICommand AddAddressCommand { get; set; }

        public ICommand PrintCommand { get; set; }
        public ICommand SaveMessageLocalCommand { get; private set; }
        public ICommand FavoriteCommand { get; private set; }
        public ICommand FavoriteToCarouselCommand { get; private set; }
        public ICommand FavoriteToMail { get; private set; }
        public ICommand RemoveSpamMarkCommand { get; private set; }
        public ICommand RemoveSenderFromAbCommand { get; private set; }

        #endregion

        #region Public Properties
        /// <summary>
        /// Empty string when no header is set; the delete filter and navigation requests then match
        /// no message.
        /// </summary>
        private string MessageUid
        {
            get
            {
                if (MailHeader != null)
                {
                    return MailHeader.uid;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Set by the view; receives the body HTML and an id, the uid, sometimes with a query
        /// suffix, to load into the mail browser. Every call here null-checks it, because
        /// OnCloseMail clears it.
        /// </summary>
        public Action<string, string> LoadMessageInView { get; set; }
        public Action<string, string, string> ClearAndLoad { get; set; }

        public Action BlankOutEmail { get; set; }

        /// <summary>
        /// True when any BCC address starts with the active screen name followed by "@", ignoring
        /// case. For example, the name "sam" matches "Sam@host" but not "samuel@host".
        /// </summary>
        public bool IsBCCReceipient
        {
            get
            {
                if (DisplayedMail?.bcc != null)
                {
                    return DisplayedMail.bcc.Any((e) => e.Email.StartsWith(UserAccount.ActiveScreenname + "@", StringComparison.InvariantCultureIgnoreCase));
                }
                return false;
            }
        }

        /// <summary>
        /// Setting a different mail runs RefreshMailDetails, which loads the body or blanks the
        /// view; setting the same reference does nothing.
        /// </summary>
        public IReadMailInfo DisplayedMail
        {
            get
            {
                return _displayedMail;
            }
            set
            {
                if (SetProperty(ref _displayedMail, value))
                {
                    RefreshMailDetails(value);
                }
            }
        }

        /// <summary>
        /// Stores the mail without raising change notification or loading its body, so the view can
        /// hold a mail whose body it already shows.
        /// </summary>
        public void SetDisplayedMailDoNotLoad(IReadMailInfo mailInfo)
        {
            _displayedMail = mailInfo;
            IsMessageLoaded = mailInfo != null;
        }

        public IMailInfo MailHeader
        {
            get
            {
                return mailHeader;
            }
            set
            {
                SetProperty(ref mailHeader, value);
            }
        }


        public bool IsMessageLoaded
        {
            get
            {
                return isMessageLoaded;
            }
            set
            {
                SetProperty(ref isMessageLoaded, value);
            }
        }

        public bool TowerAdVisible
        {
            get
            {
                return towerAdVisible;
            }
            set
            {
                SetProperty(ref towerAdVisible, value);
            }
        }

        public bool BannerAdVisible
        {
            get { return bannerAdVisible; }
            set { SetProperty(ref bannerAdVisible, value); }
        }

        public string BannerAdUrl
        {
            get { return bannerAdUrl; }
            set { SetProperty(ref bannerAdUrl, value); }
        }

        public string TowerAdUrl
        {
            get
            {
                return towerAdUrl;
            }
            set
            {
                SetProperty(ref towerAdUrl, value);
            }
        }
        /// <summary>
        /// Computed on every read from JwsSupport.UseJwsApi; no change notification is raised for
        /// it here.
        /// </summary>
        public Visibility ShowForJws
        {
            get
            {
                if (!JwsSupport.UseJwsApi())
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Any change in visibility refreshes the ads when AllowAd then holds. The first time the
        /// window becomes Visible, one business-metrics view is recorded, and firstView prevents a
        /// second one.
        /// </summary>
        public Visibility WindowVisibility
        {
            get
            {
                return _windowVisibility;
            }
            set
            {
                if (_windowVisibility != value)
                {
                    _windowVisibility = value;
                    if (AllowAd)
                    {
                        _adRefresher_RefreshAd(null, null);
                    }
                }

                if (firstView && value == Visibility.Visible)
                {
                    firstView = false;
                    BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, "Read Mail{0}", "msgRd_newMail", "", "", PageType.Utility, PreviewPane.None);
                }
            }
        }

        /// <summary>
        /// The effective value also requires the window to be Visible. The setter refreshes the ads
        /// immediately only on a false-to-true change while visible; other changes wait for
        /// WindowVisibility or the refresher.
        /// </summary>
        public bool AllowAd
        {
            get
            {
                return _allowAd && _windowVisibility == Visibility.Visible;
            }
            set
            {
                if (_allowAd != value)
                {
                    _allowAd = value;
                    if (_allowAd && _windowVisibility == Visibility.Visible)
                    {
                        _adRefresher_RefreshAd(null, null);
                    }
                }
            }
        }

        public void SetAllowAd(bool allow)
        {
            AllowAd = allow;
        }

        public bool HasAttachments
        {
            get
            {
                return this.AttachmentQuantity != Quantity.None;
            }
        }

        /// <summary>
        /// Counts the displayed mail's attachments: 0 or no mail gives None, 1 gives Single, 2 or
        /// more give Multiple.
        /// </summary>
        public Quantity AttachmentQuantity
        {
            get
            {
                var count = DisplayedMail?.Attachments?.Count() ?? 0;
                if (count > 1)
                {
                    return Quantity.Multiple;
                }
                else if (count == 1)
                {
                    return Quantity.Single;
                }
                return Quantity.None;
            }
        }

        /// <summary>
        /// DownloadAllCommand's CanDownload reads this flag, so each change re-evaluates that
        /// command.
        /// </summary>
        public bool IsDownloading
        {
            get
            {
                return isDownloading;
            }
            set
            {
                bool changed = SetProperty(ref isDownloading, value);
                if (changed)
                {
                    (DownloadAllCommand as DelegateCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public MailFolderBase MessageLocation
        {
            get
            {
                return messageLocation;
            }
            set
            {
                SetProperty(ref messageLocation, value);
            }
        }

        public ObservableCollectionWithAppend<MailFolderBase> MailFolders
        {
            get
            {
                return mailFolders;
            }
            set
            {
                SetProperty(ref mailFolders, value);
            }
        }

        public Action CloseViewAction
        {
            get;
            set;
        }

        /// <summary>
        /// Losing context also hides the next/previous controls, so ShowNextAndPrevious is
        /// re-raised.
        /// </summary>
        public bool HasMailboxContext
        {
            get
            {
                return hasMailboxContext;
            }
            set
            {
                if (SetProperty(ref hasMailboxContext, value))
                {
                    OnPropertyChanged(() => ShowNextAndPrevious);
                }
            }
        }

        /// <summary>
        /// Visible only while the window still navigates a list and that list has at least one
        /// message.
        /// </summary>
        public Visibility ShowNextAndPrevious
        {
            get
            {
                if (!hasMailboxContext || MessageCount <= 0)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public bool CanGoPrevious
        {
            get
            {
                return canGoPrevious;
            }
            set
            {
                SetProperty(ref canGoPrevious, value);
            }
        }

        public bool CanGoNext
        {
            get
            {
                return canGoNext;
            }
            set
            {
                SetProperty(ref canGoNext, value);
            }
        }

        public string ViewModelId
        {
            get
            {
                return viewModelId;
            }
        }

        private string ListNavigationHandlerId { get; set; }

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                SetProperty(ref index, value);
            }
        }

        /// <summary>
        /// A count change re-raises ShowNextAndPrevious only while context remains; without context
        /// the controls stay collapsed anyway.
        /// </summary>
        public int MessageCount
        {
            get
            {
                return messageCount;
            }
            set
            {
                bool changed = SetProperty(ref messageCount, value);
                if (changed && hasMailboxContext)
                {
                    OnPropertyChanged(() => ShowNextAndPrevious);
                }
            }
        }

        #region Printing
        private bool _isPrinting;
        /// <summary>
        /// Starting to print arms a 3-minute timer that forces the flag back to false; clearing the
        /// flag cancels the timer. The timer task is not awaited.
        /// </summary>
        public bool IsPrinting
        {
            get
            {
                return _isPrinting;
            }
            private set
            {
                if (SetProperty(ref _isPrinting, value))
                {
                    if (value)
                    {
                        // Failsafe.  Never hang around for more than 3 mins waiting for printer.
                        StartResetTimer();
                    }
                    else
                    {
                        KillResetTimer();
                    }
                }
            }
        }
        /// <summary>
        /// Cancels the current timer if it is still running; errors from Cancel are ignored.
        /// </summary>
        private void KillResetTimer()
        {
            if (cancellationSource?.IsCancellationRequested == false)
            {
                try
                {
                    cancellationSource?.Cancel();
                }
                catch
                {
                    // Continue on.  Best efforts.
                }
            }
        }

        private CancellationTokenSource cancellationSource;
        
        /// <summary>
        /// Replaces any running timer with a new 3-minute delay. When the delay completes normally,
        /// printing is reset. Cancellation throws into the catch, which also clears IsPrinting;
        /// that assignment changes nothing if the flag is already false.
        /// </summary>
        private async Task StartResetTimer()
        {
            KillResetTimer();
            cancellationSource = new CancellationTokenSource();
            try
            {
                var delay = Task.Delay(TimeSpan.FromMinutes(3), cancellationSource.Token);
                await delay;
                if (delay.IsCompleted && !delay.IsCanceled)
                {
                    IsPrinting = false;
                }
            }
            catch
            {
                // Swallow exceptions.  This should ONLY fail when this task is cancelled.
                IsPrinting = false;
            }
        }

        /// <summary>
        /// Deletes every ReadMail_*.pdf in the temp folder, the pattern used by PdfFilePath for all
        /// instances. A file that cannot be deleted is logged and skipped, and a failure to list
        /// the folder is logged.
        /// </summary>
        public static void CleanupOrphanPdfs()
        {
            try
            {
                var path = Path.GetTempPath();
                foreach (string file in Directory.GetFiles(path, "ReadMail_*.pdf"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error deleting read mail pdf.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error cleaning up read mail pdf.");
            }
        }

        /// <summary>
        /// Deletes only this instance's PDF; a file still held open is logged and left in place.
        /// </summary>
        public void CleanUpPdf()
        {
            if (File.Exists(PdfFilePath))
            {
                try
                {
                    File.Delete(PdfFilePath);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error cleaning up temp file.");
                }
            }
        }
        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Passes window activation to the ad refresher so it can react when the window gains or
        /// loses focus.
        /// </summary>
        public void OnActivatedChanged(bool activated)
        {
            _adRefresher?.FocusTrigger(activated);
        }

        /// <summary>
        /// Called by the refresher and by the visibility setters; gives each visible slot a fresh
        /// cache-busted URL from its stored base, and only while AllowAd holds.
        /// </summary>
        private void _adRefresher_RefreshAd(object sender, string e)
        {
            if (AllowAd)
            {
                if (TowerAdVisible)
                {
                    TowerAdUrl = _towerAdUrlBase.ApplyCacheBuster();
                }
                if (BannerAdVisible)
                {
                    BannerAdUrl = _bannerAdUrlBase.ApplyCacheBuster();
                }
            }
        }

        #region Save As Command Properties
        /// <summary>
        /// Saves the header of the open message into the chosen local folder, then closes the view.
        /// Nothing happens while no mail is displayed.
        /// </summary>
        private void SaveMessageLocal(object destination)
        {
            if (DisplayedMail != null)
            {
                EmailModel.Instance.SaveMessagesToLocalFolder(MessageLocation, new IMailInfo[] { MailHeader }, destination, false, false);

                CloseViewAction?.Invoke();
            }
        }
        #endregion



        /// <summary>
        /// Lowercases the address. With no "@" the whole string is the screen name; with the
        /// default recipient domain as suffix, that suffix is cut off. Any other address gives an
        /// empty string. For example, "JDoe" gives "jdoe".
        /// </summary>
        private string GetScreenName(string mayBeLanravexMail)
        {
            string screenName = "";
            mayBeLanravexMail = mayBeLanravexMail.ToLower();
            if (!mayBeLanravexMail.Contains("@"))
            {
                screenName = mayBeLanravexMail;
            }
            else if (mayBeLanravexMail.EndsWith(EmailModel.Instance.DefaultRecipientEmailDomain))
            {
                screenName = mayBeLanravexMail.Substring(0, mayBeLanravexMail.Length - EmailModel.Instance.DefaultRecipientEmailDomain.Length);
            }
            return screenName;
        }

        /// <summary>
        /// For outgoing folders the contact gets the To field, otherwise the sender address. A
        /// friendly name is split into first and last only for incoming mail whose sender name does
        /// not appear inside the sender address, ignoring case. For example, "bob" with "bob@host"
        /// is skipped. Null is returned for a null header or a blank sender.
        /// </summary>
        public IContact CreateContactFromMailHeader(IMailInfo mailHederRow)
        {
            IContact newContact = null;
            if (mailHederRow != null)
            {
                if (!string.IsNullOrWhiteSpace(mailHederRow.senderEmail))
                {
                    MailFolderType folderType = EmailLocalFolders.GetFolderType(mailHederRow.uid, mailHederRow.Folder);
                    string realMailAddress = folderType.IsOutgoing() ? mailHederRow.To : mailHederRow.senderEmail;
                    newContact = EmailModel.Instance.CreateEmptyContact();
                    newContact.PrimaryEmail = realMailAddress;
                    if (mailHederRow.senderName != null && !folderType.IsOutgoing())
                    {
                        if (!mailHederRow.senderEmail.ToLower().Contains(mailHederRow.senderName.ToLower()))
                        {
                            EmailModel.Instance.MailFriendlyNameToFirstAndLast(mailHederRow.senderName, newContact);
                        }
                    }
                }
            }
            return newContact;
        }

        #region attachment functions
        // This function returns true of the preview is unlocked when called
        public bool UnlockAttachmentPreview(bool force = false, string queryParam = "")
        {
            // A forced call unlocks even when not locked; the preview is then hidden only if one
            // is displayed, because HideAttachmentPreview checks that.
            bool view_is_unlocked = false;
            if (_keepAttachmentOpen || force)
            {
                _keepAttachmentOpen = false;
                view_is_unlocked = true;
                HideAttachmentPreview(queryParam);
            }
            return view_is_unlocked;
        }
        #endregion

        #region Print And Dialog Commands
        /// <summary>
        /// Loads a new browser with mail content extracted from the existing
        /// email renderer.  After load the print window is shown to the
        /// user.
        /// </summary>
        private bool PrintPreview { get; set; }
        /// <summary>
        /// Runs through several handlers. The attachment preview is hidden, the open mail is turned
        /// into printable HTML, and that HTML is loaded into PrintableEmailGenerator.
        /// OnPrintableEmailReady then opens a print preview or prints through a temp PDF. An
        /// uninitialised browser or an empty printable result stops it early; with an empty
        /// template nothing is printed.
        /// </summary>
        public async void Print(IWebBrowser emailRenderer, bool printPreview = true)
        {
            UnlockAttachmentPreview(force: true);
            if (!emailRenderer.IsBrowserInitialized)
            {
                _logger.Error("Attempted to print before browser was initialized.");
                return;
            }

            string printableEmail = await GeneratePrintableEmail(emailRenderer);

            if (!string.IsNullOrWhiteSpace(printableEmail))
            {
                // Only if the renderer page has no iframe yet, an off-screen 50-pixel iframe named
                // toPrint is added with the printable HTML as its srcdoc. The HTML is
                // JavaScript-string-encoded so quotes and line breaks do not break the literal.
                string script = $"var frames = document.getElementsByTagName('iframe'); var f; if (frames.length==0) {{f = document.createElement('iframe'); f.name = 'toPrint'; f.style.position = 'absolute'; f.style.top = '-100px'; f.style.width = '50px'; f.style.height = '50px'; f.srcdoc = '{HttpUtility.JavaScriptStringEncode(printableEmail)}'; document.body.appendChild(f); }} else{{ f=frames[0];}} ";
                await emailRenderer.GetBrowser().MainFrame.EvaluateScriptAsync(script);
                PrintPreview = printPreview;
                try
                {
                    if (PrintableEmailGenerator != null)
                    {
                        // Removing the handler before adding it keeps a single subscription when
                        // Print is called repeatedly.
                        PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPrintableEmailReady;
                        PrintableEmailGenerator.Browser.FrameLoadEnd += OnPrintableEmailReady;
                        PrintableEmailGenerator.SetBearerToken = true;
                        PrintableEmailGenerator.SetHtml(printableEmail, MailHost);

                    }
                    else
                    {
                        _logger.Error("Error generating print preview because PrintableEmailGenerator is NULL.");
                    }

                    // IsPrinting covers only the direct print path; it starts the 3-minute
                    // fail-safe and is cleared by OnPdfLoaded or by errors.
                    if (!PrintPreview)
                    {
                        IsPrinting = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Print email failed ");
                    IsPrinting = false;
                }
            }
        }

        /// <summary>
        /// Takes the renderer's page source, keeps the inner HTML of the first body element, and
        /// fills the template's placeholders with localized labels and HTML-encoded header values.
        /// Returns empty when the browser is not initialised, the page has no body, or the template
        /// is empty.
        /// </summary>
        private async Task<string> GeneratePrintableEmail(IWebBrowser emailRenderer)
        {
            string printableEmail = string.Empty;
            if (emailRenderer.IsBrowserInitialized)
            {
                Task<string> rawMessageTask = emailRenderer.GetBrowser().MainFrame.GetSourceAsync();
                HtmlDocument doc = new HtmlDocument();

                string emailHtml = await rawMessageTask;
                doc.LoadHtml(emailHtml);
                HtmlNodeCollection bodyNodes = doc.DocumentNode.SelectNodes("//body");

                if (bodyNodes != null && bodyNodes.Count > 0)
                {
                    string from = DisplayedMail.from.Count > 0 ? DisplayedMail.from[0].Email : string.Empty;
                    string replyTo = DisplayedMail.PrimaryReplyAddress;
                    // A Reply-To equal to the first From address, compared without case, is left
                    // blank so the printout does not repeat it.
                    if (string.Compare(from, replyTo, true) == 0)
                    {
                        replyTo = string.Empty;
                    }

                    // The body content is inserted as raw HTML, while every header value is
                    // HTML-encoded.
                    printableEmail = templateContent
                                                .Replace("{subjectLabel}", Properties.Resources.MailHeaderSubjectField)
                                                .Replace("{subject}", HttpUtility.HtmlEncode(DisplayedMail.subject))
                                                .Replace("{dateLabel}", Properties.Resources.MailHeaderDateField)
                                                .Replace("{date}", HttpUtility.HtmlEncode(DisplayedMail.ReceivedTimeStamp()))
                                                .Replace("{fromLabel}", Properties.Resources.MailHeaderFromField)
                                                .Replace("{from}", HttpUtility.HtmlEncode(from))
                                                .Replace("{replyToLabel}", Properties.Resources.MailHeaderReplyToField)
                                                .Replace("{replyTo}", HttpUtility.HtmlEncode(replyTo))
                                                .Replace("{toLabel}", Properties.Resources.MailHeaderToField)
                                                .Replace("{toList}", HttpUtility.HtmlEncode(DisplayedMail.DisplayToList()))
                                                .Replace("{ccLabel}", Properties.Resources.MailHeaderCcField)
                                                .Replace("{ccList}", HttpUtility.HtmlEncode(DisplayedMail.DisplayCcList()))
                                                .Replace("{bccLabel}", Properties.Resources.MailHeaderBccField)
                                                .Replace("{bccList}", HttpUtility.HtmlEncode(DisplayedMail.DisplayBccList()))
                                                .Replace("{content}", bodyNodes[0].InnerHtml.Trim());
                }
            }

            return printableEmail;
        }

        /// <summary>
        /// Runs once per print request, because it unsubscribes itself on the first frame load.
        /// Work moves to the UI dispatcher. Preview mode hands the generator browser to the
        /// print-preview command; direct mode prints it to this instance's temp PDF and then loads
        /// that PDF in the same browser.
        /// </summary>
        private void OnPrintableEmailReady(object sender, FrameLoadEndEventArgs e)
        {
            if (PrintableEmailGenerator?.GetBrowser() != null)
            {
                PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPrintableEmailReady;
                if (Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        if (PrintPreview)
                        {
                            CommandHandler.Instance.HandleCommand(new PrintPreviewCommand(new PrintPreviewParameters { BrowserHost = PrintableEmailGenerator.Browser, Type = PrintPreviewParameters.ContentType.Browser, Title = DisplayedMail.subject, Footer = string.Format(Properties.Resources.ReadMailPrintFooterFormatString, UserAccount.ActiveScreenname) }));
                        }
                        else
                        {
                            try
                            {
                                PaperSize paperSize = null;
                                // Looks up the default printer's paper size among the sizes of a
                                // fresh PrinterSettings; if no match is found, the PDF keeps its
                                // default page size.
                                IEnumerable<PaperSize> defaultPrinterPaperSizes = new PrinterSettings().PaperSizes.Cast<PaperSize>();
                                PrinterSettings defaultPrinter = PrinterSettings.InstalledPrinters.Cast<string>()
                                  .Select(printerName => new PrinterSettings { PrinterName = printerName })
                                  .FirstOrDefault(ps => ps.IsDefaultPrinter);
                                if (defaultPrinter != null)
                                {
                                    paperSize = defaultPrinterPaperSizes.FirstOrDefault(ps => ps.Height == defaultPrinter.DefaultPageSettings.PaperSize.Height && ps.Width == defaultPrinter.DefaultPageSettings.PaperSize.Width);
                                }
                                var pdfPrintSettings = new PdfPrintSettings { Landscape = false, HeaderFooterEnabled = true, HeaderFooterTitle = DisplayedMail.subject, HeaderFooterUrl = string.Format(Properties.Resources.ReadMailPrintFooterFormatString, UserAccount.ActiveScreenname), MarginType = CefPdfPrintMarginType.Default };
                                if (paperSize != null)
                                {
                                    // PaperSize measures in hundredths of an inch, and one
                                    // hundredth of an inch is 254 micrometres; for example, a
                                    // width of 850 becomes 215,900.
                                    pdfPrintSettings.PageWidth = paperSize.Width * 254;
                                    pdfPrintSettings.PageHeight = paperSize.Height * 254;
                                }

                                // The PDF must be written before it is loaded; OnPdfLoaded waits
                                // for a frame whose URL matches the ReadMail PDF pattern.
                                await PrintableEmailGenerator.Browser.PrintToPdfAsync(PdfFilePath, pdfPrintSettings);
                                if (PrintableEmailGenerator != null)
                                {

                                    PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPdfLoaded;
                                    PrintableEmailGenerator.Browser.FrameLoadEnd += OnPdfLoaded;
                                    PrintableEmailGenerator.SetBearerToken = true;
                                    PrintableEmailGenerator.Load($"file:///{PdfFilePath}");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Print Error");
                                IsPrinting = false;
                            }
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Acts only on frame loads whose URL is a file URL for a ReadMail_*.pdf. It unsubscribes,
        /// starts window.print in the generator, and always clears IsPrinting on the UI thread,
        /// even if the script call throws.
        /// </summary>
        private void OnPdfLoaded(object sender, FrameLoadEndEventArgs e)
        {
            if (Regex.IsMatch(e.Url, @"file://\S+ReadMail_\S+.pdf", RegexOptions.IgnoreCase))
            {
                try
                {
                    PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPdfLoaded;
                    PrintableEmailGenerator.EvaluateScriptAsync("window.print();");
                }
                finally
                {
                    this.StartOnUiThread(() =>
                    {
                        IsPrinting = false;
                    });
                }
            }
        }
        #endregion

        // Reloads the displayed mail trusting its contents, so blocked images and links are shown

        private async void ShowBlockedContents()
        {
            // Passing forceTrust reloads the body even though its uid was the last one loaded, and
            // leaves HasBlockedContents false afterwards.
            if (_displayedMail != null)
            {
                RefreshMailDetails(_displayedMail, true);
            }
        }

        /// <summary>
        /// Negative indexes are ignored; the list reports the new zero-based position with its
        /// previous/next flags.
        /// </summary>
        private void HandleIndexChanged(MessageIndexChangedEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                if (eventArgs.Index >= 0)
                {
                    RefreshNavigationControls(eventArgs.CanGoPrevious, eventArgs.CanGoNext, eventArgs.Index);
                }
            }
        }

        /// <summary>
        /// Accepts only events from the list this window navigates and only for the message it
        /// currently shows.
        /// </summary>
        private bool ShouldHandleIndexChangedEvent(MessageIndexChangedEventArgs eventArgs)
        {
            return eventArgs != null && eventArgs.PublisherId == ListNavigationHandlerId && eventArgs.MessageId == MessageUid;
        }

        /// <summary>
        /// The JWS path sets the header and displayed mail from the event's message and reloads
        /// details. The other path looks in the local database first and falls back to the host.
        /// Navigation controls are updated even when the event carries no message.
        /// </summary>
        private void UpdateDisplayMail(MessageSelectedEventArgs eventArgs)
        {
            var msg = eventArgs.Message;
            if (msg != null)
            {
                if (JwsSupport.UseJwsApi())
                {
                    JwsSetOrChangeEmail(msg.FolderId, msg as JwsMessageData, MessageLocation);
                    RefreshMailDetails(msg as IReadMailInfo);
                }
                else
                {
                    bool foundInDB = FetchMailFromDB(msg.uid, this.MessageLocation);

                    if (!foundInDB)
                    {
                        FetchMailFromHostAsync(msg.uid, msg.Folder);
                        MailHeader = msg;
                    }
                    else
                    {
                        _logger.Warn("FetchMailFromDB successful.");
                    }

                }
            }
            // The event carries a zero-based index, stored one-based.
            RefreshNavigationControls(eventArgs.CanGoPrevious, eventArgs.CanGoNext, eventArgs.Index);
        }

        /// <summary>
        /// For example, index 0 with canPrevious false shows "1" with the previous button disabled.
        /// </summary>
        private void RefreshNavigationControls(bool canPrevious, bool canNext, int index)
        {
            CanGoPrevious = canPrevious;
            CanGoNext = canNext;
            Index = index + 1;
        }

        /// <summary>
        /// Every part must hold: a current folder whose path equals the event's folder, a uid list,
        /// and a non-blank current uid contained in that list.
        /// </summary>
        private bool ShouldHandleDeleteEvent(MessageDeletedEventArgs args)
        {
            return args != null
                && MessageLocation != null
                && args.Folder == MessageLocation.Path
                && args.Uids != null
                && !String.IsNullOrWhiteSpace(MessageUid)
                && args.Uids.Contains(MessageUid);
        }

        private bool ShouldHandleMessageSelectedEvent(MessageSelectedEventArgs msg)
        {
            return msg != null && msg.TargetId == ViewModelId;
        }

        private bool ShouldHandleMessageListChangedEvent(MessageListChangedEventArgs eventArg)
        {
            return eventArg != null && MessageLocation != null && eventArg.Folder == MessageLocation;
        }

        // Unsubscribes from all events related to navigation to disable all navigation controls in the view
        private void DisableNavigation()
        {
            // Does nothing until a mail load has started, as marked by MailIsReadyToBeUsed or
            // PretendMailWasLoadedIntoView. After that it clears the navigation flags and drops
            // all seven subscriptions, so the window stops following the list.
            if (_firstMailLoadStarted)
            {
                HasMailboxContext = false;
                CanGoNext = false;
                CanGoPrevious = false;

                GlobalEventHandler.Instance.GetEvent<MessageSelectedEvent>().Unsubscribe(messageSelectedToken);
                GlobalEventHandler.Instance.GetEvent<MessageIndexChangedEvent>().Unsubscribe(messageIndexChangedToken);
                GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Unsubscribe(messageDeletedToken);
                GlobalEventHandler.Instance.GetEvent<FolderChangedEvent>().Unsubscribe(folderChangedToken);
                GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Unsubscribe(mailboxClosedToken);
                GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Unsubscribe(mailboxTabChangedToken);
                GlobalEventHandler.Instance.GetEvent<MessageListChangedEvent>().Unsubscribe(messageListChangedToken);
            }
        }

        /// <summary>
        /// Non-JWS fallback. Contents are blocked only when both the caller and the "hide images
        /// and links from unknown senders" setting ask for it. The current header is marked seen
        /// before the request. On success it is marked again, the fetched data is stored in the
        /// user database and displayed; on failure DisplayedMail becomes null, which blanks the
        /// view.
        /// </summary>
        public void FetchMailFromHostAsync(string uid, string folder = "Inbox", bool blockContentsFromUnknownSender = true)
        {
            _logger.Warn("Calling FetchMailFromHostAsync.");
            blockContentsFromUnknownSender = blockContentsFromUnknownSender && MailSettings.Instance.HideImagesAndLinksFromUnknown;
            if (!blockContentsFromUnknownSender)
            {
                HasBlockedContents = false;
            }

            // MarkAsSeen needs to be called on UI thread
            MailHeader?.MarkAsSeen();

            Action<bool, EmailData> loadedCallback = (success, response) =>
            {
                if (success)
                {
                    //Since this function is only used for non-JWS users, the call doesn't check for success
                    MailHeader.MarkAsSeen();

                    using (var context = Database.Instance.OpenUserContext())
                    {
                        EmailData.InsertOrReplace(response, context);
                    }

                    DisplayedMail = response;
                }
                else
                {
                    DisplayedMail = null;
                }
            };
            EmailModel.Instance.GetMessageAsync(uid, folder, blockContentsFromUnknownSender, loadedCallback, true, false, false);
        }

        private void StartThreadedDownload(string uid)
        {
        }
        /// <summary>
        /// Unpacks a stored archive path into the mail's attachments and then refreshes the
        /// displayed mail if it is still open. Each zip entry is attached synchronously. If opening
        /// or reading fails before any entry was attached, the path is treated as a single plain
        /// file; a failure after some entries logs and returns without clearing the flags.
        /// </summary>
        public void InternalThreadedImport(string uid, DataContext context)
        {
            Table<EmailData> emailTable = Database.Instance.GetTable<EmailData>(context);
            EmailData importData = emailTable.Where(row => row.uid == uid).SingleOrDefault();
            if (importData != null && !string.IsNullOrWhiteSpace(importData.importedArchivePath))
            {
                int filesUnzipped = 0;
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(importData.importedArchivePath))
                    {
                        foreach (ZipArchiveEntry ent in archive.Entries)
                        {
                            DownloadManager.Instance.AttachLocalZipArchiveEntry(context, emailTable, importData, ent).Wait();
                            ++filesUnzipped;
                        }
                    }
                }
                catch (Exception zipEx)
                {
                    // Hmm, looks like this wasn't an archive file
                    if (filesUnzipped == 0)
                    {
                        try
                        {
                            DownloadManager.Instance.AttachLocalFile(context, emailTable, importData, importData.importedArchivePath).Wait();
                            Database.Instance.Submit(context, submitChanges: false, flagSync: false);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Unable to import the attachment file: {0}", importData.importedArchivePath);
                            return;
                        }
                    }
                    else
                    {
                        _logger.Error(zipEx, "Unable to unpack the attachment archive: {0}", importData.importedArchivePath);
                        return;
                    }
                }
                // For example, a code of 6 (4|2) becomes 2 after clearing 4, 8 and 16, and 18
                // after setting 16; FetchMailFromDB then takes its final else branch for this
                // mail.
                importData.importedArchivePath = null;
                importData.adjustmentCode &= ~(4 | 8 | 16); // turn off the pending download, failed and special handling bits
                importData.adjustmentCode |= 16; // turn on the "done with special handling region" bit
                Database.Instance.Submit(context, submitChanges: false, flagSync: false);
            }

            // Uses the user of the context that was passed in, falling back to the active screen
            // name, so the re-read happens in the same user's database.
            string userName = (context as Database.UserDbContext)?.UserName ?? UserAccount.ActiveScreenname;
            EmailData updatedEmailData = null;
            // The re-read and DisplayedMail assignment run on the dispatcher only if the same uid
            // is still displayed by then; without an application they run inline.
            if (Application.Current != null)
            {
                if (Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (DisplayedMail?.uid == uid)
                        {
                            Database.Instance.WithUserContext((userContext) =>
                            {
                                var table = Database.Instance.GetTable<EmailData>(userContext);
                                updatedEmailData = table.Where(row => row.uid == uid).SingleOrDefault();

                            }, userName);

                            if (updatedEmailData != null)
                            {
                                DisplayedMail = updatedEmailData;
                            }
                        }
                    }));
                }
            }
            else
            {
                //Called from test
                Database.Instance.WithUserContext((userContext) =>
                {
                    var table = Database.Instance.GetTable<EmailData>(userContext);
                    updatedEmailData = table.Where(row => row.uid == uid).SingleOrDefault();

                }, userName);

                if (updatedEmailData != null)
                {
                    DisplayedMail = updatedEmailData;
                }
            }

        }
        /// <summary>
        /// Runs the import on a thread-pool task with its own user database context, disposed when
        /// the import returns.
        /// </summary>
        private void StartThreadedImport(string uid)
        {
            Task.Run(() =>
            {
                using (var context = Database.Instance.OpenUserContext())
                {
                    InternalThreadedImport(uid, context);
                }
            });
        }
        /// <summary>
        /// Sets the same flag as a real load, so DisableNavigation takes effect without displaying
        /// a mail; always returns true.
        /// </summary>
        public bool PretendMailWasLoadedIntoView()
        {
            _firstMailLoadStarted = true;
            return _firstMailLoadStarted;
        }
        /// <summary>
        /// Marks that a load started, which arms DisableNavigation. Non-JWS data gets its import
        /// flags adjusted and the message marked seen through the forced header. The mail's blank
        /// folder is filled from the given folder's path. Setting DisplayedMail here starts the
        /// body load; folder must be non-null.
        /// </summary>
        private void MailIsReadyToBeUsed(DataContext context, IReadMailInfo emailData, MailFolderBase folder, IMailInfo forcedMailHeader)
        {
            _firstMailLoadStarted = true;
            if (!JwsSupport.UseJwsApi())
            {
                var conventionalEmailData = emailData as EmailData;
                conventionalEmailData?.AdjustImportedEmailFlags(context);
            }

            DisplayedMail = emailData;
            if (string.IsNullOrWhiteSpace(DisplayedMail.Folder))
            {
                if (!string.IsNullOrWhiteSpace(folder.Path))
                {
                    DisplayedMail.Folder = folder.Path;
                }
            }

            if (!JwsSupport.UseJwsApi())
            {
                //forcedMailHeader is to fix a scenario where MessageList is showing MailHead 
                //and ReadMail is loading Full DisplayedMail and the two things are
                //not at the same point
                EmailModel.Instance.MarkMessagesAsSeen(folder, new[] { forcedMailHeader });
            }
        }

        /// <summary>
        /// Looks up both the header row and the large data row by uid and reports found only when
        /// both exist; MailHeader is replaced by the looked-up row either way. With attachments and
        /// bit 4 or bit 2 set, adjustmentCode decides whether to display at once, fetch the
        /// attachment list from the server, or import a local archive. An exception is logged and
        /// reported as not found.
        /// </summary>
        public bool FetchMailFromDB(string uid, MailFolderBase folder)
        {
            bool found = false;
            Database.Instance.WithUserContext((userContext) =>
            {
                try
                {
                    var headers = Database.Instance.GetTable<EmailRow>(userContext);
                    var largeData = Database.Instance.GetTable<EmailData>(userContext);
                    MailHeader = (from row in headers where row.uid == uid select row).SingleOrDefault();
                    var emailData = (from row in largeData where row.uid == uid select row).SingleOrDefault();

                    found = emailData != null && MailHeader != null;

                    if (found)
                    {
                        // Worked cases: code 6 has bit 4; code 2 has none of 4, 8 or 16 and
                        // fetches from the server; code 10 has bit 8; code 18 has bit 16 and is
                        // simply displayed.
                        if (emailData != null && emailData.HasAttachments && ((emailData.adjustmentCode & (4 | 2)) != 0))
                        {
                            if ((emailData.adjustmentCode & 4) != 0)
                            {
                                //The code only gets here if no localized db row had the completed flag set
                                //It does not try to retrieve or download attachments from the server
                                //If it has the ability to import them then there are already there
                                //It may be that the attachment wasn't retrieved if the client did not shut down correctly.
                                StartThreadedDownload(uid);
                                MailIsReadyToBeUsed(userContext, emailData, folder, MailHeader);
                            }
                            else if ((emailData.adjustmentCode & (4 | 8 | 16)) == 0)
                            {
                                // Fall here if we have never tried to unpack this email yet
                                // Go fetch the attachment list, if found 
                                EmailModel.Instance.GetMessageAsync(uid, folder.Path, true, (success, response) =>
                                {
                                    Database.Instance.WithUserContext(callbackContext =>
                                    {
                                        if (success)
                                        {
                                            // user succeeded in updating the attachment json (if needed) for that UID
                                            emailData.attachmentJson = response.attachmentJson;
                                            // turn on downloads requested flag - important
                                            emailData.adjustmentCode |= 4;
                                            MailIsReadyToBeUsed(callbackContext, emailData, folder, MailHeader);
                                            Database.Instance.Submit(callbackContext, submitChanges: false, flagSync: false);
                                            StartThreadedDownload(uid);
                                        }
                                        else
                                        {
                                            // the copy on the server is not available
                                            // turn on the 8 bit because we have failed
                                            emailData.adjustmentCode |= 8;
                                            MailIsReadyToBeUsed(callbackContext, emailData, folder, MailHeader);
                                            Database.Instance.Submit(callbackContext, submitChanges: false, flagSync: false);
                                            // if we already have a local zip (special case), still try to unpack contents
                                            if (!string.IsNullOrWhiteSpace(emailData.importedArchivePath))
                                            {
                                                StartThreadedImport(uid);
                                            }
                                        }
                                    });
                                }, true, false, true);
                            }
                            else if ((emailData.adjustmentCode & 8) != 0)
                            {
                                // Bit 8 means an earlier server fetch failed, so the mail is shown
                                // as stored; a recorded archive path is still imported in the
                                // background.
                                MailIsReadyToBeUsed(userContext, emailData, folder, MailHeader);
                                // We already know it isn't on the server, don't go fetch it. 
                                if (!string.IsNullOrWhiteSpace(emailData.importedArchivePath))
                                {
                                    // if we already have a local zip (special case), still try to unpack contents
                                    StartThreadedImport(uid);
                                }
                            }
                            else
                            {
                                // Here bit 16 is set, meaning an import already completed, so the
                                // mail is shown as is.
                                MailIsReadyToBeUsed(userContext, emailData, folder, MailHeader);
                            }
                        }
                        else
                        {
                            MailIsReadyToBeUsed(userContext, emailData, folder, MailHeader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "ReadMailVM Fetch from DB Failed.");
                }
            });

            return found;
        }

        /// <summary>
        /// Skips loading when this uid's body was the last one requested, unless trust is forced. A
        /// null body blanks the view first. The callback keeps the body for HideAttachmentPreview
        /// and loads it on the UI thread. A null result clears the remembered uid so a later
        /// attempt can load again.
        /// </summary>
        private void JwsLoadAndShowBody(IReadMailInfo newMail, bool forceTrust = false)
        {
            if (_uidLastLoadedBody == newMail?.uid && !forceTrust)
            {
                _logger.Warn("ReadMailViewModel.LoadAndShowBody  Skipping the load for mail id: {0}  Look for a previous \"Loading the body for mail id: {0}\"", newMail.uid);
                return;
            }
            _uidLastLoadedBody = newMail.uid;
            if (newMail.body == null)
            {
                BlankOutEmail?.Invoke();
            }

            JwsMessageData jwsMail = newMail as JwsMessageData;
            if (jwsMail != null)
            {
                // Local folders skip the forced refresh; server folders always refresh the body.
                jwsMail.GetBodyAdjustedForDisplayCallback(forceTrust,
                    (message) =>
                    {
                        _currentMailBody = message;
                        _logger.Warn("GetBodyAdjustedForDisplayCallback (jws) adjustedBodyDataCallback for mail id: {0} - Sending to the view", newMail.uid);
                        this.StartOnUiThread(() =>
                        {
                            LoadMessageInView?.Invoke(message, newMail.uid);
                        });

                        if (message == null)
                        {
                            _uidLastLoadedBody = null;
                        }

                        HasBlockedContents = !forceTrust && newMail.HasBlockedContents;

                        // With "save read mail locally" on and a folder that is not Drafts or
                        // Sent, a copy is written to the automatic local folder on a background
                        // task unless one is already saved.
                        if (this.IsMessageLoaded && MailSettings.Instance.SaveReadMailLocally)
                        {
                            if (MessageLocation == null || (MessageLocation.Type != MailFolderType.Drafts && MessageLocation.Type != MailFolderType.Sent))
                            {
                                Task.Run(() =>
                                {
                                    _logger.Warn("After GetBodyAdjustedForDisplayCallback (jws) - saving a local copy of mail id: {0} - Sending to the view", newMail.uid);
                                    if (EmailLocalFolders.IsSavedLocal(newMail.uid) != true)
                                    {
                                        EmailLocalFolders.CopyEmailToAutoLocalFolder(MessageLocation, false, newMail.uid, newMail, forceUpdate: true);
                                    }
                                });
                            }
                        }
                    },
                    interpretHtml: false,
                    forceRefresh: !MessageLocation.isLocal); // If Message is from local folder, we don't need to waste a call 
            }

        }
        /// <summary>
        /// Any locked attachment preview is released before a new body loads. JWS mail is handed to
        /// JwsLoadAndShowBody; other mail always reloads, with no same-uid check, and also enables
        /// ads once its body arrives.
        /// </summary>
        private void LoadAndShowBody(IReadMailInfo newMail, bool forceTrust = false)
        {
            _keepAttachmentOpen = false;
            if (JwsSupport.UseJwsApi())
            {
                JwsLoadAndShowBody(newMail, forceTrust);
                return;
            }

            _logger.Warn("ReadMailViewModel.LoadAndShowBody  Loading the body for mail id: {0}", newMail.uid);
            _uidLastLoadedBody = newMail.uid;

            // Saves a local copy only if no EmailLocalFolders row exists for the uid, under the
            // same setting and folder rules as the JWS path.
            Action<IReadMailInfo> bodyLoadedCallback = (readMailInfo) =>
            {
                _logger.Warn("GetBodyAdjustedForDisplayAsync bodyLoadedCallback for mail id: {0}", readMailInfo.uid);

                if (this.IsMessageLoaded && MailSettings.Instance.SaveReadMailLocally)
                {
                    if (MessageLocation == null || (MessageLocation.Type != MailFolderType.Drafts && MessageLocation.Type != MailFolderType.Sent))
                    {
                        Database.Instance.WithUserContext(context =>
                        {
                            // 1.  Check whether the message already exists locally
                            var allLocalMessages = Database.Instance.GetTable<EmailLocalFolders>(context)
                                                                    .Where(row => row.uid == readMailInfo.uid);

                            // 2.  if not, then copy it!
                            if (allLocalMessages == null || allLocalMessages.Count() == 0)
                            {
                                EmailLocalFolders.CopyEmailToAutoLocalFolder(MessageLocation, false, newMail.uid, readMailInfo, forceUpdate: true, context: context);
                                Database.Instance.Submit(context, submitChanges: false, flagSync: false);
                            }
                        });
                    }
                }

            };

            // The display callback stores and shows the body; the separate body-loaded callback
            // handles local saving.
            newMail.GetBodyAdjustedForDisplayAsync(forceTrust, bodyLoadedCallback, (message) =>
            {
                _logger.Warn("GetBodyAdjustedForDisplayAsync adjustedBodyDataCallback for mail id: {0} - Sending to the view", newMail.uid);
                _currentMailBody = message;

                this.StartOnUiThread(() =>
                {
                    LoadMessageInView?.Invoke(message, newMail.uid);
                });

                AllowAd = true;

                if (message == null)
                {
                    _uidLastLoadedBody = null;
                }

                HasBlockedContents = !forceTrust && newMail.HasBlockedContents;

            });
        }

        /// <summary>
        /// A null mail clears blocked-content state and the folder and sends empty HTML to the
        /// view. Either way any print in progress is abandoned, and the attachment properties and
        /// the download-all command are re-evaluated for the new mail.
        /// </summary>
        private void RefreshMailDetails(IReadMailInfo newMail, bool forceTrust = false)
        {
            IsMessageLoaded = newMail != null;
            string dataString = string.Empty;

            if (IsMessageLoaded)
            {
                LoadAndShowBody(newMail, forceTrust);
            }
            else
            {
                HasBlockedContents = false;
                MessageLocation = null;
                LoadMessageInView?.Invoke(dataString, newMail?.uid);
            }

            KillResetTimer();
            IsPrinting = false;
            base.OnPropertyChanged(() => AttachmentQuantity);
            base.OnPropertyChanged(() => HasAttachments);
            (DownloadAllCommand as DelegateCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Makes the JWS message both header and displayed mail; the display step runs on the UI
        /// thread. The server is asked to mark it read, when signed in, unless it is already read
        /// and not recent. Returns false only for a null message.
        /// </summary>
        private bool JwsSetMailInfo(MailFolderBase currentMailFolder, JwsMessageData currentJwsMailData)
        {
            bool success = false;
            if (currentJwsMailData != null)
            {
                bool shouldMarkAsReadAndRecent = currentJwsMailData.isRead == true && currentJwsMailData.isRecent == false;
                MailHeader = currentJwsMailData;
                MailHeader?.MarkAsSeen();
                this.StartOnUiThread(() => { MailIsReadyToBeUsed(null, currentJwsMailData, currentMailFolder, currentJwsMailData); });// Set DisplayedMail. JwsMessageData implements IReadMailInfo.
                if (!shouldMarkAsReadAndRecent)
                {
                    if (UserAccount.Active.IsSignedIn)
                    {
                        JwsSupport.Instance.MarkRead(currentJwsMailData.folderId, true, new[] { currentJwsMailData.id });
                    }
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Resolves the folder for a JWS message: the given id, else the message's own folderId,
        /// else nothing, and stops if no id is known. The folder is searched through all nested
        /// mail folders; when no folder has that id, a placeholder folder named "---" is made from
        /// it.
        /// </summary>
        private void JwsSetOrChangeEmail(string folderId, JwsMessageData messageData, MailFolderBase currentMailFolder = null)
        {
            if (messageData == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(folderId))
            {
                folderId = messageData.folderId;
            }

            if (currentMailFolder == null)
            {
                currentMailFolder = EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Id == folderId);
            }

            if (currentMailFolder == null)
            {
                if (folderId == null)
                {
                    return;
                }
                // Only the id of this placeholder is meaningful; its name is not localized.
                currentMailFolder = new MailFolderBase("---", folderId);// bogus name to support any case where folder data is missing or incomplete. Not properly localized
            }

            if (JwsSetMailInfo(currentMailFolder, messageData) == false)
            {
                JwsSupport.Instance.GetMessageAndBody(messageData.id, null, null, (jwsMessage) => { JwsSetMailInfo(currentMailFolder, messageData); });
            }
        }

        /// <summary>
        /// Requires both a header and a current folder; otherwise every navigation and location
        /// field is reset. Folders offered for moving are limited to local ones when the mail sits
        /// in a local folder. The mail loads via JWS or via the database with a host fallback, and
        /// navigation is set up or ended according to ShowNavigationPanel.
        /// </summary>
        public void LoadMail(OpenMailParameters openMailArgs)
        {
            if (openMailArgs?.MailHeader != null && openMailArgs.CurrentFolder != null)
            {
                try
                {
                    MessageLocation = openMailArgs.CurrentFolder;
                    if (openMailArgs.CurrentFolder.IsLocal)
                    {
                        MailFolders = new ObservableCollectionWithAppend<MailFolderBase>();
                        MailFolders.Append(openMailArgs.Folders.Where(folder => folder.isLocal == true));
                    }
                    else
                    {
                        MailFolders = openMailArgs.Folders;
                    }

                    ListNavigationHandlerId = openMailArgs.ListNavigationRequestHandlerId;

                    if (JwsSupport.UseJwsApi())
                    {
                        JwsSetOrChangeEmail(openMailArgs.CurrentFolder.Id, openMailArgs.MailHeader as JwsMessageData, openMailArgs.CurrentFolder);
                    }
                    else
                    {
                        bool foundInDB = FetchMailFromDB(openMailArgs.MailHeader.uid, openMailArgs.CurrentFolder);

                        if (!foundInDB)
                        {
                            FetchMailFromHostAsync(openMailArgs.MailHeader.uid, openMailArgs.CurrentFolder.Path);
                            MailHeader = openMailArgs.MailHeader;
                        }
                    }

                    if (openMailArgs.ShowNavigationPanel)
                    {
                        RefreshNavigationControls(openMailArgs.CanGoPrevious, openMailArgs.CanGoNext, openMailArgs.Index);
                        MessageCount = openMailArgs.MessageCount;
                    }
                    else
                    {
                        DisableNavigation();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception in loadmail.");
                }
            }
            else
            {
                // Index 0 here differs from the one-based value set by RefreshNavigationControls;
                // it marks that no message is shown.
                MailHeader = null;
                MessageLocation = null;
                MailFolders = null;
                ListNavigationHandlerId = string.Empty;
                CanGoNext = false;
                CanGoPrevious = false;
                Index = 0;
                MessageCount = 0;
            }
        }

        /// <summary>
        /// A local destination stores a local copy and keeps the view open. A server destination
        /// with a path sends a save command for the current uid and closes the view. The
        /// FolderCreatedEvent subscription is dropped in every case, including a null destination.
        /// </summary>
        private void SaveMessage(MailFolderBase destination)
        {
            if (destination != null)
            {
                if (destination.IsLocal)
                {
                    EmailModel.Instance.SaveMessagesToLocalFolder(MessageLocation, new IMailInfo[] { MailHeader }, destination, false, false);
                }
                else if (!string.IsNullOrWhiteSpace(destination.Path))
                {
                    SaveMessageCommand saveMessageCommand = new SaveMessageCommand(destination, DisplayedMail?.Folder, null, new[] { MessageUid });
                    CommandHandler.Instance.HandleCommand(saveMessageCommand, null);
                    CloseViewAction?.Invoke();
                }
            }

            GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Unsubscribe(SaveMessage); //SaveToNewFolder calls SendMessage too. This only unsubscribes for FolderCreatedEvent for SaveToNewFolder
        }

        private static async void GetSelectionOrBodyContentInBrowser(BrowserControl browserCtl, Action<object> bodyCallback = null)
        {
            // Retry for up to 2.5 seconds (500 * 5 retries)
            try
            {
                // The check runs up to six times, immediately and then after each of five 500 ms
                // waits; on failure retryAttempts ends at 6, which is the number logged.
                int retryAttempts = 0;
                bool browserReady = false;
                
                do
                {
                    if (retryAttempts > 0)
                    {
                        _logger.Warn($"Browser not ready. Retrying...");
                        await Task.Delay(500);
                    }
                    browserReady = browserCtl?.BrowserIsReady() ?? false;
                    if (browserReady)
                    {
                        break;
                    }
                }
                while (++retryAttempts <= 5);
                if (browserReady)
                {
                    await browserCtl.RunScrptFromThreadpool(GetSelectedContentScript, bodyCallback, 500);
                }
                else
                {
                    _logger.Error("Unable to extract mail content because browser is not ready. Retries: {0}.", retryAttempts);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Unable to read the selection from the BrowserControl for the email content.");
            }
        }

        /// <summary>
        /// Reply, Forward and ReplyAll compose from the displayed mail; other options start a new
        /// email. The quoted content is read lazily from the browser's selection or whole body when
        /// the compose code calls back.
        /// </summary>
        private void SendMail(ComposeMailOption option, BrowserControl browserCtl = null)
        {
            bool newEmail = true;
            if (option == ComposeMailOption.Forward || option == ComposeMailOption.Reply || option == ComposeMailOption.ReplyAll)
            {
                newEmail = false;
            }

            EmailModel.ForwardOrReplyEmail(option, DisplayedMail, (sourceMail, callback) =>
            {
                GetSelectionOrBodyContentInBrowser(browserCtl, callback);
            }, newEmail);
        }
        private bool CanDownload()
        {
            return HasAttachments && !IsDownloading;
        }
        /// <summary>
        /// IsDownloading stays true until a callback has come back for each attachment. For
        /// example, with three attachments the first two callbacks keep it true and the third
        /// clears it. An empty call never sets it.
        /// </summary>
        private void DownloadAttachments(params IAttachmentInfo[] attachments)
        {
            int count = 0;
            if (attachments.Length > 0)
            {
                IsDownloading = true;
            }
            FileTransferHandler.Instance.DownloadMailAttachments(DisplayedMail.uid, attachments, "", (filePath) =>
            {
                count++;
                IsDownloading = count < attachments.Length;
            });
        }
        /// <summary>
        /// Leaves folder choice and the download of all attachments to the file-transfer handler;
        /// IsDownloading is not changed here.
        /// </summary>
        private void DownloadAllAttachments()
        {
            FileTransferHandler.Instance.SelectFolderAndDownloadMailAttachments(DisplayedMail.uid, DisplayedMail.Attachments);
        }
        private void DownloadSelectedAttachment(IAttachmentInfo attachment)
        {
            if (attachment != null)
            {
                DownloadAttachments(attachment);
            }
        }
        /// <summary>
        /// Opens an earlier download of the attachment if one is known; otherwise downloads it to
        /// the configured mail folder, or the default download folder when none is set, and opens
        /// it once the file exists.
        /// </summary>
        private void OpenSelectedAttachment(IAttachmentInfo attachment)
        {
            if (attachment != null)
            {
                CombinedDownload existingDownload = CombinedDownload.AttachmentDownload(attachment);
                if (!string.IsNullOrEmpty(existingDownload?.NameOrPath))
                {
                    FileUtility.OpenFile(existingDownload.NameOrPath);
                }
                else
                {
                    string destination = DownloadSettings.Instance.WhereToDownloadMail;
                    if (string.IsNullOrEmpty(destination))
                    {
                        destination = FileTransferHandler.DefaultDownloadFolder;
                    }
                    FileTransferHandler.Instance.DownloadMailAttachments(DisplayedMail.uid, new[] { attachment }, destination, (fileName) =>
                    {
                        if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                        {
                            FileUtility.OpenFile(fileName);
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Only acts on an attachment that has already been downloaded; nothing is downloaded here.
        /// </summary>
        private void ShowSelectedItem(IAttachmentInfo attachment)
        {
            if (attachment != null)
            {
                CombinedDownload existingDownload = CombinedDownload.AttachmentDownload(attachment);
                if (!string.IsNullOrEmpty(existingDownload?.NameOrPath))
                {
                    FileUtility.OpenFile(existingDownload.NameOrPath, true);
                }
            }
        }
        /// <summary>
        /// Locks the preview on this attachment, so later ShowAttachmentPreview calls without force
        /// are ignored and HideAttachmentPreview leaves it until it is unlocked.
        /// </summary>
        private void LockPreviewItem(IAttachmentInfo attachment)
        {
            if (attachment != null)
            {
                _keepAttachmentOpen = true;
                JwsAttachment jwsAttachment = attachment as JwsAttachment;
                ShowAttachmentPreview(jwsAttachment, forceAttachmentChange: true);
            }
        }
        /// <summary>
        /// Reports the displayed message from its own folder, then closes the window if one was
        /// passed as the parameter.
        /// </summary>
        public void OnReportSpamCommand(object parameter)
        {
            EmailModel.Instance.ReportSpam(DisplayedMail.Folder, new List<string> { MessageUid });
            (parameter as Window)?.Close();
        }
        /// <summary>
        /// The confirmation dialog is shown only when the confirm-delete setting is on. After
        /// deleting, the window closes unless it can move on to the next message, which the
        /// deletion handler then selects. A cancelled or impossible delete returns focus to the
        /// view.
        /// </summary>
        private void DeleteMail(object parameter)
        {
            bool okayToDelete = !MailSettings.Instance.ConfirmDelete || DialogHandler.ShowDeleteSelectedMailsConfirmation(1);
            if (DisplayedMail != null && okayToDelete)
            {
                EmailModel.Instance.DeleteMessages(MessageLocation?.Path, new List<string> { MessageUid }, true);

                if (!CanGoNext || !MailSettings.Instance.DisplayNextOnDelete)
                {
                    (parameter as Window)?.Close();
                }
            }
            else
            {
                FocusAction?.Invoke();
            }
        }
        /// <summary>
        /// Clears the view callbacks and the print browser and disposes the ad refresher, then
        /// tells the list which message and handler closed.
        /// </summary>
        public void OnCloseMail()
        {
            CloseViewAction = null;
            LoadMessageInView = null;
            FocusAction = null; // To prevent memory leak
            PrintableEmailGenerator = null;
            _adRefresher?.Dispose();
            _adRefresher = null;
            GlobalEventHandler.Instance.GetEvent<MessageClosedEvent>().Publish(new MessageClosedEventArgs { MessageId = MessageUid, EventHandlerId = ListNavigationHandlerId });
        }

        /// <summary>
        /// Builds a suggested file name from the subject, asks for a path, and loads printable HTML
        /// into PrintableEmailGenerator; OnPrintableMailLoaded writes the file. IsSaving is cleared
        /// on every early exit or error here, and by that handler otherwise.
        /// </summary>
        public async Task SaveToFile(IWebBrowser emailViewer)
        {
            try
            {
                IsSaving = true;
                if (emailViewer != null && emailViewer.IsBrowserInitialized)
                {
                    // Set filename
                    string subject = DisplayedMail.subject;
                    subject = FileUtility.MakeValidFileName(subject);
                    if (string.IsNullOrEmpty(subject))
                    {
                        subject = "Saved Mail";
                    }
                    else
                    {
                        subject = subject.ReplaceInvalidFileNameCharacters('_');
                        subject = subject.TrimEnd('.');
                        // For example, a combined path of 270 characters gives 20; a 100-character
                        // subject is cut to 80. When the subject cannot absorb the whole excess,
                        // no name is suggested.
                        int maxTruncateLength = Path.Combine(DialogHandler.DownloadDirectory, subject).Length - Max_Path_Length_Excluding_Extension;
                        if (maxTruncateLength > 0)
                        {
                            int newLength = subject.Length - maxTruncateLength;
                            if (newLength > 0)
                            {
                                subject = subject.Substring(0, newLength);
                            }
                            else
                            {
                                subject = string.Empty;
                                _logger.Warn("Read Mail SaveToFile set suggested filename to empty because the full path exceeds max characters");
                            }
                        }
                    }
                    // A blank result means the dialog was cancelled.
                    Filename = DialogHandler.ShowSaveFileDialog(subject, Properties.Resources.ReadMailSaveMailFileExtensions);
                    if (!string.IsNullOrWhiteSpace(Filename))
                    {
                        string printableEmail = await GeneratePrintableEmail(emailViewer);
                        if (!string.IsNullOrWhiteSpace(printableEmail))
                        {
                            if (PrintableEmailGenerator != null)
                            {
                                // Unlike Print, this adds the handler without removing an earlier
                                // one; the handler removes itself once it runs.
                                PrintableEmailGenerator.Browser.FrameLoadEnd += OnPrintableMailLoaded;
                                PrintableEmailGenerator.SetBearerToken = true;
                                PrintableEmailGenerator.SetHtml(printableEmail, MailHost);
                            }
                            else
                            {
                                IsSaving = false;
                                _logger.Error("Error saving mail because printable email generator is NULL.");
                            }
                        }
                        else
                        {
                            IsSaving = false;
                            _logger.Error("Error saving mail because exportable email is NULL or blank.");
                        }
                    }
                    else
                    {
                        IsSaving = false; // user aborted
                        _logger.Error("Aborted saving mail because user cancelled save file dialog.");
                    }
                }
            }
            catch (Exception ex)
            {
                IsSaving = false;
                _logger.Error(ex, "Error saving mail.");
            }
        }


        /// <summary>
        /// A 200 load of the printable page writes the chosen file, then shows the download
        /// confirmation on the UI thread. Any outcome other than success shows an error with the
        /// subject. A non-200 load of the main frame ends the save; non-200 subframe loads are
        /// ignored, so the handler keeps waiting.
        /// </summary>
        private async void OnPrintableMailLoaded(object sender, FrameLoadEndEventArgs e)
        {
            if (e.HttpStatusCode == 200)
            {
                bool success = false;

                string subject = DisplayedMail.subject?.Trim() ?? string.Empty;

                try
                {
                    if (PrintableEmailGenerator?.GetBrowser() != null)
                    {
                        PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPrintableMailLoaded;

                        if (!string.IsNullOrWhiteSpace(Filename))
                        {
                            string filenameExtension = Path.GetExtension(Filename);
                            // A path with no extension is saved as PDF; for example "Trip" becomes
                            // "Trip.pdf".
                            if (string.IsNullOrWhiteSpace(filenameExtension))
                            {
                                filenameExtension = Pdf_Extension;
                                Filename += filenameExtension;
                            }

                            FileInfo saveFile = new FileInfo(Filename);
                            if (string.Compare(filenameExtension, Pdf_Extension, true) == 0)
                            {
                                await PrintableEmailGenerator.Browser.PrintToPdfAsync(Filename, new PdfPrintSettings { HeaderFooterEnabled = true, HeaderFooterTitle = subject, });
                            }
                            else if (string.Compare(filenameExtension, Txt_Extension, true) == 0)
                            {
                                // Text mode saves the rendered text of the page, with each "\n"
                                // converted to the platform newline.
                                string content = await (PrintableEmailGenerator.Browser).GetTextAsync();
                                content = content?.Replace("\n", Environment.NewLine) ?? string.Empty;
                                File.WriteAllText(Filename, content);
                            }

                            if (Application.Current.Dispatcher != null)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    CommandHandler.Instance.HandleCommand(new CommandData("showDownloadConfirmation") { forceNewWindow = true, ContextObject = new DownloadConfirmationCommandParameter { FilePaths = new[] { Filename }, SessionId = Guid.NewGuid().ToString(), SaveMail = true } });
                                }));
                            }
                            success = true;
                        }
                        else
                        {
                            _logger.Error("Error saving mail because Filename is NULL or blank");
                        }
                    }
                    else
                    {
                        _logger.Error("Error saving mail because printable email generator is NULL or failed browser NULL test.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error saving mail.");
                }
                finally
                {
                    IsSaving = false;
                    if (!success)
                    {
                        DialogHandler.ShowLanravexMessage(Properties.Resources.ErrorSavingMail, Properties.Resources.ErrorSavingMail + ": " + subject);
                    }
                }
            }
            else if (e.Frame.IsMain)
            {
                // The handler unsubscribes here too, so a failed save does not fire on later
                // loads.
                if (PrintableEmailGenerator?.GetBrowser() != null)
                {
                    PrintableEmailGenerator.Browser.FrameLoadEnd -= OnPrintableMailLoaded;
                }
                IsSaving = false;
                _logger.Error("Error saving mail because the printable page did not load. Status: {0}", e.HttpStatusCode);
            }
        }

        #endregion

        #region Window Listing

        /// <summary>
        /// Uses the mail's display subject, or the localized "no subject" text when nothing is
        /// displayed, inside the localized window-name format.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string subject = string.Empty;
                if (DisplayedMail != null)
                {
                    subject = DisplayedMail.DisplaySubject;
                }
                else
                {
                    subject = Properties.Resources.NoSubject;
                }
                return string.Format(Properties.Resources.ReadMailWindowNameFormat, subject);
            }
        }

        #endregion

        #region attachment functions

        /// <summary>
        /// Ignored while a preview is locked unless forced. The markup arrives through a callback
        /// and is loaded only when its host URL differs from the last one loaded, markup and URL
        /// are non-empty, and the preview has not been hidden in the meantime.
        /// </summary>
        public void ShowAttachmentPreview(JwsAttachment attachment, bool forceAttachmentChange = false)
        {
            if (!_keepAttachmentOpen || forceAttachmentChange)
            {
                _attachmentPreviewIsDisplayed = true;
                JwsSupport.Instance.JwsMakePreviewMarkup(attachment, _keepAttachmentOpen,
                    (markup, hostUrl, script) =>
                    {
                        if (_lastHostUrl != hostUrl && !string.IsNullOrEmpty(markup) && !string.IsNullOrEmpty(hostUrl))
                        {
                            if (_attachmentPreviewIsDisplayed)
                            {
                                _lastHostUrl = hostUrl;
                                ClearAndLoad?.Invoke(markup, hostUrl, script);
                            }
                        }
                    });
            }
        }


        /// <summary>
        /// Does nothing while the preview is locked or not shown. Otherwise it reloads the cached
        /// body under its uid plus queryParam, or an empty page under a new Guid when no body is
        /// cached. The last host URL is forgotten only when there is no query, because a query
        /// means AfterMailLoad will clear it.
        /// </summary>
        public void HideAttachmentPreview(string queryParam = "")
        {
            if (!_keepAttachmentOpen && _attachmentPreviewIsDisplayed)
            {
                if (!string.IsNullOrEmpty(_currentMailBody))
                {
                    this.StartOnUiThread(() =>
                    {
                        LoadMessageInView?.Invoke(_currentMailBody, _uidLastLoadedBody + queryParam);
                        if (string.IsNullOrWhiteSpace(queryParam))
                        {
                            _lastHostUrl = string.Empty;
                        }
                    });
                }
                else
                {
                    this.StartOnUiThread(() =>
                    {
                        LoadMessageInView?.Invoke(string.Empty, Guid.NewGuid().ToString() + queryParam);
                        if (string.IsNullOrWhiteSpace(queryParam))
                        {
                            _lastHostUrl = string.Empty;
                        }
                    });
                }

                _attachmentPreviewIsDisplayed = false;
            }

        }

        /// <summary>
        /// "ClosePreview" from the browser unlocks a locked preview without forcing; other messages
        /// are ignored.
        /// </summary>
        public void CyvinixEvent(string eventMessage)
        {
            if ("ClosePreview" == eventMessage)
            {
                this.UnlockAttachmentPreview();
            }
        }
        /// <summary>
        /// _keepAttachmentOpen marks a locked preview; _attachmentPreviewIsDisplayed marks that the
        /// view shows a preview instead of the body; _lastHostUrl is the host URL of the preview
        /// last loaded.
        /// </summary>
        private bool _keepAttachmentOpen;
        private bool _attachmentPreviewIsDisplayed;
        private string _lastHostUrl = string.Empty;
        #endregion

        #region Private Fields

        /// <summary>
        /// Static counter giving each instance its own PDF number within the process.
        /// </summary>
        private static int Id = 1;
        /// <summary>
        /// Temp-folder path such as ReadMail_3.pdf; its name matches both the CleanupOrphanPdfs
        /// pattern and the OnPdfLoaded URL check.
        /// </summary>
        private readonly string PdfFilePath = Path.Combine(Path.GetTempPath(), string.Format("ReadMail_{0}.pdf", Id++).ReplaceInvalidFileNameCharacters('_'));

        private AdRefresher _adRefresher;

        private bool firstView = true;
        /// <summary>
        /// Starts Hidden, so AllowAd is false until the view reports the window as Visible.
        /// </summary>
        private Visibility _windowVisibility = Visibility.Hidden;
        private bool _allowAd;
        /// <summary>
        /// Arms DisableNavigation; set by MailIsReadyToBeUsed and PretendMailWasLoadedIntoView, and
        /// never reset here.
        /// </summary>
        private bool _firstMailLoadStarted = false;
        /// <summary>
        /// Uid whose body was last requested; JwsLoadAndShowBody uses it to skip repeat loads and
        /// HideAttachmentPreview uses it as the id to reload under.
        /// </summary>
        private string _uidLastLoadedBody = null;
        /// <summary>
        /// Last body HTML sent to the view, kept so HideAttachmentPreview can restore the mail
        /// after a preview.
        /// </summary>
        private string _currentMailBody = null;
        #endregion


    }
}
