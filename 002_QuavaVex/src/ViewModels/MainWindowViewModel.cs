/*
 * Main window view model that connects the shell's bindings to the application's shared
 * singletons: toolbar slots, address and search bars, navigation buttons, mail counters, ad
 * placement, clock, desktop background and toolbar theme. The constructor stores the instance
 * statically, then subscribes to global Prism events, model PropertyChanged events, account
 * changes and power events, and creates the bound commands. Much state flows in one direction:
 * browser, MDI and navigation events update the URL, title, favicon and loading flags, and the
 * view model re-raises PropertyChanged for derived getters. OnOnlineChange runs the sign-in and
 * sign-out sequences, which reset caches, load mail data, themes and backgrounds, and start or
 * stop the refresh timers. OnInitialized and the HookWndProc command are expected to run once the
 * window exists, because they register the window with WindowManager and hook WM_COPYDATA.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using RenroTix;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Ext;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Models.LanravexPopups;
using QuavaVex.Models.Email;
using QuavaVex.Util;
using QuavaVex.Util.Preferences;
using QuavaVex.Util.Favorites.v2;
using QuavaVex.Views;
using QuavaVex.Jws;
using QuavaVex.Models.Themes;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using QuavaVex.ExtensionMethods;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;
using QuavaVex.Controls;
using System.Runtime;

namespace QuavaVex.ViewModels
{
	/// <summary>
	/// The constructor overwrites the static _instance, so GetWindowViewModel returns the most
	/// recently constructed instance. Several properties (the Static*, Show*Mailbox and
	/// Show*ReadMail families) keep no backing fields and recompute from ToolbarHandler or
	/// PrefCache on every read. Code that changes those sources must raise PropertyChanged here, as
	/// UpdateStaticItems and the ad commands do.
	/// </summary>
	public class MainWindowViewModel : BindableBase
	{
		/// <summary>
		/// Created lazily by InitUserToolbarTheme and then reused across theme-option changes; it
		/// is stopped on pre-sign-out and before each re-initialisation.
		/// </summary>
		private DispatcherTimer _toolbarThemeRefreshTimer;

		public ToolbarSettings ToolbarSettings { get { return ToolbarSettings.Instance; } }
		public bool IsSignedIn { get { return UserAccount.Active.IsSignedIn; } }
		/// <summary>
		/// ShowForOffline and ShowForOnline are always opposite values; OnOnlineChange raises both,
		/// because nothing else notifies when the account state flips.
		/// </summary>
		public Visibility ShowForOffline { get { return UserAccount.Active.IsSignedIn ? Visibility.Collapsed : Visibility.Visible; } }
		public Visibility ShowForOnline { get { return UserAccount.Active.IsSignedIn ? Visibility.Visible : Visibility.Collapsed; } }

		/// <summary>
		/// Static so that it can be called without an instance; the pref is read on each call, so
		/// ShowForDebug only updates when ToggleDebugMenu raises its change notification.
		/// </summary>
		public static bool IsDebugMenuOn()
		{
			return QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true);
		}

		/// <summary>
		/// Returns null until the first MainWindowViewModel is constructed.
		/// </summary>
		public static MainWindowViewModel GetWindowViewModel
		{
			get
			{
				return MainWindowViewModel._instance;
			}
		}
		private static MainWindowViewModel _instance = null;

		public Visibility ShowForDebug { get { return IsDebugMenuOn() ? Visibility.Visible : Visibility.Collapsed; } }

		/// <summary>
		/// The setter ignores the assigned value and only raises PropertyChanged; the getter always
		/// derives visibility from UpdateHandler.CurrentStatus. Assigning any value is just a way
		/// to ask the view to re-read it.
		/// </summary>
		public Visibility UpdateRestartNeeded
		{
			get
			{
				return (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.NeedRestart) ? Visibility.Visible : Visibility.Collapsed;
			}
			set
			{
				this.OnPropertyChanged(() => UpdateRestartNeeded);
			}
		}
		public long NewEmailCount
		{
			get
			{
				return EmailModel.Instance.NewEmailCount;
			}
		}

		public ICommand ChooseBackgroundCommand { get; private set; }
		public ICommand NextMdiWindow { get; private set; }
		public ICommand PreviousMdiWindow { get; private set; }
		public ICommand MenuCommand { get; private set; }
		public ICommand ToolbarCommand { get; private set; }
		public ICommand CarouselCommand { get; private set; }
		public ICommand StaticCommand { get; private set; }
		public ICommand MailViewPrefCommand { get; private set; }
		public ICommand SetMailBoxAdTypeCommand { get; private set; }
		public ICommand SetReadMailAdPlacementTypeCommand { get; private set; }
		public ICommand FieldEnterKey { get; private set; }
		public ICommand HookWndProc { get; private set; }
		public ICommand AddAFavorite { get; private set; }
		/// <summary>
		/// Plain auto-property with no change notification; callers that change it must call
		/// RefreshNavigationButtonsStates so bindings see the new value and the
		/// CanGoBack/CanGoForward values that depend on it.
		/// </summary>
		public bool WebPageAvailable { get; set; }
		public ICommand CopyFullUrl { get; private set; }
		public ICommand PasteAndGo { get; private set; }
		public ICommand PasteAndSearch { get; private set; }
		public ICommand FindSimilarPages { get; private set; }

		// File > Save dropdown:

		// UI command:  Add to Mail
		public ICommand UrlInputInsertToMail { get; private set; }
		// UI command:  Add to Favorites
		public ICommand UrlInputAddToFav { get; private set; }
		// UI command:  Add to Toolbar
		public ICommand UrlInputAddToToolbar { get; private set; }


		/// <summary>
		/// True only when the browser reported back-navigation and a browser child is active. For
		/// example, with canGoBack true but a mail window focused, WebPageAvailable is false, so
		/// the result is false.
		/// </summary>
		public bool CanGoBack
		{
			get
			{
				return canGoBack && WebPageAvailable;
			}
			private set
			{
				this.SetProperty(ref canGoBack, value, "CanGoBack");
			}
		}
		public bool CanGoForward
		{
			get
			{
				return canGoForward && WebPageAvailable;
			}
			private set
			{
				this.SetProperty(ref canGoForward, value, "CanGoForward");
			}
		}

		bool webPageLoading;
		/// <summary>
		/// When the value actually changes, ReloadButtonDescription is also raised, so the button
		/// toggles between its stop and reload labels.
		/// </summary>
		public bool WebPageLoading
		{
			get
			{
				return webPageLoading;
			}
			set
			{
				if (SetProperty(ref webPageLoading, value, "WebPageLoading"))
				{
					OnPropertyChanged(() => ReloadButtonDescription);
				}
			}
		}

		public bool EnablePfcImport
		{
			get
			{
				return QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.EnablePfcImport", true, true);
			}
		}

		private bool canOpenFavorites;
		public bool CanOpenFavorites
		{
			get
			{
				return canOpenFavorites;
			}
			set
			{
				this.SetProperty(ref canOpenFavorites, value, "CanOpenFavorites");
			}
		}

		/// <summary>
		/// The suffix is chosen by an exact, case-sensitive match on the release channel: "beta"
		/// gives the title plus " Beta", while "Beta" or any other channel leaves the title
		/// unchanged.
		/// </summary>
		public string ApplicationTitleString
		{
			get
			{
				string suffix = "";
				if (string.Equals(UpdateHandler.ReleaseChannel, "alpha")) suffix = " Alpha";
				if (string.Equals(UpdateHandler.ReleaseChannel, "beta")) suffix = " Beta";
				return Properties.Resources.ApplicationTitle + suffix;
			}
		}

		private bool _pageIsSecure = false;
		public bool PageIsSecure
		{
			get
			{
				return _pageIsSecure;
			}
			private set
			{
				_pageIsSecure = value;
				OnPropertyChanged(() => PageIsSecure);
			}
		}

		private bool _enableClock;
		public bool EnableClock
		{
			get { return _enableClock; }
			private set
			{
				_enableClock = value;
				OnPropertyChanged(() => EnableClock);
			}
		}

		private bool _enableCareIcon;
		public bool EnableCareIcon
		{
			get { return _enableCareIcon; }
			private set
			{
				_enableCareIcon = value;
				OnPropertyChanged(() => EnableCareIcon);
			}
		}

		private string _careIconText;
		public string CareIconText
		{
			get { return _careIconText; }
			private set
			{
				_careIconText = value;
				OnPropertyChanged(() => CareIconText);
			}
		}

		private bool _isPreloadMode;
		public bool IsPreloadMode
		{
			get
			{
				return _isPreloadMode;
			}

			set
			{
				SetProperty(ref _isPreloadMode, value);
			}
		}

		private string _backgroundUrl;
		public string BackgroundUrl
		{
			get { return _backgroundUrl; }

			set
			{
				_backgroundUrl = value;
				OnPropertyChanged(() => BackgroundUrl);
			}
		}

		/// <summary>
		/// The three toolbar brushes start at the default theme, so the toolbar is styled before
		/// any user theme loads; LoadToolbarTheme(null) restores these same defaults.
		/// </summary>
		private Brush toolbarBackground = ToolbarTheme.Default.Background;
		public Brush ToolbarBackground
		{
			get { return toolbarBackground; }
			set { SetProperty(ref toolbarBackground, value); }
		}

		private Brush toolbarTextColor = ToolbarTheme.Default.TextColor;
		public Brush ToolbarTextColor
		{
			get { return toolbarTextColor; }
			set { SetProperty(ref toolbarTextColor, value); }
		}

		private Brush urlbarBackground = ToolbarTheme.Default.UrlBarBackground;
		public Brush UrlbarBackground
		{
			get { return urlbarBackground; }
			set { SetProperty(ref urlbarBackground, value); }
		}

		/// <summary>
		/// No local field: the value lives on AddressBar, and this wrapper only adds change
		/// notification.
		/// </summary>
		public string AddressBarUrl
		{
			get
			{
				return AddressBar.AddressBarUrl;
			}
			set
			{
				AddressBar.AddressBarUrl = value;
				OnPropertyChanged(() => AddressBarUrl);
			}
		}

		private string _browserTitle = "";
		public string BrowserTitle
		{
			get
			{
				return _browserTitle;
			}
			set
			{
				_browserTitle = value;
				OnPropertyChanged(() => BrowserTitle);
			}
		}

		private string _browserFavIcon = "";
		public string BrowserFavIcon
		{
			get
			{
				return _browserFavIcon;
			}
			set
			{
				_browserFavIcon = value;
				OnPropertyChanged(() => BrowserFavIcon);
			}
		}

		private bool _showToolbarIcon = true;
		public bool ShowToolbarIcon
		{
			get
			{
				return _showToolbarIcon;
			}
			set
			{
				SetProperty(ref _showToolbarIcon, value);
			}
		}

		private bool _hasMaximizedMdi = false;
		/// <summary>
		/// PropertyChanged is not raised for this property itself; a real change re-evaluates
		/// ShowToolbarIcon, which raises its own notification.
		/// </summary>
		public bool HasMaximizedMdi
		{
			get
			{
				return _hasMaximizedMdi;
			}
			set
			{
				if (_hasMaximizedMdi != value)
				{
					_hasMaximizedMdi = value;
					RefreshToolbarIconVisibility();
				}
			}
		}

		public ICommand SaveCurrentWindowPosition { get; set; }
		/// <summary>
		/// CanExecute for SaveCurrentWindowPosition: true only if the focused window is a
		/// WindowWithPosition that reports it can save its position; any other window type, or no
		/// focused window, gives false.
		/// </summary>
		public bool CanSaveCurrentWindowPosition()
		{
			WindowWithPosition window = WindowManager.Instance.GetWindowWithFocus() as WindowWithPosition;

			if (window != null && window.IsAbleToSavePosition)
			{
				return true;
			}

			return false;
		}
		public void DoSaveCurrentWindowPosition()
		{
			WindowManager.Instance.SaveWindowPosition(WindowManager.Instance.GetWindowWithFocus());
		}

		/// <summary>
		/// Derived from WebPageLoading, whose setter raises this property's change notification.
		/// </summary>
		public string ReloadButtonDescription
		{
			get { return WebPageLoading ? Properties.Resources.StopLink : Properties.Resources.ReloadLink; }
		}

		private BrowserHistory _browserHistory;
		/// <summary>
		/// Null-conditional read, so it yields null if no history instance has been assigned yet.
		/// </summary>
		public List<HistoryData> BrowserHistory
		{
			get
			{
				return _browserHistory?.History;
			}
		}

		/// <summary>
		/// Debounce window for search suggestions: only a keystroke followed by 250 ms without
		/// another keystroke reaches the server.
		/// </summary>
		const int AutoCompleteStartDelay = 250; // milliseconds
		CancellationTokenSource tokenSource = null;

		/// <summary>
		/// AddressBar is updated before the suggestion refresh starts, so the stored text already
		/// matches the value being looked up.
		/// </summary>
		public string AddressBarSearch
		{
			get
			{
				return AddressBar.AddressBarSearch;
			}
			set
			{
				AddressBar.AddressBarSearch = value;
				UpdateSearchSuggesstionList(value);
				OnPropertyChanged(() => AddressBarSearch);
			}
		}

		static NLog.Logger _logger = LogManager.GetLogger("MainWindowViewModel");

		public string SelectedSearch { get; set; }
		public ICommand SearchWebCommand { get; set; }

		/// <summary>
		/// Debounced suggestion fetch. Each call cancels the previous token source before creating
		/// a new one, so at most the latest pending request survives its delay.
		/// </summary>
		private void UpdateSearchSuggesstionList(string userInput)
		{
			// Cancellation runs even when the input equals SelectedSearch, so choosing a
			// suggestion also drops any fetch still waiting out its delay.
			if (tokenSource != null)
			{
				tokenSource.Cancel();
			}

			tokenSource = new CancellationTokenSource();
			var token = tokenSource.Token;
			// When the text equals the selected suggestion, no fetch is started; this keeps an
			// accepted suggestion from triggering another lookup for itself.
			if (userInput != SelectedSearch)
			{
				UserInput = userInput;

				try
				{
					Task.Run(async () =>
					{
						// If a newer keystroke cancels the token during this delay, Task.Delay
						// throws a cancellation exception and the server call below is skipped.
						// The exception ends the background task and does not reach the
						// surrounding catch, which only covers scheduling the task.
						await Task.Delay(AutoCompleteStartDelay, token);
						SearchHandler.GetSearchSuggestionsFromServer(userInput, this.SearchSuggestionCallback, SearchHandler.SearchInvocationType.ToolbarSearchField);
					});
				}
				catch (Exception exc)
				{
					_logger.Warn(exc, "Exception while doing UpdateSearchSuggesstionList.");
				}
			}
		}

		/// <summary>
		/// An empty argument falls back to the trimmed search box text. The result is always opened
		/// with target "_blank", and isAutoComplete only adds the Autocomplete flag to the built
		/// search URL.
		/// </summary>
		public void DoSearch(string searchString = "", bool isAutoComplete = false)
		{
			if (searchString == "")
			{
				searchString = this.AddressBarSearch.Trim();
			}

			var command = new CommandData();
			command.target = "_blank";
			command.url = SearchHandler.BuildSearchURL(searchString, SearchHandler.SearchInvocationType.ToolbarSearchField, isAutoComplete ? SearchHandler.AdditionSearchFlags.Autocomplete : SearchHandler.AdditionSearchFlags.None);
			CommandHandler.Instance.ShowInBrowser(command.GetOpenType(), command.url, null);
		}

		private ObservableCollection<string> _searchSuggestions = new ObservableCollection<string>();
		public ObservableCollection<string> SearchSuggestions
		{
			get
			{
				return _searchSuggestions;
			}
		}

		/// <summary>
		/// Server callback for suggestions. The list is rebuilt from gossip.results keys in server
		/// order; the return value stays as initialised.
		/// </summary>
		public bool SearchSuggestionCallback(StreamOrString responseJson, object context)
		{
			bool added = false;
			JavaScriptSerializer serializer = new JavaScriptSerializer();

			try
			{
				// Clearing happens before parsing, so an empty, unparsable or failing response
				// leaves the suggestion list empty rather than stale.
				_searchSuggestions.Clear();
				var jsonString = responseJson.GetString();

				if (!string.IsNullOrWhiteSpace(jsonString))
				{
					var value = serializer.SafeDeserialize<SearchSuggestionsGossipWrapper>(jsonString);

					if (value != null)
					{
						foreach (var suggest in value.gossip.results)
						{
							_searchSuggestions.Add(suggest.key);
						}
					}
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Exception while processing search suggestions data from server.");
			}
			return added;
		}

		/// <summary>
		/// Set at sign-in when a legacy import is still running; the AutoImportCompleted handler
		/// then runs the consolidation that sign-in skipped, and clears the flag.
		/// </summary>
		private bool DeferredFavoritesConsolidation { get; set; }

        public AdPlacementType MailBoxAdPlacement
        {
            get
            {
                AdPlacementType t = AdPlacementType.BannerAdOnly;
                // The stored pref string is parsed on every read, with TowerAdOnly as the default
                // when the pref is absent. If the stored text does not name an enum member,
                // Enum.TryParse sets t to the enum's zero value, which replaces the BannerAdOnly
                // initialiser.
                Enum.TryParse<AdPlacementType>(PrefCache.Instance.GetPref("Pref.MailboxAdPlacement", AdPlacementType.TowerAdOnly.ToString(), true), out t);
                return t;
            }
        }

        public AdPlacementType ReadMailAdPlacement
        {
            get
            {
                AdPlacementType t = AdPlacementType.BannerAdOnly;
                Enum.TryParse<AdPlacementType>(PrefCache.Instance.GetPref("Pref.ReadMailAdPlacement", AdPlacementType.TowerAdOnly.ToString(), true), out t);
                return t;
            }
        }
        /// <summary>
        /// Exactly one of these four flags is true for a parsed value, because each compares the
        /// same placement against a different member; the read-mail set below follows the same
        /// rule.
        /// </summary>
        public bool ShowBothAdsMailbox { get { return MailBoxAdPlacement == AdPlacementType.Both; } }
        public bool ShowNoAdMailbox { get { return MailBoxAdPlacement == AdPlacementType.None; } }
        public bool ShowBannerAdOnlyMailbox { get { return MailBoxAdPlacement == AdPlacementType.BannerAdOnly; } }
        public bool ShowTowerAdOnlyMailbox { get { return MailBoxAdPlacement == AdPlacementType.TowerAdOnly; } }

        public bool ShowBothAdsReadMail { get { return ReadMailAdPlacement == AdPlacementType.Both; } }
        public bool ShowNoAdReadMail { get { return ReadMailAdPlacement == AdPlacementType.None; } }
        public bool ShowBannerAdOnlyReadMail { get { return ReadMailAdPlacement == AdPlacementType.BannerAdOnly; } }
        public bool ShowTowerAdOnlyReadMail { get { return ReadMailAdPlacement == AdPlacementType.TowerAdOnly; } }

        private ObservableCollection<ToolbarItemData> _toolbarItemList = new ObservableCollection<ToolbarItemData>();
		public ObservableCollection<ToolbarItemData> ToolbarItemList
		{
			get
			{
				return _toolbarItemList;
			}
		}

		/// <summary>
		/// Forces the bindings for toolbar slots two through eight to re-read ToolbarHandler. Call
		/// it after static slot data changes, because those getters hold no cached state and send
		/// no notifications of their own.
		/// </summary>
		public void UpdateStaticItems()
		{
			// Static Description
			OnPropertyChanged(() => StaticTwoDescription);
			OnPropertyChanged(() => StaticThreeDescription);
			OnPropertyChanged(() => StaticFourDescription);
			OnPropertyChanged(() => StaticFiveDescription);
			OnPropertyChanged(() => StaticSixDescription);
			OnPropertyChanged(() => StaticSevenDescription);
			OnPropertyChanged(() => StaticEightDescription);

			// Static Target
			OnPropertyChanged(() => StaticTwoTarget);
			OnPropertyChanged(() => StaticThreeTarget);
			OnPropertyChanged(() => StaticFourTarget);
			OnPropertyChanged(() => StaticFiveTarget);
			OnPropertyChanged(() => StaticSixTarget);
			OnPropertyChanged(() => StaticSevenTarget);
			OnPropertyChanged(() => StaticEightTarget);

			// Static Icon
			OnPropertyChanged(() => StaticTwoIcon);
			OnPropertyChanged(() => StaticThreeIcon);
			OnPropertyChanged(() => StaticFourIcon);
			OnPropertyChanged(() => StaticFiveIcon);
			OnPropertyChanged(() => StaticSixIcon);
			OnPropertyChanged(() => StaticSevenIcon);
			OnPropertyChanged(() => StaticEightIcon);
		}

		/// <summary>
		/// Each static description getter asks ToolbarHandler for its slot number and falls back to
		/// a resource label when the result is null, empty or whitespace. For example, a slot-2
		/// description of "  " shows StaticTwoLabel.
		/// </summary>
		public string StaticTwoDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(2);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticTwoLabel;
				}

				return description;
			}
		}

		public string StaticThreeDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(3);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticThreeLabel;
				}

				return description;
			}
		}

		public string StaticFourDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(4);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticFourLabel;
				}

				return description;
			}
		}

		public string StaticFiveDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(5);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticFiveLabel;
				}

				return description;
			}
		}

		public string StaticSixDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(6);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticSixLabel;
				}

				return description;
			}
		}

		public string StaticSevenDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(7);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticSevenLabel;
				}

				return description;
			}
		}

		public string StaticEightDescription
		{
			get
			{
				string description = ToolbarHandler.Instance.GetStaticDescription(8);

				if (string.IsNullOrWhiteSpace(description))
				{
					return Properties.Resources.StaticEightLabel;
				}

				return description;
			}
		}

		/// <summary>
		/// The icon getters use the same fallback rule as the descriptions: a blank icon from
		/// ToolbarHandler yields the slot's resource icon.
		/// </summary>
		public string StaticTwoIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(2);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticTwoIcon;
				}

				return icon;
			}
		}

		public string StaticThreeIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(3);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticThreeIcon;
				}

				return icon;
			}
		}

		public string StaticFourIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(4);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticFourIcon;
				}

				return icon;
			}
		}

		public string StaticFiveIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(5);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticFiveIcon;
				}

				return icon;
			}
		}

		public string StaticSixIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(6);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticSixIcon;
				}

				return icon;
			}
		}

		public string StaticSevenIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(7);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticSevenIcon;
				}

				return icon;
			}
		}

		public string StaticEightIcon
		{
			get
			{
				string icon = ToolbarHandler.Instance.GetStaticIcon(8);

				if (string.IsNullOrWhiteSpace(icon))
				{
					return Properties.Resources.StaticEightIcon;
				}

				return icon;
			}
		}

		/// <summary>
		/// Slot two ignores ToolbarHandler and always returns a fixed JSON command that composes
		/// mail in a forced new window. OnStaticCommand treats it as a command because it does not
		/// start with "http".
		/// </summary>
		public string StaticTwoTarget
		{
			get
			{
				return @"{""command"":""composeMail"",""forceNewWindow"":true}";
			}
		}

		/// <summary>
		/// The target getters for slots three to eight fall back to the resource URL when
		/// ToolbarHandler returns a blank target.
		/// </summary>
		public string StaticThreeTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(3);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticThreeURL;
				}

				return target;
			}
		}

		public string StaticFourTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(4);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticFourURL;
				}

				return target;
			}
		}

		public string StaticFiveTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(5);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticFiveURL;
				}

				return target;
			}
		}

		public string StaticSixTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(6);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticSixURL;
				}

				return target;
			}
		}

		public string StaticSevenTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(7);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticSevenURL;
				}

				return target;
			}
		}

		public string StaticEightTarget
		{
			get
			{
				string target = ToolbarHandler.Instance.GetStaticTarget(8);

				if (string.IsNullOrWhiteSpace(target))
				{
					return Properties.Resources.StaticEightURL;
				}

				return target;
			}
		}

		/// <summary>
		/// Formatted as 12-hour time with an AM/PM designator; timer_Tick rewrites it only when the
		/// minute changes.
		/// </summary>
		public string currentTimeString { get; set; }
		/// <summary>
		/// Seeded at construction so the first tick within the same minute does not raise a
		/// redundant notification.
		/// </summary>
		private int currentMinute = DateTime.Now.Minute;
		private string _userInput = string.Empty;
		public string UserInput
		{
			get
			{
				return _userInput;
			}

			private set
			{
				this.SetProperty(ref _userInput, value, "UserInput");
			}
		}
		/// <summary>
		/// The pref is scaled by 1024 twice, so it is treated as megabytes; for example, 5 gives
		/// 5,242,880 bytes. The product is int arithmetic, so it only fits for values up to 2047.
		/// </summary>
		private readonly int maxBackgroundImageSizeInBytes = (PrefsHandler.DesktopBackgroundMaxImageSize * 1024 * 1024);
		/// <summary>
		/// Running counters that appear only in the AddressChangedInCurrentBrowser log lines, for
		/// new and repeated navigation data.
		/// </summary>
		long _navDataUncached = 0;
		long _navDataCached = 0;
		/// <summary>
		/// Copy of the last navigation data seen. It lets repeated PageNavigationEvents with
		/// identical data skip the history and address bar updates.
		/// </summary>
		PageNavigationData _cachedNavData = new PageNavigationData();

		/// <summary>
		/// Order matters: the static instance is set and shared singletons are initialised before
		/// any subscriptions, so handlers that fire right away find Database, JwsSupport and the
		/// history ready.
		/// </summary>
		public MainWindowViewModel()
		{
			// Preload mode covers any application state up to Startup; the AppStateEvent handler
			// below clears it once the state moves past Startup.
			if (Application.Current != null)
			{
				var appState = ((App)Application.Current).AppState;
				this.IsPreloadMode = appState <= App.ApplicationState.Startup;
			}

			MainWindowViewModel._instance = this;

			QuavaVex.Util.ObservableCollectionManager.Init();

			_logger.Warn("Is pre-load mode: {0}", IsPreloadMode);

			// Starts as if no browser is active, with loading set to true; the first MDI or URL
			// event replaces both values.
			WebPageAvailable = false;
			WebPageLoading = true;

			Database.Instance.Init(true);

			JwsSupport.Instance.Init();

			_browserHistory = QuavaVex.Models.BrowserHistory.Instance;
			_browserHistory.PropertyChanged += _browserHistory_PropertyChanged;

			// Where a subscription passes true, it uses Prism's keepSubscriberReferenceAlive
			// option, so the handler stays subscribed even without another reference to this view
			// model.
			GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Subscribe(PageUrlChanged);
			GlobalEventHandler.Instance.GetEvent<PageNavigationEvent>().Subscribe(AddressChangedInCurrentBrowser, true);
			GlobalEventHandler.Instance.GetEvent<CommandEvent>().Subscribe((command) =>
			{
				if ("clearHistory" == command)
				{
					_browserHistory.DeleteHistory(UserAccount.Active.IsSignedIn);
				}
			});
			GlobalEventHandler.Instance.GetEvent<MdiEvent>().Subscribe(OnMdiEvent);

			GlobalEventHandler.Instance.GetEvent<NavigationStatesChangedEvent>().Subscribe(OnNavigationStatesChanged, true);

            GlobalEventHandler.Instance.GetEvent<UpdateStatusChangedEvent>().Subscribe((newUpdateState) =>
			{
				if (newUpdateState == UpdateHandler.UpdateStatus.NeedRestart)
				{
					UpdateRestartNeeded = Visibility.Visible;
				}
			});

			// Subscriptions that need ThreadOption.UIThread are only made when an application
			// dispatcher exists, so the constructor can also run without a WPF Application.
			if (Application.Current != null && Application.Current.Dispatcher != null)
			{
				GlobalEventHandler.Instance.GetEvent<ToolbarThemeChanged>().Subscribe(this.LoadToolbarTheme, ThreadOption.UIThread, true);
				GlobalEventHandler.Instance.GetEvent<ThemeImageChanged>().Subscribe((eve) =>
				{
					LoadUserDesktopThemes();
				}, ThreadOption.UIThread);
			}

			GlobalEventHandler.Instance.GetEvent<ToolbarThemeRefreshSettingChanged>().Subscribe((r) =>
			{
				InitUserToolbarTheme(false);
			}, true);

			GlobalEventHandler.Instance.GetEvent<ToolbarIconVisibilityChanged>().Subscribe((v) =>
			{
				RefreshToolbarIconVisibility();
			}, true);

            EmailModel.Instance.PropertyChanged += EmailPropertyChangedHandler;
            EmailModel ream = EmailModel.Instance;

            UserAccount.ActiveUserChanged += OnOnlineChange;

			NextMdiWindow = new DelegateCommand(() => {
				(Application.Current.MainWindow as MainWindow).mdiCanvas.SwitchMDIWindow(true);
			});

			PreviousMdiWindow = new DelegateCommand(() => {
				(Application.Current.MainWindow as MainWindow).mdiCanvas.SwitchMDIWindow(false);
			});

			// CanExecuteCommand always returns true, so these four commands are never disabled by
			// the view model.
			MenuCommand = new DelegateCommand<string>(this.OnCommand, this.CanExecuteCommand);
			ToolbarCommand = new DelegateCommand<string>(this.OnToolbarCommand, this.CanExecuteCommand);
			CarouselCommand = new DelegateCommand<string>(this.OnCarouselCommand, this.CanExecuteCommand);
			StaticCommand = new DelegateCommand<string>(this.OnStaticCommand, this.CanExecuteCommand);

			CopyFullUrl = new DelegateCommand<string>(this.OnCopyFullUrl);
			PasteAndGo = new DelegateCommand<string>(this.OnPasteAndGo);
			PasteAndSearch = new DelegateCommand<string>(this.OnPasteAndSearch);
			FindSimilarPages = new DelegateCommand<string>(this.OnFindSimilarPages);

			UrlInputInsertToMail = new DelegateCommand<string>(this.OnUrlInputInsertToMail);
			UrlInputAddToFav = new DelegateCommand<string>(this.OnUrlInputAddToFav);
			UrlInputAddToToolbar = new DelegateCommand<string>(this.OnUrlInputAddToToolbar);

			MailViewPrefCommand = new DelegateCommand<string>(this.OnMailViewPref);
            // The placement is stored from the argument's ToString(), then the four derived flags
            // are raised, because they re-read the pref and have no other way to notify.
            SetMailBoxAdTypeCommand = new DelegateCommand<object>((t) =>
            {
                //Mailbox
                PrefCache.Instance.SetPref("Pref.MailboxAdPlacement", t.ToString(), true);
                OnPropertyChanged(() => ShowBothAdsMailbox);
                OnPropertyChanged(() => ShowNoAdMailbox);
                OnPropertyChanged(() => ShowTowerAdOnlyMailbox);
                OnPropertyChanged(() => ShowBannerAdOnlyMailbox);
            });
            SetReadMailAdPlacementTypeCommand = new DelegateCommand<object>((t) =>
            {
                //Read Mail
                PrefCache.Instance.SetPref("Pref.ReadMailAdPlacement", t.ToString(), true);
                OnPropertyChanged(() => ShowBothAdsReadMail);
                OnPropertyChanged(() => ShowNoAdReadMail);
                OnPropertyChanged(() => ShowTowerAdOnlyReadMail);
                OnPropertyChanged(() => ShowBannerAdOnlyReadMail);
            });

            FieldEnterKey = new DelegateCommand<string>(this.OnCommand);
			ChooseBackgroundCommand = new DelegateCommand(this.ChooseBackground);

			if (Application.Current != null)
			{
				// Completes a favorites consolidation deferred at sign-in, and clears the flag in
				// every case so a later import does not run it again.
				GlobalEventHandler.Instance.GetEvent<AutoImportCompleted>().Subscribe((i) =>
				{
					if (this.DeferredFavoritesConsolidation)
					{
						FavoritesHandlerV2.Instance.ConsolidateWithLocalFavs();
					}

					this.DeferredFavoritesConsolidation = false;
				}, ThreadOption.UIThread);

				// Save progress is shown only for the active screen name: the MessageStatus window
				// is reused if open, otherwise opened, and receives the event args as its context.
				GlobalEventHandler.Instance.GetEvent<MessageSavedEvent>().Subscribe((args) =>
				{
					if (args != null)
					{
						if (!string.IsNullOrWhiteSpace(args.UserId) && args.UserId == UserAccount.ActiveScreenname)
						{
							string name = typeof(MessageStatus).ToString();
							((WindowManager.Instance.GetWindowByTypeName(name) ?? WindowManager.Instance.ShowFormByName(name)) as IObjectContextContainer)?.SetContext(args);

							// The completion message appears only when every message is saved and
							// at least one was requested; for example, 3 of 3 shows it, while 0 of
							// 0 or 2 of 3 does not.
							if (args.Saved == args.Total && args.Total > 0)
							{
								string title = Properties.Resources.Save;
								string message = Properties.Resources.MessageSavedToLocalEmailRoot;

								DialogHandler.ShowMessage(title, message);
							}
						}
					}
				}, ThreadOption.UIThread, true);

                // One-way switch: preload mode can be turned off here but is never turned back on.
                GlobalEventHandler.Instance.GetEvent<AppStateEvent>().Subscribe((AppState) =>
                {
                    if (this.IsPreloadMode && AppState > App.ApplicationState.Startup)
                    {
                        this.IsPreloadMode = false;
                    }
                }, ThreadOption.UIThread);
			}

			GlobalEventHandler.Instance.GetEvent<ToggleFeatureEvent>().Subscribe((Id) =>
			{
				if (Id == ToggaleableFeatrues.Id.DebugMenu)
				{
					this.ToggleDebugMenu();
				}
			});

			GlobalEventHandler.Instance.GetEvent<DraftsFound>()?.Subscribe((obj) =>
			{
				CommandHandler.Instance.HandleCommand(new CommandData() { form = typeof(QuavaVex.Views.DraftsReminder).ToString(), forceNewWindow = false, canSavePosition = false, modal = false }, null);
			});

			_toolbarItemList = ToolbarHandler.Instance.ToolbarItemList;

			HookWndProc = new DelegateCommand<MainWindow>(this.OnHookWndProc);

			// Written to the field directly rather than through the property, so no change
			// notification is raised during construction.
			this._enableClock = PrefCache.Instance.GetPref("Pref.EnableClock", false, true);

			// The clock timer ticks every second but only starts when the pref was on at
			// construction; later changes to EnableClock do not start or stop it.
			var timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(1);
			timer.Tick += timer_Tick;
			if (this.EnableClock) timer.Start();
			currentTimeString = DateTime.Now.ToString("hh:mm tt");

			// A non-empty SelectedSearch marks the search as coming from an autocomplete choice,
			// which DoSearch passes on as the Autocomplete flag.
			SearchWebCommand = new DelegateCommand<string>((searchString) =>
							{
					DoSearch(searchString, !string.IsNullOrEmpty(SelectedSearch));
			});

			SaveCurrentWindowPosition = new DelegateCommand(this.DoSaveCurrentWindowPosition, this.CanSaveCurrentWindowPosition);

			// Handle Suspend/Resume
			SystemEvents.PowerModeChanged += this.MainWindow_PowerModeChanged;

			// Cleanup old Read Mail PDFs
			ReadMailViewModel.CleanupOrphanPdfs();

			QuavaVex.Models.PrivacyData.InitInstance();
		}

		/// <summary>
		/// Navigation state can arrive off the UI thread, so the three bound properties are
		/// assigned inside StartOnUiThread.
		/// </summary>
		private void OnNavigationStatesChanged(NavigationStates states)
		{
			this.StartOnUiThread(() =>
			{
				CanGoBack = states.CanGoBack;
				CanGoForward = states.CanGoForward;
				WebPageLoading = states.IsLoading;
			});
		}

		/// <summary>
		/// Detaches from the static SystemEvents and UserAccount events and disposes the background
		/// rotation timer when the object is finalised.
		/// </summary>
		~MainWindowViewModel()
		{
			SystemEvents.PowerModeChanged -= this.MainWindow_PowerModeChanged;
			_backgroundRefresh?.Dispose();
			UserAccount.ActiveUserChanged -= OnOnlineChange;
		}

		private void _browserHistory_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(() => BrowserHistory);
		}

		/// <summary>
		/// A browser child makes navigation available and copies its loading state. Any other
		/// child, or null, marks the page unavailable and loading, which shows the stop label on
		/// the reload button.
		/// </summary>
		void MdiWindowChanged(Window mdiChild)
		{
			if (mdiChild is ILanravexBrowser)
			{
				WebPageAvailable = true;
				WebPageLoading = (mdiChild as ILanravexBrowser).IsLoading();
			}
			else
			{
				WebPageAvailable = false;
				WebPageLoading = true;
			}
			RefreshNavigationButtonsStates();
		}

		/// <summary>
		/// WebPageAvailable has no setter notification, and CanGoBack/CanGoForward depend on it, so
		/// all three are raised together.
		/// </summary>
		void RefreshNavigationButtonsStates()
		{
			OnPropertyChanged(() => WebPageAvailable);
			OnPropertyChanged(() => CanGoBack);
			OnPropertyChanged(() => CanGoForward);
		}

		/// <summary>
		/// Address bar fields are updated only when info is present and a browser is active;
		/// otherwise the URL, title and secure flag are cleared. The favicon is left as it was in
		/// that case.
		/// </summary>
		void PageUrlChanged(PageCurrentUrlInfo info)
		{
			if (info != null && WindowManager.Instance.BrowserIsActive())
			{
				if (!string.IsNullOrEmpty(info.Url))
				{
					this.AddressBarUrl = info.Url;
					this.BrowserTitle = info.Title;
					this.BrowserFavIcon = info.FavIcon;
				}
				else
				{
					this.AddressBarUrl = "";
					this.BrowserTitle = "";
					this.BrowserFavIcon = "";
				}

				PageIsSecure = info.IsSecure;
				// Re-evaluates availability and loading from the active MDI child, so a URL event
				// also corrects the navigation buttons.
				MdiWindowChanged(WindowManager.Instance.MdiManager.GetActiveMdiChild());
				_logger.Info("PageUrlChanged -> Non empty Url: {0}  WebPageAvailable: {1}  WebPageLoading: {2}", !string.IsNullOrEmpty(info.Url), WebPageAvailable, WebPageLoading);
			}
			else
			{
				this.AddressBarUrl = "";
				PageIsSecure = false;
				BrowserTitle = "";
			}
		}

        /// <summary>
        /// Passes null, which takes the clearing branch of PageUrlChanged.
        /// </summary>
        public void NonBrowserfocused()
        {
            PageUrlChanged(null);
        }

		/// <summary>
		/// History is recorded for every distinct navigation, even in inactive browsers, but the
		/// address bar only follows data flagged active while a browser window is active.
		/// </summary>
		void AddressChangedInCurrentBrowser(PageNavigationData navData)
		{
			if (_cachedNavData.IsDifferent(navData))
			{
				_cachedNavData.CopyFrom(navData);
				this._browserHistory.AddToHistory(navData);

				if (navData.IsActive && WindowManager.Instance.BrowserIsActive())
				{
					this.AddressBarUrl = navData.Url;
					PageIsSecure = navData.IsSecure;
					WebPageAvailable = true;
					WebPageLoading = navData.IsLoading;
					RefreshNavigationButtonsStates();
					_logger.Info("AddressChangedInCurrentBrowser -> non empty Url: {0}  WebPageAvailable: {1}  WebPageLoading: {2}", !string.IsNullOrEmpty(navData.Url), WebPageAvailable, WebPageLoading);
				}

				_logger.Info("AddressChangedInCurrentBrowser navData different; not cached {0}", ++_navDataUncached);
				OnPropertyChanged(() => BrowserHistory);
			}
			else
			{
				_logger.Info("AddressChangedInCurrentBrowser navData unchanged; cached {0}", ++_navDataCached);
			}
		}

		void OnMdiEvent(MdiEventData data)
		{
			MdiWindowChanged(data.MdiWindow);
			_logger.Info("OnMdiEvent -> WebPageAvailable: {0}  WebPageLoading: {1}", WebPageAvailable, WebPageLoading);
		}

		long _lastNewEmailCount;

		/// <summary>
		/// Reacts only to NewEmailCount changes, and remembers the last count so the sound plays
		/// only when the count rises.
		/// </summary>
		public void EmailPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			if ("NewEmailCount" == e.PropertyName)
			{
				long count = EmailModel.Instance.NewEmailCount;
				// For example, going from 3 to 5 plays the sound when both settings are on; going
				// from 5 to 4, or to 0, does not, but still updates the stored count.
				if (count > 0 && count > _lastNewEmailCount && GeneralSettings.Instance.PlayYGM && GeneralSettings.Instance.PlaySoundOnNewMail)
				{
					AudioHandler.PlayWavFile(AudioHandler.WavFileEnum.GotMail);
				}
				_lastNewEmailCount = count;
				this.OnPropertyChanged(() => NewEmailCount);
			}
		}

		public void ToggleDebugMenu()
		{
			QuavaVex.Models.PrefCache.Instance.SetPref("TestConfig.ShowDebugMenu", !QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true), true);
			OnPropertyChanged(() => ShowForDebug);
		}

		/// <summary>
		/// Checking the minute instead of comparing strings keeps per-second ticks cheap; the
		/// displayed string changes once per minute.
		/// </summary>
		void timer_Tick(object sender, EventArgs e)
		{
			if (currentMinute != System.DateTime.Now.Minute)
			{
				currentTimeString = System.DateTime.Now.ToString("hh:mm tt");
				currentMinute = System.DateTime.Now.Minute;
				OnPropertyChanged(() => currentTimeString);
			}
		}

		/// <summary>
		/// Each brush falls back separately to the default theme, so a null theme or a theme
		/// missing one brush still yields a complete set.
		/// </summary>
		void LoadToolbarTheme(ToolbarTheme theme)
		{
			ToolbarBackground = theme?.Background ?? ToolbarTheme.Default.Background;
			ToolbarTextColor = theme?.TextColor ?? ToolbarTheme.Default.TextColor;
			UrlbarBackground = theme?.UrlBarBackground ?? ToolbarTheme.Default.UrlBarBackground;

			string cStr1 = "";
			string cStr2 = "";

			// Only gradient brushes report their stops to metrics; for solid brushes the string
			// stays empty.
			if (this.ToolbarBackground is LinearGradientBrush)
			{
				cStr1 = (this.ToolbarBackground as LinearGradientBrush).GradientStops.ToString();
			}

			if (this.UrlbarBackground is LinearGradientBrush)
			{
				cStr2 = (this.UrlbarBackground as LinearGradientBrush).GradientStops.ToString();
			}

			Metrics.Instance.TrackEvent("LoadToolbarTheme", new Dictionary<string, string> { { "c_str1", cStr1 }, { "c_str2", cStr2 }, { "c_str3", this.ToolbarTextColor.ToString() } });
		}

		/// <summary>
		/// Central account lifecycle handler. History and the sign-in visibility bindings are
		/// refreshed for every change kind before the switch handles the kind-specific work.
		/// </summary>
		public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
		{
			_browserHistory.OnOnlineChange(sender, e);
			OnPropertyChanged(() => ShowForOffline);
			OnPropertyChanged(() => ShowForOnline);
			OnPropertyChanged(() => IsSignedIn);
			switch (e.Change)
			{
				// When a different user is assigned, A/B test data, observable collections and
				// caches are cleared so nothing carries over between users.
				case UserAccount.UserChange.reassigned:
					AbTest.ClearAbTests();
					QuavaVex.Util.ObservableCollectionManager.Reset();
					QuavaVex.Util.CacheManager.Reset();
					break;
				case UserAccount.UserChange.signedInComplete:
                    QuavaVex.Util.CacheManager.Reset();
                    // Without the JWS API, mail folders are requested after a short delay, and the
                    // finally block restarts the refresh timer even if the request throws.
                    if (!QuavaVex.Jws.JwsSupport.UseJwsApi())
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            try
                            {
                                EmailModel.Instance.RequestRemoteMailFolders();
                            }
                            finally
                            {
                                EmailModel.Instance.RestartRefreshTimerIfNeeded();
                            }
                        });
                    }
					if (GeneralSettings.Instance.PlayWelcome)
					{
						AudioHandler.PlayWavFile(AudioHandler.WavFileEnum.Welcome);
					}
					if (!UserAccount.SafeMode)
					{
						CommandHandler.Instance.HandleCommand("welcome");
					}
					this.CanOpenFavorites = true;
					FavoritesHandlerV2.Instance.Initialize();
					// Favorites consolidation waits for a running legacy import, through the
					// AutoImportCompleted handler, and is otherwise done only when imported
					// favorites have not yet been uploaded.
					if (QuavaVex.Models.LegacyImport.IsImporting)
					{
						this.DeferredFavoritesConsolidation = true;
					}
					else if (!PrefsHandler.ImportedFavoritesUploaded)
					{
						FavoritesHandlerV2.Instance.ConsolidateWithLocalFavs();
					}
					EmailModel.Instance.ResetToDefault();
					WebRequestor.ResetYmreqid();

					string cookieUrl;
					JwsSupport.Instance.InitAlvavik(out cookieUrl);

					QuavaVex.Models.EmailModel.Instance.GetMailInfo();

					QuavaVex.Models.EmailModel.Instance.GetSettings();
					QuavaVex.Models.EmailModel.Instance.GetAddressBookListingAsync();
					QuavaVex.Models.EmailModel.Instance.SyncGroupsWithAlvavik();

					// The mailbox id may not exist right after sign-in, so this background loop
					// polls for it before requesting mail-away settings.
					Task.Run(async () =>
					{
						int attempts = 0;

						// Tracing the loop: attempts 0 through 9 each pass the check and wait 500
						// ms, and at 10 the loop stops. That gives at most ten waits, about five
						// seconds, followed by one final check.
						while (String.IsNullOrWhiteSpace(JwsSupport.Instance.GetMailboxId())
							   && (attempts++) < 10)
						{
							await Task.Delay(500);
						}

						if (!String.IsNullOrWhiteSpace(JwsSupport.Instance.GetMailboxId()))
						{
							QuavaVex.Models.EmailModel.Instance.GetMailAwaySettings();
						}
					});

					// The care icon is only switched on here when the pref is true; it is not
					// switched off here, only on sign-out.
					if (QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.EnableCareIcon", false, true))
					{
						EnableCareIcon = QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.EnableCareIcon", false, true);
						CareIconText = QuavaVex.Models.PrefCache.Instance.GetPref("TestConfig.CareIconText", Properties.Resources.StaticCareIconText, true);
					}

					// Signatures are loaded only when the task completed normally with a non-null
					// result, and the load is marshalled to the UI thread.
					PasHandler.Instance.GetSignaturesAsync().ContinueWith((t) =>
					{
						if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
						{
							var signatures = t.Result;

							if (signatures != null)
							{
								this.StartOnUiThread(() =>
								{
									EmailModel.Instance.LoadSignatures(signatures);
								});
							}
						}
					});

					// Load user themes
					LoadUserDesktopThemes(true);

					InitUserToolbarTheme(true);

					RefreshToolbarIconVisibility();

					DisableHardwareAccelerationIfDesired();

					// Some logic to only allow CAT to autodownload attachments.  This should have been caught in start up but being safe here.
					if (UpdateHandler.ReleaseChannel == "alpha" && !PrefsHandler.TestConfig.AutoAttachmentsDownloadEnabled)
					{
						ToDownload.ClearAttachmentsQueue();
					}

					// Backup DB when sign on
					// Give a delay to give time for initial sync up
					DatabaseBackup.Instance.Backup(15000);

					// Safe mode skips reopening auto-saved drafts, as it skips the welcome command
					// above.
					if (!UserAccount.SafeMode)
					{
						EmailModel.Instance.OpenAutoSavedDrafts();
					}

					// Tagging toolbar items from the add-a-favorite list runs once per profile on
					// a background task, until IdentifyAafItemsInToolbar sets the pref.
					if (!PrefsHandler.ToolbarAafItemsTagged)
					{
						System.Threading.Tasks.Task.Factory.StartNew(IdentifyAafItemsInToolbar);
					}

					this.StartOnUiThread(() =>
					{
						ToolbarHandler.Instance.UserLoggedIn();
					});
					CommandHandler.Instance.ResetReadMailCache();
					break;

				case UserAccount.UserChange.startupReady:
					CommandHandler.Instance.HandleCommand("openAutoWindows");
					break;

				// The theme timer is stopped before the sign-out itself, so it cannot swap themes
				// during teardown.
				case UserAccount.UserChange.preSignedOut:
					StopToolbarThemeRefresh();
					break;

				// Sign-out order: background rotation and popups are torn down first, then user
				// models and prefs are reset, and finally the default desktop and toolbar themes
				// are applied.
				case UserAccount.UserChange.signedOut:
					_backgroundRefresh?.Dispose();
					_backgroundRefresh = null;

					// Close browser popups
					BrowserControl.ClearBrowserPopups();
					BrowserControl.OfflineSetDeferral();

					ToolbarHandler.Instance.UserLoggedOut();

					EnableCareIcon = false;
					EmailModel.Instance.CloseUser();
					if (e.AudibleAlert && Application.Current != null)
					{
						if (GeneralSettings.Instance.PlayGoodbye)
						{
							AudioHandler.PlayWavFile(AudioHandler.WavFileEnum.GoodBye);
						}
					}

					CanOpenFavorites = false;
					EmailModel.Instance.ResetToDefault();
					FavoritesHandlerV2.Instance.ResetToDefault();
					PrefsHandler.ResetToDefault();
					DesktopBackgroundHandler.Instance.ResetToDefault();

					LoadDefaultDesktopThemes();

					RefreshToolbarIconVisibility();
					PrintPreviewViewModel.CleanPreviewFile();
					break;
			}
		}

		/// <summary>
		/// An item matches only when both the label equals an entry's title and the target URL
		/// equals its URL command; a null item or list never matches.
		/// </summary>
		private bool IsItemFromAaf(ToolbarItemData c, List<AddIconData> aafList)
		{
			if (c != null)
			{
				return (aafList?.FirstOrDefault((i) => i.Title == c.Label && i.UrlCommand == c.TargetURL)) != null;
			}

			return false;
		}

		/// <summary>
		/// Starts an asynchronous request for the add-a-favorite list. The callback marks matching
		/// toolbar items for URL tracking and stores each one.
		/// </summary>
		private void IdentifyAafItemsInToolbar()
		{
			try
			{
				// The callback always returns true, including after a caught exception.
				var aafRequestState = WebRequestor.Instance.GetAsynchronous(PrefsHandler.AddAFavoriteUrl, string.Empty,
					(message, state) =>
					{
						try
						{
							string jsonAaF = message?.GetString() ?? string.Empty;
							var localizedFavoritesChanged = false;

							if (!string.IsNullOrWhiteSpace(jsonAaF))
							{
								var aafList = AddIconData.FromJson(jsonAaF);

								// Only items not already tracked are considered, so each item is
								// stored at most once per run.
								if (aafList != null && aafList.Any())
								{
									foreach (var aafItem in ToolbarHandler.Instance.ToolbarItemList
										.Where((c) => !c.TrackUrl && IsItemFromAaf(c, aafList)))
									{
										aafItem.TrackUrl = true;
										ToolbarItemModel.StoreItem(aafItem);
										localizedFavoritesChanged = true;
									}
								}
								else
								{
									_logger.Error("AddIconData helper function returned a NULL or Empty list.");
								}

								// The tagged pref is set whenever non-empty JSON arrived, even if
								// it parsed to an empty list, so that case is not retried. Empty
								// JSON leaves the pref unset.
								PrefsHandler.ToolbarAafItemsTagged = true;

								if (localizedFavoritesChanged)
								{
									this.StartOnUiThread(ToolbarHandler.Instance.RefreshAttachedView);
								}
							}
							else
							{
								_logger.Error("AAF JSON is empty");
							}
						}
						catch (Exception exc)
						{
							_logger.Error(exc, "Error while tagging AAF carousel items.");
						}

						return true;
					});

				// Headers are adjusted on the returned request state, and only when the request
				// and its headers exist. The locale falls back to "en-US" when the cobrand is
				// blank.
				if (aafRequestState?.Request?.Headers != null)
				{
					aafRequestState.NeadsMainThread = false;
					var locale = UpdateHandler.Cobrand;

					if (String.IsNullOrWhiteSpace(locale))
					{
						locale = "en-US";
					}

					aafRequestState.Request.Headers["locale"] = locale;
				}
			}
			catch (Exception exc)
			{
				_logger.Error(exc, "Error while requesting AAF data.");
			}
		}

		/// <summary>
		/// Applies the toolbar theme option on the UI thread. triggeredBySignIn separates sign-in,
		/// which may pick or honour a theme, from a settings change, which only rearms the timer or
		/// applies the current theme.
		/// </summary>
		private void InitUserToolbarTheme(bool triggeredBySignIn)
		{
			this.StartOnUiThread(async () =>
			{
				// Stopping first means switching to Never or EveryLaunch leaves no timer running
				// from a previous timed option.
				_toolbarThemeRefreshTimer?.Stop();

				switch (ToolbarSettings.Instance.AutoRefreshThemeOption)
				{
					case ToolbarThemeRandomization.Never:
						LoadToolbarTheme(ToolbarSettings.Instance.CurrentTheme);
						break;

					// A settings change to EveryLaunch (triggeredBySignIn false) changes nothing
					// visible; the next sign-in picks a random theme.
					case ToolbarThemeRandomization.EveryLaunch:
						if (triggeredBySignIn)
						{
							LoadToolbarTheme(await ToolbarSettings.Instance.SetToRandomThemeAsync());
						}
						break;

					case ToolbarThemeRandomization.EveryThirtyMinute:
					case ToolbarThemeRandomization.EveryHour:
						if (triggeredBySignIn)
						{
							// We are coming from sign in with an actual user.  Honor the existing theme to avoid an UnDesirable transition
							this.LoadToolbarTheme(ToolbarSettings.Instance.CurrentTheme);
						}

						// The timer and its Tick handler are created once, so repeated calls do
						// not attach duplicate handlers.
						if (_toolbarThemeRefreshTimer == null)
						{
							_toolbarThemeRefreshTimer = new DispatcherTimer();
							_toolbarThemeRefreshTimer.Tick += OnToolbarThemeRefresh;
						}

						if (ToolbarSettings.Instance.AutoRefreshThemeOption == ToolbarThemeRandomization.EveryHour)
						{
							_toolbarThemeRefreshTimer.Interval = TimeSpan.FromHours(1);
						}
						else if (ToolbarSettings.Instance.AutoRefreshThemeOption == ToolbarThemeRandomization.EveryThirtyMinute)
						{
							_toolbarThemeRefreshTimer.Interval = TimeSpan.FromMinutes(30);
						}

						_toolbarThemeRefreshTimer.Start();
						break;
				}

				Metrics.Instance.TrackEvent("ToolbarThemeRefreshThemeOption", new Dictionary<string, string> { { "c_str1", ToolbarSettings.Instance.AutoRefreshThemeOption.ToString() } });

			});
		}

		/// <summary>
		/// Signed-out users always see icons. For signed-in users the setting decides; with
		/// ShowTextWhenAWindowIsMaximized, icons hide while an MDI child is maximized.
		/// </summary>
		private void RefreshToolbarIconVisibility()
		{
			if (IsSignedIn)
			{
				switch (ToolbarSettings.IconVisibility)
				{
					case ToolbarIconVisibility.AlwaysShowIconAndText:
						ShowToolbarIcon = true;
						break;

					case ToolbarIconVisibility.ShowTextWhenAWindowIsMaximized:
						ShowToolbarIcon = !HasMaximizedMdi;
						break;

					case ToolbarIconVisibility.AlwaysTextOnly:
						ShowToolbarIcon = false;
						break;
				}
			}
			else
			{
				// Auto revert to show icon for non signed in user
				ShowToolbarIcon = true;
			}

			// The attached toolbar view is refreshed only when icons are hidden.
			if (!ShowToolbarIcon)
			{
				ToolbarHandler.Instance.RefreshAttachedView();
			}
		}

		/// <summary>
		/// Timer tick: picks and applies a random theme on the UI thread.
		/// </summary>
		private void OnToolbarThemeRefresh(object sender, EventArgs e)
		{
			this.StartOnUiThread(async() =>
			{
				LoadToolbarTheme(await ToolbarSettings.Instance.SetToRandomThemeAsync());
			});
		}

		private void StopToolbarThemeRefresh()
		{
			_toolbarThemeRefreshTimer?.Stop();
		}

		// Executable command
		public void OnCommand(string cmd)
		{
			CommandHandler.Instance.HandleCommand(cmd, null);
		}

		public void OnToolbarCommand(string cmd)
		{
			CommandHandler.Instance.HandleCommand(cmd, null);
		}

		/// <summary>
		/// Strings starting with "http", in any case (so "https" too), open in a new browser
		/// target; anything else, such as the slot-two JSON, goes to the command handler as a
		/// command.
		/// </summary>
		public void OnStaticCommand(string cmd)
		{
			if (cmd.ToLower().StartsWith("http"))
			{
				CommandData commandData = new CommandData();
				commandData.target = "_blank";
				commandData.url = cmd;

				CommandHandler.Instance.HandleCommand(commandData);
			}
			else
			{
				CommandHandler.Instance.HandleCommand(cmd, null);
			}
		}

		/// <summary>
		/// Carousel items carry URLs only, so the argument is always opened in a new target without
		/// checking its form.
		/// </summary>
		public void OnCarouselCommand(string targetURL)
		{
			CommandData commandData = new CommandData();
			commandData.target = "_blank";
			commandData.url = targetURL;

			CommandHandler.Instance.HandleCommand(commandData);
		}

		public void OnCopyFullUrl(string input)
		{
			StringUtil.SafeClipboardText(this.AddressBarUrl);
		}

		/// <summary>
		/// The clipboard text replaces the address bar first, because the "browse" command with
		/// "goButton" presumably reads it from there.
		/// </summary>
		public void OnPasteAndGo(string input)
		{
			this.AddressBarUrl = Clipboard.GetText();
			CommandData commandData = new CommandData();
			commandData.command = "browse";
			commandData.args = "goButton";
			CommandHandler.Instance.HandleCommand(commandData);
		}

		/// <summary>
		/// The search URL is built from the clipboard text directly; the address bar also receives
		/// the same text.
		/// </summary>
		public void OnPasteAndSearch(string input)
		{
			this.AddressBarUrl = Clipboard.GetText();
			CommandData commandData = new CommandData();
			commandData.command = "search";
			commandData.url = SearchHandler.BuildSearchURL(Clipboard.GetText(), SearchHandler.SearchInvocationType.AddressBarSearch);
			CommandHandler.Instance.HandleCommand(commandData);
		}

		/// <summary>
		/// With an empty address bar, an empty search is run. Otherwise the host is reduced to a
		/// bare name and searched for.
		/// </summary>
		public void OnFindSimilarPages(string input)
		{
			string url = this.AddressBarUrl;
			if (string.IsNullOrWhiteSpace(url))
			{
				CommandData commandData = new CommandData();
				commandData.command = "search";
				commandData.url = SearchHandler.BuildSearchURL("", SearchHandler.SearchInvocationType.AddressBarSearch);
				CommandHandler.Instance.HandleCommand(commandData);
				return;
			}

			try
			{
				Uri uri = new Uri(url);
				url = uri.Host.ToLower();
				if (url.StartsWith("www."))
				{
					url = url.Substring(4);
				}

				if (url.EndsWith(".com", StringComparison.OrdinalIgnoreCase))
				{
					url = url.Remove(url.Length - 4);
				}
			}
			catch (Exception exc)
			{
				_logger.Debug(exc, "Couldn't parse url for find similar");
			}

			CommandData data = new CommandData();
			data.command = "search";
			data.url = SearchHandler.BuildSearchURL(url, SearchHandler.SearchInvocationType.AddressBarSearch);
			CommandHandler.Instance.HandleCommand(data);
		}

		/// <summary>
		/// The page title is used as link text when present; otherwise the URL serves as both link
		/// and text.
		/// </summary>
		public void OnUrlInputInsertToMail(string input)
		{
			if (string.IsNullOrWhiteSpace(this.BrowserTitle))
			{
				this.AddUrlToMail(AddressBarUrl, AddressBarUrl);
			}
			else
			{
				this.AddUrlToMail(AddressBarUrl, BrowserTitle);
			}
		}

		public void OnUrlInputAddToFav(string input)
		{
			if (string.IsNullOrWhiteSpace(this.BrowserTitle))
			{
				FavoritesHandlerV2.Instance.Add(string.Empty, FavoriteAssetType.Bookmark, AddressBarUrl, AddressBarUrl);
			}
			else
			{
				FavoritesHandlerV2.Instance.Add(string.Empty, FavoriteAssetType.Bookmark, BrowserTitle, AddressBarUrl);
			}
		}

		/// <summary>
		/// If the favicon cannot be turned into a toolbar icon, the item is still added with a null
		/// icon path. The title falls back to the URL as in the other address bar commands.
		/// </summary>
		public void OnUrlInputAddToToolbar(string input)
		{
			string strPath = null;
			string strMac = string.Empty;

			try
			{
				strPath = FavIconHandler.Instance.MakeToolbarIcon(BrowserFavIcon);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failure to copy the FavIcon.");
				strPath = null;
			}

			if (string.IsNullOrWhiteSpace(this.BrowserTitle))
			{
				ToolbarHandler.Instance.AddItemToCarousel(AddressBarUrl, strPath, AddressBarUrl, true, ToolbarItemData.ItemSources.UserGenerated, null, strMac, false, false, "", 10, "");
			}
			else
			{
				ToolbarHandler.Instance.AddItemToCarousel(AddressBarUrl, strPath, BrowserTitle, true, ToolbarItemData.ItemSources.UserGenerated, null, strMac, false, false, "", 10, "");
			}
		}

		/// <summary>
		/// Either the general setting or the older pref is enough to force software rendering.
		/// RenderOptions.ProcessRenderMode applies to the whole process.
		/// </summary>
		void DisableHardwareAccelerationIfDesired()
		{
			bool disableIt = GeneralSettings.Instance.DisableCYVINIXHardwareAcceleration;

			if (!disableIt)
			{
				// Support old pref when General Settings was not available yet, enables old users to turn it off
				disableIt = PrefCache.Instance.GetPref("Pref.DisableHardwareAcceleration", false, true);
			}

			if (disableIt)
			{
				RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
			}
			else
			{
				RenderOptions.ProcessRenderMode = RenderMode.Default;
			}
		}

		/// <summary>
		/// Opens the popup form as a new, non-position-saving window sized by the config. Only the
		/// exact values "left", "right", "top" and "bottom" set edge offsets; any other alignment
		/// leaves them unset.
		/// </summary>
		void OnLanravexPopupRequested(object sender, LanravexPopupRequestedEventArgs eventArgs)
		{
			CommandData data = new CommandData("QuavaVex.Views.LanravexPopup");
			data.ContextObject = eventArgs.Config;
			data.canSavePosition = false;
			data.forceNewWindow = true;
			data.width = eventArgs.Config.Width;
			data.height = eventArgs.Config.Height;
			data.modal = eventArgs.Config.Modal;
			
			switch (eventArgs.Config.HorizontalAlignment)
			{
				case "left":
					data.left = 0;
					break;
				case "right":
					data.right = 1;
					break;
			}

			switch (eventArgs.Config.VerticalAlignment)
			{
				case "top":
					data.top = 0;
					break;

				case "bottom":
					data.bottom = 1;
					break;
			}

			CommandHandler.Instance.HandleCommand(data);
		}

		/// <summary>
		/// Subscription flags are stored only when the server sent them; missing values leave the
		/// existing prefs untouched.
		/// </summary>
		void OnUserDataReceived(object sender, UserDataReceivedEventArgs eventArgs)
		{
			UserInformation userData = eventArgs.UserData;

			if (userData != null)
			{
				if (userData.AdFreeSub.HasValue)
				{
					PrefCache.Instance.SetPref("UserData.AdFreeSub", Convert.ToInt64(userData.AdFreeSub), false);
				}

				if (userData.PaidDesktopSub.HasValue)
				{
					PrefCache.Instance.SetPref("UserData.PaidDesktopSub", Convert.ToInt64(userData.PaidDesktopSub), false);
				}
			}
		}

		/// <summary>
		/// Only the exact string "true" selects the new folder style; any other value, including
		/// "True", selects the old one.
		/// </summary>
		public void OnMailViewPref(string val)
		{
			EmailModel.Instance.ShowNewOldFolderStyle = ("true" == val);
		}

		public bool CanExecuteCommand(string cmd)
		{
			return true;
		}

		/// <summary>
		/// Must run once the window exists: it registers the window and MDI canvas that
		/// PageUrlChanged and the MDI commands use, applies default themes, and wires popups unless
		/// disabled by pref.
		/// </summary>
		public void OnInitialized(MainWindow mainWindow)
		{
			WindowManager.Instance.MainWindow = mainWindow;
			WindowManager.Instance.MdiManager = mainWindow.mdiCanvas;

			this.LoadDefaultDesktopThemes();

			if (!PrefCache.Instance.GetPref("LanravexPopups.disable", false, true))
			{
				ILanravexPopups popups = LanravexPopupsImpl.Create();
				popups.LanravexPopupRequested += this.OnLanravexPopupRequested;
				popups.UserDataReceived += this.OnUserDataReceived;
			}

			QuavaVex.Util.InternalBrowseProvider.CreateInitialInstance(mainWindow.hiddenElements);
			QuavaVex.Models.BusinessMetrics.Instance.BrowseProvider = QuavaVex.Util.InternalBrowseProvider.Instance;
		}

		/// <summary>
		/// Returns true only for the local/default path, where the ref argument is replaced with a
		/// random local image that is also made the default. For Pixabay it asks for a random image
		/// matching the theme's query and returns false, leaving the argument unchanged.
		/// </summary>
		private bool NextRandomImage(ref ThemeImage backgroundToUse)
		{
			bool result = false;
			string sourceId = backgroundToUse?.SourceId ?? "-LOCAL-";
			string flickrSourceId = Enum.GetName(typeof(QuavaVex.Enums.ImageProvider), QuavaVex.Enums.ImageProvider.Flickr);
			string pixabaySourceId = Enum.GetName(typeof(QuavaVex.Enums.ImageProvider), QuavaVex.Enums.ImageProvider.Pixabay);

			// A null theme counts as "-LOCAL-", and Flickr is treated as Pixabay, so neither
			// reaches the local branch by mistake nor needs its own handling.
			if (flickrSourceId == sourceId)
			{
				// Deprecated behaviour, avoid but don't force a change...
				sourceId = pixabaySourceId;
			}

			if (pixabaySourceId == sourceId)
			{
				PixabayBackgroundViewModel.RandomImage(backgroundToUse.ExternalImageQuery);
			}
			else
			{
				// Must be local or default...
				result = true;
				backgroundToUse = DesktopBackgroundHandler.Instance.RandomLocalImage();
				backgroundToUse?.MakeDefault();
			}

			return result;
		}

		/// <summary>
		/// Timer callback on a thread-pool thread; the work is marshalled to the UI thread. A
		/// signed-out state disposes the timer instead of rotating.
		/// </summary>
		private void CheckimageRotation(object state)
		{
			this.StartOnUiThread(() =>
			{
				if (!UserAccount.Active.IsSignedIn)
				{
					_backgroundRefresh?.Dispose();
					_backgroundRefresh = null;
					return;
				}

				DesktopBackgroundHandler.Instance.NextRotationTime(DesktopBackgroundRandomization.invalid);
				var backgrounds = DesktopBackgroundHandler.Instance.SelectedImages(true);

				// Only the first selected image decides the source. The background is applied only
				// when a local replacement was picked; the Pixabay path returns false and is
				// applied elsewhere.
				if (backgrounds?.Any() == true)
				{
					var backgroundToUse = backgrounds[0];
					if (NextRandomImage(ref backgroundToUse))
					{
						// An expiration of 0 means the image never expires. An expired or missing
						// image falls back to the default background, is removed and the
						// backgrounds are reloaded.
						if (backgroundToUse != null && (0 == backgroundToUse.ExpirationTimestamp || (DateUtil.ToJavaTime(DateTime.Now) < backgroundToUse.ExpirationTimestamp)))
						{
							this.BackgroundUrl = DesktopBackgroundHandler.ConstructWaolDbUrl(backgroundToUse.GetUrl());
							DesktopBackgroundHandler.Instance.CurrentBackgroundAttributionURL = string.Empty;
						}
						else
						{
							this.BackgroundUrl = DesktopBackgroundHandler.DefaultBackgroundUrl;
							backgroundToUse?.RemoveOneImage();
							DesktopBackgroundHandler.Instance.LoadBackgrounds();
						}

						// Large-object-heap compaction is requested once after swapping images,
						// since background images can be large.
						GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
						GC.Collect();
					}
				}
			});
		}
		
		/// <summary>
		/// Any existing rotation timer is disposed first. A new one is created only for a positive
		/// period, using Item3 as the first delay and Item2 as the period; a period of 0 leaves no
		/// timer.
		/// </summary>
		public void SetRotationTime(DesktopBackgroundRandomization desiredRotation)
		{
			_backgroundRefresh?.Dispose();

			var backgroundTiming = DesktopBackgroundHandler.Instance.NextRotationTime(desiredRotation);

			if (0 < backgroundTiming.Item2)
			{
				_backgroundRefresh = new Timer(this.CheckimageRotation, null, backgroundTiming.Item3, backgroundTiming.Item2);
			}
		}

		/// <summary>
		/// Rotation stops on suspend and is rearmed from the saved randomization pref on resume.
		/// </summary>
		public void MainWindow_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			switch (e.Mode)
			{
				case Microsoft.Win32.PowerModes.Resume:
					SetRotationTime((DesktopBackgroundRandomization)PrefCache.Instance.GetPref("Setting.BackgroundRandomization", 0L, false));
					break;

				case Microsoft.Win32.PowerModes.Suspend:
					// lets go resource clean-up during suspend power state.
					_backgroundRefresh?.Dispose();
					break;
			}
		}

		/// <summary>
		/// Chooses the applied background from selected images, ordered by descending
		/// SelectedOrder, so the highest order wins; unselected images (order 0 or less) are
		/// ignored. At sign-on it may also randomise and arm the rotation timer.
		/// </summary>
		private void LoadUserDesktopThemes(bool userSignon = false)
		{
			List<ThemeImage> images = DesktopBackgroundHandler.Instance.LoadBackgrounds().Where((item) =>
			{
				return item.SelectedOrder > 0;
			}).OrderByDescending((item) =>
			{
				return item.SelectedOrder;
			}).ToList();

			if (images != null && images.Any())
			{
				ThemeImage themeToUse = images[0];
				string backgroundAttribution = themeToUse?.ExternalImageAttributionUrl ?? "";
				string creatorDescription = "";

				// The attribution resource key is built from the source id; for example, "PIXABAY"
				// becomes "OnPixabay". Ids of one character, "-LOCAL-" and blank ids get no
				// creator text, and a blank creator also gives empty text.
				if (!String.IsNullOrWhiteSpace(themeToUse?.SourceId) &&
				    (1 < themeToUse.SourceId.Length) &&
				    ("-LOCAL-" != themeToUse.SourceId))
				{
					// Two step building resource string query, "On{SourceId}" ie "OnPixabay"
					string property = "On" + Char.ToUpper(themeToUse.SourceId[0]) + themeToUse.SourceId.Substring(1).ToLower();

					creatorDescription = !String.IsNullOrWhiteSpace(themeToUse.ExternalImageCreator) ?
						themeToUse.ExternalImageCreator + " " + QuavaVex.Properties.Resources.ResourceManager.GetString(property) :
					"";
				}

				DesktopBackgroundRandomization backgroundRandomization = (DesktopBackgroundRandomization)QuavaVex.Models.PrefCache.Instance.GetPref("Setting.BackgroundRandomization", 0L, false);

				// At sign-on, signOn mode always randomises. Timed modes randomise only once the
				// saved next time has passed (a missing pref defaults to the maximum, so never)
				// and then rearm the timer; none does neither.
				if (userSignon)
				{
					bool backgroundRefreshNeeded = false;
					if (DesktopBackgroundRandomization.none != backgroundRandomization &&
						DesktopBackgroundRandomization.signOn != backgroundRandomization)
					{
						// Compares raw tick counts against the stored next randomization time.
						backgroundRefreshNeeded = DateTime.Now.Ticks >= PrefCache.Instance.GetPref("Background.NextRandomizationTime", DateTime.MaxValue.Ticks, false);
					}

					if (backgroundRefreshNeeded || DesktopBackgroundRandomization.signOn == backgroundRandomization)
					{
						NextRandomImage(ref themeToUse);
					}

					if (DesktopBackgroundRandomization.none != backgroundRandomization &&
						DesktopBackgroundRandomization.signOn != backgroundRandomization)
					{
						SetRotationTime(backgroundRandomization);
					}
				}

				// Same expiry rule as CheckimageRotation: 0 means no expiry, otherwise the current
				// time must be before the timestamp.
				if (themeToUse != null && (0 == themeToUse.ExpirationTimestamp || (DateUtil.ToJavaTime(DateTime.Now) < themeToUse.ExpirationTimestamp)))
				{
					this.BackgroundUrl = DesktopBackgroundHandler.ConstructWaolDbUrl(themeToUse.GetUrl(), creatorDescription);
					DesktopBackgroundHandler.Instance.CurrentBackgroundAttributionURL = backgroundAttribution;
				}
				else
				{
					// theme is in the past and now needs updating
					this.BackgroundUrl = DesktopBackgroundHandler.DefaultBackgroundUrl;
					themeToUse?.RemoveOneImage();
					DesktopBackgroundHandler.Instance.LoadBackgrounds();
				}

				Metrics.Instance.TrackEvent("LoadUserDesktopThemes", new Dictionary<string, string> { { "c_str1", themeToUse?.SourceId ?? "" }, { "c_str2", backgroundRandomization.ToString() }, { "c_int1", images.Count.ToString() } });
			}
			else
			{
				Metrics.Instance.TrackEvent("LoadUserDesktopThemes", new Dictionary<string, string> { { "c_str1", "None" } });
			}
		}

		/// <summary>
		/// Used before sign-in and after sign-out. backgroundOnly skips resetting the toolbar
		/// brushes.
		/// </summary>
		public void LoadDefaultDesktopThemes(bool backgroundOnly = false)
		{
			this.BackgroundUrl = DesktopBackgroundHandler.DefaultBackgroundUrl;

			if (!backgroundOnly)
			{
				LoadToolbarTheme(null);
			}
		}

		private void ChooseBackground()
		{
			var commandData = new CommandData("settings");
			commandData.args = "personalization-backgrounds";
			CommandHandler.Instance.HandleCommand(commandData);
		}

		/// <summary>
		/// The hook is added before the legacy import starts, so WM_COPYDATA commands sent during
		/// import are already handled.
		/// </summary>
		void OnHookWndProc(MainWindow mainWindow)
		{
			var source = PresentationSource.FromVisual(mainWindow) as HwndSource;
			source.AddHook(WndProc);
			LegacyImport.LockAndImport(this.EnablePfcImport);
		}

		/// <summary>
		/// Only WM_COPYDATA is handled: its payload string is run as a command and the message is
		/// marked handled. All other messages pass through untouched, and the return value is
		/// always zero.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case NativeStructs.WM_COPYDATA:
					{
						// The lParam of WM_COPYDATA points to a COPYDATASTRUCT; the marshaller
						// reads lpData as a null-terminated ANSI string and ignores cbData.
						NativeStructs.COPYDATASTRUCT data = (NativeStructs.COPYDATASTRUCT)Marshal.PtrToStructure(
							lParam, typeof(NativeStructs.COPYDATASTRUCT));
						CommandHandler.Instance.HandleCommand(data.lpData);
						handled = true;
					}
					break;
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Win32 interop definitions for receiving WM_COPYDATA from other processes.
		/// </summary>
		internal static class NativeStructs
		{
			public const int WM_COPYDATA = 0x4A;

			/// <summary>
			/// Sequential layout mirrors the native COPYDATASTRUCT field order: dwData, cbData,
			/// then the data pointer.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct COPYDATASTRUCT
			{
				public IntPtr dwData;
				public int cbData;
				[MarshalAs(UnmanagedType.LPStr)]
				public string lpData;
			}
		}

		private bool canGoBack;
		private bool canGoForward;
		/// <summary>
		/// Thread-pool rotation timer owned by SetRotationTime; disposed on suspend, on sign-out,
		/// when a tick finds no signed-in user, and in the finaliser.
		/// </summary>
		private Timer _backgroundRefresh;
	}
}
