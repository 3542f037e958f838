/*
 * Embeds a WinForms ChromiumWebBrowser inside a WPF UserControl through winFormsHost and registers
 * the control itself as the browser's keyboard, life-span, menu, request, display, drag, dialog,
 * load and media-access handler, so CefSharp callbacks run in this class. The constructor also
 * exposes four script objects to page JavaScript and creates the ICommand objects that the menus
 * bind to. A login-match or webcam notification is tracked through shared state: the owning frame
 * id and domain, MimMatches and BrowserNotificationRndId. MimPrepForOpening or
 * AllowWebcamPrepForOpening sets that state before browserNotificationOpenUi checks it, and
 * BrowserNotificationReset clears it. OnBeforeContextMenu copies the CEF menu parameters and then
 * builds and opens a WPF menu on the dispatcher, in groups kept apart by AddMenuSeparatorIfNeeded.
 */
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Ext;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using NLog;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Properties;
using NHunspell;
using Newtonsoft.Json;
using CefSharp;
using CefSharp.WinForms;
using System.Windows.Threading;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for BrowserControl.xaml
    /// </summary>
    public partial class BrowserControl : UserControl, INotifyPropertyChanged, IKeyboardHandler, ILifeSpanHandler, IContextMenuHandler, IRequestHandler,
        IDisplayHandler, IDragHandler, IJsDialogHandler, ILoadHandler, IResourceRequestHandler, IMediaAccessHandler, IDisposable
    {
        #region Properties

        #region UI Properties

        public BrowserNotificationControl.BrowserNotificationInfo BrowserNotificationInfo
        {
            get
            {
                return _browserNotificationInfo;
            }
            set
            {
                _browserNotificationInfo = value;
                // The backing field and the change notification are updated at once on the calling
                // thread, but the bar receives the value later through UiThreadRunAsync, so for a
                // short time the property can hold a value the bar has not yet been given.
                UiThreadRunAsync(() => notificationBar.PendingBrowserNotificationInfo = value);
                NotifyPropertyChanged("BrowserNotificationInfo");
            }
        }
        #endregion

        #region Events

        #region Check for logins

        /// <summary>
        /// Records everything browserNotificationOpenUi needs later: the candidate logins, the
        /// frame that owns them (a null frame is stored as id 0) and the domain. A blank domain
        /// here makes later open requests do nothing.
        /// </summary>
        public void MimPrepForOpening(IEnumerable<WebIdAndPassword> inMatches, IFrame frame, string domain, string inUsername, string inPassword)
        {
            // This runs before the matches and owner are stored, with the username and password
            // the page currently holds.
            BrowserNotificationPrepForReopening( inUsername, inPassword);

            MimMatches = inMatches;
            BrowserNotificationOwningFrameId = frame != null ? frame.Identifier : 0;
            BrowserNotificationOwningDomain = domain;
        }

        /// <summary>
        /// Shares the owning frame id and domain fields with the login flow, so a webcam request
        /// replaces any login owner. Unlike browserNotificationOpenUi, it sets the notificationBar
        /// properties directly instead of going through UiThreadRunAsync.
        /// </summary>
        public void AllowWebcamPrepForOpening(IFrame frame, string domain)
        {
            BrowserNotificationOwningFrameId = frame != null ? frame.Identifier : 0;
            BrowserNotificationOwningDomain = domain;
            notificationBar.CurrentNotificationType = BrowserNotificationControl.NotificationType.AllowWebcam;
            notificationBar.OwningControl = this;
        }

        /// <summary>
        /// Runs only when an owning domain is set and rndKey equals BrowserNotificationRndId, so a
        /// request carrying an older key is ignored. Showing fills the bar only when it currently
        /// shows nothing. Hiding clears only the MultipleAccounts type, so an AllowWebcam
        /// notification or another kind stays visible.
        /// </summary>
        public void browserNotificationOpenUi(string rndKey, bool show)
        {
            if (!string.IsNullOrWhiteSpace(BrowserNotificationOwningDomain) && BrowserNotificationRndId == rndKey)
            {
                UiThreadRunAsync(
                                        () =>
                                        {
                                            if (show)
                                            {
                                                if (BrowserNotificationControl.NotificationType.None == notificationBar.CurrentNotificationType)
                                                {
                                                    // first clear anything that might be in there
                                                    notificationBar.MultipleLogins.Clear();

                                                    // The list is cleared first, so repeated opens never
                                                    // add MimMatches twice.
                                                    notificationBar.MultipleLogins.Append(MimMatches);
                                                    // Index 0 preselects the first match so the combo
                                                    // never opens empty.
                                                    notificationBar.MultipleAccountsCombo.SelectedIndex = 0;
                                                    notificationBar.CurrentNotificationType = BrowserNotificationControl.NotificationType.MultipleAccounts;
                                                }
                                            }
                                            else
                                            {
                                                if (notificationBar.CurrentNotificationType == BrowserNotificationControl.NotificationType.MultipleAccounts)
                                                {
                                                    // we wont auto-hide the MimCheck - this stops edit mode
                                                    notificationBar.CurrentNotificationType = BrowserNotificationControl.NotificationType.None;
                                                }
                                            }
                                        }
                                        , System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// True only when the event comes from the owning frame and that frame is now on a
        /// different domain. Example: owner frame 5 on domain a.com; frame 5 on b.com gives true,
        /// frame 5 on a.com gives false, frame 7 on b.com gives false.
        /// </summary>
        public bool BrowserNotificationShouldClose(long frameId, string domain)
        {
            return (BrowserNotificationIsSameFrame(frameId) && (!BrowserNotificationIsSameDomain(domain)));
        }

        public void BrowserNotificationReset()
        {
            // The value -1 is distinct from the 0 that the prep methods store for a null frame,
            // and the empty domain makes browserNotificationOpenUi ignore all requests until a
            // prep method runs again.
            BrowserNotificationOwningFrameId = -1;
            BrowserNotificationOwningDomain = "";
            MimMatches = null;
        }

        /// <summary>
        /// Installed as notificationBar.IdentityChangeCallback in the constructor. It does nothing
        /// when idAndPw is null or matches the last injected username and password, so picking the
        /// same account again causes no re-injection and no save.
        /// </summary>
        public void MimChangeNameAndPw(WebIdAndPassword idAndPw)
        {
            if (idAndPw != null && (_mimLastUsername != idAndPw.Id || _mimLastPassword != idAndPw.WebPassword))
            {
                IFrame frame = GetBrowser().GetFrame(BrowserNotificationOwningFrameId);

                // The nullable comparison is true only when a frame was found and is not disposed;
                // a null frame yields null, which is not equal to false, so nothing is injected.
                if (false == frame?.IsDisposed)
                {
                    BrowserNotificationPrepForReopening(idAndPw.Id, idAndPw.WebPassword);
                    InjectUsernameAndPassword(frame, idAndPw.Id, idAndPw.WebPassword, true);
                    // Persisting comes after the injection, so the stored credentials match what
                    // was just written into the page.
                    idAndPw.InsertOrUpdate(null, true, true);
                }
            }
        }

        #endregion

        #endregion

        #endregion

        #region Constructors

        public BrowserControl()
        {
            // The id comes from the static generator, so each control gets its own value, and
            // apiWindow is built with it below.
            _uniqueId = NextId();
            _findScheme = new System.Text.RegularExpressions.Regex(@"^([a-zA-Z][a-zA-Z0-9+.\-]*):");
            _apiNeeded = true;
            _allowTabNavigationToExit = true;
            _CurrentSupportedProtocols = string.Empty;
            _navData = new BeforeNavigationData();
            _headers = new Dictionary<string, string>();
            apiWindow = new CefWindow(_uniqueId);
            authAPI = new AuthenticationAPI();
            cyvinixObject = new CyvinixObjectClass();
            downloadHandler = new QuavaVex.Util.DownloadHandler();

            // InitializeComponent must run before any use of notificationBar, winFormsHost or
            // browserContextMenu, because those XAML fields stay null until it runs.
            InitializeComponent();

            // The browser starts with an empty address; every handler slot except download,
            // render-process message and focus points back at this control.
            _browser = new ChromiumWebBrowser(string.Empty)
            {
                KeyboardHandler = this,
                LifeSpanHandler = this,
                MenuHandler = this,
                RequestHandler = this,
                DisplayHandler = this,
                DragHandler = this,
                JsDialogHandler = this,
                LoadHandler = this,
                MediaAccessHandler = this,
                DownloadHandler = downloadHandler,
                RenderProcessMessageHandler = new BrowserControlSupport.RenderProcessMessageHandler()
            };
            _browser.FocusHandler = new BrowserControlSupport.FocusHandler(this);
            // The script objects are registered right after the browser is created and before it
            // is placed in the host, so page scripts can find them under these names.
            RegisterJsObject("LanravexAPIWindow", apiWindow);
            RegisterJsObject("Desktop_AuthenticationAPI", authAPI);
            RegisterJsObject("cyvinix", cyvinixObject);
            _certApi = new CertAPIObject();
            RegisterJsObject("LanravexCertAPI", _certApi);
            _browser.TitleChanged += Browser_TitleChanged;
            _browser.StatusMessage += OnWebBrowserStatusMessage;
            _browser.IsBrowserInitializedChanged += Browser_IsBrowserInitializedChanged;
            _browser.HandleCreated += OnBrowserHandleCreated;
            _browser.MouseWheel += Browser_MouseWheel;
            _browser.Disposed += Browser_Disposed;
            // Setting the host's Child is what puts the WinForms browser into the WPF visual tree.
            winFormsHost.Child = _browser;
            winFormsHost.ContextMenuOpening += browser_ContextMenuOpening;
            winFormsHost.ContextMenuClosing += browser_ContextMenuClosing;
            winFormsHost.Unloaded += browser_Unloaded;
            notificationBar.HandledBrowserNotificationAction += NotificationBar_HandledBrowserNotificationAction;
            // These subscriptions to a static event, the dispatcher and the global event
            // aggregator hold a reference to this instance until they are removed.
            UserAccount.ActiveUserChanged += BrowserControl_ActiveUserChanged;
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            // Passing true asks Prism to keep a strong reference to the handler; the returned
            // tokens are kept in fields so the subscriptions can be removed later.
            _allowPopupsChangedToken = GlobalEventHandler.Instance.GetEvent<AllowPopupsChangedEvent>().Subscribe(OnPopupAllowStateChanged, true);
            _popupBlockedToken = GlobalEventHandler.Instance.GetEvent<PopUpEvent>().Subscribe(OnPopupBlocked, true);
            notificationBar.IdentityChangeCallback = MimChangeNameAndPw;
            // A space-separated list of the four custom schemes this control handles itself.
            SupportedProtocols = CefHandler.ZipAndLocalImageScheme + " " + CefHandler.DbScheme + " " + CefHandler.ResourceScheme + " " + CefHandler.AttachmentScheme;

            // Each command wraps an instance method; the context menu built in OnBeforeContextMenu
            // binds its items to these objects.
            BackCommand = new DelegateCommand(GoBack);
            ForwardCommand = new DelegateCommand(GoForward);
            ReloadCommand = new DelegateCommand(Reload);
            UndoCommand = new DelegateCommand(Undo);
            RedoCommand = new DelegateCommand(Redo);
            CutCommand = new DelegateCommand(Cut);
            CopyCommand = new DelegateCommand(Copy);
            PasteCommand = new DelegateCommand(Paste);
            SelectAllCommand = new DelegateCommand(SelectAll);
            SendDeleteKeyCommand = new DelegateCommand(SendDeleteKey);
            AddToFavoritesCommand = new DelegateCommand(AddCurrentPageToFavorites);
            // CanExecuteCommand always returns true, so this command is never disabled.
            CtrlContextCommand = new DelegateCommand<string>(OnCommand, CanExecuteCommand);
            UnblockPopupCommand = new DelegateCommand<BrowserPopUpInfo>(OpenBlockedPopup);
            AllowPopupFromDomainCommand = new DelegateCommand(AllowPopupsForCurrentDomain);
            BlockPopupFromDomainCommand = new DelegateCommand(BlockPopupsForCurrentDomain);
            OpenPopupSettingsCommand = new DelegateCommand(() => CommandHandler.Instance.HandleCommand(new CommandData("settings", "browser")));
        }

        /// <summary>
        /// Next id generator.
        /// </summary>
        /// <returns>An int id</returns>
        static int NextId()
        {
            // The lock on the static _lockable makes read-then-increment atomic across threads;
            // post-increment returns the current value, e.g. a generator at 3 returns 3 and is
            // left at 4. The initial -1 is always overwritten.
            int id = -1;

            lock (_lockable)
            {
                id = _idGenerator++;
            }

            return id;
        }

        #endregion

        #region Events

        private void OnWebBrowserStatusMessage(object sender, StatusMessageEventArgs e)
        {
 
            // Status text can be raised from browser threads, so both branches post the change to
            // the application dispatcher with BeginInvoke and return without waiting; nothing
            // happens when Application.Current is null.
            if (e.Value.Length > 0)
            {
                _=Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (CanShowStatusText)
                    {
                        // A non-empty message is shown only when CanShowStatusText allows it, and
                        // it also switches ShowStatusText on.
                        ShowStatusText = true;
                        theStatusBarOutputText.Text = e.Value;
                    }
                }));
            }
            else
            {
                _ = Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // An empty message clears the text even when CanShowStatusText is false, but
                    // leaves ShowStatusText as it was.
                    theStatusBarOutputText.Text = e.Value;
                }));
            }



        }

        #endregion

        private static string AdWrapperUrl
        {
            get
            {
                // Built once and cached in the static field; if the builder returns an empty
                // string, it is rebuilt on every access.
                if (string.IsNullOrEmpty(_adWrapperUrl))
                {
                    _adWrapperUrl = new AdUrlBuilder("").ToString();
                }

                return _adWrapperUrl;
            }
        }

        public Guid PageIconID
        {
            get
            {
                return _pageFavIconID;
            }
        }

        #region Static Config

        /// <summary>
        /// Gets or sets DefaultUserAgentString
        /// </summary>
        public static string DefaultUserAgentString
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets CustomNonLanravexAgentString
        /// </summary>
        public static string CustomNonLanravexAgentString
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets CustomNonChromeAgentString
        /// </summary>
        public static string CustomNonChromeAgentString
        {
            get;
            set;
        }

        /// <summary>
        /// If set, this will always be used instead of the specialized user agent strings for individual situations
        /// </summary>
        public static string OverrideUserAgentString
        {
            get;
            set;
        }

        #endregion Static Config

        #region Routed Events

        /// <summary>
        /// A plain CLR event, unlike OnReady, which goes through the WPF routed-event system via
        /// OnReadyEvent.
        /// </summary>
        public event EventHandler PageLoadDone;

        /// <summary>
        /// Fully loaded web page, and 
        /// DOM ready - not a governor for
        /// windows specific resources (such images &amp; 
        /// style sheets) for example
        /// </summary>
        public event RoutedEventHandler OnReady
        {
            add { AddHandler(OnReadyEvent, value); }
            remove { RemoveHandler(OnReadyEvent, value); }
        }

        #endregion

        #region Address Bar Patterns

        public enum AddressChanging
        {
            Unlimited,  // not restricted in any way - all navigation allowed
            Internal,   // restricted to navigate only via links all within the same frame
            Locked      // navigation not allowed at all
        }

        /// <summary>
        /// What kind of address changes will be allowed in this web browser
        /// </summary>
        public AddressChanging AddressChangeLimit { get; set; }

        /// <summary>
        /// Send DELETE key to web browser
        /// </summary>
        private ICommand SendDeleteKeyCommand { get; set; }

        /// <summary>
        /// Focus comes first because keybd_event sends the key to whatever has keyboard focus; 0x2E
        /// is the Windows virtual-key code for Delete, sent as a press followed by a release.
        /// </summary>
        private void SendDeleteKey()
        {
            const byte VK_DELETE = 0x2E;
            _browser?.Focus();
            Win32API.keybd_event(VK_DELETE, 0, 0, UIntPtr.Zero);
            Win32API.keybd_event(VK_DELETE, 0, 0x0002 /*key up*/, UIntPtr.Zero);
        }

        /// <summary>
        /// Exact, case-insensitive comparison against two fixed resource URLs; any other value
        /// returns false. fileURL must not be null, because Equals is called on it.
        /// </summary>
        private bool IsFileAllowListed(string fileURL)
        {
           // add other allow listed URLs here as needed
            if (fileURL.Equals("waol-embed://QuavaVex.htmlresources.zip/BlueErrorCircle.png", StringComparison.InvariantCultureIgnoreCase) ||
                fileURL.Equals("waol-embed://QuavaVex.htmlresources.zip/ErrorPerson.png", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region HeaderManagement

        public void AddHeader(String key, String value)
        {
            lock (_headersLock)
            {
                // The indexer overwrites an existing key instead of throwing, so adding the same
                // header twice keeps the last value; _headersLock is the same lock RemoveHeader
                // uses.
                _headers[key] = value;
            }
        }

        public void RemoveHeader(String key)
        {
            lock (_headersLock)
            {
                // Removing a key that is not present is a no-op.
                _headers.Remove(key);
            }
        }
        #endregion

        /// <summary>
        /// Handle browser command test
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">CanExecuteRoutedEventArgs</param>
        private void BrowserCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Every routed browser command is always reported as executable.
            e.CanExecute = true;
        }

        /// <summary>
        /// Browser Command Execute
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">ExecutedRoutedEventArgs</param>
        private void BrowserCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("The New command was invoked");
        }

        public ICommand CtrlContextCommand { get; private set; }

        public void OnCommand(String cmd)
        {

            // Only "back" and "forward" are acted on; any other string, such as "reload", falls
            // through the switch and does nothing.
            if (_browser == null) return;

            switch (cmd)
            {
                case "back":
                    _browser.Back();
                    break;
                case "forward":
                    _browser.Forward();
                    break;
            }
        }

        public bool CanExecuteCommand(String cmd)
        {
            return true;
        }

        #region CefSharp Handler Section
        private static ShowWindowCommand CreateInfoToCommandData(Window toShow,
                                                          string targetFrameName,
                                                          WindowOpenDisposition targetDisposition,
                                                          IWindowInfo windowInfo,
                                                          string targetUrl = null)
        {
            // A NewPopup disposition selects the "browsePopup" command, the BrowserPopup form and
            // popup=true; every other disposition gets "browse" and BrowserWindow. toShow is
            // stored so ShowBrowserFor can later add it to the window manager.
            ShowWindowCommand targetForm = new ShowWindowCommand(WindowOpenDisposition.NewPopup == targetDisposition ? "browsePopup" : "browse")
            {
                form = WindowOpenDisposition.NewPopup == targetDisposition ? "QuavaVex.Views.BrowserPopup" : "QuavaVex.Views.BrowserWindow",
                popup = WindowOpenDisposition.NewPopup == targetDisposition,
                ToAddToWindowManager = toShow
            };

            // url and target are set only when non-blank, so the command keeps its defaults
            // otherwise.
            if (!string.IsNullOrWhiteSpace(targetUrl))
            {
                targetForm.url = targetUrl;
            }

            if (!string.IsNullOrWhiteSpace(targetFrameName))
            {
                targetForm.target = targetFrameName;
            }

            try
            {
                // Geometry is copied only when both width and height are positive, and each value
                // equal to Int32.MinValue is skipped. Example: X=MinValue, Y=100, Width=400,
                // Height=300 sets top, width and height but leaves left unset.
                if (0 < windowInfo.Width && 0 < windowInfo.Height)
                {
                    if (Int32.MinValue != windowInfo.X) targetForm.left = windowInfo.X;
                    if (Int32.MinValue != windowInfo.Y) targetForm.top = windowInfo.Y;
                    if (Int32.MinValue != windowInfo.Width) targetForm.width = windowInfo.Width;
                    if (Int32.MinValue != windowInfo.Height) targetForm.height = windowInfo.Height;
                }
            }
            catch (Exception)
            {
                // various javascript and browser factors are resulting in screwed up
                // values for width and height.  
            }

            return targetForm;
        }

        private static void ShowBrowserFor(ChromiumWebBrowser cBrowser , bool activate = true)
        {
             // before we can display the forms window, we need to ensure the child window gets created
            ShowWindowCommand cmd = null;
            bool found = false;

            // The lookup is static and shared by all controls, so reads go through
            // _windowCreationLookupLock.
            lock (_windowCreationLookupLock)
            {
                found = _windowCreationLookup.TryGetValue(cBrowser, out cmd);
            }

            // If no command was recorded for this browser, nothing is shown.
            if (found)
            {
                // must have the right webbrowser, and either a single
                // show on the foreground, or a new window
                if (null != cmd.ToAddToWindowManager || null != cmd.ToShowOnly)
                {
                    Application.Current?.Dispatcher?.InvokeAsync(async () =>
                    {
                        // Yielding hands control back to the dispatcher, so the rest runs as a
                        // later dispatcher operation after work already queued.
                        await Task.Yield();

                        if (null != cmd.ToAddToWindowManager)
                        {
                            // A new window takes precedence. Both fields are then cleared, so
                            // another call for the same browser finds nothing to do and cannot
                            // display the window twice.
                            WindowManager.Instance.DisplayWindow(cmd.ToAddToWindowManager, cmd);
                            cmd.ToShowOnly = null;
                            cmd.ToAddToWindowManager = null;
                        }
                        else if (null != cmd.ToShowOnly)
                        {
                            // ToShowOnly is not cleared, so each later call for this browser
                            // activates the same window again; the tab is chosen only when
                            // activate is true and the window is a BrowserWindow.
                            WindowManager.Instance.ActivateWindow(cmd.ToShowOnly);

                            if (cmd.ToShowOnly is Views.BrowserWindow w && activate)
                            {
                                w.ActivateTabFor(cBrowser);
                            }
                        }
                    });
                }
            }
        }

        #region Handler Details

        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            var handle = browser.GetHost().GetWindowHandle();

            ChromiumWebBrowser control = browserControl as ChromiumWebBrowser;
            System.Windows.Forms.Control parentControl = System.Windows.Forms.Control.FromChildHandle(handle);
            // The DevTools page is closed by disposing its parent WinForms control, found from the
            // native window handle; when no parent is found the method returns false instead of
            // true.
            if (browser.MainFrame.Url.Equals("devtools://devtools/devtools_app.html"))
            {
                // close the devtools window
                // This part, we want to actually block closing.  The calling code is required to iterate properly.
                if (parentControl == null)
                {
                    return false;
                }

                // Invoke runs the disposal on the thread that owns the browser control.
                control.Invoke(new Action(() =>
                {
                    parentControl.Dispose();
                }));
                return true;
            }
            if (control != null)
            {
                try
                {
                    // For any other page, the WPF window containing this control is closed.
                    // Control.Invoke passes exceptions from the delegate back to the caller, so
                    // they are logged here and the method still returns true.
                    control.Invoke(new Action(() =>
                    {
                        Window.GetWindow(this).Close();
                    }));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while closing browser.");
                }
            }

            return true;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
            // Shows or activates the window recorded for this browser in the static lookup, if one
            // exists.
            ShowBrowserFor(browserControl as ChromiumWebBrowser);
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser iBrowser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            PrefCache.Instance.GetPref("feature.NativeCEFMenu", false);

            // Everything the menu needs is copied out of the CEF parameters (the wrapper, the
            // misspelled word, the suggestions and the selection flag) before the dispatcher call,
            // so the lambdas below capture plain values.
            ContextParamWrapper localParameters = new ContextParamWrapper(parameters);

            // provide our own context menu
            string misspelledWord = !string.IsNullOrEmpty(parameters.MisspelledWord) && parameters.IsEditable ? parameters.MisspelledWord : null;

            List<string> suggestions = new List<string>();
            // The suggestions are copied into a list before the menu is built.
            suggestions.AddRange(parameters.DictionarySuggestions);

            // The debug section at the end appears only when this preference is true.
            bool debugMode = PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false);

            // A selection made only of whitespace counts as no selection, which also hides Cut,
            // Copy and the search entries.
            bool isTextSelected = !string.IsNullOrWhiteSpace(localParameters.SelectionText);

            // Invoke is synchronous, so the CEF callback waits until the WPF menu is built and
            // opened.
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                // When CanShowContextMenu is false, no menu is built or opened.
                if (CanShowContextMenu)
                {
                    // The menu is rebuilt from scratch on every right-click.
                    browserContextMenu.Items.Clear();

                    // spelling suggestions off the bat

                    if (null != misspelledWord && null != _browser)
                    {
                        // The spelling section appears only for a misspelled word in an editable
                        // field; each suggestion passes its own text to ApplySpellingFix.
                        foreach (string sug in suggestions)
                        {
                            browserContextMenu.Items.Add(new MenuItem()
                            {
                                Header = sug,
                                Command = new DelegateCommand<string>(ApplySpellingFix),
                                CommandParameter = sug
                            });
                        }

                        browserContextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.AddToDictionary,
                            Command = new DelegateCommand(() => {
                                // The word is added both to the browser's dictionary and to the
                                // application's custom dictionary.
                                _browser.GetBrowser().AddWordToDictionary(misspelledWord);
                                SpellingUtil.Instance.AddWordToCustomDictionary(misspelledWord);
                            })
                        });

                        // seperator for normal suggested stuff
                        browserContextMenu.Items.Add(new Separator());
                    }

                    if (!string.IsNullOrEmpty(localParameters.LinkUrl))
                    {
                        browserContextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.OpenLinkNewTabCommand,
                            Command = new DelegateCommand(() =>
                            {
                                CommandData data = new CommandData();
                                data.target = "_blank";
                                // A "_blank" target routes the link through CommandHandler, which
                                // opens it in a new tab.
                                data.url = localParameters.LinkUrl;
                                CommandHandler.Instance.HandleCommand(data);
                            })
                        });
                    }

                    // Separators are requested between groups, and AddMenuSeparatorIfNeeded skips
                    // them when the menu is empty or already ends in one, so empty groups leave no
                    // double or leading separators.
                    AddMenuSeparatorIfNeeded();

                    if ((_canNavigate)) // Do not allow back & forward navigation if offline
                    {
                        var BackForwardCommands = new BrowserContextMenuList()
                        {
                            { Properties.Resources.BrowserBack, BackCommand },
                            { Properties.Resources.BrowserForward, ForwardCommand }
                        };
                        AddTabItems(BackForwardCommands);
                    }

                    if (CanReload)
                    {
                        var reloadCommands = new BrowserContextMenuList()
                        {
                            { Properties.Resources.BrowserRefresh, ReloadCommand }
                        };
                        AddTabItems(reloadCommands);
                    }

                    AddMenuSeparatorIfNeeded();

                    // Undo, Redo and Select All are added whenever edit items are enabled; Cut,
                    // Copy and Paste only when text is selected or the field is editable.
                    if (ShowEditContextMenuItems)
                    {
                        // edit
                        AddMenuItem(Properties.Resources.UndoCommand, UndoCommand);
                        AddMenuItem(Properties.Resources.RedoCommand, RedoCommand);
                        AddMenuSeparatorIfNeeded();

                        if (isTextSelected || localParameters.IsEditable)
                        {
                            // Cut and Copy receive isTextSelected and Paste receives IsEditable,
                            // so in a read-only page with a selection all three appear but Paste
                            // gets false.
                            AddMenuItem(Properties.Resources.CutCommand, CutCommand, isTextSelected);
                            AddMenuItem(Properties.Resources.CopyCommand, CopyCommand, isTextSelected);
                            AddMenuItem(Properties.Resources.PasteCommand, PasteCommand, localParameters.IsEditable);
                        }

                        AddMenuSeparatorIfNeeded();

                        AddMenuItem(Properties.Resources.SelectAllCommand, SelectAllCommand);
                    }

                    AddMenuSeparatorIfNeeded();

                    // Copying an image needs image contents and a non-blank source URL; it reuses
                    // the same Copy label as text copying.
                    if (null != _browser && localParameters.HasImageContents && !string.IsNullOrWhiteSpace(localParameters.SourceUrl))
                    {
                        AddMenuItem(Properties.Resources.CopyCommand, new DelegateCommand(() =>
                        {
                            CopyImageToClipboard(localParameters.SourceUrl);
                        }));
                    }

                    if (!string.IsNullOrEmpty(localParameters.LinkUrl))
                    {
                        AddMenuItem(Properties.Resources.CopyLink, new DelegateCommand(() =>
                        {
                            StringUtil.SafeClipboardText(localParameters.LinkUrl);
                        }));
                    }

                    AddMenuSeparatorIfNeeded();

                    if (null != _browser && localParameters.HasImageContents && !string.IsNullOrWhiteSpace(localParameters.SourceUrl))
                    {
                        AddMenuItem(Properties.Resources.BrowserContextMenuSaveImage, new DelegateCommand(() =>
                        {
                            SaveImageAs(localParameters.SourceUrl);
                        }));
                    }

                    if (null != _browser && localParameters.HasImageContents && !string.IsNullOrWhiteSpace(localParameters.SourceUrl)
                        && AllowImageSizing)
                    {
                        // This parent item has no command of its own; it only holds the size
                        // submenu.
                        MenuItem topLevelResizing = AddMenuItem(Properties.Resources.ImageContextResizeImage, null);

                        // A "-" entry with a null command marks a separator, the same form
                        // AddMenuSeparatorIfNeeded uses. Each percentage scales the image at the
                        // click point, e.g. 75% calls ChangeImageSize with 0.75 for both axes.
                        var imageSizingMenuItems = new BrowserContextMenuList()
                        {
                            { Properties.Resources.ImageContextFullSize, new DelegateCommand(() => { ChangeImageStyle(localParameters.XCoord, localParameters.YCoord, "width:auto !important; max-width:none !important; height:auto !important; max-height:none !important;"); }) },
                            { Properties.Resources.ImageContextFitToWindow, new DelegateCommand(() => { ChangeImageStyle(localParameters.XCoord, localParameters.YCoord, "max-width:100% !important; height:auto !important;  max-height:none !important;"); }) },
                            { "-", null },
                            { Properties.Resources.ImageContext90Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 0.90, 0.90); }) },
                            { Properties.Resources.ImageContext75Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 0.75, 0.75); }) },
                            { Properties.Resources.ImageContext50Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 0.50, 0.50); }) },
                             { "-", null },
                             { Properties.Resources.ImageContext110Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 1.10, 1.10); }) },
                            { Properties.Resources.ImageContext125Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 1.25, 1.25); }) },
                            { Properties.Resources.ImageContext150Percent, new DelegateCommand(() => { ChangeImageSize(localParameters.XCoord, localParameters.YCoord, 1.50, 1.50); }) }
                        };

                        AddMenuItems(topLevelResizing.Items, imageSizingMenuItems);
                    }

                    if (null != _browser)
                    {
                        AddMenuItem(Properties.Resources.BrowserContextMenuCreateShortcut, new DelegateCommand(() =>
                        {
                            // The shortcut uses the current Title and address, not the link or
                            // image under the cursor.
                            Win32API.urlShortcutToDesktop(Title, GetCurrentAddress());
                        }));
                    }

                    if (null != _browser)
                    {
                        AddMenuItem(Properties.Resources.BrowserContextMenuViewSource, new DelegateCommand(() =>
                        {
                            _browser.ViewSource();
                        }));
                    }

                    AddMenuSeparatorIfNeeded();

                    if (null != _browser)
                    {
                        AddMenuItem(Properties.Resources.PrintPrintPreview, new DelegateCommand(() =>
                        {
                            CommandHandler.Instance.HandleCommand(new CommandData("printPreview"));
                        }));

                        AddMenuItem(Properties.Resources.QuickPrint, new DelegateCommand(() =>
                        {
                            _browser.Print();
                        }));
                    }

                    AddMenuSeparatorIfNeeded();

                    // The third argument is the signed-in state of the active account.
                    AddMenuItem(Properties.Resources.BrowserContextMenuAddToFav, AddToFavoritesCommand, UserAccount.Active.IsSignedIn);

                    AddMenuSeparatorIfNeeded();

                    if (isTextSelected)
                    {
                        // Only the menu label is shortened. With the default of 7, the selection
                        // "encyclopedia" shows as "encyclo…", while the search itself uses the
                        // full selected text.
                        int cutOff = (int) PrefCache.Instance.GetPref("pref.MaxContextSearchWordLength", 7);
                        string searchTerm;
                        if (localParameters.SelectionText.Length > cutOff)
                        {
                            searchTerm = localParameters.SelectionText.Substring(0, cutOff) + "…";
                        }
                        else
                        {
                            searchTerm = localParameters.SelectionText;
                        }

                        // The override is read once, while the menu is built, and captured by the
                        // three search commands.
                        SearchHandler.SearchInvocationType invocationOverride = (SearchHandler.SearchInvocationType)GetValue(OverrideContextMenuInvocationTypeProperty);

                        var searches = new BrowserContextMenuList()
                        {
                            { string.Format(Properties.Resources.BrowserContextMenuSearchOn,searchTerm), new DelegateCommand(() => { CommandHandler.SearchForTerm(localParameters.SelectionText, invocationOverride, true); }) },
                            { string.Format(Properties.Resources.BrowserContextMenuDictSearchOn,searchTerm), new DelegateCommand(() => { CommandHandler.DictionarySearchForTerm(localParameters.SelectionText, invocationOverride, true); }) },
                            { string.Format(Properties.Resources.BrowserContextMenuVideoSearchOn,searchTerm), new DelegateCommand(() => { CommandHandler.VideoSearchForTerm(localParameters.SelectionText, invocationOverride, true); }) }
                        };
                        AddTabItems(searches);
                    }

                    if (null != _browser)
                    {
                        // The Properties dialog shows the most specific URL: the link if there is
                        // one, otherwise the image or media source, otherwise the page address.
                        if (!string.IsNullOrWhiteSpace(localParameters.LinkUrl))
                        {
                            AddMenuItem(Properties.Resources.PropertiesDialogCaption, new DelegateCommand(() =>
                            {
                                MessageBox.Show(localParameters.LinkUrl, Properties.Resources.PropertiesDialogCaption, MessageBoxButton.OK);
                            }));
                        }
                        else if (!string.IsNullOrWhiteSpace(localParameters.SourceUrl))
                        {
                            AddMenuItem(Properties.Resources.PropertiesDialogCaption, new DelegateCommand(() =>
                            {
                                MessageBox.Show(localParameters.SourceUrl, Properties.Resources.PropertiesDialogCaption, MessageBoxButton.OK);
                            }));
                        }
                        else
                        {
                            AddMenuItem(Properties.Resources.PropertiesDialogCaption, new DelegateCommand(() =>
                            {
                                MessageBox.Show(GetCurrentAddress(), Properties.Resources.PropertiesDialogCaption, MessageBoxButton.OK);
                            }));
                        }
                    }

                    if (ShowPopupUi)
                    {
                        // Add block popup stuff
                        MenuItem browserPopupMenuItem = AddMenuItem(Properties.Resources.PopupsMenuItem, null);

                        // Add the blocked popus from our utility
                        string domain;

                        // _blockedPopups is locked while it is read, so the list cannot change
                        // during enumeration; each entry shows its URL (width capped at 240) and
                        // passes its info to UnblockPopupCommand.
                        lock (_blockedPopups)
                        {
                            MenuItem menuViewBlocked = new MenuItem();
                            menuViewBlocked.Header = Properties.Resources.PopupsViewBlocked;
                            menuViewBlocked.Command = null;
                            browserPopupMenuItem.Items.Add(menuViewBlocked);
                            if (0 < _blockedPopups.Count)
                            {
                                foreach (BrowserPopUpInfo info in _blockedPopups)
                                {
                                    MenuItem blockedItem = new MenuItem();
                                    blockedItem.Header = info.Url;
                                    blockedItem.Command = UnblockPopupCommand;
                                    blockedItem.CommandParameter = info;
                                    blockedItem.MaxWidth = 240;
                                    menuViewBlocked.Items.Add(blockedItem);
                                }
                            }
                            else
                            {
                                // With no blocked popups, a single placeholder item keeps the
                                // submenu from being empty.
                                MenuItem nothaveAnyItem = new MenuItem();
                                nothaveAnyItem.Header = Properties.Resources.PopupNoneBlocked;
                                menuViewBlocked.Items.Add(nothaveAnyItem);
                            }
                        }

                        domain = this.CurrentDomain;
                        // Exactly one domain option is added: allow when popups are not yet
                        // allowed for the current domain, block otherwise.
                        if (!IsDomainPopupAllowed(domain))
                        {
                            string allowPopups = string.Format(Properties.Resources.PopupAllowDomain, domain);
                            
                            var menuAllowList = new BrowserContextMenuList()
                            {
                                { allowPopups, AllowPopupFromDomainCommand }
                            };
                            AddMenuItems(browserPopupMenuItem.Items, menuAllowList);
                        }
                        else
                        {
                            string blockPopups = string.Format(Properties.Resources.PopupBlockDomain, domain);
                            
                            var menuBlockList = new BrowserContextMenuList()
                            {
                                { blockPopups, BlockPopupFromDomainCommand}
                            };
                            AddMenuItems(browserPopupMenuItem.Items, menuBlockList);
                        }
                    }

                    if (debugMode && null != _browser)
                    {
                        AddMenuSeparatorIfNeeded();

                        var debugMenu = new BrowserContextMenuList()
                        {
                            { Properties.Resources.BrowserShowDevTools, new DelegateCommand(() =>
                            {

                                    OpenDevTools();

                            })},
                            { Properties.Resources.BrowserCloseDevTools, new DelegateCommand(() =>
                            {

                                    CloseDevTools();

                            })}
                        };

                        AddTabItems(debugMenu);
                    }

                    // The as cast yields null when the property does not hold a
                    // BrowserContextMenuList; the value is passed to AddTabItems either way.
                    var ext = this.GetValue(ContextMenuExtensionProperty) as BrowserContextMenuList;
                    AddTabItems(ext);

                    // Opening happens only after every item is added, still inside the dispatcher
                    // call.
                    browserContextMenu.IsOpen = true;
                }
            }));
        }

        public void ApplySpellingFix(string input)
        {
            Thread.Sleep(1);
            // Reading _browser into a local once means the null check and the call use the same
            // instance.
            ChromiumWebBrowser myWebBrowser = _browser;

            if (null == myWebBrowser)
            {
                return;
            }

            // ReplaceMisspelling replaces the selected misspelled word with the chosen suggestion.
            myWebBrowser.GetBrowser().ReplaceMisspelling(input);
        }

        private void AddMenuSeparatorIfNeeded()
        {
            // Adds a separator only when the menu is non-empty and its last item is not already a
            // separator. Example: an empty menu gets none; a menu ending with "Reload" gets one;
            // calling twice in a row adds only one.
            if (0 < browserContextMenu.Items.Count && !(browserContextMenu.Items[browserContextMenu.Items.Count - 1] is Separator))
            {
                var separator = new BrowserContextMenuList()
                {
                    { "-", null }
                };
                AddTabItems(separator);
            }
        }

        public void SaveImageAs(string imageURL)
        {
            try
            {
                // The Uri constructor throws for a relative or malformed URL; that exception is
                // caught by the outer catch and only logged.
                Uri uri = new Uri(imageURL);

                string saveAsFile = string.Empty;

                // The name comes from the saveAs query value only when the host contains
                // ".lanravex." and "&saveAs=" appears in the query; a saveAs that is the first
                // parameter ("?saveAs=") does not match.
                if (uri.Host.Contains(".lanravex.") && uri.Query.Contains("&saveAs="))
                {
                    try
                    {
                        saveAsFile = HttpUtility.ParseQueryString(uri.Query).Get("saveAs");
                    }
                    catch (Exception)
                    {
                        saveAsFile = Properties.Resources.BrowserContextMenuSaveImageDefaultName;
                    }
                }

                if (uri.IsAbsoluteUri && string.IsNullOrWhiteSpace(saveAsFile))
                {
                    saveAsFile = Path.GetFileName(uri.AbsolutePath);
                }

                if (string.IsNullOrWhiteSpace(saveAsFile))
                {
                    // The resource default name applies when both earlier steps give nothing, so
                    // saveAsFile is never blank after this point.
                    saveAsFile = Properties.Resources.BrowserContextMenuSaveImageDefaultName;
                }

                if (!string.IsNullOrWhiteSpace(saveAsFile))
                {
                    IBrowserHost host = (Browser as IWebBrowser).GetBrowserHost();
                    // The download is started with the original image URL through the browser
                    // host.
                    host.StartDownload(imageURL);
                }
            }
            catch
            {
                _logger.Error("Caught error while attempt image save as.");
            }
        }

        private void CopyImageToClipboard(string imageURL)
        {
            // Clipboard handling is done entirely by the download handler, using this control's
            // browser host.
            downloadHandler.SaveImageToClipboard(imageURL, (Browser as IWebBrowser).GetBrowserHost());
        }

        private void ChangeImageStyle(int x, int y, string style)
        {
            // The script targets gLastClickedTinyMceNode when the page defines it, otherwise the
            // element at (x, y); a non-IMG target is replaced by its first descendant IMG. cssText
            // replaces the whole inline style. Braces are doubled because of string.Format, and
            // the style is inserted between single quotes, so it must not contain one. Example:
            // x=120, y=45 ends the script with "( 120, 45, 'max-width:100% …' )".
            EvaluateScriptAsync(string.Format(@"(function (x, y, styleString) {{
    var selectedImg = ('undefined' != typeof gLastClickedTinyMceNode) ? gLastClickedTinyMceNode : document.elementFromPoint(x, y);
    if (selectedImg && 'IMG' != selectedImg.tagName) {{
        selectedImg = selectedImg.getElementsByTagName('IMG');
        if (selectedImg && selectedImg.length) selectedImg = selectedImg[0];
    }}
    if (selectedImg && 'IMG' == selectedImg.tagName) {{
        selectedImg.style.cssText = styleString;
    }}
}}( {0}, {1}, '{2}' ));", x, y, style));
        }

        #endregion

        #endregion
    }
}
