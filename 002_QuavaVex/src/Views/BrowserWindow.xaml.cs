/*
 * Tabbed browser window that sends navigation, printing, zoom, find and dev tools to whichever
 * BrowserControl is current, while the tab models live in a BrowserWindowViewModel data context.
 * CurrentBrowserControl and BrowserControlByTarget find that control in one of two ways, chosen by
 * the "OwnedPopups" preference: from the tab models, or by searching the visual tree. Each tab's
 * Grid_Loaded puts the model's control into the tab content. NavigateTo calls made before the
 * first render are queued in _onFirstContentRender, and TabbedBrowser_ContentRendered replays
 * them. Closing asks for confirmation when there are several tabs, and the last window to close
 * runs the cookie cleaner. The static ReloadBrowsers reopens a window for each saved browser index
 * that is not already open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Compression;
using System.Windows.Controls;

using System.Data.Linq;

using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.ViewModels;
using QuavaVex.ExtensionMethods;
using System.Web;
using CefSharp;
using CefSharp.WinForms;

using QuavaVex.Controls;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json.Linq;
using NLog;

namespace QuavaVex.Views
{
	/// <summary>
	/// Interaction logic for BrowserWindow.xaml
	/// </summary>
	public partial class BrowserWindow : WindowWithFavorites,
										 ILanravexBrowser,
										 IBrowserControlContainer,
										 IDevTools,
										 ICloseHandler,
										 IBrowserNavigator,
										 IView,
										 ICanPrint,
										 IActivateMdiChild,
										 IAdjustOnMoveOrSize,
										 IZoomHandler,
										 IFindInterface
	{
		private static NLog.Logger _logger = NLog.LogManager.GetLogger("BrowserWindow");
		/// <summary>
		/// Identifies which saved tab set this window owns; ReloadBrowsers compares it against the
		/// saved indexes so it does not open a window twice.
		/// </summary>
		private long _browserIndex;
		private bool _contentRendered;
		/// <summary>
		/// Multicast delegate; each NavigateTo before the first render appends one LoadTab call,
		/// and they run in the order they were added.
		/// </summary>
		private Action _onFirstContentRender;
		/// <summary>
		/// Shared by every BrowserWindow: raised in InternalInitBrowserWindow and lowered in
		/// TabbedBrowser_Closed, so it reaches zero when the last window closes.
		/// </summary>
		static private int _browserWindowCount = 0;

		/// <summary>
		/// Seeded once per process from DateUtil.ToJavaTime of the start time; each parameterless
		/// construction takes the next value, so those windows get distinct indexes.
		/// </summary>
		static private long _nextIndex = DateUtil.ToJavaTime(DateTime.Now);

		public override bool LoadWindowPosition()
		{			
			// Height 1 and width .9, with every edge NaN, are handed to the base as this window's
			// default position.
			return base.LoadWindowPosition(new WindowPosition() { height = 1, width = .9, left = double.NaN, top = double.NaN, right = double.NaN, bottom = double.NaN });
		}

		/// <summary>
		/// Both constructors come here; the window count goes up before InitializeComponent, and
		/// the view model wiring happens only if the resulting DataContext is a
		/// BrowserWindowViewModel.
		/// </summary>
		private void InternalInitBrowserWindow(long inBrowserIndex, bool LoadSavedTabs = false){

			_browserWindowCount++;
			InitializeComponent();
			// The XAML compiler attaches no handler named on an element of this assembly's own types.
			Loaded += TabbedBrowser_Loaded;
			Unloaded += TabbedBrowser_Unloaded;
			Closed += TabbedBrowser_Closed;
			ContentRendered += TabbedBrowser_ContentRendered;
			BrowserTabs.SelectionChanged += BrowserTabs_SelectionChanged;

			BrowserWindowViewModel viewModel = this.DataContext as BrowserWindowViewModel;
			if(viewModel != null)
			{
				viewModel.FavIconFromBrowserControl += CurrentBrowserFavIcon;
				// The chained assignment gives the field and the view model the same index, which
				// later ties saved tabs and OpenedTabTracker to this window.
				viewModel.OpenedBrowserIndex = _browserIndex = inBrowserIndex;
				viewModel.WindowHashCode = GetHashCode();

				if (LoadSavedTabs) {
					viewModel.LoadSavedTabs(inBrowserIndex);
				}
			}

		}
		//
		// the default browserIndex.  For anything besides the first instance of
		// the browser, this should never be used.
		//
		// For the first instance, this is the only reasonable index without trying
		// to go through the saved list to match up what's already opened
		//
		public BrowserWindow()
		{
			// Post-increment: the first window takes the seed value and the next one takes seed +
			// 1.
			InternalInitBrowserWindow(_nextIndex++);
		}

		//
		// With a unique tab index, check the saved tabs for that index and load that --
		// work from there. Both to generate a new index for new tabs, and to create
		// a set of opened tabs from the saved index
		//
		public BrowserWindow(long browserIndex) {
			// Reuses an existing saved index and asks the view model to restore the tabs stored
			// under it.
			InternalInitBrowserWindow(browserIndex,true);
		}

		/// <summary>
		/// With OwnedPopups true, the selected tab's model supplies the control; with no selection
		/// it uses the first model, or null when Browsers is empty. If the selection is not a
		/// BrowserInfoModel, or there are no view model Browsers, it falls through to a lookup by
		/// the selected tab's Target.
		/// </summary>
		private BrowserControl CurrentBrowserControl()
		{
			string target;

			//
			// If we are going to treat each popup as a separate browser window, then
			// we won't bother searching.  Return whatever we like, turns out
			//
			if( PrefCache.Instance.GetPref("OwnedPopups", true, true) == true)
			{
				if( BrowserTabs.SelectedIndex >= 0)
				{
					BrowserInfoModel model = BrowserTabs.SelectedItem as BrowserInfoModel;
					if (model != null)
                	{
						return model.BrowserCtrl;
                	}
				}
				else
				{
					BrowserWindowViewModel windowViewModel = this.DataContext as BrowserWindowViewModel;
					if((windowViewModel != null) && (windowViewModel.Browsers != null))
					{
						BrowserInfoModel model = windowViewModel.Browsers.FirstOrDefault();
						if(model == null)
						{
							return null;
						}
						else
						{
							return model.BrowserCtrl;
						}
					}
				}
			}

			target = null;
			if (BrowserTabs.SelectedItem is BrowserInfoModel)
			{

				target = (BrowserTabs.SelectedItem as BrowserInfoModel).Target;
			}

			return BrowserControlByTarget(target);
		}

		/// <summary>
		/// Used as the view model's FavIconFromBrowserControl callback; favIconUrl is set to ""
		/// first so callers get a non-null value even when no control resolves and the path is
		/// null.
		/// </summary>
		public string CurrentBrowserFavIcon(out string favIconUrl)
		{
			string favIconPath = null;
			BrowserControl  control = CurrentBrowserControl();

			favIconUrl = "";
			if(control != null)
			{
				favIconPath = FavIconHandler.Instance.GetTargetFavIconPathForPage(control.PageIconID, out favIconUrl);
			}
			return favIconPath;
		}
		/// <summary>
		/// With OwnedPopups, a non-empty target returns the first model whose Target matches
		/// exactly, and an empty target returns the selected tab's control. Otherwise it walks the
		/// BrowserControl visual children: a target matches on TargetName, and an empty target
		/// takes the first visible control. Every miss is logged and returns null.
		/// </summary>
		private BrowserControl BrowserControlByTarget(string target)
		{
			//
			// If each tab gets a window of its own, then just return
			// the pertinent browser control
			//
			// Note that even though each "popup" is its own instance
			// with its own window, we can still leave things here as
			// they are - worst case is that we spend an extra cycle
			// like this if the controls don't happen to line up
			//
			if( PrefCache.Instance.GetPref("OwnedPopups", true, true) == true)
			{
				if(!string.IsNullOrEmpty(target))
				{
					//Newly created tabs wont have matching target, GetCurrentURL will empty target on selection changed
					BrowserWindowViewModel windowViewModel = this.DataContext as BrowserWindowViewModel;
					if((windowViewModel != null) && (windowViewModel.Browsers != null))
					{
						foreach (BrowserInfoModel model in windowViewModel.Browsers)
						{
							if (target == model.Target)
							{
								return model.BrowserCtrl;
							}
						}
					}
				}
				else
				{	//Find active tab if target passed in is null
					if (BrowserTabs.SelectedItem is BrowserInfoModel)
					{
						return (BrowserTabs.SelectedItem as BrowserInfoModel).BrowserCtrl;
					}
				}
			}
			else
			{
				//
				// Otherwise there's some serious tracking to do in order
				// to make sure we get the ones with "window.open()" and
				// "JavaScript:window.close()"
				//
				foreach (BrowserControl control in this.FindVisualChildren<BrowserControl>())
				{
					if(!string.IsNullOrEmpty(target))
					{
						// A named match is returned even when that control is hidden; visibility
						// is checked only when no target is given.
						if (target != control.TargetName)
							continue;
						else
							return control;
					}
					// this control is visible and doesn't have a name, so it is the one we need to retrieve
					else if(control.IsVisible)
					{
						return control;
					}
				}
			}
			_logger.Info("CurrentBrowserControl failed to find the control.  BrowserTabs.SelectedIndex: {0}  Target: {1}", BrowserTabs.SelectedIndex, target != null ? target : "" );
			return null;			
		}


		/// <summary>
		/// Activate the tab with the given browser
		/// </summary>
		/// <param name="cBrowser"></param>
		public void ActivateTabFor(IWinFormsWebBrowser cBrowser)
		{
			// Compares each model's ChromiumBrowser by reference and selects the first match,
			// which relies on tab positions lining up with viewModel.Browsers; it does nothing
			// when nothing matches.
			BrowserWindowViewModel viewModel = this.DataContext as BrowserWindowViewModel;
			if((viewModel != null) && (viewModel.Browsers != null))
			{
				for (int i = 0; i < viewModel.Browsers.Count; i++)
				{
					if (viewModel.Browsers[i].BrowserCtrl.ChromiumBrowser == cBrowser)
					{
						BrowserTabs.SelectedIndex = i;
						break;
					}
				}
			}
		}

		public void SetUrl(string url)
		{
			// With no tabs there is no control to retarget, so a new navigation creates one;
			// otherwise the URL goes to the current control, and it is dropped if none resolves.
			if (BrowserTabs.Items.Count <= 0)
			{
				NavigateTo(false, url, "");
			}
			else
			{
				BrowserControl control = CurrentBrowserControl();

				if(control != null)
				{
					control.Address = url;
				}				
			}
		}

		public bool OnContentRequestsClose(string targetName)
		{
			ITabs model = this.DataContext as ITabs;
			if(model != null)
			{
				// Tab removal is left to ITabs; when the DataContext is not ITabs the close is
				// simply allowed.
				return model.RemoveTab(targetName);
			}
			return true;
		}

		public BrowserControl GetBrowserControl(int index)
		{
			if (BrowserTabs.SelectedIndex != index)
			{
				_logger.Debug("GetBrowserControl( {0} ), but selectedindex = {1}", index, BrowserTabs.SelectedIndex );
			}

			BrowserControl control = null;
			BrowserWindowViewModel viewModel = this.DataContext as BrowserWindowViewModel;
			// The index selects from view model Browsers and is range-checked; a bad index or a
			// missing view model falls back to the current control, whatever is selected.
			if ((viewModel != null) && (viewModel.Browsers != null) && (index >= 0) && (index < viewModel.Browsers.Count))
			{
				control = viewModel.Browsers[index].BrowserCtrl;
			}
			else
			{
				control = GetBrowserControl();
			}
			return control;
		}

		public void ShowDevTools()
		{
			BrowserControl control = CurrentBrowserControl();
			if (control != null)
			{
				control.OpenDevTools();
			}
		}

		public BrowserControl GetBrowserControl()
		{
			return CurrentBrowserControl();
		}

		public bool IsLoading()
		{
			BrowserControl control = CurrentBrowserControl();
			if(control == null)
			{
				// With no resolvable control this reports true, so callers treat the window as
				// still loading.
				return true;
			}
			return control.ChromiumBrowser.IsLoading;
		}

		public bool SupportsTabs()
		{
			return true;
		}

		public void PrintWindow()
		{
			ChromiumWebBrowser chromiumBrowser;

			BrowserControl browserCtrl = CurrentBrowserControl();
			if(browserCtrl == null)
			{
				return;
			}

			chromiumBrowser = browserCtrl.ChromiumBrowser;
			if(chromiumBrowser == null)
			{				
				return;
			}

			chromiumBrowser.Print();
		}

		public void PrintPreview()
		{
			BrowserControl browserCtrl;

			
			browserCtrl = CurrentBrowserControl();
			// Preview needs a live browser; without a control or its browser it quietly does
			// nothing.
			if((browserCtrl == null) || (browserCtrl.GetBrowser() == null))
			{				
				return;
			}

			// A PDF is previewed from its Address as a PDF source; any other content uses the
			// browser-rendered preview. Both take the control's Title.
			if(browserCtrl?.ContentType == "application/pdf")
			{
				CommandHandler.Instance.HandleCommand(new PrintPreviewCommand(
					new PrintPreviewParameters
					{
						BrowserHost = browserCtrl.Browser,
						Type = PrintPreviewParameters.ContentType.PDF,
						Title = browserCtrl.Title,
						Pdf = browserCtrl.Address
					}), null);
			}
			else
			{
				CommandHandler.Instance.HandleCommand(new PrintPreviewCommand(
					new PrintPreviewParameters
					{
						BrowserHost = browserCtrl.Browser,
						Type = PrintPreviewParameters.ContentType.Browser,
						Title = browserCtrl.Title,
					}), null);
			}
		}

		public bool CanPreviewPrint
        {
            get
            {
                return true;
            }
        }

		/// <summary>
		/// Selects the tab only when activate is true. Otherwise, with more than one tab and a
		/// valid tabIndex, it briefly selects the tab and forces a layout pass so the tab's content
		/// gets created, then restores the selection. Example: tab 0 selected, new tab 2, activate
		/// false: ActivateTab(wasNewTab, 0), select 2, layout, select 0.
		/// </summary>
		private void LoadTab(bool wasNewTab, int tabIndex, bool activate = true)
		{
			int origIndex = BrowserTabs.SelectedIndex;
			var activeIndex = (activate) ? tabIndex : origIndex; //If not activating tab we still have to select it in order to load it
			BrowserWindowViewModel viewModel = this.DataContext as BrowserWindowViewModel;
			if(viewModel != null)
			{
				viewModel.ActivateTab(wasNewTab, activeIndex);
				if((!activate) && (viewModel.Browsers != null) && (viewModel.Browsers.Count > 1)
					&& (tabIndex < viewModel.Browsers.Count) && (tabIndex >= 0))
					{
						BrowserTabs.SelectedIndex = tabIndex;
						BrowserTabs.UpdateLayout();
						BrowserTabs.SelectedIndex = origIndex;
					}
			}
		}

		/// <summary>
		/// "action:" URLs go straight to the current control and stay in the selected tab; without
		/// a control the owner opens the home page instead. All other URLs blank the current
		/// address and let the owner choose the tab. destinationTab stays -1 when there is no owner
		/// for a normal URL.
		/// </summary>
		public int NavigateTo(bool newTab, string inUrl, string target = null, CommandData.activateEnum activateTab = CommandData.activateEnum.Default)
		{
			int destinationTab = -1;
			IBrowserNavigator owner = this.DataContext as IBrowserNavigator;

			if(inUrl.StartsWith("action:"))
			{
				BrowserControl control = CurrentBrowserControl();
				if(control != null)
				{
					control.Address = inUrl;
					destinationTab = BrowserTabs.SelectedIndex;
				}
				else if(owner != null)
				{
					destinationTab = owner.NavigateTo(newTab, LANRAVEXBrowserSettings.Instance.HomePage, target);
				}
			}
			else if(owner != null)
			{

				BrowserControl control = CurrentBrowserControl();
				if(control != null)
				{
					control.Address = string.Empty;
				}
				destinationTab = owner.NavigateTo(newTab, inUrl, target);
			}

			BrowserWindowViewModel viewModel = this.DataContext as BrowserWindowViewModel;
			// we will "activate" a tab if the user or pref says tabs get immediate focus
			var activate = (activateTab == CommandData.activateEnum.Activate) || ((activateTab == CommandData.activateEnum.Default) && LANRAVEXBrowserSettings.Instance.ActivateNewTab);
			// wants activation, or no tab browsers to mess with, or there's only one tab browsers, or there are multiple tabbed browsers but we would activate our target browser anyway
			if (activate || (viewModel == null) || (viewModel.Browsers == null) || (viewModel.Browsers.Count == 1) || (BrowserTabs.SelectedIndex == destinationTab))
			{
				// The window is already visible, so if it is the active window, then we don't
				// need to do anything.  However, if it is visible but not active, then we
				// really should activate it.
				//
				// If it is not visible (eg. canceled) then don't activate
				if(Visibility == Visibility.Visible)
				{
					if(!WindowManager.Instance.IsActiveWindow(this))
					{
						WindowManager.Instance.ActivateWindow(this);
					}
				}
			}
			if (_contentRendered)
			{
				LoadTab(newTab, destinationTab, activate);
			}
			else
			{
				// Queued loads always activate, whatever activate was computed here, and they
				// capture this call's newTab and destinationTab.
				_onFirstContentRender += () => LoadTab(newTab, destinationTab, true);
			}
			return destinationTab;
		}

		public bool OnWindowClosing(bool force)
		{
			bool result = false;

			_logger.Warn("Start OnWindowClosing for BrowserWindow: {0}.", GetHashCode());

			BrowserWindowViewModel windowViewModel = this.DataContext as BrowserWindowViewModel;
			if(windowViewModel != null)
			{
				// Unsubscribes first so the view model stops calling back into a closing window,
				// even if tab removal then fails.
				windowViewModel.FavIconFromBrowserControl -= CurrentBrowserFavIcon;
			}

			BrowserInfoModel.DropBrowser(this);
			ITabs model = this.DataContext as ITabs;
			if(model != null)
			{
				result = model.RemoveAllTabs();
			}
			else
			{
				result = true;
			}

			// Published whatever the removal result, so listeners clear their current-page state
			// even when the close is refused.
			GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(PageCurrentUrlInfo.NotAPage );

			if(result == true)
			{
				_logger.Warn("End OnWindowClosing for BrowserWindow: {0}.", GetHashCode());
			}

			return result;
		}


		public void GoHome()
		{
			SetUrl(LANRAVEXBrowserSettings.Instance.HomePage);
		}

		private void StartClosing()
		{
			Close();
		}

		/// <summary>
		/// Subscribes on every Loaded and unsubscribes on Unloaded; keeping the pair matched avoids
		/// duplicate handlers when Loaded fires again.
		/// </summary>
		private void TabbedBrowser_Loaded(object sender, RoutedEventArgs e)
		{
			//
			// If we are the kind of browser that confirms the close of
			// multiple tabs, we need to know about pending close of our
			// main window for the app.
			//
			if (DataContext is ICloseRequestor)
			{
				(DataContext as ICloseRequestor).OnMustClose += StartClosing;
			}
			if(DataContext is ITabs)
			{
                ((ITabs)DataContext).OnTabClosing += this.TabClosing;
			}
		}

		private void TabbedBrowser_Unloaded(object sender, RoutedEventArgs e)
		{
			if (DataContext is ICloseRequestor)
			{
				(DataContext as ICloseRequestor).OnMustClose -= StartClosing;
			}
			if(DataContext is ITabs)
			{
                ((ITabs) DataContext).OnTabClosing -= this.TabClosing;
			}
		}

		/// <summary>
		/// Drops the target's record first, then closes its control (if one resolves) with force
		/// after adding its title and address to the jump list.
		/// </summary>
		private void TabClosing(object sender, string target)
		{
			BrowserInfoModel.DropBrowserTarget(target);

			BrowserControl control = BrowserControlByTarget(target);
			if(control != null)
			{
				JumpListHandler.AddClosedTabToJumpList( control.Title, control.Address);
				control.RequestClose(true);
			}
		}

		public override void OnActiveChildChanged(bool isActive)
		{
			_logger.Debug("OnActiveChildChanged");

			base.OnActiveChildChanged(isActive);

			// Now gain focus on the top level window
			if(isActive)
			{
				BrowserControl control = CurrentBrowserControl();
				if(control != null)
				{
					_logger.Debug("Setting focus to browser control");
					// iconUrl stays empty unless the window's DataContext is itself a
					// BrowserInfoModel.
					BrowserInfoModel model = this.DataContext as BrowserInfoModel;
					string iconUrl="";

					if(model != null)
					{
						iconUrl = model.FavIconUrl;
					}
					GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(new PageCurrentUrlInfo(control.CurrentAddress, control.IsSecure(), control.Title, iconUrl));

					control.Focus();
				}
			}
		}

		public override void OnAppActiveChanged(bool isAppActive, bool isActiveChild)
		{
			base.OnAppActiveChanged(isAppActive, isActiveChild);
		}

		/// <summary>
		/// Every tab switch publishes the new control's address, security, title and back, forward
		/// and loading states, so listeners follow the selected tab.
		/// </summary>
		private void BrowserTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NonReloadingTabControl   tab = sender as NonReloadingTabControl;
			if(tab != null)
			{
				_logger.Info("ActiveBrowserIndex set -> _activeBrowserIndex: {0}", tab.SelectedIndex);

				BrowserControl control = CurrentBrowserControl();
				if(control != null)
				{
					BrowserInfoModel model = this.DataContext as BrowserInfoModel;
					string iconUrl="";

					if(model != null)
					{
						iconUrl = model.FavIconUrl;
					}

					GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(new PageCurrentUrlInfo(control.CurrentAddress, control.IsSecure(), control.Title, iconUrl));
					GlobalEventHandler.Instance.GetEvent<NavigationStatesChangedEvent>().Publish(new NavigationStates()
						{
							CanGoBack = control.CanGoBack,
							CanGoForward = control.CanGoForward,
							IsLoading = control.IsLoading
						});
				}
			}
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
			Grid grid = sender as Grid;
			// Only a grid with no children gets a browser, so later Loaded events for the same tab
			// keep the control it already has.
			if((grid != null) && (grid.Children.Count == 0))
			{
				BrowserInfoModel model = grid.DataContext as BrowserInfoModel;
				if(model != null)
				{
					BrowserControl browser = null;
					// With OwnedPopups the model's own control is reused; otherwise a fully
					// featured control is created fresh and bound to the model.
					if( PrefCache.Instance.GetPref("OwnedPopups", true, true) == true)
					{
						//
						// If we are going to display each popup as a different
						// browser instance, then we need to make sure that the
						// one that was generated matches this model
						//
						browser = model.BrowserCtrl;
					}
					else
					{
						//
						// Otherwise they will all be owned. Just crank them out as demanded,
						// so the one on the front is the active control.
						//
						browser = new BrowserControl()
						{
							APINeeded = true,
							CanNavigate = true,
							UseZoomSetting = true,
							AllowZooming = true,
							ShowZoom = true,
							AllowJsDialogs = true,
							AllowDownloads = true,
							AllowSetFocus = true,
							CanShowStatusText = true,
							ShowStatusText = true,
							ShowNotifications = true,
							CheckForPhishing = true,
							DownloadFavIcon = true,
							AllowBrowserDrop = true,
							ShowPopupUi = true,
							AllowTabNavigationToExit = false
						};
						model.SetBindingsForBrowserControl(browser);
						if(LANRAVEXBrowserSettings.Instance.ActivateNewTab == true)
						{
							browser.Focus();
						}
					}
					//
					// Setting grid.Children.Add(browser) seems to cause some weirdness when there
					// are multiple tabs and each tab is async adding the browser control.  Play safe
					// by wrapping this in try { } catch { }.
					//
					try
					{	
						//Its possible to have two grid parents, this has occured when many tabs are loading on startup/crash
						Grid parentGrid = browser.Parent as Grid;
						//If this happens we need to remove from the original parent first
						if( parentGrid != null)
						{
							//Remove from other grid before adding to this new one
							_logger.Error("Attempting to reparent a browser control.");
							// A WPF element can have only one parent, so it is detached from the
							// old grid before being added here.
							parentGrid.Children.Remove(browser);
						}
						grid.Children.Add(browser);
						// The address is set only when it differs from the model's Url, so
						// reattaching a control does not reload its page.
						if(browser.CurrentAddress != model.Url)
						{
							browser.Address = model.Url;
						}
					}
					catch(Exception ex)
					{
						_logger.Error(ex,"Exception while parenting browser control.");
					}
				}
			}
		}

		private void TabbedBrowser_Closed(object sender, EventArgs e)
		{
			// Only when the last BrowserWindow closes and AllowCookies is 1 does every cookie in
			// the global CefSharp cookie manager get visited by a CookieCleaner.
			_browserWindowCount--;
			if( (_browserWindowCount <= 0) && (LANRAVEXBrowserSettings.Instance.AllowCookies == 1) ) {
  			       CookieCleaner cookieCleaner = new CookieCleaner(null);

			    if(cookieCleaner != null) {
				   var cookieManager = CefSharp.Cef.GetGlobalCookieManager();
					cookieManager.VisitAllCookies(cookieCleaner);
			   }
			}
		}
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// The close goes ahead with no prompt when all windows are closing,
			// CloseTabsWithoutPrompt is non-zero, or at most one tab is open; otherwise only OK in
			// the message continues it.
			if (WindowManager.Instance.AllWindowsClosing || LANRAVEXBrowserSettings.Instance.CloseTabsWithoutPrompt != 0 ||
				(BrowserTabs.Items.Count <= 1) ||
				(DialogHandler.ShowLanravexMessage(Properties.Resources.TabbedBrowserCloseTitle,
							Properties.Resources.TabbedBrowserCloseMessage, "",
							false, true, "", "", "", "",false,null) == MessageBoxEx.SelectedButton.OK))
			{
				base.OnClosing(e);
				// Lets OpenedTabTracker know that this browser index has closed.
				OpenedTabTracker.CloseFromBrowser(_browserIndex);
				return;
			}
			e.Cancel = true;
		}

		/// <summary>
		/// After the application launches, we'll wait until we've finished processing all
		/// of the other tabs before we start launching things here. That happens to be
		/// a good place to track this, I think.
		/// </summary>
		public static void LaunchDeferredBrowserPages(bool goingOffiline = false)
		{
			// Queued on the dispatcher so it runs after the work already pending; deferred popups
			// open first, then the offline deferral is set when going offline.
			Application.Current.Dispatcher.BeginInvoke((Action)(() =>
			{
				BrowserControl.OpenDeferredPopups();
				if (goingOffiline) BrowserControl.OfflineSetDeferral();
			}));
		}

		public static void ReloadBrowsers()
		{
			// Runs only after sign-on is complete and the account is web ready; the work itself is
			// queued on the dispatcher.
			if (Application.Current != null && UserAccount.Active.IsSignonComplete && UserAccount.Active.IsWebReady)
			{
				Application.Current.Dispatcher.BeginInvoke((Action)(() =>
				{
					Boolean reopened = false;

					//
					// This was a pain to add in.  Users are supposedly on shared computers so they
					// really don't want us reopening their browser windows or tabs unless they've
					// asked for it.   Note that we can't really reopen tabs in different windows that
					// are already open, because there is no method for adding a tab to an already
					// open window - at least not at the moment.  Same goes for windows until there are
					// some additional controler functions added.
					//
					// Also, note that this scheme picks up both cases.  It picks up the unsafe mode,
					// and it also picks up the settings changes to normal restore.  If you are at
					// settings screen 2nd bullet, then you get the tabs that were reopened.   Then,
					// it will create new tabs since they are open, but will not reopen new windows
					if (LANRAVEXBrowserSettings.Instance.RestoreBrowserTabs && !UserAccount.SafeMode)
					{
						// Collects the indexes of the BrowserWindows already open, so saved sets
						// that are already open are not reopened.
						HashSet<long> currentWindowIds = new HashSet<long>();

						//
						// Get the list of browser indexes for the currently opened browser tabs by enumerating
						// all of the windows and pulling off the _browserIndex 
						//
						foreach (var openWindow in Application.Current.Windows)
						{
							var window = openWindow as QuavaVex.Views.BrowserWindow;
							if (null != window)
							{
								currentWindowIds.Add(window._browserIndex);
							}
						}					

						//
						// If a browser index has not yet been opened, then open up a brand new BrowserWindow
						// so it can be associated with that browser index and get all of the tabs opened
						// that were stored with that browser index.
						//
						// This recovers the case where the user had 4 instances of the window open and
						// then closed the 2nd window.  It restores it because that browser index isn't
						// present in the list of opened windows.
						//
						// This also activates via a settings change during the BackgroundProcessing page.
						//
						OpenedTab.EachSavedBrowser((id) =>
						{
							// Each saved index without an open window gets a new
							// BrowserWindow(id), which restores that index's tabs.
							if (!currentWindowIds.Contains(id))
							{
								QuavaVex.Views.BrowserWindow window;
								reopened = true;
								window = new QuavaVex.Views.BrowserWindow(id);
								WindowManager.Instance.DisplayWindow(window, WindowManager.Instance.CreateBrowserWindowCommandData());
							}
						});
					}
					else
					{
						Database.Instance.WithUserContext((context) =>
						{
							// When restore is off or in safe mode, every saved opened tab is
							// deleted, so nothing comes back later.
							Database.Instance.Execute("DELETE FROM openedTabs;", context); 
							Database.Instance.Submit(context);
						});
				}

					// Okay, so even if no tabs restored, we need to reopen the popups 
					Task.Delay(reopened ? 1000 : 10).ContinueWith((task) =>
					{
						BrowserControl.OpenDeferredPopups();
					});
				}));
			}
		}

		public int GetZoom()
		{
			// Zoom and find act on whatever CurrentBrowserControl resolves at call time, so they
			// follow the selected tab; when none resolves they do nothing and the zoom reads 100.
			return CurrentBrowserControl()?.GetCurrentZoomPercentage() ?? 100;
		}

		public void ZoomIn()
		{
			CurrentBrowserControl()?.ZoomIn();
		}

		public void ZoomOut()
		{
			CurrentBrowserControl()?.ZoomOut();
		}

		public void SetZoom(int zoomPercent)
		{
			CurrentBrowserControl()?.SetZoomPercentage(zoomPercent);
		}

		public void ResetZoom()
		{
			CurrentBrowserControl()?.ResetZoom();
		}

		public void StartFind()
		{
			CurrentBrowserControl()?.StartFindAction();
		}

		public void FindNext()
		{
			CurrentBrowserControl()?.FindNextAction();
		}

		public void FindPrevious()
		{
			CurrentBrowserControl()?.FindPreviousAction();
		}

		public void CancelFind()
		{
			CurrentBrowserControl()?.StopFindAction();
		}

		private void TabbedBrowser_ContentRendered(object sender, EventArgs e)
		{
			// The flag makes the queued loads run only once; later ContentRendered events find it
			// set, and the delegate is cleared after it runs.
			if (!_contentRendered)
			{
				_contentRendered = true;
				if (_onFirstContentRender != null)
				{
					_onFirstContentRender();
					_onFirstContentRender = null;
				}
			}
		}
	}
}
