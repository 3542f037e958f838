/*
 * Gives the embedded browser its zoom, editing, navigation, find-bar, drag and popup-menu
 * behaviour. When the control loads it subscribes to its parent window's Closed event and to the
 * shared browser settings, and it may register itself in a static dictionary under _lockable;
 * unloading undoes the settings subscription and the registration. A change to the zoom setting
 * goes through two dispatcher hops before SetZoomLevel applies the percentage to the browser and
 * the label. Edit and navigation calls act only while the browser reports ready, and the find bar
 * drives the browser's own find feature from the findText box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using QuavaVex.Util;
using QuavaVex.Models;
using System.Threading;
using System.ComponentModel;
using CefSharp.WinForms;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using Cursors = System.Windows.Forms.Cursors;
using System.Collections.Generic;
using CefSharp.Enums;
using CefSharp.Event;
using System.Runtime.CompilerServices;
using static QuavaVex.Util.Constants;
using System.Linq;
using QuavaVex.Events;
using CefSharp.Handler;
using System.Windows.Threading;
using RenroTix;
using QuavaVex.Properties;
using System.Windows.Controls.Primitives;

namespace QuavaVex.Controls
{
    public partial class BrowserControl : UserControl, IKeyboardHandler , INotifyPropertyChanged,
        ILifeSpanHandler, IContextMenuHandler, IRequestHandler, IDisplayHandler, IDragHandler,
        IJsDialogHandler, ILoadHandler, IResourceRequestHandler, IDisposable, IMediaAccessHandler
    {
        /// <summary>
        /// CallerMemberName fills callerMethodName with the calling member's name, so log entries
        /// show which path asked for the zoom. The percentage is read on the calling thread, and
        /// the browser call is queued to the application dispatcher.
        /// </summary>
        private void SetZoomLevel(ChromiumWebBrowser aBrowser,
            [CallerMemberName] string callerMethodName = "")
        {
            //this method would normally be called via events, which is why 
            //I am checking for null in IsBrowserInitialized
            if (aBrowser != null && aBrowser.IsBrowserInitialized)
            {
                // If GetBrowser returns null, the control logs an error and applies no zoom.
                if (aBrowser.GetBrowser() != null)
                {
                    double d = Double.NaN;
                    try
                    {
                        // Signed-out users always get 100%. For example, a signed-in user with
                        // BrowserZoom 125 gets zl = 125, the converted level is passed to the
                        // browser, and the label shows "125%".
                        long zl = 100;
                        if (Models.UserAccount.Active.IsSignedIn)
                        {
                            zl = LANRAVEXBrowserSettings.Instance.BrowserZoom;
                        }

                        // The try only covers reading the setting and queuing the work. Anything
                        // thrown inside the queued lambda happens later on the dispatcher, outside
                        // this catch.
                        Application.Current?.Dispatcher?.BeginInvoke(
                        (Action)(() =>
                        {
                            // The browser can be disposed between queuing and running. A null
                            // reference counts as disposed through "?? true".
                            if (aBrowser?.IsDisposed ?? true)
                            {
                                return;
                            }

                            // When neither zoom flag is set, the queued work does nothing, even
                            // though the setting was read.
                            if ((UseZoomSetting) || (UseMailZoomSetting))
                            {
                                aBrowser.SetZoomLevel(GetZoomLevelFromPercentage(zl));
                                if (ShowZoom)
                                {
                                    // The label shows the raw percentage, not the converted zoom
                                    // level.
                                    currentZoomDisplay.Text = zl.ToString() + "%";
                                }
                            }
                        }), null);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e,
                            "{0} -> aBrowser.ZoomLevel threw " + "setting the zoom level to: {1}",
                            callerMethodName,
                            d);
                    }
                }
                else
                {
                    _logger.Error(
                        "{0} -> aBrowser.GetBrowser() is null / not " +
                        " initialized. Cannot set cBrowser.ZoomLevel",
                        callerMethodName);
                }
            }
        }

        /// <summary>
        /// Subscribed in UserControl_Loaded and removed in UserControl_Unloaded. Only BrowserZoom
        /// changes matter, and the work is moved onto this control's dispatcher before the flags
        /// are checked.
        /// </summary>
        private void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("BrowserZoom" == e.PropertyName)
            {
                Dispatcher?.BeginInvoke( (Action)(() =>
                {
                    if ((UseZoomSetting) || (UseMailZoomSetting))
                    {
                        SetZoomLevel(_browser);
                    }
                }), null);
            }
        }
        /// <summary>
        /// The order here is: track the parent window's Closed event, set up logging, optionally
        /// forward browser events to the window or its DataContext, then subscribe to settings and
        /// register for the API under the shared lock.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetOrReplaceCloseListener();
            SetLoggerId();
            _logger.Info("BrowserControl - UserControl_Loaded. ID: {0}", GetLoggerId());

            var parentWnd = Window.GetWindow(this);
            bool isListeningToParent = false;
            if (AllowSetFocus)
            {
                // Removing before adding keeps a single subscription even when Loaded fires more
                // than once. If both the window and its DataContext implement the listener, both
                // get subscribed.
                var eventListener = parentWnd as IBrowserEventListener;
                if (eventListener != null)
                {
                    EventCallback -= eventListener.CyvinixEvent;
                    EventCallback += eventListener.CyvinixEvent;
                    isListeningToParent = true;
                }

                eventListener = parentWnd?.DataContext as IBrowserEventListener;
                if (eventListener != null)
                {
                    EventCallback -= eventListener.CyvinixEvent;
                    EventCallback += eventListener.CyvinixEvent;
                    isListeningToParent = true;
                }
            }
            
            // _lockable guards the static dictionary and the settings subscription across all
            // BrowserControl instances. UserControl_Unloaded makes the matching removals under the
            // same lock.
            lock (BrowserControl._lockable)
            {
                LANRAVEXBrowserSettings.Instance.PropertyChanged += settings_PropertyChanged;
                // The indexer assignment replaces an entry already stored under the same _uniqueId
                // instead of throwing.
                if (_apiNeeded || isListeningToParent)
                {
                    // adding myself to the dictionary of webcontrols that need to be referenced by the api. 
                    _activeBrowserCtrlForApi[this._uniqueId] = this;
                }
            }
        }
        /// <summary>
        /// Keeps _lastParentWindow as the one window whose Closed event is hooked. When the control
        /// moves to another window or loses its window, the old handler is removed first, so
        /// closing a previous window no longer triggers RequestClose. If the window is unchanged,
        /// nothing happens.
        /// </summary>
        private void SetOrReplaceCloseListener()
        {
            var parent = Window.GetWindow(this);
            if (!ReferenceEquals(_lastParentWindow, parent))
            {
                if (_lastParentWindow != null)
                {
                    _lastParentWindow.Closed -= ParentWindow_Closed;
                    _lastParentWindow = null;
                }

                if (parent != null)
                {
                    parent.Closed += ParentWindow_Closed;
                    _lastParentWindow = parent;
                }
            }
        }

        /// <summary>
        /// Drops the Closed subscription without attaching a new one, and leaves _lastParentWindow
        /// null.
        /// </summary>
        private void ParentWindowCloseCleanup()
        {
            if (_lastParentWindow != null)
            {
                _lastParentWindow.Closed -= ParentWindow_Closed;
                _lastParentWindow = null;
            }
        }
        /// <summary>
        /// Closing the hosting window closes this browser control too.
        /// </summary>
        private void ParentWindow_Closed(object sender, EventArgs e)
        {
            RequestClose(true);
        }
        /// <summary>
        /// Only the settings subscription and the API registration are undone here. The parent
        /// window's Closed handler and EventCallback subscriptions remain. Remove on a key that
        /// isn't present just returns false.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            lock (BrowserControl._lockable)
            {
                LANRAVEXBrowserSettings.Instance.PropertyChanged -= settings_PropertyChanged;
                _activeBrowserCtrlForApi.Remove(this._uniqueId); //removing from the list of BrowserControls.
            }
        }

        /// <summary>
        /// Moves keyboard focus into the embedded browser whenever the WPF control itself receives
        /// focus.
        /// </summary>
        private void UserControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            System.Windows.FrameworkElement sendElement = null;
            string elementName = string.Empty;
            if ((null != e) && (null != e.NewFocus))
            {
                sendElement = e.NewFocus as System.Windows.FrameworkElement;
            }
            if (null != sendElement)
            {
                elementName = sendElement.Name;
            }
            if (null != e) elementName = ((System.Windows.FrameworkElement)e.NewFocus)?.Name;
            var browser = GetIWebBrowser();
            // Focus landing on findText is left alone so typing a search term isn't pulled into
            // the page. Inactive windows are skipped so that a background window doesn't take
            // focus.
            if (browser != null && elementName != "findText" &&
                WindowManager.Instance.IsActiveWindow(Window.GetWindow(this)) &&
                !_browser.Focused)
            {
                _logger.Info("Focusing - UserControl_GotKeyboardFocus so sending focus onto the browser. ID: {0}", GetLoggerId());
                _browser.Focus();
            }
        }

        /// <summary>
        /// Wheel zoom is throttled to one step per 500 ms, whatever the size of delta. For example,
        /// ticks at 0, 100 and 600 ms give a zoom at 0 and at 600 only. A delta of 0 within the
        /// window still restarts the timer.
        /// </summary>
        public void ScrollWheel(int delta)
        {
            if (DateTime.Now - _lastWheelTime > TimeSpan.FromMilliseconds(500))
            {
                if (delta > 0)
                {
                    ZoomIn();
                }
                else if (delta < 0)
                {
                    ZoomOut();
                }
                _lastWheelTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Runs the action inline on the UI thread; otherwise it is queued at the given priority.
        /// Once the dispatcher has begun shutting down, the action is dropped without notice.
        /// </summary>
        public void UiThreadRunAsync(System.Action action,
            DispatcherPriority priority = DispatcherPriority.DataBind)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(action, priority);
            }
        }

        public void SetDragHandler(IDragHandler handler)
        {
            if (null != _browser)
            {
                _browser.DragHandler = handler;
            }
        }

        /// <summary>
        /// The object is registered for synchronous binding, since the isAsync argument is false.
        /// </summary>
        public void RegisterJsObject(string name, object toRegister)
        {
            _browser?.JavascriptObjectRepository.Register(name, toRegister, false);
        }
        /// <summary>
        /// GoBack, GoForward, DoStop and the edit commands below are no-ops until the browser
        /// exists and BrowserIsReady returns true.
        /// </summary>
        public void GoBack()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Back();
            }
        }
        public ICommand BackCommand { get; private set; }

        public void GoForward()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Forward();
            }
        }

        public void DoStop()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Stop();
            }
        }
        public ICommand ForwardCommand { get; private set; }
        public ICommand ReloadCommand { get; private set; }

        /// <summary>
        /// This is the default paste, used by Paste when no PasteOverride is set.
        /// </summary>
        public void BrowserPaste()
        {
            if (BrowserIsReady())
            {
                _browser.Paste();
            }
        }

        /// <summary>
        /// When PasteOverride is set, it fully replaces the browser's paste; the browser is not
        /// asked to paste as well.
        /// </summary>
        public void Paste()
        {
            if (null != PasteOverride)
            {
                PasteOverride();
            }
            else
            {
                BrowserPaste();
            }
        }

        public Action PasteOverride { get; set; }
        public ICommand PasteCommand { get; private set; }
        public void Cut()
        {
            if (_browser != null && BrowserIsReady())
            {
                //Clipboard fails to update.   Sleeping the thread to help copy occur.
                Thread.Sleep(1);
                _browser.Cut();
            }
        }
        public ICommand CutCommand { get; private set; }
        public void Copy()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Copy();
            }
        }
        public ICommand CopyCommand { get; private set; }
        public void Undo()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Undo();
            }
        }
        public ICommand UndoCommand { get; private set; }
        public void Redo()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.Redo();
            }
        }
        public ICommand RedoCommand { get; private set; }
        public void SelectAll()
        {
            if (_browser != null && BrowserIsReady())
            {
                _browser.SelectAll();
            }
        }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand AddToFavoritesCommand { get; private set; }

        /// <summary>
        /// Shows the status bar area and the find bar, then focuses findText.
        /// UserControl_GotKeyboardFocus does not redirect that focus back to the browser.
        /// </summary>
        public void StartFindAction()
        {
            statusBarGrid.Visibility = Visibility.Visible;
            findBar.Visibility = Visibility.Visible;
            findText.Focus();

        }
        private void findNext_Click(object sender, RoutedEventArgs e)
        {
            FindNextAction();
        }

        /// <summary>
        /// The arguments are identifier 0, forward true, matchCase false and findNext true, so the
        /// search steps to the next match of the current search. Empty or whitespace-only text is
        /// ignored.
        /// </summary>
        public void FindNextAction()
        {
            try
            {
                if ((_browser != null) && (!string.IsNullOrWhiteSpace(findText.Text)))
                {
                    _browser.Find(0, findText.Text, true, false, true);
                }
            }
            catch (Exception aException)
            {
                _logger.Error(aException, "Error while doing find next.");
            }
        }

        private void findPrevious_Click(object sender, RoutedEventArgs e)
        {
            FindPreviousAction();
        }

        /// <summary>
        /// Same as FindNextAction except forward is false, so the search moves backwards through
        /// the matches.
        /// </summary>
        public void FindPreviousAction()
        {
            try
            {
                if ((_browser != null) && (!string.IsNullOrWhiteSpace(findText.Text)))
                {
                    _browser.Find(0, findText.Text, false, false, true);
                }
            }
            catch (Exception aException)
            {
                _logger.Error(aException, "Error while doing find previous.");
            }
        }

        private void findClose_Click(object sender, RoutedEventArgs e)
        {
            StopFindAction();
        }

        /// <summary>
        /// StopFinding(true) clears the highlighted match. Only the find bar is collapsed;
        /// statusBarGrid keeps the visibility set by StartFindAction. Without a browser, the bar
        /// stays visible.
        /// </summary>
        public void StopFindAction()
        {
            try
            {
                if (_browser != null)
                {
                    _browser.StopFinding(true);
                    findBar.Visibility = System.Windows.Visibility.Collapsed;

                }
            }
            catch (Exception aException)
            {
                _logger.Error(aException, "Error while doing stop find.");
            }
        }
        /// <summary>
        /// Searches as the user types. findNext is false, so each edit starts a fresh search
        /// instead of stepping. Clearing the box stops the search and removes the highlights.
        /// </summary>
        private void findText_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(findText.Text))
                {
                    _browser.StopFinding(true);
                }
                else
                {
                    _browser?.Find(0, findText.Text, true, false, false);
                }
            }
            catch (Exception aException)
            {
                _logger.Error(aException, "Error while doing find text change.");
            }
        }

        /// <summary>
        /// Returning true cancels the drag in CefSharp. Drops into the page are therefore refused
        /// unless _allowBrowserDrop is set. The flag is copied under its lock so this read stays
        /// consistent with writers that hold the same lock.
        /// </summary>
        public bool OnDragEnter(IWebBrowser browserControl, IBrowser browser,
            IDragData dragData, DragOperationsMask mask)
        {
            bool localAllowBrowserDrop = false;
            lock (_allowBrowserDropLock)
            {
                localAllowBrowserDrop = _allowBrowserDrop;
            }
            return !localAllowBrowserDrop;
        }

        void IDragHandler.OnDraggableRegionsChanged(IWebBrowser browserControl,
            IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {
        }
        public ICommand UnblockPopupCommand { get; set; }
        public ICommand AllowPopupFromDomainCommand { get; set; }
        public ICommand BlockPopupFromDomainCommand { get; set; }
        public ICommand OpenPopupSettingsCommand { get; set; }

        // event handlers
        private void popupContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Rebuilds the blocked-popup submenu each time the menu opens, so it reflects the
            // current _blockedPopups list.
            var parent = CurrentDomain;

            // The list is enumerated under its own lock, so other code that locks the same list
            // cannot change it during the loop.
            lock (_blockedPopups)
            {
                blockedPopupMenus.Items.Clear();
                var template = new Style(typeof(MenuItem), (Style)FindResource("MenuItemControlTemplate_Reduced"));
                if (0 < _blockedPopups.Count)
                {
                    foreach (BrowserPopUpInfo url in _blockedPopups)
                    {
                        // Each entry passes its BrowserPopUpInfo as the command parameter, so
                        // UnblockPopupCommand knows which popup to open.
                        var menuItem = new MenuItem
                        {
                            Style = template,
                            Header = url.Url,
                            MaxWidth = 240,
                            Command = UnblockPopupCommand,
                            CommandParameter = url
                        };
                        blockedPopupMenus.Items.Add(menuItem);
                    }
                }
                else
                {
                    // An empty list shows a single disabled placeholder item instead of an empty
                    // submenu.
                    blockedPopupMenus.Items.Add(new MenuItem
                    {
                        Style = template,
                        Header = Properties.Resources.PopupNoneBlocked,
                        MaxWidth = 240,
                        IsEnabled = false
                    });
                }
            }

            allowPopupFromDomain.Header = string.Format(Properties.Resources.PopupAllowDomain, parent);
            blockPopupFromDomain.Header = string.Format(Properties.Resources.PopupBlockDomain, parent);

            // Only in the onlyListed popup mode is either domain item shown, and then exactly one
            // of them: "allow" when the current domain isn't allowed, "block" when it is. In every
            // other mode both are collapsed.
            allowPopupFromDomain.Visibility = !IsDomainPopupAllowed(parent) && LANRAVEXBrowserSettings.Instance.AllowPopups == (long)LANRAVEXBrowserSettings.BrowserAllowPopups.onlyListed
                ? Visibility.Visible : Visibility.Collapsed;
            blockPopupFromDomain.Visibility = IsDomainPopupAllowed(parent) && LANRAVEXBrowserSettings.Instance.AllowPopups == (long)LANRAVEXBrowserSettings.BrowserAllowPopups.onlyListed
                ? Visibility.Visible : Visibility.Collapsed;

            allowPopupFromDomain.Command = AllowPopupFromDomainCommand;
            blockPopupFromDomain.Command = BlockPopupFromDomainCommand;
            openSettings.Command = OpenPopupSettingsCommand;
        }

        /// <summary>
        /// Opens the button's own context menu above the button, as if it had been right-clicked.
        /// </summary>
        private void PopUpButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button?.ContextMenu != null)
            {
                button.ContextMenu.IsEnabled = true;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Top;
                button.ContextMenu.IsOpen = true;
            }           
        }

        /// <summary>
        /// The toolbar buttons zoom one step per click, with no throttle like the one in
        /// ScrollWheel.
        /// </summary>
        private void ZoomPlus_Click(object sender, RoutedEventArgs e)
        {
            ZoomIn();
        }

        private void ZoomMinus_Click(object sender, RoutedEventArgs e)
        {
            ZoomOut();
        }
    }
}
