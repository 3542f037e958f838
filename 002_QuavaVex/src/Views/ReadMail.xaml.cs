/*
 * Hosts one mail message in an embedded browser and connects it to the window's view model. The
 * constructor hands the model delegates for closing, loading markup or addresses, blanking the
 * view and focusing, so the model drives the browser without holding the view. RefreshEmail
 * rewrites some image sources, wraps the markup in a page that converts emojis, then scrolls to
 * the top and resets zoom. A hover flag shared by the attachment and context-menu handlers
 * suppresses preview changes while a menu is open, and a mail-reload event closes the window.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using CefSharp;
using NLog;

namespace QuavaVex.Views
{
    /// <summary>
    /// ReadMail
    /// </summary>
    public partial class ReadMail : WindowWithPosition, IDevTools, IStringContextContainer, Microsoft.Practices.Prism.Mvvm.IView, IOpenMail, ICanPrint, ICloseHandler, IActivateMdiChild, IZoomHandler, IFindInterface, ICanSave
    {
        private bool _firstMailLoaded;
        private static Logger _logger = LogManager.GetLogger("ReadMail.xaml.cs");
        private Microsoft.Practices.Prism.PubSubEvents.SubscriptionToken emailReloadSubscriptionToken;
        /// <summary>
        /// Built only on first read of PrintableEmailGenerator, so OnWindowClosing checks
        /// IsValueCreated before closing it rather than creating a browser just to close it.
        /// </summary>
        Lazy<BrowserControl> printableEmailRendererHost = new Lazy<BrowserControl>();

        public ReadMail()
        {
            _logger.Warn("Constructing ReadMail form.");
            InitializeComponent();


            // The last argument keeps a strong reference to the handler, so the token stored here
            // must be unsubscribed in OnClosing or the closed window stays subscribed.
            emailReloadSubscriptionToken =
                    GlobalEventHandler.Instance.GetEvent<Events.EmailReloadEvent>().Subscribe(reason =>
                                    {
                                        Close();
                                    },
                                    Microsoft.Practices.Prism.PubSubEvents.ThreadOption.UIThread, true);

            
            Model.CloseViewAction = Close;
            Model.LoadMessageInView = RefreshEmail;
            // Text starting with http: or https: is loaded as an address; anything else is set as
            // markup with url as its address. The script is evaluated right after, without waiting
            // for the load.
            Model.ClearAndLoad = (markupOrUrl, url, script) =>
            {
                if (markupOrUrl.StartsWith("https:") || markupOrUrl.StartsWith("http:"))
                {
                    emailView.Load(markupOrUrl);
                }
                else
                {
                    emailView.SetHtml(markupOrUrl, url);
                }

                if (!String.IsNullOrEmpty(script))
                {
                    emailView?.EvaluateScriptAsync(script);
                }

                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    emailView.Focus();
                }, false);
            };
            // Does nothing until a first mail has loaded and the browser is ready, so the view
            // never navigates to a blank page before it has shown anything.
            Model.BlankOutEmail = () =>
            {
                if (_firstMailLoaded && emailView.BrowserIsReady())
                {
                    emailView.Load("about:blank");
                }
            };
            Model.PrintableEmailGenerator = PrintableEmailGenerator;
            Model.FocusAction = () =>
            {
                this.Focus();
            };
            
            if (GetBrowserControl() != null)
            {
                
                // Only emailView gets the mail context-menu invocation type; the two ad browsers
                // keep their own.
                GetBrowserControl().OverrideContextMenuInvocationType = SearchHandler.SearchInvocationType.MailContextMenu;
                
            }

            this.Loaded += ReadMail_Loaded;
            emailView.PageLoadDone += EmailView_OnPageLoadDone;
            // The model's WindowClosing ends list navigation and drops its mailbox event subscriptions.
            Closed += (sender, e) => Model?.WindowClosing.Execute(null);

        }

        public void ShowDevTools()
        {
            var browser = emailView.GetBrowser();
            if (browser != null)
            {
                browser.GetHost().ShowDevTools();
            }
        }

        public BrowserControl GetBrowserControl()
        {
            return emailView;
        }

        public override bool LoadWindowPosition()
        {
            return LoadWindowPosition(new WindowPosition { top = 0, height = 0.9, width = 860});
        }

        ReadMailViewModel Model => DataContext as ReadMailViewModel;

        BrowserControl PrintableEmailGenerator
        {
            get { return printableEmailRendererHost.Value; }
        }

        /// <summary>
        /// Connects download-history recording to emailView here rather than in the constructor,
        /// and applies the default zoom from the mail settings.
        /// </summary>
        void ReadMail_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.IsFocused)
            {
                this.Focus();
            }

            if(emailView != null)
            {
                emailView.CustomSaveHistoryAction = SaveBrowserDownloadHistory;
            }

            ResetZoom();
        }

        /// <summary>
        /// Records a download started from the message browser. The id handed in is replaced by the
        /// open mail's uid whenever a header exists, so it is blank only when no header is loaded
        /// and the browser supplied none; a blank id marks the download as not a mail attachment.
        /// </summary>
        private CombinedDownload SaveBrowserDownloadHistory(string id
                                                                , string sourceUrl
                                                                , string originalFileName
                                                                , string targetPath
                                                                , long receivedBytes
                                                                , long totalBytes
                                                                , long timestamp
                                                                , bool targetPathChanged
                                                                , string oldTargetPath)
        {
            
            // The model is read on the UI thread because this callback may come from the browser's
            // own thread.
            this.StartOnUiThread(() =>
            {
                //get uid from ReadMailViewModel
                if (Model != null && Model.MailHeader != null)
                {
                    id = Model.MailHeader.uid;
                }
            }, true);
            

            bool mailAttachment = true;

            //No ID so its NOT a mail attachment
            if (String.IsNullOrWhiteSpace(id))
            {
                mailAttachment = false;
            }

            return Models.FileDownloads.DownloadManager.Instance.SaveDownloadHistory(id
                                                                , sourceUrl
                                                                , originalFileName
                                                                , targetPath
                                                                , receivedBytes
                                                                , totalBytes
                                                                , timestamp
                                                                , mailAttachment
                                                                , targetPathChanged
                                                                , oldTargetPath);
        }

        /// <summary>
        /// Returns true and brings this window forward when it already shows the mail with this
        /// uid. A null or empty id, a missing header or any exception gives false.
        /// </summary>
        public bool ShowIfMailIdMatches(string id)
        {
            var result = false;

            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    if (Model?.MailHeader?.uid == id)
                    {
                        this.StartOnUiThread(() => { WindowManager.Instance.ActivateWindow(this); }
                                             , false);
                        result = true;
                    }
                }
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Group 1 holds everything from the img tag up to and including the opening quote of src,
        /// group 2 the quoted address, so the replacement can rebuild the tag with a new address.
        /// </summary>
        private static readonly Regex _imageSrc = new Regex("(<img\\s[^>]*?\\s*src=\")([^\"]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes a scope parameter together with a preceding ampersand, raw or written as an
        /// entity; the next two patterns repair the query left behind.
        /// </summary>
        private readonly Regex _dropScope = new Regex("(?:&amp;|&)?scope=[^&\\s]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private readonly Regex _dropQuestionAmpersand = new Regex(@"\?&amp;|\?&", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private readonly Regex _dropTrailingQuestion = new Regex(@"\?$", RegexOptions.Compiled);

        /// <summary>
        /// Prepares raw mail markup and shows it in emailView under an address made of the mail
        /// host and the mail id.
        /// </summary>
        private void RefreshEmail(string htmlString, string mailId)
        {
            _logger.Warn("ReadMail.RefreshEmail  called for mail Id: {0}. Is htmlString blank? - {1}", mailId, String.IsNullOrWhiteSpace(htmlString));
            // Image rewriting runs only when the JWS API is off.
            if (!JwsSupport.UseJwsApi())
            {
                htmlString = _imageSrc.Replace(htmlString, match =>
                  {
                      var isXrsSource = false;
                      Uri sourceUri = null;
                      try
                      {
                          Uri.TryCreate(match.Groups[2].ToString(), UriKind.Absolute, out sourceUri);
                          // Only absolute addresses whose host ends with the mail host qualify, so
                          // subdomains of it match too; unparsable or relative sources stay
                          // unchanged.
                          if (sourceUri != null && (!string.IsNullOrEmpty(sourceUri.Host) && sourceUri.IsAbsoluteUri && sourceUri.Host.EndsWith(WebRequestor.Instance.MailHost)))
                          {
                              isXrsSource = true;
                          }
                      }
                      catch (UriFormatException) { sourceUri = null; }
                      catch (Exception ex)
                      {
                          _logger.Error(ex, "Exception while attempting to parse URI.");
                      }

                      if (isXrsSource)
                      {
                          // For a src of MailHost/img?scope=x: the scope pattern leaves
                          // MailHost/img?, the trailing-question pattern leaves MailHost/img, no
                          // question mark remains, so the result is MailHost/img?scope=DWEB. With
                          // MailHost/img?scope=x&a=1 the steps give MailHost/img?a=1, then
                          // MailHost/img?a=1&amp;scope=DWEB.
                          var src = _dropScope.Replace(match.Groups[2].ToString(), "");
                          src = _dropQuestionAmpersand.Replace(src, "?");
                          src = _dropTrailingQuestion.Replace(src, "");


                          var append = "?";
                          if (src.Contains("?"))
                          {
                              append = "&amp;";
                          }
                          return string.Format("{0}{1}{2}scope={3}",  match.Groups[1], src, append, "DWEB");
                      }

                      return match.Value;
                  });
            }

            // The mail markup is escaped into a single-quoted script literal and convertEmojis
            // writes the converted markup over the whole document, so the wrapper head exists only
            // to load the emoji styles and scripts first.
            var preprocessMailHtml = 
                "<!DOCTYPE html>" +
                "<html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\">" +
                    "<head>" +
                        "<meta charset=\"utf-8\" />" +
                        "<title></title>" +
                        "<link rel=\"stylesheet\" type=\"text/css\" href=\"waol-embed://QuavaVex.htmlresources.zip/emojione/emojione.min.css\">" +
                        "<link rel=\"stylesheet\" type=\"text/css\" href=\"waol-embed://QuavaVex.htmlresources.zip/CSS/ReadMailEmojis.css\">" +
                        "<script src=\"waol-embed://QuavaVex.htmlresources.zip/emojione/emojione.min.js\"></script>" +
                        "<script src=\"waol-embed://QuavaVex.htmlresources.zip/Script/EmojiGeneral.js\"></script>" +
                        "<script>document.documentElement.innerHTML = convertEmojis('" + HttpUtility.JavaScriptStringEncode(htmlString) + "');</script>" +  
                    "</head>" +
                "</html>";

            // Runs on the UI thread because RefreshEmail is called through the model's
            // LoadMessageInView delegate, which may not come from the UI thread.
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    // These two flags record how far the steps got, so the catch block can log
                    // which step threw.
                    var htmlSetSuccess = false;
                    var scrollSuccess = false;

                    try
                    {
                        _logger.Warn("Calling emailView.SetHtml");
                        emailView.SetHtml(preprocessMailHtml, "https://" + WebRequestor.Instance.MailHost + mailId);
                        htmlSetSuccess = true;
                        // Before the browser has initialised a script cannot be evaluated yet, so
                        // the scroll is queued to run once the page has loaded.
                        if (emailView.IsBrowserInitComplete())
                        {
                            emailView.EvaluateScriptAsync("window.scrollTo(0,0);");
                        }
                        else
                        {
                            emailView.Browser.ExecuteScriptAsyncWhenPageLoaded("window.scrollTo(0,0);", true);
                        }

                        scrollSuccess = true;
                        ResetZoom();
                        this.Focus();
                        // Set only after every step succeeded, which in turn allows BlankOutEmail
                        // to act.
                        _firstMailLoaded = true;
                    }
                    catch (Exception e)
                    {
                        if (!htmlSetSuccess)
                        {
                            _logger.Error(e, "Exception from emailView.SetHtml");
                        }
                        else if (!scrollSuccess)
                        {
                            _logger.Error(e, "Failed to scroll message to top");
                        }
                        else
                        {
                            _logger.Error(e,
                                "Exception from ResetZoom or Focus");
                        }
                    }
                }
                , false);
        }

        /// <summary>
        /// Fetches the mail whose id is given as content, from the Inbox folder.
        /// </summary>
        public void SetContext(string content)
        {
            Model.FetchMailFromHostAsync(content, "Inbox", true);
        }

        public void LoadMail(OpenMailParameters openMailArgs)
        {
            _logger.Warn("Calling Load Mail");
            Model.LoadMail(openMailArgs);
        }

        public void PrintWindow()
        {
            Model.PrintCommand.Execute(emailView.Browser);
        }
        public void PrintPreview()
        {
            Model.Print(emailView.Browser, true);
        }

        public bool CanPreviewPrint
        {
            get { return true; }
        }

        public int GetZoom()
        {
            return GetBrowserControl().GetCurrentZoomPercentage();
        }

        public void ZoomIn()
        {
            GetBrowserControl().ZoomIn();
        }

        public void ZoomOut()
        {
            GetBrowserControl().ZoomOut();
        }

        public void SetZoom(int zoomPercent)
        {
            GetBrowserControl().SetZoomPercentage(zoomPercent);
        }

        /// <summary>
        /// The default zoom setting is cast to an int percentage; it is reapplied on load and after
        /// every refreshed message.
        /// </summary>
        public void ResetZoom()
        {
            var zoomLevel = MailSettings.Instance.MailboxDefaultZoom;
            GetBrowserControl().SetZoomPercentage((int)zoomLevel);
        }
        public void StartFind()
        {
            GetBrowserControl().StartFindAction();
        }

        public void FindNext()
        {
            GetBrowserControl().FindNextAction();
        }

        public void FindPrevious()
        {
            GetBrowserControl().FindPreviousAction();
        }

        public void CancelFind()
        {
            GetBrowserControl().StopFindAction();
        }
        /// <summary>
        /// Unsubscribes before the model is told of the close, then caches the form only after the
        /// base close handling has run.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (emailReloadSubscriptionToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<Events.EmailReloadEvent>().Unsubscribe(emailReloadSubscriptionToken);
            }

            Model.OnCloseMail();
            base.OnClosing(e);
            CommandHandler.Instance.CacheReadMailForm();
        }

        /// <summary>
        /// Asks each browser to close, skipping the ad browsers whose browser was never created and
        /// the print renderer if it was never built. Always returns true.
        /// </summary>
        public bool OnWindowClosing(bool force)
        {
            emailView.RequestClose(force);
            if (footerAd.GetBrowser() != null)
            {
                footerAd.RequestClose(force);
            }
            if (towerAd.GetBrowser() != null)
            {
                towerAd.RequestClose(force);
            }

            if (printableEmailRendererHost.IsValueCreated && PrintableEmailGenerator.GetBrowser() != null)
            {
                PrintableEmailGenerator.RequestClose(force);
            }
            
            return true;
        }

        public void OnActiveChildChanged(bool isActive)
        {
            Model.OnActivatedChanged(isActive);
        }

        public void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            // The model counts as active only while both the application and this child window are
            // active.
            Model.OnActivatedChanged(isAppActive && isChildActive);
        }

        public void Save()
        {
            Model.SaveToFile(emailView.Browser);
        }

        public void SaveAs()
        {
            Model.SaveToFile(emailView.Browser);
        }

        /// <summary>
        /// Saving is refused while the model reports that a save is still running.
        /// </summary>
        public bool CanSave =>  !Model.IsSaving;

        /// <summary>
        /// Cleared while an attachment context menu is open, so hovering other attachments neither
        /// shows nor hides a preview; every access goes through the lock below.
        /// </summary>
        bool _allowAttechmentAction = true;

        private object _allowAttechmentActionLock = new object();

        /// <summary>
        /// Relabels the menu each time it opens: when AttachmentDownload returns a record the item
        /// reads as open, otherwise as download and open, and the show-in-folder item appears only
        /// with a record. Both labels are checked so the item toggles correctly on later openings.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var menu = sender as ContextMenu;
            var download = CombinedDownload.AttachmentDownload(menu.DataContext as IAttachmentInfo, null);
            foreach (var item in menu.Items)
            {
                var menuItem = item as MenuItem;
                if ((string)menuItem?.Header == Properties.Resources.OpenAttachment || (string)menuItem?.Header == Properties.Resources.DownloadAndOpenAttachment )
                {
                    menuItem.Header = download != null ? Properties.Resources.OpenAttachment : Properties.Resources.DownloadAndOpenAttachment;
                }
                if ((string)menuItem?.Header == Properties.Resources.DownloadManagerShowInFolder)
                {
                    menuItem.Visibility = download != null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Opens the menu itself after clearing the hover flag, so no hover event can change the
        /// preview while the menu is up.
        /// </summary>
        private void ContextMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            lock (_allowAttechmentActionLock)
            {
                var button = sender as Button;
                var menu = button?.ContextMenu;
                if (menu != null)
                {
                    _allowAttechmentAction = false;

                    menu.PlacementTarget = button;
                    menu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Restores hover previews and hides any preview left from before the menu opened.
        /// </summary>
        private void ContextMenu_OnClosed(object sender, RoutedEventArgs e)
        {
            lock (_allowAttechmentActionLock)
            {
                _allowAttechmentAction = true;
                Model?.HideAttachmentPreview();
            }
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomIn();
        }
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomOut();
        }

        private void AttachmentButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            lock (_allowAttechmentActionLock)
            {
                // Preview needs the JWS API, the preview setting and no open context menu; a data
                // context that is not a JwsAttachment is passed on as null.
                if (_allowAttechmentAction && JwsSupport.UseJwsApi() && MailSettings.Instance.ShowAttachmentPreview)
                {
                    var att = (sender as Button)?.DataContext as JwsAttachment;
                    Model?.ShowAttachmentPreview(att);
                }
            }
        }

        private void AttachmentButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            lock (_allowAttechmentActionLock)
            {
                if (_allowAttechmentAction)
                {
                    Model?.HideAttachmentPreview();
                }
            }
        }

        /// <summary>
        /// Only addresses on the mail host enable ads and finish the mail load. The text between
        /// the first and second question mark is passed on, so for MailHost/read?a=1 the model
        /// receives a=1.
        /// </summary>
        private void EmailView_OnPageLoadDone(object sender, EventArgs e)
        {
            if (emailView.CurrentAddress?.StartsWith("https://" + WebRequestor.Instance.MailHost) == true)
            {
                Model?.SetAllowAd(true);
                var fragments = emailView.CurrentAddress?.Split('?');
                if (fragments?.Length >= 2)
                {
                    Model?.AfterMailLoad(fragments[1], GetBrowserControl());
                }
            }
        }
    }
}
