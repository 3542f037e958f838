using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using HttpUtility = System.Web.HttpUtility;
using System.Web.Script.Serialization;
using System.Windows;
using RenroTix;
using QuavaVex.Controls;
using static QuavaVex.Controls.BrowserControl;
using QuavaVex.Ext;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.Email;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.RAB;
using QuavaVex.Util.Commands;
using QuavaVex.Util.RAB;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using QuavaVex.Views.SelectIcon;
using QuavaVex.Views.Sounds;
using NLog;
using NuGet;
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Util.Favorites.v2;
using System.Reflection;
using System.Data.Linq;

namespace QuavaVex.Util
{
    public class CommandHandler
    {
        private AccessoryDownloader testDownloader;

        private readonly string ReadMailViewType = typeof(ReadMail).ToString();
        private readonly string ComposeMailViewType = typeof(ComposeMail).ToString();
        private readonly string CreateFolderViewType = typeof(CreateFolder).ToString();
        private readonly string FavoritePlacesViewType = typeof(FavoritePlaces).ToString();
        private readonly string FavoriteEditorViewType = typeof(FavoriteEditor).ToString();
        private readonly string AddressBookViewType = typeof(AddressBook).ToString();
        private readonly string AddressCardViewType = typeof(AddressCard).ToString();
        public readonly string SignOnViewType = typeof(SignOn).ToString();
        private readonly string AddCategoryViewType = typeof(AddCategory).ToString();
        private readonly string ImportInProgressViewType = typeof(ImportInProgress).ToString();
        private readonly string DownloadConfirmationViewType = typeof(DownloadConfirmation).ToString();
        private readonly string MailStatusViewType = typeof(MailStatus).ToString();
        private readonly string PrintPreviewViewType = typeof(PrintPreview).ToString();
        private readonly string TextEditorViewType = typeof (TextEditor).ToString();
        private readonly string FullMailHeaderViewType = typeof(FullMailHeadersViewer).ToString();
        private readonly string DownloadManagerViewType = typeof(QuavaVex.Views.DownloadManager).ToString();
        private readonly string SelectIconViewType = typeof(SelectIconWindow).ToString();
        private readonly string SoundChooserWindowViewType = typeof(SoundCustomizerWindow).ToString();
        private readonly string AddressBookPrintViewType = typeof(AddressBookPrint).ToString();
        private readonly string EditMailFilterViewType = typeof(EditMailFilter).ToString();

        private string[] textFileTypes = new string[] { ".txt", ".text", ".rtx", ".log" };

        private Window readMailPreload;

        private JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("CommandHandler");

        private static CommandHandler _instance; //a singleton

        private static object mailWindowOpenLock = new object();

        private bool? _isAplhaChanel;

        public static CommandHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CommandHandler();
                }

                return _instance;
            }
        }

        public void ResetReadMailCache()
        {
        }

        public void CacheReadMailForm()
        {
        }

        private bool _appIsClosing;
        public bool AppIsClosing { get { return _appIsClosing; } }

        protected bool OfflineExit()
        {
            _appIsClosing = true;

            CrashRateTracker.Instance.ShutdownEvent();

            Metrics.Instance.TrackEvent(QuavaVex.Models.Metrics.DlBeaconEvents.AppExitEvent.ToString());
            InternalBrowseProvider.Instance.Shutdown();
            WindowManager.Instance.Shutdown();
            return true;
        }

        protected bool logoutCompleteForExit(StreamOrString userData, object context)
        {
            _logger.Info("Logout before exit - server results: " + userData.GetString());

            // need to call this on ui thread
            this.StartOnUiThread(() => {
                OfflineExit();
            }, false);
            return true;
        }
        
        protected bool logoutComplete(StreamOrString userData, object context, string errorMessage = "")
        {
            _logger.Info("Logout - server results: " + userData.GetString());

            if (Application.Current != null)
            {
                this.StartOnUiThread(() =>
                {
                    if (errorMessage == null)
                    {
                        errorMessage = string.Empty;
                    }

                    var commandData = new CommandData(SignOnViewType, errorMessage);

                    HandleCommand(commandData, null);
                }, true);
            }
            return true;
        }

        private ILanravexBrowser GetBrowser(string targetId, CommandData.openBrowserType openType, out bool useNewTab)
        {
            ILanravexBrowser browser = null;
            useNewTab = false;
            if (CommandData.openBrowserType.ForceANewTab == openType)
            {
                useNewTab = true;
            }

            switch (openType)
            {
                case CommandData.openBrowserType.ForceANewWindow:
                    browser = WindowManager.Instance.CreateNewBrowserWindow();
                    break;

                case CommandData.openBrowserType.ForceANewTab:
                case CommandData.openBrowserType.UseCurrentTab:
                    browser = WindowManager.Instance.GetBrowserWindow();
                    break;
                case CommandData.openBrowserType.NewIfNotActive:
                    //if active window is not a browser, force a new tab
                    if (!(WindowManager.Instance.MdiManager.GetActiveMdiChild() is ILanravexBrowser))
                    {
                        useNewTab = true;
                    }

                    browser = BrowserInfoModel.GetBrowserByTarget(targetId) as ILanravexBrowser;

                    if (browser == null && LANRAVEXBrowserSettings.Instance.OpenNewTab)
                    {
                        browser = WindowManager.Instance.GetBrowserWindow();
                        if (browser != null)
                        {
                            BrowserInfoModel.SetBrowserByTarget(targetId, browser);
                        }
                    }

                    if (browser == null) //If the window doesn't open or it's no longer active browserwindow, create a new.
                    {
                        //if we couldn't find an active ILanravexBrowser window, then ignore the newTab flag and force a new window
                        //generally this happens if someone opens a new tab and then closes the tab.
                        useNewTab = false;
                        browser = WindowManager.Instance.CreateNewBrowserWindow();
                        BrowserInfoModel.SetBrowserByTarget(targetId, browser);
                    }
                    break;

                case CommandData.openBrowserType.OnlyIfActive:
                    browser = WindowManager.Instance.MdiManager.GetActiveMdiChild() as ILanravexBrowser;

                    break;
            }

            return browser;
        }

        /// <summary>
        /// Opens HTML content in the appropriate browser.
        /// </summary>
        /// <param name="openType"></param>
        /// <param name="defaultUrl"></param>
        /// <param name="commandData"></param>
        /// <returns>The ILanravexBrowser window where content was opened, or null otherwise.</returns>
        public object ShowInBrowser(CommandData.openBrowserType openType, string defaultUrl, CommandData commandData = null)
        {
            int destinationTab;
            return ShowInBrowser(openType, defaultUrl, commandData, out destinationTab);
        }

        public object ShowInBrowser(CommandData.openBrowserType openType, string defaultUrl, CommandData commandData, out int destinationTab)
        {
            var targetId = commandData != null && !string.IsNullOrEmpty(commandData.target) ? commandData.target : "";
            bool useNewTab;
            ILanravexBrowser browser = GetBrowser(targetId, openType, out useNewTab);
            destinationTab = -1;

            if (browser != null)
            {
                string url = commandData != null && !String.IsNullOrEmpty(commandData.url) ? commandData.url : defaultUrl;
                CommandData.activateEnum active = CommandData.activateEnum.Default;
                if (commandData != null)
                {
                    active = commandData.activate;
                }
                destinationTab = browser.NavigateTo(useNewTab, url, targetId, active);
            }
            
            return browser;
        }

        public CommandData StringToCommandData(string mayBeJson)
        {
            mayBeJson = mayBeJson.Trim();
            CommandData probablyCommandData = null;
            if (mayBeJson.StartsWith("{") || mayBeJson.StartsWith("["))
            {
               probablyCommandData = QuavaVex.ExtensionMethods.ExtensionMethods.SafeDeserialize<CommandData>(_serializer, mayBeJson);
            }
            if (probablyCommandData == null)
            {
                probablyCommandData = new CommandData(mayBeJson);
            }

            return probablyCommandData;
        }

        // If a tab is closed, close the window containing the tab.
        private Window CloseTab()
        {
            Window result = WindowManager.Instance.MdiManager.GetActiveMdiChild();
            if (result != null)
            {
                ITabs tabs = result is ITabs ? result as ITabs : result.DataContext as ITabs;
                if (tabs != null)
                {
                    if (!tabs.RemoveCurrentTab())
                    {
                        result = null;    // don't return the parent window reference if a tab was closed
                    }
                }
                else
                {
                    result = null;
                }
            }

            return result;
        }

        public void PrepareBugReport(string userComment, out RabData rabData, out IMailData mailData)
        {
            rabData = new RabData();
            mailData = EmailModel.CreateMailDataContainer();

            // To
            mailData.Tos = new List<MailInterfaces.IEmailAddress>();
            string tagetAddress = PrefCache.Instance.GetPref("TestConfig.EmailLogRecipient",
                "error-logs@northwind.example", isGlobal: true);
            mailData.Tos.Add(
                new EmailAddress
                {
                    userInputForm = tagetAddress,
                });
            
            // From
            mailData.From = EmailModel.GetActiveUserEmailAddress();

            // ParentMessage
            mailData.ParentMessage = null;

            // Id
            mailData.Id = null;

            // Send type
            mailData.ComposeOption = Enums.ComposeMailOption.New;

            // PlainText
            mailData.PlainTextMode = true;

            // Subject
            mailData.Subject = string.Format("Northwind Desktop Gold error logs - {0} {1}", UpdateHandler.CurrentVersion, UpdateHandler.ReleaseChannel);

            // Version
            rabData.Version = UpdateHandler.CurrentVersion;

            // Release
            rabData.Release = UpdateHandler.ReleaseChannel;

            var sb = new StringBuilder(userComment);
            rabData.Comments = userComment;

            string cobrand = UpdateHandler.Cobrand;
            if (string.IsNullOrWhiteSpace(cobrand))
            {
                cobrand = "en-us";
            }

            // Cobrand
            sb.Append("\r\n");
            sb.Append("\r\n");
            sb.Append(@"Cobrand: ");
            sb.Append(cobrand);
            rabData.Cobrand = cobrand;

            // OS version
            sb.Append("\r\n");
            sb.Append(@"OS: ");
            sb.Append(Environment.OSVersion.Version.ToString());
            rabData.Os = Environment.OSVersion.Version.ToString();

            // 64 bit
            sb.Append("\r\n");
            sb.Append(@"64 bit: ");
            sb.Append(Environment.Is64BitOperatingSystem);
            rabData.SixtyFourBit = Convert.ToString(Environment.Is64BitOperatingSystem);

            // OS SP
            sb.Append("\r\n");
            sb.Append(@"ServicePack: ");
            sb.Append(Environment.OSVersion.ServicePack);
            rabData.ServicePack = Environment.OSVersion.ServicePack;

            // CPI name
            sb.Append("\r\n");
            sb.Append(@"CPU Name: ");
            sb.Append(QuavaVex.Models.Metrics.Instance.ProcessorName);
            rabData.CpuName = QuavaVex.Models.Metrics.Instance.ProcessorName;

            // CPI clock speed
            sb.Append("\r\n");
            sb.Append(@"CPU Speed: ");
            sb.Append(QuavaVex.Models.Metrics.Instance.ProcessorSpeed);
            rabData.CpuSpeed = QuavaVex.Models.Metrics.Instance.ProcessorSpeed;

            // CPI core count
            sb.Append("\r\n");
            sb.Append(@"CPU cores: ");
            sb.Append(Environment.ProcessorCount);
            rabData.CpuCores = Environment.ProcessorCount;

            // Total memory
            sb.Append("\r\n");
            sb.Append(@"Total Mem: ");
            long TotalSystemMemory;
            Win32API.GetPhysicallyInstalledSystemMemory(out TotalSystemMemory);
            sb.Append(TotalSystemMemory / 1024);
            sb.Append(" MB");
            rabData.TotalMem = string.Format("{0} MB", TotalSystemMemory / 1024);

            // Available memory
            Win32API.MEMORYSTATUSEX memoryStatus = new Win32API.MEMORYSTATUSEX();
            if (Win32API.GlobalMemoryStatusEx(memoryStatus))
            {
                sb.Append("\r\n");
                sb.Append(@"Available Mem: ");
                sb.Append(memoryStatus.ullAvailPhys / 1048576);
                sb.Append(" MB");
                rabData.AvailableMem = string.Format("{0} MB", memoryStatus.ullAvailPhys / 1048576);

                // Available Pagefile memory
                sb.Append("\r\n");
                sb.Append(@"Available PageFile: ");
                sb.Append(memoryStatus.ullAvailPageFile / 1048576);
                sb.Append(" MB");
                rabData.AvailablePageFile = string.Format("{0} MB", memoryStatus.ullAvailPageFile / 1048576);

                // Available .Net Memory
                long memory = GC.GetTotalMemory(false) / 1048576;
                sb.Append("\r\n");
                sb.Append("Allocated Objects -> GC.GetTotalMemory(false): ");
                sb.Append(memory);
                sb.Append(" MB");
                rabData.GcUsedMem = (int)memory;
            }

            // Manufacturer
            sb.Append("\r\n");
            sb.Append(@"Manufacturer: ");
            sb.Append(QuavaVex.Models.Metrics.Instance.MachineManufacturer);
            rabData.Manufacturer = QuavaVex.Models.Metrics.Instance.MachineManufacturer;

            // Model
            sb.Append("\r\n");
            sb.Append(@"Model: ");
            sb.Append(QuavaVex.Models.Metrics.Instance.MachineModel);
            rabData.Model = QuavaVex.Models.Metrics.Instance.MachineModel;

            // Screen resolution
            sb.Append("\r\n");
            sb.Append(@"Screen Resolution: ");
            sb.Append(SystemParameters.PrimaryScreenWidth);
            sb.Append(" x ");
            sb.Append(SystemParameters.PrimaryScreenHeight);
            rabData.ScreenResolution = string.Format("{0} x {1}", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

            // Screen Depth
            sb.Append("\r\n");
            sb.Append(@"Screen depth: ");
            sb.Append(System.Windows.Forms.Screen.PrimaryScreen.BitsPerPixel);
            sb.Append(" bits");
            rabData.ScreenDepth = string.Format("{0} bits", System.Windows.Forms.Screen.PrimaryScreen.BitsPerPixel);

            // Disk free space
            sb.Append("\r\n");
            sb.Append(@"Disk Free Space: ");
            sb.Append(UpdateHandler.GetDiskSpaceAvailableInMb());
            sb.Append(" MB");
            rabData.DiskFreeSp = string.Format("{0} MB", UpdateHandler.GetDiskSpaceAvailableInMb());

            // Mail API
            sb.Append("\r\n");
            sb.Append(@"Mail API: ");
            rabData.MailApi = JwsSupport.UseJwsApi() ? "Mail V3 (JWS)" : "JAS";
            sb.Append(rabData.MailApi);
            rabData.AddressApi = "Alvavik";
            sb.Append(rabData.AddressApi);

            // Version of Flash installed
            sb.Append("\r\n");
            sb.Append(@"Version of Flash: ");
            sb.Append(CefHandler.GetFlashVersion());
            rabData.VersionOfFlash = CefHandler.GetFlashVersion();

            // Visited links file size
            try
            {
                string pathToVisitedLinks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    @"QuavaVexData\Cache\Visited Links");

                if (File.Exists(pathToVisitedLinks))
                {
                    long sizeInkb = new FileInfo(pathToVisitedLinks).Length;
                    sizeInkb = sizeInkb / 1024;
                    sb.Append("\r\n");
                    sb.Append(@"Visited Links Size: ");
                    sb.Append(sizeInkb.ToString());
                    sb.Append(" KB");
                    rabData.VisitedLinksFileSize = string.Format("{0} KB", sizeInkb);
                }
            }
            catch(Exception e)
            {
                _logger.Error(e, "Exception while getting visited links file size.");
            }

            // Anti-Virus program
            try
            {
                var query = new ManagementObjectSearcher(@"\\" + Environment.MachineName + @"\root\SecurityCenter2", "SELECT * FROM AntivirusProduct");
                var results = query.Get();

                if (results.Count > 0)
                {
                    StringBuilder avs = new StringBuilder();
                    foreach (var item in results)
                    {
                        string displayName = item["displayName"].ToString();
                        sb.Append("\r\n");
                        sb.Append(@"Anti-Virus: ");
                        sb.Append(displayName);
                        avs.AppendLine(displayName);
                    }

                    rabData.AntiVirus = avs.ToString().Trim();
                }
                else
                {
                    sb.Append("\r\n");
                    sb.Append(@"No anti-virus detected.");
                    rabData.AntiVirus = @"No anti-virus detected.";
                }
            }
            catch (Exception)
            {
                sb.Append("Exception while getting installed anti-virus.");
            }

            // S4U tasks
            try
            {
                List<string> s4uTasks = GetS4UTasks(nonDisabled: true);
                if ((s4uTasks != null) && (s4uTasks.Any()))
                {
                    StringBuilder s4us = new StringBuilder();
                    foreach (string t in s4uTasks)
                    {
                        sb.Append("\r\n");
                        sb.Append(@"S4U task: ");
                        sb.Append(t);
                        s4us.AppendLine(t);
                    }
                    rabData.S4uTasks = s4us.ToString();
                }
                else
                {
                    sb.Append("\r\n");
                    sb.Append(@"No non-disabled S4U tasks detected.");
                    rabData.S4uTasks = @"No non-disabled S4U tasks detected.";
                }
            }
            catch (Exception)
            {
                sb.Append("Exception while getting S4U tasks.");
            }

            // Get log files
            try
            {
                foreach (var filePath in System.IO.Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\logs")))
                {
                    if (filePath.Contains(@"\Client") || filePath.Contains(@"\ImportError") || filePath.Contains(@"\ImportStatus") || filePath.Contains(@"\Session") || filePath.Contains(@"\Fatal") || filePath.Contains(@"\AdInfo"))
                    {
                        if (filePath.EndsWith(".log"))
                        {
                            if (mailData.Attachments == null)
                            {
                                mailData.Attachments = new List<IAttachmentInfo>();
                            }

                            mailData.Attachments.Add(LocalAttachment.CreateFromFile(new FileInfo(filePath)));
                            rabData.Files.Add(filePath);
                        }
                    }
                }

                // Get the dump file last created and most recent in the configured timespan. Default is last 24 hours.
                var dirinfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\User Data\Crashpad\reports"));
                if (dirinfo != null)
                {
                    if (dirinfo.Exists)
                    {
                        var foundFiles = dirinfo.GetFiles("*.dmp");
                        if (foundFiles.Length > 0)
                        {
                            var maxDumpAge = Models.PrefCache.Instance.GetPref("Config.MaxDumpAge", 24L, isGlobal: true);
                            var oldestFileDate = DateTime.Now - TimeSpan.FromHours(maxDumpAge);

                            var newestDump = (dirinfo.GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).Where(f => f.LastWriteTime > oldestFileDate)).FirstOrDefault();

                            if (newestDump != null)
                            {
                                if (newestDump.Exists)
                                {
                                    if (mailData.Attachments == null)
                                    {
                                        mailData.Attachments = new List<IAttachmentInfo>();
                                    }

                                    mailData.Attachments.Add(LocalAttachment.CreateFromFile(newestDump));
                                    rabData.Files.Add(newestDump.FullName);
                                    rabData.CrashDump = newestDump.Name;

                                    // Dump time
                                    sb.Append("\r\n");
                                    sb.Append("Dump time: ");
                                    sb.Append(newestDump.LastWriteTime.ToString());
                                    rabData.DumpTime = newestDump.LastWriteTime.ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while getting files for report a bug.");
                sb.Append("\r\n");
                sb.Append("Failed to attach log files!");
            }

            mailData.MessageBody = sb.ToString();
        }

        /// <summary>
        /// Mail data and/or web report data can be null if only sending one report.
        /// rabEndPointOverride can be used to set an alternative rab end point, so as not to record crash reports in the (slow) login report queue.
        /// </summary>
        /// <param name="rabData"></param>
        /// <param name="mailData"></param>
        /// <param name="rabEndPointOverride"></param>
        public void SendBugReport(RabData rabData, IMailData mailData, string rabEndPointOverride = null)
        {
            if (mailData != null)
            {
                EmailModel.Instance.SendMessage(mailData, (success, errorMessage) => 
                {
                }, "", null, false);
            }

            if (rabData != null)
            {
                RabHandler.SubmitReportAsync(rabData, rabEndPointOverride);
            }
        }

        public void ReportBug(string userComment)
        {
            RabData rabData;
            IMailData mailData;

            PrepareBugReport(userComment, out rabData, out mailData);
            SendBugReport(rabData, mailData);
        }

        private void PromptToReportBug()
        {
            var caption = Properties.Resources.MenuSubmitLogs.Replace("_", "");
            var response = new InputBox(Properties.Resources.FeedbackPrompt, ReportBug, caption, Properties.Resources.Send, "");

            WindowManager.Instance.DisplayWindow(response,
                new CommandData()
                {
                    form = typeof(InputBox).ToString(),
                    width = response.Width,
                    height = response.Height,
                    scaled = true,
                    canSavePosition = false
                });
        }
        
        public void OpenBrowserLikePopup(string inUrl, string name, string specs, string className)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CefWindow.InternalQuavaVexOpen(inUrl, name, specs, null, className);
            }));
        }

        private void ShowSearchWindoidIfEnabled()
        {
            if (UserAccount.Active.IsSignonComplete && UserAccount.Active.IsWebReady)
            {
                bool openSearchWindow = GeneralSettings.Instance.SearchWindow;

                if (openSearchWindow && !UserAccount.SafeMode)
                {
                    Instance.HandleCommand(new CommandData()
                    {
                        form = typeof(FixedBrowserDisplay).ToString(),
                        title = Properties.Resources.WindoidTitle,
                        url = Properties.Resources.WindoidUrl
                    }, null);
                }

                // Track legacy metric
                Metrics.Instance.TrackDiagnostic("Setting_autoOpen", new Dictionary<string, string>
                {
                    {"c_str1", GeneralSettings.Instance.SearchWindowKey()},
                    {"c_str2", openSearchWindow ? "true" : "false"}
                });
            }
        }

        private void ShowMailIfEnabled()
        {
            if (UserAccount.Active.IsSignonComplete && UserAccount.Active.IsSignedIn)
            {
                bool openMailboxOnStartup = GeneralSettings.Instance.OpenMailboxOnStartup;

                if (openMailboxOnStartup && !UserAccount.SafeMode)
                {
                    Instance.HandleCommand(new CommandData("mailbox"), null);
                }

                // Track legacy metric
                Metrics.Instance.TrackDiagnostic("Setting_autoOpen", new Dictionary<string, string>
                {
                    {"c_str1", GeneralSettings.Instance.OpenMailboxOnStartupKey()},
                    {"c_str2", openMailboxOnStartup ? "true" : "false"}
                });
            }
        }

        private void ShowDefaultUrlIfEnabled()
        {
            if (UserAccount.Active.IsSignonComplete)
            {
                bool openUrlOnStartup = GeneralSettings.Instance.OpenUrlOnStartup &&
                                     !String.IsNullOrWhiteSpace(GeneralSettings.Instance.UrlToOpenOnStartup);

                if (openUrlOnStartup && !UserAccount.SafeMode)
                {
                    this.StartOnUiThread(() =>
                        {
                            CommandData cmd = new CommandData {command = "browse", url = GeneralSettings.Instance.UrlToOpenOnStartup};
                            Instance.HandleCommand(cmd, null);
                        }, false);
                }

                // Track legacy metric
                Metrics.Instance.TrackDiagnostic("Setting_autoOpen", new Dictionary<string, string>
                {
                    {"c_str1", GeneralSettings.Instance.OpenUrlOnStartupKey()},
                    {"c_str2", openUrlOnStartup ? "true" : "false"}
                });
            }
        }
        
        private async Task OpenWebPages(CommandData.openBrowserType openType, CommandData commandData)
        {
            var targetUrls = (commandData.url ?? commandData.form ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            commandData.url = null;
            commandData.form = null;
            foreach (var openUrl in targetUrls)
            {
                commandData.url = openUrl;
                ShowInBrowser(openType, openUrl, commandData);
                await Task.Delay(2000);
            }
        }

        [HandleProcessCorruptedStateExceptions,System.Security.SecurityCritical]  // catch CorruptedStateException
        public object HandleCommand(CommandData commandData, object optionalArgument = null)
        {
            object createdOrDisplayed = null;
            try
            {
                commandData.FillIn();
                if (AddressBar.AddressBarUrl == null)
                {
                    AddressBar.AddressBarUrl = "";
                }

                if (AddressBar.AddressBarSearch == null)
                {
                    AddressBar.AddressBarSearch = "";
                }

                if (string.IsNullOrEmpty(commandData.command))
                {
                    _logger.Info("HandleCommand called with null or empty tag");
                    return null;
                }

                if ("closeReopenTest" != commandData.command)
                {
                    if (!_isAplhaChanel.HasValue)
                    {
                        _isAplhaChanel = "alpha" == UpdateHandler.ReleaseChannel;
                    }

                    // Full address bar contents are logged only when user data logging is enabled or on the alpha channel
                    if (FeatureFlags.Instance.HasFeatureFlag("-LogUserData-") || _isAplhaChanel == true)
                    {
                        _logger.Info(String.Format("HandeCommand: {0}  url: {1} search: {2}", commandData.command, AddressBar.AddressBarUrl, AddressBar.AddressBarSearch));
                    }
                    else
                    {
                        bool userUrl, userSearch;
                        userUrl = !String.IsNullOrEmpty(AddressBar.AddressBarUrl);
                        userSearch = !String.IsNullOrEmpty(AddressBar.AddressBarSearch);
                        _logger.Info(String.Format("HandeCommand: {0}  url: {1} search: {2}", commandData.command, userUrl, userSearch));
                    }
                }

                switch (commandData.command)
                {
                    case "addressBook":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            commandData.form = AddressBookViewType;
                            commandData.forceNewWindow = false;
                            commandData.mustExist = false;

                            if (!EmailModel.Instance.LoadFromAddressBookCache)
                            {
                                EmailModel.Instance.GetAddressBookListingAsync((success, error) =>
                                {
                                    createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                                }, false);
                            }
                            else
                            {
                                EmailModel.Instance.LoadFromAddressBookCache = false;
                                createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                            }
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;

                    case "addressCard":
                        commandData.form = AddressCardViewType;
                        commandData.forceNewWindow = true;

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "addCategory":
                        commandData.form = AddCategoryViewType;
                        commandData.forceNewWindow = true;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "addFavorite":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            commandData.form = typeof(AddIconWindow).ToString();
                            commandData.forceNewWindow = false;
                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;
                    
                    case "clearAutoSaves":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            EmailModel.Instance.ClearAutoSavedDrafts();
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;

                    case "deleteContactsConfirmation":
                        var window = new DeleteContactsConfirmation();
                        var windowDataContext = window.DataContext as IObjectContextContainer;
                        if (windowDataContext != null)
                        {
                            windowDataContext.SetContext(optionalArgument);
                        }
                        
                        if (Application.Current != null)
                        {
                            window.Owner = Application.Current.MainWindow;
                        }

                        window.ShowDialog();

                        break;
                    
                    case "closeWindows":
                        WindowManager.Instance.MdiManager?.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_CLOSEOTHERS);
                        WindowManager.Instance.MdiManager?.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_CLOSE);
                        break;

                    case "deleteSavedPositions":
                        PrefCache.Instance.DeleteGlobalPrefs(new string[] { "PositionV2" });
                        if (UserAccount.Active.IsSignedIn)
                        {
                            PrefCache.Instance.DeleteUserPrefs(new string[] { "PositionV2" });
                        }
                        break;

                    case "exit":
                        if (_appIsClosing)
                        {
                            //prevents double exits when the user hits the 'X' button while logging out.
                            return null;
                        }
                        if (UserAccount.Active.IsSignedIn)
                        {
                            //if we are configured to clear the cache on exit - set a flag
                            //setting the flag here won't work - it must be relative to the exact time when shutdown starts, which is when the logout is completed
                            CefHandler.ShouldCleanupCacheOnExit = PrefCache.Instance.GetPref("BrowserPref.ClearBrowserCacheOnExit", false, false);
                            UserAccount.LogOut(logoutCompleteForExit, true, UserAccount.SignOutReason.AppExit, HideMainUI, false);
                        }
                        else
                        {
                            HideMainUI(true);
                        }
                        break;

                    case "mailbox":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            createdOrDisplayed = ShowMailbox(commandData, optionalArgument, createdOrDisplayed);

                            // We want to reload the maximum amount we might need right now, topped by the full list
                            EmailModel.Instance.RestartTimers();
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));

                            // We want to reload the maximum amount we might need right now, this is special and may include unread mail not past the old after load max.
                            EmailModel.Instance.PrepareMailboxForOfflineAccess();
                            createdOrDisplayed = ShowMailbox(commandData, Enums.MailFolderType.LocalSaved, createdOrDisplayed);
                        }
                        break;
                    
                    case "selectIcon":
                        if (!(commandData.ContextObject is IFavItem))
                        {
                            break;
                        }

                        commandData.form = SelectIconViewType;
                        commandData.forceNewWindow = false;
                        commandData.canSavePosition = false;
                        commandData.modal = true;

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "printAddressBook":
                        if (UpdateHandler.ReleaseChannel != "alpha")
                        {
                            break;
                        }
                        // The open address book asks for the print options and prints them.
                        (WindowManager.Instance.GetWindowByTypeName(AddressBookViewType) as ICanPrint)?.PrintWindow();
                        break;

                    case "chooseActionSounds":
                        commandData.form = SoundChooserWindowViewType;
                        commandData.forceNewWindow = false;
                        commandData.canSavePosition = false;
                        commandData.modal = false;

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "showDownloadManager":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            commandData.form = DownloadManagerViewType;
                            commandData.forceNewWindow = false;
                            commandData.canSavePosition = true;

                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;

                    case "emailModel":
                        var contextData = commandData.GetContextData();

                        if (contextData == "CurrentFolderRefresh")
                        {
                            EmailModel.Instance.CurrentFolderRefresh();
                        }

                        break;

                    case "settings":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            commandData.form = typeof(SettingsWindow).ToString();
                            commandData.forceNewWindow = false;
                            commandData.mustExist = false;
                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;

                    case "welcome":
                        commandData.form = typeof(Views.Welcome).ToString();
                        commandData.url = PrefCache.Instance.GetPref("TestConfig.WelcomeOverride", Properties.Resources.UrlWelcome, isGlobal: true);

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "open":
                        createdOrDisplayed = OpenForm(commandData);
                        break;

                    case "openCloseTest":
                        Window newWindowObject = WindowManager.Instance.FormByName(commandData);
                        createdOrDisplayed = newWindowObject;

                        ILongInitialization newWindowLongInit = newWindowObject as ILongInitialization;
                        if (newWindowLongInit != null)
                        {
                            newWindowLongInit.AddInitializationCompleteCallback(() =>
                            {
                                commandData.command = "closeReopenTest";
                                HandleCommand(commandData, null);
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                commandData.command = "closeReopenTest";
                                HandleCommand(commandData, null);
                            }));
                        }
                        break;
                    case "closeReopenTest":
                        int numberOfTests = 1;
                        int.TryParse(commandData.args, out numberOfTests);

                        Window windowToClose = WindowManager.Instance.GetWindowByTypeName(commandData.form);
                        ILongInitialization windowToCloseLongInit = windowToClose as ILongInitialization;
                        if (windowToClose != null)
                        {
                            if (windowToCloseLongInit == null || windowToCloseLongInit.IsInitializationComplete())
                            {
                                windowToClose.Close();

                                numberOfTests -= 1;
                                if (numberOfTests != 0)
                                {
                                    commandData.args = numberOfTests.ToString();
                                    commandData.command = "openCloseTest";

                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        HandleCommand(commandData, null);
                                    }));
                                }
                                else
                                {
                                    DialogHandler.ShowLanravexMessage("Complete windowOpenTest for: " + commandData.form, @"OpenCloseTest");
                                }
                                break;
                            }
                        }

                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            HandleCommand(commandData, null);
                        }));
                        break;

                    case "showImportProgressMessage":
                        commandData.form = ImportInProgressViewType;
                        commandData.forceNewWindow = false;
                        commandData.canSavePosition = false;
                        // import dialog is much smaller than a starndard form so override height and width on this one
                        commandData.height = 160;
                        commandData.width = 500;

                        createdOrDisplayed = OpenForm(commandData);
                        break;

                    case "removeMailAttachments":
                        commandData.forceNewWindow = true;
                        commandData.mustExist = false;
                        commandData.form = typeof(DetachFilesWindow).ToString();
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);

                        var detachableAttachments = optionalArgument as ObservableCollection<IAttachmentInfo>;

                        if (createdOrDisplayed is IMailAttachmentHandler mah)
                        {
                            mah.SetAttachments(detachableAttachments);
                        }
                        break;

                    case "openAIM":
                        _logger.Warn("Something attemted to open AIM.");
                        break;

                    case "openMail":
                        commandData.form = ReadMailViewType;

                        // OpenMailParams convey additional information that may depend on openMailType
                        OpenMailParameters openMailParameters = optionalArgument as OpenMailParameters;

                        // We want to reuse the same mail window, esp if key-pressing through mail list -- optimization
                        if (Application.Current?.Windows != null)
                        {
                            foreach (object openWindow in Application.Current.Windows)
                            {
                                bool? show = (openWindow as Views.ReadMail)?.ShowIfMailIdMatches(openMailParameters?.MailHeader?.uid);
                                if (true == show)
                                {
                                    return openWindow;
                                }
                            }
                        }

                        // We may want to use a preloaded mail reader, it has no data validity in early business logic usage.
                        if (readMailPreload != null)
                        {
                            commandData.forceNewWindow = false;
                            commandData.mustExist = true;

                            createdOrDisplayed = readMailPreload;
                            WindowManager.Instance.DisplayWindow(readMailPreload, commandData);
                            WindowManager.Instance.ActivateWindow(readMailPreload);

                            readMailPreload = null;
                        }
                        else
                        {
                            commandData.forceNewWindow = true;
                            commandData.mustExist = false;

                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        }

                        //give the window the openMail parameters
                        var iOpenMail = createdOrDisplayed as IOpenMail;

                        // Diagnostic logging to capture state information that may help track down intermittent blank viewing pane issues
                        _logger.Warn("CommandHandler - \"openMail\" createdOrDisplayed type: {0}  IOpenMail Interface Exists: {1}  OpenMailParameters Exists: {2}",
                            createdOrDisplayed?.GetType().FullName, iOpenMail != null, optionalArgument != null);

                        if (iOpenMail != null)
                        {
                            iOpenMail.LoadMail(openMailParameters);
                        }
                        break;

                    case "composeMailWithAttachment":
                        if (DialogHandler.ShowLanravexMessage(Properties.Resources.Warning,
                                Properties.Resources.MailtoAttachmentWarning,
                                Properties.Resources.MailtoAttachmentCancel,
                                false,
                                true,
                                Properties.Resources.Continue) == MessageBoxEx.SelectedButton.OK)
                        {
                            commandData.command = "composeMail";
                            Instance.HandleCommand(commandData, null);
                        }
                        break;

                    case "composeMail":
                        var data = optionalArgument as IMailData;

                        bool editingDraft = false;
                        if (data == null)
                        {
                            data = EmailModel.CreateMailDataContainer();

                            //check cmd for mailto: - if so parses to fill in composeMailDataContainer items
                            bool allowAttachments = false;

                            if (commandData?.source?.ToLower() == "mapi")
                            {
                                allowAttachments = true;
                            }

                            ProcessMailtoLink(ref commandData, data, allowAttachments);
                        }
                        else
                        {
                            if (!String.IsNullOrWhiteSpace(data.DraftUid) || !String.IsNullOrWhiteSpace(data.AutoSaveId))
                            {
                                editingDraft = true;
                            }
                        }

                        commandData.form = ComposeMailViewType;
                        this.StartOnUiThread(() =>
                        {
                            bool ignoreDraft = true;
                            if (editingDraft)
                            {
                                var draftWindow = WindowManager.Instance.GetWindowById<ComposeMail>(data.DraftUid);
                                if (draftWindow == null)
                                {
                                    draftWindow = WindowManager.Instance.GetWindowById<ComposeMail>(data.AutoSaveId);
                                }
                                if (draftWindow != null)
                                {
                                    WindowManager.Instance.ActivateWindow(draftWindow);
                                    ignoreDraft = false;
                                }
                            }

                            if (ignoreDraft)
                            {
                                createdOrDisplayed = WindowManager.Instance.FormByName(commandData);

                                IMessageCreator composeMail = createdOrDisplayed as IMessageCreator;

                                if (composeMail != null)
                                {
                                    composeMail.SetFields(data);
                                }
                            }
                        }, false);
                        break;

                    case "browse":

                    {
                        var thisUrl = "";

                        if (commandData != null && !String.IsNullOrEmpty(commandData.url))
                        {
                            thisUrl = commandData.url;
                        }
                        else if ("goButton" == commandData.args)
                        {
                            if (!String.IsNullOrEmpty(AddressBar.AddressBarUrl))
                            {
                                thisUrl = AddressBar.AddressBarUrl;
                            }
                            else
                            {
                                thisUrl = SearchHandler.BuildSearchURL("", SearchHandler.SearchInvocationType.Default);
                            }
                            BrowserHistory.Instance.AddToHistory(thisUrl, thisUrl, null);
                        }
                        else
                        {
                            // default and homepage can take us here
                            // there can be a tab setting for blank
                            thisUrl = LANRAVEXBrowserSettings.Instance.GetNewTabUrl();
                        }

                        if (!String.IsNullOrEmpty(thisUrl))
                        {
                            bool looksLikeURL = false;

                            if (thisUrl.StartsWith("SetGlobalPref", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Command looks like SetGlobalPref?PrefName="Config.xml.AssociationChecksDue"?PrefValue="0"

                                var tokens = thisUrl.Split('?');
                                if (tokens.Count() == 3)
                                {
                                    if ((tokens[1].StartsWith("PrefName=\"", StringComparison.InvariantCultureIgnoreCase)) && (tokens[1].EndsWith("\"")) && (tokens[2].StartsWith("PrefValue=\"", StringComparison.InvariantCultureIgnoreCase)) && (tokens[2].EndsWith("\"")))
                                    {
                                        try
                                        {
                                            string pref = tokens[1].Remove(0, 10);
                                            pref = pref.Remove(pref.Length - 1);
                                            string value = tokens[2].Remove(0, 11);
                                            value = value.Remove(value.Length - 1);

                                            Models.PrefCache.Instance.VirtualSetPref(pref, value, true);
                                            DialogHandler.ShowLanravexMessage("Success", "Pref Set.");
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.Error(e, "Excpetion while performing SetGlobalPref.");
                                        }
                                        break;
                                    }
                                }
                            }
                            Uri uri;
                            looksLikeURL = Uri.TryCreate(thisUrl, UriKind.Absolute, out uri) && (
                                uri.Scheme == Uri.UriSchemeHttp
                                || uri.Scheme == Uri.UriSchemeHttps
                                || uri.Scheme == Uri.UriSchemeFtp
                                || uri.Scheme == Uri.UriSchemeMailto
                                || uri.Scheme == Uri.UriSchemeFile
                                || uri.Scheme == "action");

                            if (!looksLikeURL)
                            {
                                // if this looks like a keyword, follow the keyword path
                                looksLikeURL = !KeywordHandler.CouldBeKeyword(thisUrl);
                            }

                            if (SchemeHandler.IsHandledCustomScheme(thisUrl))
                            {
                                SchemeHandler.HandleCustomSchemes(thisUrl);
                            }
                            else if (looksLikeURL)
                            {
                                createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(), thisUrl, commandData);
                            }
                            else
                            {
                                // resend the same search request but masquerades as a AddressBar request.
                                CommandData cmd = new CommandData();
                                cmd.command = "browseToKeyword";
                                cmd.url = thisUrl;
                                cmd.source = KeywordWebServiceSources.addressbar.ToString();
                                Instance.HandleCommand(cmd, null);
                            }

                            break;
                        }
                    }

                    createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(), SearchHandler.BuildSearchURL("", SearchHandler.SearchInvocationType.Default), commandData);

                        break;

                    case "openBrowserTabs":
                        #pragma warning disable 4014
                        OpenWebPages(CommandData.openBrowserType.ForceANewTab, commandData);
                        #pragma warning restore 4014
                        break;

                    case "showKeywordDialog":
                        WindowManager.Instance.ShowFormByName(typeof(KeywordDialog).ToString());
                        break;

                    case "showSpellCheckWindow":
                        Instance.HandleCommand(new CommandData(typeof(SpellCheckWindow).ToString()) { modal = true });
                        break;

                    case "browseToKeyword":
                        var maybeAKeyword = commandData.url != null ? commandData.url.ToLower() : "";
                        var searchSource = KeywordWebServiceSources.other;
                        if (!string.IsNullOrEmpty(commandData.source))
                        {
                            // fail silently will get searchSource == KeywordWebServiceSources.other
                            Enum.TryParse(commandData.source, out searchSource);
                        }
                        

                        if (KeywordHandler.HandleKeyword(maybeAKeyword, searchSource))
                        {
                            // found a match.. just return
                        }
                        else //backup plan, show search results 
                        {
                            SearchForTerm(maybeAKeyword, SearchHandler.SearchInvocationType.AddressBarSearch);
                        }

                        break;

                    case "browsePopup":
                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "closeTab":
                        createdOrDisplayed = CloseTab();
                        break;

                    case "clearHistory":
                        GlobalEventHandler.Instance.GetEvent<CommandEvent>().Publish(commandData.command);
                        FavoritesHandlerV2.Instance.ClearRecentFavItems();
                        break;

                    case "homePage":
                        createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(), LANRAVEXBrowserSettings.Instance.HomePage);
                        break;

                    case "newBrowserPage":
                        createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(),
                            LANRAVEXBrowserSettings.Instance.GetNewTabUrl());
                        break;

					case "ShowSignOn":
                    case "switchUser":
                        createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        break;

                    case "logout":
                        UserAccount.SignOutReason reason = (optionalArgument != null && optionalArgument is UserAccount.SignOutReason) ?
                            (UserAccount.SignOutReason)optionalArgument : UserAccount.SignOutReason.Unknown;

                        UserAccount.LogOut((userData, state) => logoutComplete(userData, state, commandData.args), true, reason, null, false);
                        break;

                    case "logoutWithAuthBrowse":
                        UserAccount.SignOutReason reasonWithAuth = (optionalArgument != null && optionalArgument is UserAccount.SignOutReason) ?
                            (UserAccount.SignOutReason)optionalArgument : UserAccount.SignOutReason.Unknown;

                        Views.BrowserWindow.LaunchDeferredBrowserPages(true);
                        UserAccount.LogOut(null, true, reasonWithAuth, null, true);
                        break;
                    case "continuePendingAuthOperation":
                        // Handles when the webview renderer doesn't give us a handle to close the window.
                        // Give the owner and opportunity to complete auth or other actions privately, Lets the
                        // window stay up.
                        if (UserAccount.EnablePreSignonCompleteActions && !UserAccount.Active.PreSignonCompleteActionsDone)
                        {
                            UserAccount.Active.PreSignonCompleteActionsDone = true;
                        }
                        else if (UserAccount.Active.IsPendingSignoutAction)
                        {
                            UserAccount.Active.RemovePendingSignoutAction();                            
                        }

                        break;
                    case "print":
                        var printWin = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                        if (printWin != null)
                        {
                            ICanPrint iPrint = printWin as ICanPrint;
                            if (iPrint != null)
                            {
                                iPrint.PrintWindow();
                            }
                            else
                            {
                                iPrint = printWin.DataContext as ICanPrint;
                                if (iPrint != null)
                                {
                                    iPrint.PrintWindow();
                                }
                            }
                        }

                        break;

                    case "printPreview":
                        var previewWindow = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                        var iCanPrint = previewWindow as ICanPrint;
                        if (iCanPrint != null && iCanPrint.CanPreviewPrint)
                        {
                            iCanPrint.PrintPreview();
                        }
                        else if (iCanPrint == null && previewWindow != null)
                        {
                            iCanPrint = previewWindow.DataContext as ICanPrint;
                            if (iCanPrint != null && iCanPrint.CanPreviewPrint)
                            {
                                iCanPrint.PrintPreview();
                            }
                        }
                        break;

                    case "showPrintPreviewDialog":
                        commandData.form = PrintPreviewViewType;
                        commandData.modal = true;

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "saveFile":
                    case "saveFileAs":
                        var saveWindow = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                        if (saveWindow != null)
                        {
                            ICanSave iSave = null;
                            if (saveWindow is ICanSave)
                            {
                                iSave = saveWindow as ICanSave;
                            }
                            else if (saveWindow.DataContext is ICanSave)
                            {
                                iSave = saveWindow.DataContext as ICanSave;
                            }
                            if (iSave != null)
                            {
                                if (commandData.command == "saveFile")
                                {
                                    iSave.Save();
                                }
                                else if (commandData.command == "saveFileAs")
                                {
                                    iSave.SaveAs();
                                }
                            }
                        }
                        break;

                    case "gotoSearchHome":
                        if (commandData.args == "menu")
                        {
                            commandData.url = SearchHandler.BuildSearchWebhome(SearchHandler.SearchInvocationType.MainMenu);
                        }
                        else
                        {
                            commandData.url = SearchHandler.BuildSearchWebhome(SearchHandler.SearchInvocationType.Default);
                        }

                        createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(), commandData.url);
                        break;

                    case "search":
                        if (string.IsNullOrWhiteSpace(commandData.target))
                        {
                            commandData.target = "_blank";
                        }
                        if (string.IsNullOrEmpty(commandData.url))
                        {
                            commandData.url = SearchHandler.BuildSearchURL(AddressBar.AddressBarSearch, SearchHandler.SearchInvocationType.ToolbarSearchField);
                        }

                        createdOrDisplayed = ShowInBrowser(commandData.GetOpenType(), commandData.url);
                        break;

                    case "setSearch":
                        AddressBar.AddressBarSearch = commandData.GetContextData();
                        break;
                    case "setUrl":
                        AddressBar.AddressBarUrl = commandData.GetContextData();
                        break;
                        
                    case "showAbout":
                        UpdateHandler.checkForUpdates();
                        commandData.form = typeof(WPFAbout).ToString();
                        commandData.command = "open";
                        commandData.modal = true;
                        createdOrDisplayed = OpenForm(commandData);
                        break;

                    case "commandMDI":
                        if (WindowManager.Instance.MdiManager == null || FeatureFlags.Instance.HasFeatureFlag("-SuppressMDI-"))
                        {
                            break;
                        }

                        var menuCommand = 0u;
                        var cascade = Win32API.IntPtrZero;

                        switch (commandData.GetContextData())
                        {
                            case "cascade":
                                menuCommand = Win32API.WM_MDICASCADE;
                                cascade = Win32API.MDITILE_ZORDER;
                                break;

                            case "tile":
                                menuCommand = Win32API.WM_MDITILE;
                                cascade = Win32API.MDITILE_HORIZONTAL;
                                break;

                            case "iconArrange":
                                menuCommand = Win32API.WM_MDIICONARRANGE;
                                break;
                        }
                        if (menuCommand != 0)
                        {
                            WindowManager.Instance.MdiManager.MDIPostCommand(menuCommand, cascade);
                        }

                        break;

                    case "topMDI":
                        if (WindowManager.Instance.MdiManager == null || FeatureFlags.Instance.HasFeatureFlag("-SuppressMDI-"))
                        {
                            break;
                        }

                        switch (commandData.GetContextData())
                        {
                            case "minimize":
                                WindowManager.Instance.MdiManager.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_MINIMIZE);
                                break;

                            case "restore":
                                WindowManager.Instance.MdiManager.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_RESTORE);
                                break;

                            case "close":
                                WindowManager.Instance.MdiManager.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_CLOSE);
                                break;

                            case "closeOthers":
                                WindowManager.Instance.MdiManager.FindFirstMdiChild((int)Win32API.CMDSHOW.SW_CLOSEOTHERS);
                                break;
                        }
                        break;

                    case "maximizedMDI":
                        if (WindowManager.Instance.MdiManager == null || FeatureFlags.Instance.HasFeatureFlag("-SuppressMDI-"))
                        {
                            break;
                        }

                        switch (commandData.GetContextData())
                        {
                            case "minimize":
                                WindowManager.Instance.MdiManager.SetMaximizedMdiChildWindowState((int)Win32API.CMDSHOW.SW_MINIMIZE);
                                break;

                            case "restore":
                                WindowManager.Instance.MdiManager.SetMaximizedMdiChildWindowState((int)Win32API.CMDSHOW.SW_RESTORE);
                                break;

                            case "close":
                                WindowManager.Instance.MdiManager.SetMaximizedMdiChildWindowState((int)Win32API.CMDSHOW.SW_CLOSE);
                                break;
                        }

                        break;

                    case "toggleDevTools":
                        if (!string.IsNullOrEmpty(commandData.form))
                        {
                            WindowManager.Instance.ShowDevToolsByFrom(commandData.form, commandData.title);
                        }
                        else
                        {
                            WindowManager.Instance.ShowDevToolsForFirstBrowserWindow();
                        }
                        break;

                    case "windowMethod":
                        // form is the window name to look up
                        var targWin = !string.IsNullOrEmpty(commandData.form)
                            ? WindowManager.Instance.GetWindowByName(commandData.form, commandData.title)
                            : Application.Current.MainWindow;

                        if (targWin != null)
                        {
                            // example: {"command":"windowMethod", "form":"QuavaVex.Views.MailBoxV2", "title":"GetColumnValues"}
                            // Let's you call :  <window>.GetMethod(<*args>)

                            MethodInfo mi = targWin.GetType().GetMethod(commandData.GetContextData());
                            createdOrDisplayed = mi.Invoke(targWin, null);
                        }
                        break;


                    case "updateApp":
                        UpdateHandler.checkForUpdates();
                        break;

                    case "throwException":
                        throw new Exception("Test standard exception!");

                    case "throwCSException":
                        IntPtr ptr42 = new IntPtr(42);
                        // Cause corrupted state exception
                        System.Runtime.InteropServices.Marshal.StructureToPtr(42, ptr42, true);
                        break;

                    case "throwDuceException":
                        FakeDUCECall();
                        break;

                    case "throwExceptionFromThreadPool":
                        Task.Run(() => { throw new Exception("Test standard exception from threadpool!"); }).Wait();
                        break;

                    case "throwExceptionFromThread":
                        var t = new Thread(() => { throw new Exception("Test standard exception from thread!"); });
                        t.Start();
                        break;

                    case "throwCSExceptionFromThread":
                        var tCS = new Thread(() =>
                        {
                            IntPtr ptr = new IntPtr(42);
                            System.Runtime.InteropServices.Marshal.StructureToPtr(42, ptr, true);
                        });
                        tCS.Start();
                        break;

                    case "focusedWindowTitle":
                        Window focusedWindow = WindowManager.Instance.GetWindowWithFocus();
                        var dialog = new MessageBoxEx(Properties.Resources.ComingSoonTitle,
                            focusedWindow.Title,
                            null,
                            false,
                            true);
                        if (Application.Current != null)
                        {
                            dialog.Owner = Application.Current.MainWindow;
                        }
                        dialog.ShowDialog();
                        break;

                    case "getLegacyClients":
                        // List all installed legacy clients (based on registry mapi entry)
                        var installs = LegacyClientLocator.GetInstalls();

                        var prefsSB = new StringBuilder();
                        foreach (var install in installs)
                        {
                            prefsSB.AppendLine(install.ToString());

                            using (var ldb = new LegacyDatabase(LegacyDatabase.GetMainDBPath(install.AppDataPath)))
                            {
                                ldb.Open();
                                // get the legacy list of screen names
                                var usernames = ldb.GetList(0x14000010);
                                var passwords = ldb.GetTable(0x14000032);

                                prefsSB.Append("registered users(passwords)=");
                                if (usernames != null)
                                {
                                    prefsSB.Append(String.Join(",", usernames.Select((s) =>
                                    {
                                        var single = new StringBuilder(s);

                                        if (passwords != null)
                                        {
                                            int index = passwords.FindIndex((p) => p == s);
                                            if (index >= 0)
                                            {
                                                single.AppendFormat("({0})", passwords[index + 1]);
                                            }
                                        }

                                        return single.ToString();
                                    }) ));
                                }
                            }

                            prefsSB.Append("\n\n");
                        }

                        System.Windows.MessageBox.Show(prefsSB.ToString());

                        break;

                    case "importLegacyScreennames":
                        //First, we're just importing screennames.
                        LegacyImport.LockAndImport(true, ToImport.ScreenNames);
                        break;

                    case "importLegacyAll":
                        if (LegacyClientLocator.GetInstalls().Count < 1)
                        {
                            //this is called silently, so need a clean way to notify user -- should not happen, if it does
                           
                            Instance.HandleCommand(new CommandData("QuavaVex.Views.MessageBoxEx")
                            {
                                title = Properties.Resources.MailImportUnavailableTitle,
                                args = Properties.Resources.MailImportUnavailableMessage
                            });
                            break;
                        }
                        LegacyImport.LockAndImport(false, (PrefCache.Instance.GetPref("TestConfig.EnablePfcImport", true, true)) ? 
                            ToImport.ScreenNames | ToImport.Mail | ToImport.Contacts | ToImport.Favorites : ToImport.Contacts | ToImport.Favorites);
                        break;

                    case "importCarousel":
                        LegacyImport.ImportCarousel("");
                        break;

                    case "importAllCarousels":
                        LegacyImport.ImportAllCarousels();
                        break;

                    case "createFolder":
                        commandData.form = CreateFolderViewType;
                        commandData.forceNewWindow = true;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "moveMessage":
                        var moveMessageCommand = commandData as SaveMessageCommand;
                        if (moveMessageCommand == null)
                        {
                            break;
                        }

                        moveMessageCommand.Execute();
                        break;

					case "showNetworkErrors":
                        EmailModel.Instance.ShowNetworkError("NetworkError");
                        EmailModel.Instance.ShowNetworkError("MailError");
                        break;

                    case "favorites":
                        commandData.form = FavoritePlacesViewType;
                        commandData.forceNewWindow = false;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "showFavoriteEditor":
                        commandData.form = FavoriteEditorViewType;
                        commandData.forceNewWindow = false;
                        commandData.canSavePosition = false;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;
                    
                    case "resetCarousel":
                        ToolbarHandler.Instance.ResetCarousel(true);
                        break;

                    case "resetPublishedToolbar":
                        ToolbarHandler.Instance.ResetPublishedToolbar(true, true);
                        break;

                    case "waolDbTest":
                        CefHandler.TestWaolDb(commandData);
                        break;

                        #region PerformanceTest

                    case "pfcPerformanceTest":
                        PfcPerformanceTest pfcPerformanceTest = new PfcPerformanceTest();

                        //Set default values
                        var maxDescSize = double.IsNaN(commandData.height) ? 10000 : (int)commandData.height;
                        var startValue = double.IsNaN(commandData.width) ? 32 : (int)commandData.width;

                        pfcPerformanceTest.RunTests(maxDescSize, startValue, commandData.args);
                        break;
                        #endregion

                        #region PFC
                    case "pfcImport":
                        LegacyImport importer = new LegacyImport();
                            
#pragma warning disable 4014
                        Task.Run(() =>
                        {
                            return importer.ImportMailFromPFC(true, commandData.form, commandData.args);
                        });
#pragma warning restore 4014
                        break;
                        #endregion

                    case "removeDbPassword":
                        Database.Instance.RemovePasswordProtection();
                        break;

                    case "testLocalEmail":
                        Database.Instance.WithUserContext((userContext) =>
                        {
                            EmailLocalFolders.GenerateLocalTestMail(Database.Instance.UserContext);
                        });
                        break;

                    case "sendErrorLogs":
                        new Views.ReportOrFeedback() { Owner = Application.Current.MainWindow }.ShowDialog();
                        break;

                    case "showFeedbackSite":
                        HandleCommand(Properties.Resources.FeedbackURL);
                        break;

                    case "showDebugImportMessage":
                        bool importEnabled = true;
                        DialogHandler.ShowLanravexMessage(Properties.Resources.MailImportAvailableTitle, string.Format(Properties.Resources.MailImportAvailableMessage,
                            @"c:\program files(x86)\Northwind Desktop 9.8.2"), importEnabled ? Properties.Resources.ImportPutOff : "", importEnabled);
                        break;

                    case "startTestServer":
                        if (PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, isGlobal: true))
                        {
                            string serverResponse = commandData.GetContextData();
                            bool asHtml = serverResponse?.StartsWith("<html>") ?? false;

                            if (String.IsNullOrEmpty(serverResponse))
                            {
                                TestWebServer.Instance.ServeData(new ServerRequestData("", "text/plain", 200));
                                TestWebServer.Instance.EtagReuseCount = 2;
                            }
                            else
                            {
                                TestWebServer.Instance.ServeData(new ServerRequestData(serverResponse, (asHtml ? "text/HTML" : "text/plain"), 200));
                            }

                            TestWebServer.Instance.Run();
                        }
                        break;

                    case "showAddressControlTester":
                        var controlTester = new AddressControlTester();
                        controlTester.Show();
                        break;

                    case "previousTab":
                        {
                            var win = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                            if (win == null)
                            {
                                break;
                            }

                            var twin = win is ITabs ? win as ITabs : win.DataContext as ITabs;

                            if (twin != null)
                            {
                                twin.SetActiveTabNumber(twin.GetActiveTabNumber() - 1);
                            }
                            break;
                        }

                    case "nextTab":
                        {
                            var win = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                            if (win == null)
                            {
                                break;
                            }

                            var twin = win is ITabs ? win as ITabs : win.DataContext as ITabs;

                            if (twin != null)
                            {
                                twin.SetActiveTabNumber(twin.GetActiveTabNumber() + 1);
                            }
                            break;
                        }

                    case "gotoTab":
                        {
                            var win = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                            if (win == null)
                            {
                                break;
                            }

                            var twin = win is ITabs ? win as ITabs : win.DataContext as ITabs;
                            if (twin == null)
                            {
                                break;
                            }

                            int number = 0;
                            if (!int.TryParse(commandData.target, out number))
                            {
                                break;
                            }

                            twin.SetActiveTabNumber(number);
                            break;
                        }

                    case "showDevTools":
                        if (PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, isGlobal: true))
                        {
                            var win = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                            if (win == null)
                            {
                                break;
                            }

                            var twin = win is IDevTools
                                ? win as IDevTools
                                : win.DataContext as IDevTools;
                            if (twin == null)
                            {
                                break;
                            }

                            twin.ShowDevTools();
                        }
                        break;

                    case "addToFavorites":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            var win = WindowManager.Instance.MdiManager.GetActiveMdiChild();
                            if (win == null)
                            {
                                break;
                            }

                            var twin = win is ITabs ? win as ITabs : win.DataContext as ITabs;
                            if (twin == null)
                            {
                                break;
                            }

                            twin.FavoriteTab();
                        }
                        else
                        {
                            createdOrDisplayed = HandleCommand(new CommandData(SignOnViewType));
                        }
                        break;

                    case "zoomIn":
                        var zw = WindowManager.Instance.MdiManager.GetActiveMdiChild() as IZoomHandler;
                        if (zw == null)
                        {
                            break;
                        }
                        zw.ZoomIn();
                        break;

                    case "zoomOut":
                        var zwo = WindowManager.Instance.MdiManager.GetActiveMdiChild() as IZoomHandler;
                        if (zwo == null)
                        {
                            break;
                        }
                        zwo.ZoomOut();
                        break;

                    case "resetZoom":
                        var resetZoomHandler = WindowManager.Instance.MdiManager.GetActiveMdiChild() as IZoomHandler;
                        if (resetZoomHandler == null)
                        {
                            break;
                        }
                        resetZoomHandler.ResetZoom();
                        break;

                    case "setZoom":
                    case "setCustomZoom":
                        var setZoomHandler = WindowManager.Instance.MdiManager.GetActiveMdiChild() as IZoomHandler;
                        if (setZoomHandler == null)
                        {
                            break;
                        }

                        int zoomPercent = 100;
                        if (!int.TryParse(commandData.args, out zoomPercent))
                        {
                            break;
                        }

                        setZoomHandler.SetZoom(zoomPercent);

                        break;

                    case "RegisterMailtoURI":
                        _logger.Warn("Command handler for Register MailtoURI.");
                        try
                        {
                            AssociationsHandler.RegisterProtocol("mailto", "mailto", "Mail", null);
                            UpdateHandler.UpdateMapiDLL();
                            AssociationsHandler.RegisterMAPI(true);
                            AssociationsHandler.NotifyOSofSettingChange();
                            AssociationsHandler.LaunchOSDefaultSettingsUI();
                        }
                        catch (Exception ee)
                        {
                            _logger.Error(ee, "Exception while setting default for mail.");
                        }
                        break;

                    case "RegisterWebDefaultURI":
                        _logger.Warn("Command handler for Registe Web URI.");
                        try
                        {
                            AssociationsHandler.RegisterProtocol("http", "http", "StartMenuInternet", new string[] { ".html", ".htm" });
                            AssociationsHandler.RegisterProtocol("https", "http", "StartMenuInternet", null);
                            AssociationsHandler.RegisterProtocol("ftp", "http", "StartMenuInternet", null);
                            AssociationsHandler.RegisterProtocol("lanravex", "http", "StartMenuInternet", null);

                            AssociationsHandler.NotifyOSofSettingChange();
                            AssociationsHandler.LaunchOSDefaultSettingsUI();
                        }
                        catch (Exception em)
                        {
                            _logger.Error(em, "Exception while setting default for web.");
                        }
                        break;

                    case "findInTopWindow":
                        var findWindow = WindowManager.Instance.MdiManager.GetActiveMdiChild() as IFindInterface;

                        if (findWindow == null)
                        {
                            break;
                        }
                        findWindow.StartFind();
                        break;

                    case "openFile":
                        OpenFile();
                        break;

                    case "showDownloadConfirmation":
                        if (!GeneralSettings.Instance.ConfirmDownload)
                        {
                            break;
                        }

                        this.StartOnUiThread(() =>
                        {
                            commandData.left = 0;
                            commandData.top = 0;
                            commandData.form = DownloadConfirmationViewType;
                            commandData.canSavePosition = false;
                            createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        }, false);

                        break;

                    case "backup":
                        DatabaseBackup.Instance.Backup();
                        break;

                    case "getMessageStatus":
                        commandData.forceNewWindow = true;
                        commandData.mustExist = false;
                        commandData.form = MailStatusViewType;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "DownloadWidevine":
                        UpdateHandler.UpdateWidevine(false);
                        break;

                    case "ForceUpdateWidevine":
                        UpdateHandler.UpdateWidevine(true);
                        break;

                    case "RegisterWidevine":
                        UpdateHandler.RegisterWidevine(true).Wait(1000);
                        break;

                    case "DumpPluginList":
                        CefHandler.DumpPluginList().Wait(1000);
                        break;

                    case "CheckForFlash":
                        CefHandler.CheckIfFlashInstalled(true, false).Wait(1000);
                        CefHandler.FlashChecked = true;
                        break;

                    case "InstallFlash":
                        HandleCommand(Properties.Resources.InstallFlashMenuURL);
                        break;

                    case "TestMailIdMigration":
                        Models.PrefCache.Instance.SetPref("EmailUidsMigratedToOath", false, false);
                        EmailModel.Instance.StartMailIdMigration();
                        break;

                    case "Export":
                        DatabaseBackup.Instance.Export(commandData);
                        break;

                    case "Import":
                        DatabaseBackup.Instance.ImportFromExportFile(commandData);
                        break;

                    #region switch-language-digist

                    case "SetLanguageUS":
                        UpdateHandler.Cobrand = "";
                        break;
                    case "SetLanguageUK":
                        UpdateHandler.Cobrand = "en-gb";
                        break;
                    case "SetLanguageDE":
                        UpdateHandler.Cobrand = "de-de";
                        break;
                    case "SetLanguageCS":
                        UpdateHandler.Cobrand = "en-us-cs";
                        break;
                    case "SetLanguageYahoo":
                        UpdateHandler.Cobrand = "en-us-yo";
                        break;
                    case "SetLanguageDesktopGold":
                        UpdateHandler.Cobrand = "en-us-dg";
                        break;
                    #endregion

                    case "SetGlobalPref":
                        PrefCache.Instance.SetPref(commandData.target, commandData.args, true);
                        if (commandData.popup)
                        {
                            DialogHandler.ShowMessage(Properties.Resources.PrefChangeRestartCaption,
                                                        Properties.Resources.PrefChangeRestartDescription,
                                                        System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;

                    case "SetUserPref":
                        if (UserAccount.Active.IsSignedIn)
                        {
                            PrefCache.Instance.SetPref(commandData.target, commandData.args, false);
                        }
                        if (commandData.popup)
                        {
                            DialogHandler.ShowMessage(Properties.Resources.PrefChangeRestartCaption,
                                                        Properties.Resources.PrefChangeRestartDescription,
                                                        System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;

                    case "DeleteGlobalPref":
                    case "DeleteGlobalPreference":
                        PrefCache.Instance.DeletePref(commandData.target, true);
                        if (commandData.popup)
                        {
                            DialogHandler.ShowMessage(Properties.Resources.PrefChangeRestartCaption,
                                                        Properties.Resources.PrefChangeRestartDescription,
                                                        System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;

                    case "DeleteUserPref":
                    case "DeleteUserPreference":
                        PrefCache.Instance.DeletePref(commandData.target, false);
                        if (commandData.popup)
                        {
                            DialogHandler.ShowMessage(Properties.Resources.PrefChangeRestartCaption,
                                                        Properties.Resources.PrefChangeRestartDescription,
                                                        System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;

                    case "SetReleaseAlpha":
                        UpdateHandler.ReleaseChannel = "alpha";
                        break;

                    case "SetReleaseBeta":
                        UpdateHandler.ReleaseChannel = "beta";
                        break;

                    case "SetReleaseGM":
                        UpdateHandler.ReleaseChannel = "gm";
                        break;

                    case "showFullMailHeader":
                        commandData.forceNewWindow = true;
                        commandData.mustExist = false;
                        commandData.form = FullMailHeaderViewType;
                        commandData.canSavePosition = false;
                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "openCareMessagePage":
                        Instance.HandleCommand("https://myaccount.northwind.example/plans?key=KEY_PLACEHOLDER&odnis=12856&ncid=mbr_advcaretlb00000001");
                        break;

#region DbToDiskMethods
                    case "BackupLoadEmailData":
                        Database.Instance.WithUserWrapper((userWrapper) =>
                        {
                            Database.Instance.ExecuteWithTransactionWrapper(userWrapper, @"INSERT OR IGNORE INTO toDownload (mailUid) SELECT emailList.uid FROM emailList WHERE emailList.folder = {0};", commandData.GetContextData());
                            Database.Instance.ExecuteWithTransactionWrapper(userWrapper, @"INSERT OR IGNORE INTO emailLocalFolders (uid, isOathUid, folder) SELECT emailList.uid, 1, 'Saved on My PC' FROM emailList WHERE emailList.folder = {0};", commandData.GetContextData());
                        });

                        Task.Run(() =>
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                WindowManager.Instance.ShowFormByName("QuavaVex.Views.DisplayText", "Starting BackupLoadEmailData");
                            }));

                            Task backupProcess = DatabaseBackup.Instance.BackupLoadEmailData((msg) =>
                            {
                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    WindowManager.Instance.ShowFormByName("QuavaVex.Views.DisplayText", msg);
                                }));
                            });
                            if (backupProcess == null)
                            {
                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    WindowManager.Instance.ShowFormByName("QuavaVex.Views.DisplayText", "Unable to call BackupLoadEmailData. Backup may be runing. ");
                                }));
                            }
                            else
                            {
                                backupProcess.Wait();
                            }
                        });
                        break;
#endregion

                    case "forceMailError":
                    case "forceJASError":

                        InputBox inputBox = new InputBox("API:", (jasApiName) =>
                        {
                            EmailModel.Instance.ForceErrorOnMailApi = jasApiName;
                        },
                        "Force an error return from a mail api call.");

                        WindowManager.Instance.DisplayWindow(inputBox,
                            new CommandData()
                            {
                                form = typeof(InputBox).ToString(),
                                width = inputBox.Width,
                                height = inputBox.Height,
                                scaled = true,
                                canSavePosition = false
                            });
                        break;

                    case "setUAS":
                        BrowserControl.OverrideUserAgentString = commandData.target;
                        break;

                    case "clearRecentFavs":
                        FavoritesHandlerV2.Instance.ClearRecentFavItems();
                        break;

                    case "importChromePasswords":
                        Task.Run(() =>
                        {
                            return BrowserImportHandler.Instance.ImportPasswordsFromChrome(true);
                        });
                        break;

                    case "importChromeBookmarks":
                        Task.Run(() =>
                        {
                            return BrowserImportHandler.Instance.ImportBookmarksFromChrome(true);
                        });
                        break;

                    case "importChromeBookmarksAndPasswords":
                        Task.Run(() =>
                        {
                            BrowserImportHandler.Instance.ImportPasswordsAndBookmarksFromChrome();
                        });
                        break;

                    case "importFirefoxBookmarks":
                        Task.Run(() =>
                        {
                            return BrowserImportHandler.Instance.ImportBookmarksFromFirefox();
                        });
                        break;

                    case "pixabayRandom":
                        QuavaVex.ViewModels.PixabayBackgroundViewModel.RandomImage(commandData.args);
                        break;

                    case "checkTLS":
                        var testServers = new Dictionary<string, string>()
                        {
                            {"SSL 2"  , "https://www.ssllabs.com:10200"},
                            {"SSL 3"  , "https://www.ssllabs.com:10300"},
                            {"TLS 1.0", "https://www.ssllabs.com:10301"},
                            {"TLS 1.1", "https://www.ssllabs.com:10302"},
                            {"TLS 1.2", "https://www.ssllabs.com:10303"},
                        };
                        foreach (var server in testServers)
                        {
                            try
                            { 
                                var didStartRequest = WebRequestor.Instance.GetAsynchronous(server.Value, "", 
                                    (message, state) =>
                                    {
                                        _logger.Info("TLS response " + state.StatusDescription + " for " + server.Key);
                                        return true;
                                    }, 
                                    true);
                            }
                            catch (Exception e)
                            {
                                _logger.Info(e, "TLS check exception.");
                            }
                        }
                        break;

                    case "testAccessoryDownloadDll":
                        testDownloader = new AccessoryDownloader("file:///C:/temp/accessory/test.dll", @"C:\temp\accessory\down", @"test.dll", @"tmp");
                        testDownloader.PostDownloadAction = AccessoryDownloader.DemoDownloadComplete;
                        testDownloader.BeginDownloadAccessory();
                        break;

                    case "testAccessoryDownloadJson":
                        testDownloader = new AccessoryDownloader("file:///C:/temp/accessory/json.txt", @"C:\temp\accessory\down", @"json.txt", @"tmp");
                        testDownloader.PostDownloadAction = AccessoryDownloader.DemoJsonDownloadComplete;
                        testDownloader.GetInstalledVersionAction = AccessoryDownloader.DemoGetInstalledVersionAction;
                        testDownloader.BeginDownloadAccessory();
                        break;

                    case "throwTaskNullException":
                        Task.Factory.StartNew(() => { throw new ArgumentNullException(); });
                        break;

                    case "throwTaskOutOfRangeException":
                        Task.Factory.StartNew(() => { throw new ArgumentOutOfRangeException(); });
                        break;

                    case "openAutoWindows":
                        ShowSearchWindoidIfEnabled();
                        ShowMailIfEnabled();
                        ShowDefaultUrlIfEnabled();

                        BrowserWindow.ReloadBrowsers();
                        break;

                    case "openAutoSearch":
                        ShowSearchWindoidIfEnabled();
                        break;

                    case "ShowSpamSettings":
                        Instance.HandleCommand("{\"command\":\"settings\",\"args\":\"mail-spam\"}");
                        break;

                    case "ClearSpamFilters":
                        MailSettings.Instance.ResetSpamFilters();
                        break;

                    case "runAppUpdate":
                        UpdateHandler.OnAppUpdate(UpdateHandler.CurrentSemVer.Version);
                        break;

                    case "downloadToolbarJson":
                        ToolbarHandler.Instance.DownloadToolbarJson();
                        break;

                    case "editMailFilter":
                        commandData.form = EditMailFilterViewType;
                        commandData.forceNewWindow = true;

                        createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                        break;

                    case "antiSpamStatus":
                        // Display flags related to all mail downloaded in the cache
                        string status = JwsSupport.Instance.MessageCache.CheckForAntiSpamFlags(true);
                        WindowManager.Instance.ShowFormByName("QuavaVex.Views.DisplayText", status);
                        break;

                    case "generateSalt":
                        //Generate SerializedPasswordCreationProcess Salt
                        string byteSizeVal = commandData.GetContextData();
                        int byteSize = 16; //default size

                        if (!string.IsNullOrWhiteSpace(byteSizeVal))
                        {
                            byteSize = Int32.Parse(byteSizeVal);
                        }

                        RNGCryptoServiceProvider randomGenerator = new RNGCryptoServiceProvider();
                        byte[] salt = new byte[byteSize];
                        randomGenerator.GetNonZeroBytes(salt);

                        var sb = new StringBuilder(1024);
                        foreach (byte b in salt)
                        {
                            if (0 < sb.Length)
                            {
                                sb.Append(", ");
                            }

                            sb.Append(string.Format("0x{0:X2}", b));
                        }

                        sb.Insert(0, "\n");
                        sb.Append("\n");

                        WindowManager.Instance.ShowFormByName("QuavaVex.Views.DisplayText", sb.ToString());
                        break;

                    case "threadpoolLogout":
                        Task.Run(() =>
                        {
                            UserAccount.LogOut(null, true, UserAccount.SignOutReason.SignOut, null, false); // Different than logout in that it will be called on the threadpool thread.
                        });
                        break;

                    case "optimizeDB":
                        // Clear list of previous users with optimized database
                        QuavaVex.ExtensionMethods.ExtensionMethods.SetRegistryString(Database.OptimizedUsersRegistryID, "");

                        // Add current user for optimization
                        Database.AddUserForOptimization(UserAccount.ActiveScreenname);

                        break;

                    case "forceSlowRefreshRate":
                        EmailModel.Instance.SlowRefreshRate();
                        break;

                    // Switch send command to switch mail folders back and forth. Loop argument is how many times to switch [default 300]. 
                    // URL argument is how long to wait after each switch [default 50 milliseconds].
                    case "folderSwitchTest":
                        SwitchFolderTest(commandData);
                        break;

                    // Switch send command to switch mail folders back and forth atemptig to force a memory leak. Loop argument is how many times to switch [default 100]. 
                    case "folderSwitchNewOld":
                        SwitchFolderTestInboxNewOld(commandData);
                        break;

                    case "SetChatEOLYesterday":
                        PrefCache.Instance.SetPref("ChatEOLDate", DateTime.Now - TimeSpan.FromDays(1), true);
                        break;

                    case "runReportS4UPowershellScript":
                        RunReportS4UTasks();
                        break;

                    case "showAllS4UTasksWarning":
                        ShowS4UTasksWarning(false);
                        break;

                    case "showHpS4UTasksWarning":
                        ShowS4UTasksWarning(true);
                        break;

                    case "launchTaskScheduler":
                        LaunchTaskScheduler();
                        break;

                    case "ConvertScreenNamesToNotes":
                        RunConvertScreenNamesToNotes();
                        break;

                    case "ResetJumpList":
                        JumpListHandler.ClearJumpList();
                        JumpListHandler.AddTasks();
                        break;

                    case "shiftLeft":
                        break;
                    case "shiftRight":
                        break;
                    case "comingSoon":
                        break;
                    case "newTextDocument":
                        break;

                    case "setTextSize":
                        break;

                    case "runFlickrSearch":
                        break;
                    default:
                        _logger.Warn("Unknown command: " + commandData.command);
                        break;
                }
            }
            catch (Exception e)
            {
                e.Data["QuavaVex.HandleCommand.command"] = String.Format(@"HandleCommand: '{0}' url: '{1}' search: '{2}'",
                                                                            String.IsNullOrEmpty(commandData.command) ? String.Empty : commandData.command,
                                                                            AddressBar.AddressBarUrl, AddressBar.AddressBarSearch);
                throw;
            }

            return createdOrDisplayed;
        }

        public void RunReportS4UTasks() // used in HandleCommand
        {
            if (Database.ProblematicWindowsVersion)
            {
                var bw = new System.ComponentModel.BackgroundWorker();
                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(reportS4UTasksBW);
                bw.RunWorkerAsync();
            }
        }

        // Using non-UI thread to report S4U tasks
        private void reportS4UTasksBW(object sender, System.ComponentModel.DoWorkEventArgs e) // used in RunReportS4UTasks
        {
            List<string> S4Us = GetS4UTasks();
            List<string> NonDisabledS4Us = GetS4UTasks(true);

            if (S4Us != null)
            {
                int count = 0;
                foreach (string t in S4Us)
                {
                    count += 1;
                    Metrics.Instance.TrackEvent("S4U_TaskName",
                        new Dictionary<string, string>
                        {
                        {"c_str1", t},
                        });
                }

                foreach (string t in NonDisabledS4Us)
                {
                    Metrics.Instance.TrackEvent("S4U_TaskName_NonDisabled",
                        new Dictionary<string, string>
                        {
                            {"c_str1", t},
                        });
                }

                if (count > 0)
                {
                    Metrics.Instance.TrackEvent("S4U_TaskCount",
                        new Dictionary<string, string>
                        {
                            {"c_int1", count.ToString()},
                        });
                }
            }
        }

        private List<string> GetS4UTasks(bool nonDisabled = false) // used in reportS4UTasksBW()
        {
            List<string> ListOfTasks = new List<string>();

            string cmd;
            if (nonDisabled)
            {
                if (Models.PrefCache.Instance.GetPref("testconfig.getInteractiveTasks", false, isGlobal: true))
                {
                    cmd = " \r\n                Get-ScheduledTask | foreach { If (([xml](Export-ScheduledTask -TaskName $_.TaskName -TaskPath $_.TaskPath)).GetElementsByTagName(\"LogonType\").'#text' -eq \"InteractiveToken\" -and $_.State -ne \"Disabled\") { $_.TaskName } }";
                }
                else
                {
                    cmd = " \r\n                Get-ScheduledTask | foreach { If (([xml](Export-ScheduledTask -TaskName $_.TaskName -TaskPath $_.TaskPath)).GetElementsByTagName(\"LogonType\").'#text' -eq \"S4U\" -and $_.State -ne \"Disabled\") { $_.TaskName } }";
                }
            }
            else
            {
                if (Models.PrefCache.Instance.GetPref("testconfig.getInteractiveTasks", false, isGlobal: true))
                {
                    cmd = " \r\n                Get-ScheduledTask | foreach { If (([xml](Export-ScheduledTask -TaskName $_.TaskName -TaskPath $_.TaskPath)).GetElementsByTagName(\"LogonType\").'#text' -eq \"InteractiveToken\") { $_.TaskName } }";
                }
                else
                {
                    cmd = " \r\n                Get-ScheduledTask | foreach { If (([xml](Export-ScheduledTask -TaskName $_.TaskName -TaskPath $_.TaskPath)).GetElementsByTagName(\"LogonType\").'#text' -eq \"S4U\") { $_.TaskName } }";
                }
            }

            System.Management.Automation.PowerShell PowerShellInstance = System.Management.Automation.PowerShell.Create();
            PowerShellInstance.AddScript(cmd);

            if (Application.Current?.Dispatcher != null)
            {
                var results = PowerShellInstance.Invoke();
                foreach (System.Management.Automation.PSObject result in results)
                {
                    ListOfTasks.Add(result.ToString());
                }
            }
            else
            {
                ListOfTasks.Add("SampleTask");
            }

            return ListOfTasks;
        }

        public void ShowS4UTasksWarning(bool showOnlyHP = true) // used in HandleCommand
        {
            var bw = new System.ComponentModel.BackgroundWorker(); //To do the background work.
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(ShowS4UTasksWarningBW);
            bw.RunWorkerAsync(showOnlyHP);
        }

        private void ShowS4UTasksWarningBW(object sender, System.ComponentModel.DoWorkEventArgs e) // used in ShowS4UTasksWarning
        {
            var showOnlyHP = (bool)e.Argument;

            try
            {
                List<string> S4Us = GetS4UTasks(nonDisabled: true);
                if ((S4Us == null) || (S4Us.Any() == false))
                {
                    return;
                }
                string S4UTaskList = Properties.Resources.S4UTaskWarningText;
                S4UTaskList += ("\n");
                S4UTaskList += ("\n");
                S4UTaskList += Properties.Resources.S4UTaskListIntroText;
                S4UTaskList += ("\n");
                S4UTaskList += ("\n");

                foreach (string t in S4Us)
                {
                    if (showOnlyHP && (t.ToLower().Contains("hp") == false))
                        continue;
                    S4UTaskList += ('\u2022' + " ");
                    S4UTaskList += t;
                    S4UTaskList += ("\n");
                }

                DialogHandler.ShowLanravexMessage(Properties.Resources.ImportantNoticeText, S4UTaskList, null, false, true,
                    "", Properties.Resources.LaunchTaskSchedulerText, "{\"command\":\"launchTaskScheduler\"}");

                return;
            }
            catch (Exception ee)
            {
                _logger.Error(ee, "Exception while displaying S4U warning.");
            }
        }

        private void LaunchTaskScheduler() // used in HandleCommand
        {
            try
            {
                var TaskSchdPath = Environment.Is64BitOperatingSystem
                  ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "taskschd.msc")
                  : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskschd.msc");
                var processStartInfo = Process.Start(TaskSchdPath);
            }
            catch (Exception ee)
            {
                _logger.Error(ee, "Failed to launch Task Scheduler");
                throw;
            }
        }

        // Switch mail folders and test perfromance. Use search folders to see how performance mail performance responds to progressively large numbers of mails in a folder.
        public void SwitchFolderTest(CommandData commandData)
        {
            MailBoxV2 platformView = ShowMailbox(commandData, null, null) as MailBoxV2;
            MailBoxV2ViewModel viewModel = platformView?.DataContext as MailBoxV2ViewModel;

            int folderLoopCount = 0;
            if (!Int32.TryParse(commandData.args, out folderLoopCount))
            {
                folderLoopCount = 300;
            }

            int delay = 0;
            if (!Int32.TryParse(commandData.url, out delay))
            {
                delay = 50;
            }

            Task.Run(
                        async () =>
                        {
                            MailInterfaces.MailFolderBase folder = QuavaVex.Models.EmailModel.Instance.AllMailFolders.FirstOrDefault();
                            if (viewModel != null && folder != null)
                            {
                                do
                                {
                                    await Task.Delay(delay);

                                    viewModel.SetSelectedFolder(folder, true);

                                    // Find next folder
                                    MailInterfaces.MailFolderBase foundFolder = null;
                                    bool foundCurrentTarget = false;
                                    foreach (MailInterfaces.MailFolderBase topMailFolder in Models.EmailModel.Instance.AllMailFolders)
                                    {
                                        if (foundCurrentTarget)
                                        {
                                            if (topMailFolder.Id != folder.Id || topMailFolder.Type != folder.Type)
                                            {
                                                foundFolder = topMailFolder;
                                                break;
                                            }
                                        }

                                        if (topMailFolder.Id == folder.Id && topMailFolder.Type == folder.Type)
                                        {
                                            foundCurrentTarget = true;
                                        }

                                        if (topMailFolder.SubFolders != null)
                                        {
                                            foreach (MailInterfaces.MailFolderBase subMailFolder in topMailFolder.SubFolders)
                                            {
                                                if (foundCurrentTarget)
                                                {
                                                    if (subMailFolder.Id != folder.Id || subMailFolder.Type != folder.Type)
                                                    {
                                                        foundFolder = subMailFolder;
                                                        break;
                                                    }
                                                }

                                                if (subMailFolder.Id == folder.Id && subMailFolder.Type == folder.Type)
                                                {
                                                    foundCurrentTarget = true;
                                                }
                                            }

                                            if (foundFolder != null)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    folder = foundFolder ?? QuavaVex.Models.EmailModel.Instance.AllMailFolders.FirstOrDefault();
                                }
                                while (folderLoopCount-- != 0);
                            }
                        }
                     );
        }

        public void SwitchFolderTestInboxNewOld(CommandData commandData)
        {
            MailBoxV2 platformView = ShowMailbox(commandData, null, null) as MailBoxV2;
            MailBoxV2ViewModel viewModel = platformView?.DataContext as MailBoxV2ViewModel;
            Enums.MailFolderType[] folderTypes = new Enums.MailFolderType[] { Enums.MailFolderType.Inbox, Enums.MailFolderType.New, Enums.MailFolderType.Old };

            int folderLoopCount = 0;
            if (!Int32.TryParse(commandData.args, out folderLoopCount))
            {
                folderLoopCount = 100;
            }

            Task.Run(
                        () =>
                        {
                            int current = 0;
                            if (viewModel != null)
                            {
                                do
                                {
                                    viewModel.SetSelectedFolder(QuavaVex.ExtensionMethods.ExtensionMethods.GetFolder(QuavaVex.Models.EmailModel.Instance.AllMailFolders, folderTypes[current++]), true);
                                    if (current >= folderTypes.Length)
                                    {
                                        current = 0;
                                    }
                                }
                                while (folderLoopCount-- != 0);
                            }
                        }
                     );
        }

        private static object ShowMailbox(CommandData commandData, object optionalArgument, object createdOrDisplayed)
        {
            lock (mailWindowOpenLock)
            {
                commandData.form = QuavaVex.Jws.JwsSupport.UseJwsApi() ? typeof(Views.MailBoxV2).ToString() : typeof(Views.MailBox).ToString();
                commandData.forceNewWindow = false;
                commandData.mustExist = false;
                createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
            }

            var selectMailbox = createdOrDisplayed as IMailFolderSelector;

            if (selectMailbox != null)
            {
                if (optionalArgument is Enums.MailFolderType)
                {
                    selectMailbox.Select((Enums.MailFolderType)optionalArgument);
                }
                else
                {
                    Enums.MailFolderType openTarget;

                    if (!String.IsNullOrEmpty(commandData.GetContextData()) && Enum.TryParse(commandData.GetContextData(), true, out openTarget))
                    {
                        selectMailbox.Select(openTarget);
                    }
                }
            }

            return createdOrDisplayed;
        }

        private void OpenFile()
        {
            IEnumerable<string> files = DialogHandler.ShowOpenFileDialog(Properties.Resources.SupportedFilesExtensions);

            if (files.Any())
            {
                string firstSelection = files.FirstOrDefault();

                if (File.Exists(firstSelection))
                {
                    var ext = Path.GetExtension(firstSelection).ToLower();
                    CommandData cmd;

                    if (textFileTypes.Contains(ext))
                    {
                        cmd = new CommandData(this.TextEditorViewType);
                        cmd.ContextObject = firstSelection;
                        cmd.forceNewWindow = true;
                        this.HandleCommand(cmd);
                    }
                    else
                    {
                        cmd = new CommandData(@"file:///" + firstSelection);
                        cmd.args = @"requireNewWindow";
                        this.HandleCommand(cmd);
                    }
                }
            }
        }

        private void HideMainUI(bool exitAfterClose)
        { 
            Models.PrefCache.Instance.Flush();
            Database.Instance.CloseDatabase();
            Database.Optimize(true, () =>
            {
                HideMainUIPart2(exitAfterClose);
            });
        }

        private void HideMainUIPart2(bool exitAfterClose)
        { 
            this.StartOnUiThread(() =>
                {
                    // hide the main UI (closing this will exit the app)
                    if (WindowManager.Instance.MainWindow != null && WindowManager.Instance.MainWindow.IsVisible)
                    {
                        WindowManager.Instance.MainWindow.Visibility = Visibility.Hidden;
                        WindowManager.Instance.MainWindow.WindowState = WindowState.Minimized;
                    }

                    WindowManager.Instance.CloseWindows();
                    if (exitAfterClose)
                    {
                        OfflineExit();
                    }
                }, false);
        }

        private void HideMainUI()
        {
            HideMainUI(false);
        }

        private void FakeDUCECall()
        {
            throw new Exception("Duce exception!");
        }

        private object OpenForm(CommandData commandData)
        {
            object createdOrDisplayed = null;
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
                }));
            }
            else
            {
                // for unit tests
                createdOrDisplayed = WindowManager.Instance.FormByName(commandData);
            }
            return createdOrDisplayed;
        }

        public static void ProcessMailtoLink(ref CommandData commandData, IMailData generatedData, bool allowAttachments = false)
        {
            string mailtoString = string.Empty;

            if (commandData.GetContextData().Length >= "mailto:".Length && commandData.GetContextData().StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
            {
                mailtoString = commandData.GetContextData().Remove(0, "mailto:".Length);
            }
            else
            {
                _logger.Warn("Attempted to process invalid mailto link");
                return;
            }
            
            string address = String.Empty;

            if (mailtoString.Contains('?'))
            {
                string[] mailtoParts = mailtoString.Split(new char[] { '?' }, 2);
                if (mailtoParts.Length == 2)
                {
                    address = mailtoParts[0];
                    mailtoString = mailtoParts[1];
                }
            }
            else
            {
                address = mailtoString;
                mailtoString = string.Empty;
            }

            if ((!string.IsNullOrWhiteSpace(address)) && generatedData.Tos == null)
            {
                var addresses = HttpUtility.UrlDecode(address)?.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                generatedData.Tos = addresses?.Select(s => { return (MailInterfaces.IEmailAddress)new EmailAddress() { userInputForm = s }; })?.ToList();
            }

            string[] tagParams = mailtoString.Split(new char[] { '&' });

            commandData.forceNewWindow = true;
            generatedData.ComposeOption = Enums.ComposeMailOption.Mailto;

            if (tagParams.Length > 0)
            {
                for (int i = 0; i < tagParams.Length; i++)
                {
                    string[] inMailPart = tagParams[i].Split(new char[] { '=' }, 2);

                    if (inMailPart.Length > 1)
                    {
                        string paramsMatch = inMailPart[0].ToLower();

                        switch (paramsMatch)
                        {
                            case "subject":
                                generatedData.Subject = HttpUtility.UrlDecode(inMailPart[1]);
                                break;

                            case "body":
                                generatedData.MessageBody = TextFilter.Instance.ToDisplayHtml(StringUtil.SafeUnescapeDataString(inMailPart[1]));
                                break;

                            case "cc":
                                generatedData.CCs = HttpUtility.UrlDecode(inMailPart[1])?.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)?.Select(s =>
                                {
                                    return (MailInterfaces.IEmailAddress)new EmailAddress() { userInputForm = s };
                                })?.ToList();
                                break;

                            case "bcc":
                                generatedData.BCCs = HttpUtility.UrlDecode(inMailPart[1])?.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)?.Select(s =>
                                {
                                    return (MailInterfaces.IEmailAddress)new EmailAddress() { userInputForm = s };
                                })?.ToList();
                                break;

                            case "attach":
                            case "attachment":
                                List<string> attachments = new List<string>();
                                attachments = HttpUtility.UrlDecode(inMailPart[1]).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                                if (!allowAttachments)
                                {
                                    break;
                                }

                                foreach (string attachment in attachments)
                                {
                                    if (!string.IsNullOrWhiteSpace(attachment) && File.Exists(attachment))
                                    {
                                        if (generatedData.Attachments == null)
                                        {
                                            generatedData.Attachments = new List<IAttachmentInfo>();
                                        }

                                        if (generatedData.Attachments != null)
                                        {
                                            generatedData.Attachments.Add(LocalAttachment.CreateFromFile(new FileInfo(attachment)));
                                            generatedData.ShowParentAttachments = true;
                                        }
                                    }
                                }

                                break;
                        }
                    }
                }
            }
        }

        public object HandleCommand(string mayBeSerialized, object optionalArgument = null)
        {
            CommandData commmandData = this.StringToCommandData(mayBeSerialized);
            if (commmandData == null)
            {
                commmandData = UrlToCommandData(mayBeSerialized);
            }
            if (commmandData != null)
            {
                return this.HandleCommand(commmandData, optionalArgument);
            }
            return null;
        }

        public void HandleCommand(object tag)
        {
            this.HandleCommand((string)tag, null);
        }


        public static string CommandDataToUrl(CommandData commandData)
        {
            var noData = new CommandData();
            var dataUrl = new StringBuilder("lanravex://command?");

            var properties = commandData.GetType().GetProperties();
            bool first = true;

            foreach (var prop in properties)
            {
                string propertyValue = null;
                string defaultValue = null;
                try
                {
                    propertyValue = prop.GetValue(commandData, null).ToString();
                }
                catch (Exception ) { /* do nothing */ }
                try
                {
                    defaultValue = prop.GetValue(noData, null).ToString();
                }
                catch (Exception ) { /* do nothing */ }

                if (!String.IsNullOrEmpty(propertyValue) && propertyValue != defaultValue)
                {
                    dataUrl.AppendFormat("{0}{1}={2}", (first ? "" : "&"),
                                         prop.Name, StringUtil.SafeEscapeDataString(propertyValue));
                    first = false;
                }
            }

            return dataUrl.ToString();
        }

        public static CommandData UrlToCommandData(string url)
        {
            CommandData result = null;
            var useUri = new Uri(url);
            if (useUri.Scheme == "lanravex" && useUri.Host == "command")
            {
                result = new CommandData();
                var keysTypes = result.GetType();

                var args = useUri.Query.Substring(1).Split('&');
                foreach (var item in args)
                {
                    var keyValue = item.Split('=');
                    if (keyValue.Length == 2)
                    {
                        var prop = keysTypes.GetProperty(keyValue[0]);
                        if (prop != null)
                        {
                            var ptype = prop.PropertyType;
                            var unescapedValue = StringUtil.SafeUnescapeDataString(keyValue[1]);
                            if (ptype == typeof(Nullable<bool>) || ptype == typeof(bool))
                            {
                                prop.SetValue(result, Convert.ToBoolean(unescapedValue));
                            }
                            else
                            {
                                try
                                { prop.SetValue(result, Convert.ChangeType(unescapedValue, ptype)); }
                                catch (Exception ) { /* do nothing */ }
                            }
                        }
                    }
                }

            }
            return result;
        }

        public static SemanticVersion FlashCurrentVersionAction(string fileName)
        {
            // CefSharp libs updates the registry at install time for flash, we can just read it
            return new SemanticVersion(CefHandler.GetFlashVersion());
        }

        public SemanticVersion FlashVersionOnDrive()
        {
            SemanticVersion currentVers = null;
            if (File.Exists(AccessoryDownloader.FlashInstallFullPath))
            {
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(AccessoryDownloader.FlashInstallFullPath);
                currentVers = new SemanticVersion(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
            }
            return currentVers;
        }

        public void RunConvertScreenNamesToNotes() // used in HandleCommand
        {
            var bw = new System.ComponentModel.BackgroundWorker(); //To do the background work.
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(ConvertScreenNamesToNotesBW);
            bw.RunWorkerAsync();
        }

        private void ConvertScreenNamesToNotesBW(object sender, System.ComponentModel.DoWorkEventArgs e) // used in RunConvertScreenNamesToNotes
        {
            AddressBookUtil.PutScreenNamesIntoNotes();
        }
        
        public static void SearchForTerm(string input, SearchHandler.SearchInvocationType invType = SearchHandler.SearchInvocationType.Default,
                                         bool newTab = true)
        {
            string searchUrl = SearchHandler.BuildSearchURL(input, invType);

            string targetTab = "_blank";

            if (!newTab)
            {
                targetTab = "_self";
            }

            var cmd = new CommandData("search") { url = searchUrl, target = targetTab };

            // execute the search
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                Instance.HandleCommand(cmd, null);
            }, false);
        }

        public static void DictionarySearchForTerm(string input, SearchHandler.SearchInvocationType invType = SearchHandler.SearchInvocationType.Default,
                                         bool newTab = true)
        {
            string searchUrl = SearchHandler.BuildSearchURL(input, invType, SearchHandler.AdditionSearchFlags.Dictionary);

            string targetTab = "_blank";

            if (!newTab)
            {
                targetTab = "_self";
            }

            var cmd = new CommandData("search") { url = searchUrl, target = targetTab };

            // execute the search
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                Instance.HandleCommand(cmd, null);
            }, false);
        }

        public static void VideoSearchForTerm(string input, SearchHandler.SearchInvocationType invType = SearchHandler.SearchInvocationType.Default, bool newTab = true)
        {
            string searchUrl = SearchHandler.BuildSearchURL(input, invType, SearchHandler.AdditionSearchFlags.Video);

            string targetTab = "_blank";

            if (!newTab)
            {
                targetTab = "_self";
            }

            var cmd = new CommandData("search") { url = searchUrl, target = targetTab };

            // execute the search
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                Instance.HandleCommand(cmd, null);
            }, false);
        }
    }
}
