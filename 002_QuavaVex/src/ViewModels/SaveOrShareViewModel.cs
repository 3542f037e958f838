/*
 * Backs a save-or-share window that shows an embedded sharing page for one URL and title.
 * SetContext parses the text passed in ("url browserHash title words…"), fills the fields, finds
 * the source browser's favicon and loads SaveOrSharePage. The nested ShareApi performs the page's
 * actions (mail, toolbar, favorites, print): each one schedules its work on the UI thread, records
 * a button metric and usually closes the window. Windows are located by comparing GetHashCode with
 * the values stored in BrowserHash and WindowHashCode across Application.Current.Windows, and
 * those lookups run on the UI thread.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Util.Favorites.v2;
using QuavaVex.Views;

namespace QuavaVex.ViewModels
{
    public class SaveOrShareViewModel : BindableBase, IStringContextContainer
    {
        /// <summary>
        /// Holds the hash of the share window it closes and the hash of the browser the shared page
        /// came from. The favorites callback is dropped when the window closes.
        /// </summary>
        public class ShareApi
        {
            private Action _openSaveToFavorites;
            private String favoriteIcon = null;
            private String favIconUrl = null;
            private int _windowHashCode;
            /// <summary>
            /// Zero means no browser is known, and FindBrowser then returns null without searching.
            /// </summary>
            public int BrowserHash { get; set; } = 0;

            /// <summary>
            /// Returns null when no open window matches the hash or when the match is not a
            /// BrowserWindow.
            /// </summary>
            public BrowserWindow FindBrowser()
            {
                BrowserWindow result = null;
                if (BrowserHash != 0)
                {
                    foreach (Window candidate in Application.Current.Windows)
                    {
                        if (candidate.GetHashCode() == BrowserHash)
                        {
                            result = candidate as BrowserWindow;
                            break;
                        }
                    }
                }
                return result;
            }

            public void FindFavoriteInBrowser()
            {
                BrowserWindow theBrowser = FindBrowser();
                // With no browser, favoriteIcon becomes null while favIconUrl keeps its previous
                // value, because the out argument is only written when the call runs.
                favoriteIcon = theBrowser?.CurrentBrowserFavIcon(out favIconUrl);
            }

            /// <summary>
            /// After this, toFavorites does nothing, even if it is triggered again.
            /// </summary>
            public void clearShareApiForClose()
            {
                _openSaveToFavorites = null;
            }

            public void reportButtonEvent(string name)
            {
                Metrics.Instance.TrackAction("SaveOrShareButton", name);
            }

            /// <summary>
            /// Pass true only when already on the UI thread, so the window closes at once instead
            /// of on a queued call.
            /// </summary>
            public void closeWindow(bool isOnUiThread=false)
            {
                CloseSaveOrShareWindow(_windowHashCode, this, isOnUiThread);
            }

            public void toMail(string url, string title)
            {
                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    QuavaVex.ExtensionMethods.ExtensionMethods.AddUrlToMail(url, title, true, "", "", "");
                    closeWindow();
                });
                // The metric is recorded right away, before the scheduled mail action has run.
                reportButtonEvent("toMail");
            }

            public void toToolbar(string url, string title)
            {
                // A blank URL adds nothing and records no metric.
                if (!String.IsNullOrWhiteSpace(url))
                {
                    QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                    {
                        string localIconPath = null;
                        try
                        {
                            localIconPath = FavIconHandler.Instance.MakeToolbarIcon(favoriteIcon);
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(exc, "Failure to copy the FavIcon.");
                            localIconPath = null;
                        }

                        ToolbarHandler.Instance.AddItemToCarousel(url, localIconPath, title, true, favIcon:favIconUrl);
                        closeWindow();
                    });
                    reportButtonEvent("toToolbar");
                }
            }

            /// <summary>
            /// Runs the callback given to the constructor and leaves the window open.
            /// </summary>
            public void toFavorites(string url, string title)
            {
                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    _openSaveToFavorites?.Invoke();
                });
                reportButtonEvent("toFavorites");
            }

            public void print()
            {
                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    // Closes the share window synchronously before issuing the print command,
                    // which is why it passes true.
                    closeWindow(true);
                    CommandHandler.Instance?.HandleCommand("print", null);
                });
                reportButtonEvent("print");
            }

            public ShareApi(int windowHashCode, Action openSaveToFavorites)
            {
                _windowHashCode = windowHashCode;
                _openSaveToFavorites = openSaveToFavorites;
            }
        }

        public LANRAVEXBrowserSettings Settings => LANRAVEXBrowserSettings.Instance;

        /// <summary>
        /// Set by the constructor and cleared the first time IsShareReady becomes true.
        /// </summary>
        public BrowserControl BrowserForInitialization { get; set; }

        public ShareApi shareApi { get; set; }

        private String _sourceUrl;

        /// <summary>
        /// Changing the URL or the title may raise a change for SaveOrSharePage. SetContext writes
        /// the backing fields directly so it can refresh only once.
        /// </summary>
        public string SourceUrl
        {
            get { return _sourceUrl; }
            set
            {
                _sourceUrl = value;
                UpdateOnSourceUrlOrtitleChange();
            }
        }

        private String _title;
        public string title
        {
            get { return _title; }
            set
            {
                _title = value;
                UpdateOnSourceUrlOrtitleChange();
            }
        }

        /// <summary>
        /// Both values are URI-encoded, so a title such as "A &amp; B" cannot break the query
        /// string.
        /// </summary>
        public string SaveOrSharePage
        {
            get
            {
                return
                    "waol-embed://QuavaVex.htmlresources.zip/Sharing.shtml?url=" +
                    TextFilter.Instance.EncodeUriComponent(SourceUrl) +
                    "&title=" + TextFilter.Instance.EncodeUriComponent(title);
            }
        }

        Regex removeUrlVersion = new Regex(@"(?:(login)[/\.].*$)|(?:/v[0..9\.]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private bool _apiInitialized = false;
        private bool _isShareReady = false;

        /// <summary>
        /// SetProperty returns true only when the value changes. The first switch to true drops
        /// BrowserForInitialization and marks the API initialized, and later changes have no effect
        /// on either.
        /// </summary>
        public bool IsShareReady
        {
            get { return _isShareReady; }
            set
            {
                if (SetProperty(ref _isShareReady, value) && _isShareReady && !_apiInitialized)
                {
                    BrowserForInitialization = null;
                    _apiInitialized = true;
                }
            }
        }

        public ICommand SaveToFavoriteFolderCommand { get; private set; }

        public ICommand CreateFavoriteFolderCommand { get; private set; }

        public int WindowHashCode { get; private set; }

        /// <summary>
        /// Sets the window height from the number of space-separated entries in
        /// DisabledSocialShares. Two to four entries give 240, exactly five give 200, and any other
        /// count (0, 1 or 6 and above) gives 280. For example, "a b c" has 3 entries and gives a
        /// height of 240. A null position is left alone.
        /// </summary>
        public static void AdjustSize(WindowPosition openingPosition)
        {
            if (openingPosition != null)
            {
                double height = 200;
                int LengthOfSocialList = LANRAVEXBrowserSettings.Instance.DisabledSocialShares.Split(
                    new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                if ((2 <= LengthOfSocialList) && (LengthOfSocialList <= 4))
                {
                    height += 40;
                }
                else if (LengthOfSocialList != 5)
                {
                    height += 80;
                }
                openingPosition.height = height;
            }
        }

        /// <summary>
        /// Must run on the UI thread because it enumerates Application.Current.Windows. The
        /// operation runs on every window whose hash code matches.
        /// </summary>
        private static void InternalOperateOnSaveOrShareWindowOnUiThread(int inWindowHashCode, Action<Object> operation=null)
        {
            if (Application.Current?.Windows != null)
            {
                foreach (var window in Application.Current?.Windows)
                {
                    if (window != null && window.GetHashCode() == inWindowHashCode)
                    {
                        operation?.Invoke(window);
                    }
                }
            }
        }

        /// <summary>
        /// isOnUiThread chooses between running now and queuing the same work on the UI thread.
        /// </summary>
        private static void OperateOnSaveOrShareWindow(int inWindowHashCode, Action<Object> operation = null, bool isOnUiThread = false)
        {
            if (isOnUiThread)
            {
                InternalOperateOnSaveOrShareWindowOnUiThread(inWindowHashCode, operation);
            }
            else
            {
                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    InternalOperateOnSaveOrShareWindowOnUiThread(inWindowHashCode, operation);
                });
            }
        }

        /// <summary>
        /// The favorites callback is cleared at once, even when the close itself is still queued.
        /// </summary>
        private static void CloseSaveOrShareWindow(int inWindowHashCode, ShareApi shareApi, bool isOnUiThread = false)
        {
            OperateOnSaveOrShareWindow(inWindowHashCode, item => (item as Window)?.Close(), isOnUiThread);

            shareApi?.clearShareApiForClose();
        }

        /// <summary>
        /// inWindowHashCode identifies this view model's own window for the closes done later by
        /// the commands and ShareApi.
        /// </summary>
        public SaveOrShareViewModel(int inWindowHashCode, BrowserControl inShareBrowser, Action openSaveToFavorites)
        {
            WindowHashCode = inWindowHashCode;
            SaveToFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(SaveToFolder);
            CreateFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(CreateFolder);
            shareApi = new ShareApi(inWindowHashCode, openSaveToFavorites);
            BrowserForInitialization = inShareBrowser;
        }

        /// <summary>
        /// Opens the favorite editor with a new item filled in from the current URL and title under
        /// the given parent, then closes the share window.
        /// </summary>
        private void CreateFolder(IFavoriteItem parent)
        {
            CommandHandler.Instance.HandleCommand(
                new CommandData("showFavoriteEditor")
                {
                    ContextObject = new FavoriteEditorCommandParameters(
                        true, parent, null, true, new FavoriteItem() { Url = SourceUrl, Name = title })
                });

            CloseSaveOrShareWindow(WindowHashCode, shareApi);
        }

        /// <summary>
        /// Adds the page as a bookmark under the parent's Id. A null parent or a blank Id uses "0".
        /// For example, a parent with Id "42" stores the bookmark under "42". The share window
        /// closes afterwards.
        /// </summary>
        private void SaveToFolder(IFavoriteItem parent)
        {
            var id = "0";
            if (parent != null)
            {
                var lastChild = parent.Children.LastOrDefault();
                if (!string.IsNullOrWhiteSpace(parent.Id))
                {
                    id = parent.Id;
                }
            }
            else
            {
                FavoritesHandlerV2.Instance?.Favorites?.LastOrDefault();
            }

            FavoritesHandlerV2.Instance?.Add(id, Enums.FavoriteAssetType.Bookmark, title, SourceUrl);


            CloseSaveOrShareWindow(WindowHashCode, shareApi);
        }

        private void UpdateOnSourceUrlOrtitleChange()
        {
            // Raises the change only when both values are present: a URL that is not blank and a
            // title that is not empty.
            if ((!String.IsNullOrWhiteSpace(SourceUrl)) && (!String.IsNullOrEmpty(title)))
            {
                OnPropertyChanged(() => SaveOrSharePage);
            }
        }

        /// <summary>
        /// Returns true to block a navigation. Empty URLs and any URL outside the waol-embed: and
        /// devtools: schemes are blocked. Blocking an outside link also adjusts the position of the
        /// share window.
        /// </summary>
        public bool DisallowNavigation(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return true;
            }
            else if (url.StartsWith("waol-embed:") || url.StartsWith("devtools:"))
            {
                return false;
            }

            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                var saveOrShareWindow = (WindowManager.Instance.GetWindowByTypeName("QuavaVex.Views.SaveOrShare") as SaveOrShare);
                saveOrShareWindow?.SetWindowPosition(true, false, null);
            });

            return true;
        }

        public void SetContext(string context)
        {
            if (!String.IsNullOrEmpty(context))
            {
                var shareList = context.Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries).ToList();

                if (shareList.Count >= 2)
                {
                    // Writes the backing fields to avoid the setters' refresh, then refreshes once
                    // after both values are set.
                    _sourceUrl = shareList.First();
                    shareList.RemoveAt(0);
                    shareApi.BrowserHash = Convert.ToInt32(shareList.First());
                    shareApi.FindFavoriteInBrowser();
                    shareList.RemoveAt(0);

                    _title = String.Join(" ", shareList.ToArray());
                    UpdateOnSourceUrlOrtitleChange();
                    // Loads the page even when the title is empty, because this path does not
                    // depend on UpdateOnSourceUrlOrtitleChange.
                    QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                    {
                        var saveOrShareWindow = WindowManager.Instance.GetWindowByTypeName("QuavaVex.Views.SaveOrShare") as SaveOrShare;
                        saveOrShareWindow?.SetWindowPosition(false, true, null);
                        saveOrShareWindow?.ForceLoadUrl(SaveOrSharePage);
                    });
                }
            }
        }

        private static Logger _logger = LogManager.GetLogger("SaveOrShareViewModel");
    }
}
