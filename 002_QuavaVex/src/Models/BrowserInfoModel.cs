/*
 * Holds the view-model state of one browser tab (title, loaded URL and popup target name) and
 * connects it to a lazily created BrowserControl through WPF bindings. A static dictionary maps
 * target names to navigators, so code anywhere can find the browser registered for a popup target.
 * Renaming Target moves an existing entry to the new key. Title and Url read from the control
 * first, then fall back to the OpenedTabTracker when the cached value is blank; writes are pushed
 * back to the tracker. Url flows one way into the control's Address, while the control reports
 * actual navigation back through CurrentUrl. TrackTab creates the tracker; until it is called,
 * Title and Url rely only on the control and local fields.
 */
using QuavaVex.Controls;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Models
{
    public class BrowserInfoModel : BindableBase, IReloadRequestor, IBrowserInfo
    {
        /// <summary>
        /// Static, so one handler receives title changes from every instance. The Title setter
        /// invokes it with the resulting Title and this tab's Target.
        /// </summary>
        public static ValueChanged OnTitleChanged { get; set; }

        private bool isBusy;
        private string favIconUrl;
        private string _title;
        private string _address;
        private string _url;
        private string _target;
        private BrowserControl _browserCtrl;
        private bool _hasTarget;
        
        /// <summary>
        /// Shared by all instances and not synchronized. It uses the default string comparer, so
        /// keys match case-sensitively.
        /// </summary>
        private static Dictionary<string, IBrowserNavigator> _browserByTarget = new Dictionary<string, IBrowserNavigator>();

        /// <summary>
        /// Assigns the given ILanravexBrowser control to a popup target name.
        /// </summary>
        /// <param name="target">The popup target name (must be unique for each browser that uses popups)</param>
        /// <param name="browser">The ILanravexBrowser (should be a BrowserControl)</param>
        public static void SetBrowserByTarget(string target, ILanravexBrowser browser)
        {
            // Indexer assignment replaces any browser already registered under this name instead
            // of throwing. The cast throws InvalidCastException if the object does not implement
            // IBrowserNavigator.
            _browserByTarget[target] = (IBrowserNavigator)browser;
        }

        public static void DropBrowserTarget(string target)
        {
            _browserByTarget.Remove(target);
        }

        public static void DropBrowser(IBrowserNavigator browser)
        {
            // ToList takes a snapshot of the matching pairs first, because removing from a
            // Dictionary while enumerating it would throw. A browser registered under several
            // targets loses all of them.
            foreach (var pair in _browserByTarget.Where(pair => pair.Value == browser).ToList())
            {
                _browserByTarget.Remove(pair.Key);
            }
        }

        public static IBrowserNavigator GetBrowserByTarget(string target)
        {
            IBrowserNavigator value = null;
            // TryGetValue leaves value null for an unknown target, so callers get null rather than
            // an exception. A null target still throws ArgumentNullException.
            _browserByTarget.TryGetValue(target, out value);
            return value;
        }

        public OpenedTabTracker OpenedTracker { get; set; }

        public bool IsBusy
        {
            get { return isBusy; }
            set { this.SetProperty(ref isBusy, value); }
        }

        public string FavIconUrl
        {
            get { return favIconUrl; }
            set { this.SetProperty(ref favIconUrl, value); }
        }

        public string Title
        {
            get
            {
                // Whenever a control exists, its title wins and overwrites the cached field on
                // every read, even when it is empty.
                if (_browserCtrl != null)
                    _title = _browserCtrl.Title;

                // A blank title falls back to the tracker's title. The value is coalesced to an
                // empty string, so this path never returns null.
                if (string.IsNullOrWhiteSpace(_title) && OpenedTracker != null)
                {
                    _title = OpenedTracker.Title ?? "";
                }

                return _title;
            }
            set
            {
                // Only real changes notify. A blank value is still stored and announced but is not
                // written to the tracker, so the tracker keeps its last non-blank title.
                if (_title != value)
                {
                    _title = value;

                    if (OpenedTracker != null && !string.IsNullOrWhiteSpace(value))
                    {
                        OpenedTracker.Title = value;
                    }

                    OnPropertyChanged(() => Title);

                    // Passes the Title getter's result, which may come from the control or the
                    // tracker rather than the value just assigned.
                    if (OnTitleChanged != null)
                        OnTitleChanged(Title, Target);
                }
            }
        }

        /// <summary>
        /// The address bar text for this browser tab
        /// </summary>
        public string Address
        {
            get { return _address; }
            set {
                _address = value;
            }
        }
        /// <summary>
        /// The url that is actually loaded in the browser
        /// </summary>
        public string Url
        {
            get
            {
                // Reads prefer the control's non-blank CurrentAddress and cache it in _url.
                if (_browserCtrl != null && !string.IsNullOrWhiteSpace(_browserCtrl.CurrentAddress))
                {
                    _url = _browserCtrl.CurrentAddress;
                }
                if ( string.IsNullOrWhiteSpace( _url) && OpenedTracker != null)
                {
                    _url = OpenedTracker.Url;
                }
                return _url;
            }
            set
            {
                if (_url == value)
                {
                    // If the user clicks the reload button, this causes the Url property to be set again without
                    // actually changing the Url.  In that case, we must force the browser control to reload.
                    if (OnMustReload != null)
                        OnMustReload();
                }
                else
                {
                    _url = value;

                    // Navigates only when the control is not already on this address, so assigning
                    // the address the control reports does not load it a second time.
                    if (_browserCtrl != null && _browserCtrl.CurrentAddress != _url)
                    {
                        // Invoke browser control to change the Url that it navigates to
                        _browserCtrl.Address = _url;
                    }

                    // Blank URLs are kept locally but never overwrite the tracker's URL.
                    if (OpenedTracker != null && !string.IsNullOrWhiteSpace(value))
                    {
                        OpenedTracker.Url = value;
                    }
                }
                // Raised in both branches, including the reload case where nothing changed.
                OnPropertyChanged(() => Url);
            }
        }

        /// <summary>
        /// Write-only sink for the OneWayToSource binding from the control's CurrentAddress. It
        /// updates _url and the tracker but raises no PropertyChanged, so the Url binding back to
        /// the control does not fire and no new navigation starts.
        /// </summary>
        public string CurrentUrl
        {
            set {
                _url = value;
                if (OpenedTracker != null && !string.IsNullOrWhiteSpace( value))
                {
                    OpenedTracker.Url = value;
                }
            }
        }

        public string Target
        {
            get { return _target; }
            set {
                if (_target != value)
                {
                    IBrowserNavigator target;
                    // On rename, the browser registered under the old name moves to the new name,
                    // and setting null only unregisters it. If nothing was registered under the
                    // old name, nothing is added for the new one.
                    if (_target != null && _browserByTarget.TryGetValue(_target, out target))
                    {
                        _browserByTarget.Remove(_target);

                        if (value != null)
                            _browserByTarget[value] = target;
                    }

                    _target = value;

                    OnPropertyChanged(() => Target);
                    // CloseTarget embeds _target, so it must be re-announced on every rename.
                    OnPropertyChanged(() => CloseTarget);
                }
            }
        }

        /// <summary>
        /// If this browser supports popups and has them enabled, returns a BrowserControl bound to this Model.  Some
        /// browsers are not supposed to support popups so they return null here.  This function also handles creating
        /// a new BrowserControl as necessary.
        /// </summary>
        public BrowserControl BrowserCtrl
        {
            get
            {
                // The control is created at most once, and only if the OwnedPopups preference
                // reads true when first requested; otherwise the getter keeps returning null.
                if (_browserCtrl == null &&
                    PrefCache.Instance.GetPref("OwnedPopups", true, true))
                {
                    _browserCtrl = new BrowserControl()
                    {
                        APINeeded = true,
                        CanNavigate = true,
                        AlwaysAllowPopups = false,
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
                    // Binding right after creation makes the new control take its address, target
                    // name and commands from this model.
                    SetBindingsForBrowserControl(_browserCtrl);
                }
                return _browserCtrl;
            }
        }

        /// <summary>
        /// Raised by the Url setter when the same URL is assigned again.
        /// </summary>
        public event Action OnMustReload;

        public ICommand RefreshCommand { get; private set; }
        public ICommand DuplicateTabCommand { get; private set; }
        public ICommand AddToFavoritesCommand { get; private set; }
        public ICommand MakeHomepageCommand { get; private set; }

        public string CloseTarget
        {
            // Built by string concatenation. For example, target "abc" yields
            // {"command":"closeTab","target":"abc"}.
            get { return "{\"command\":\"closeTab\",\"target\":\"" + _target + "\"}"; }
        }

        /// <summary>
        /// Reflects only the constructor argument: it is true for any non-empty name, including
        /// "_blank", and does not change when Target changes later.
        /// </summary>
        public bool HasTarget
        {
            get
            {
                return _hasTarget;
            }
        }

        public BrowserInfoModel(string inTarget = null)
        {
            // Set before Target. With no control or tracker yet, a subscribed OnTitleChanged
            // receives an empty title and a null target.
            Title = "";
            Target = inTarget;
            if (inTarget == null) inTarget = "";
            _hasTarget = 0 < inTarget.Length;
            // Empty or "_blank" names, in any case, are replaced by a fresh GUID so each such tab
            // has its own key. For example, new BrowserInfoModel("_BLANK") has HasTarget true but
            // a GUID string as Target. Other names are kept as given.
            if ("" == inTarget || string.Equals(inTarget, "_blank", StringComparison.OrdinalIgnoreCase))
            {
                Target = Guid.NewGuid().ToString();
            }
            // Sends the current Url to the shared command handler with target "_blank".
            DuplicateTabCommand = new DelegateCommand(() =>
            {
                CommandHandler.Instance.HandleCommand(new CommandData()
                {
                    url = Url,
                    target = "_blank"
                }, null);
            });
            MakeHomepageCommand = new DelegateCommand(() =>
            {
                // Reads Url when the command runs, not when it is created.
                LANRAVEXBrowserSettings.Instance.HomePage = Url;
            });
        }

        public void TrackTab(long browserIndex, string savedUrl = null, string savedTitle = null)
        {
            // Only the first call creates and stores a tracker. Later calls are ignored, even with
            // a different index or different saved values.
            if (OpenedTracker == null)
            {
                // Saved values take priority; otherwise the current Url and Title are read, which
                // may come from the control.
                OpenedTracker = new OpenedTabTracker(savedUrl ?? Url, savedTitle ?? Title);
                OpenedTracker.BrowserIndex = browserIndex;
                // The index is assigned before the record is inserted or updated, and tracking of
                // user changes starts only after that.
                OpenedTracker.InsertOrUpdate();
                OpenedTracker.TrackUserChanges();
            }
            
        }
        public void SetBindingsForBrowserControl(BrowserControl ctrl)
        {
            // The property paths below resolve against this model because it is the control's
            // DataContext.
            ctrl.DataContext = this;

            Binding bindingAddress = new Binding();
            bindingAddress.Path = new PropertyPath("Url");
            // Changes to the model's Url drive the control's Address; the control cannot write
            // back through this binding.
            bindingAddress.Mode = BindingMode.OneWay;
            bindingAddress.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            System.Windows.Data.BindingOperations.SetBinding(ctrl,
                BrowserControl.AddressProperty, bindingAddress);

            Binding bindingCurrentAddress = new Binding();
            bindingCurrentAddress.Path = new PropertyPath("CurrentUrl");
            // The control's CurrentAddress flows only into CurrentUrl, which has no getter.
            bindingCurrentAddress.Mode = BindingMode.OneWayToSource;
            bindingCurrentAddress.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            System.Windows.Data.BindingOperations.SetBinding(ctrl,
                BrowserControl.CurrentAddressProperty, bindingCurrentAddress);

            Binding bindingTarget = new Binding();
            bindingTarget.Path = new PropertyPath("Target");
            // TwoWay lets a target name set on the control rename this tab through the Target
            // setter, which also moves its dictionary registration.
            bindingTarget.Mode = BindingMode.TwoWay;
            bindingTarget.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            System.Windows.Data.BindingOperations.SetBinding(ctrl,
                BrowserControl.TargetNameProperty, bindingTarget);

            // Both commands come from the control, so they stay null until a control is bound. The
            // notifications let views already bound to them pick them up.
            RefreshCommand = ctrl.ReloadCommand;
            OnPropertyChanged(() => RefreshCommand);

            AddToFavoritesCommand = ctrl.AddToFavoritesCommand;
            OnPropertyChanged(() => AddToFavoritesCommand);
        }

        /// <summary>
        /// Signature for OnTitleChanged handlers.
        /// </summary>
        public delegate void ValueChanged(string title, string target);
    }

}
