/*
 * Shows a mail's image attachments either as a thumbnail grid or as a single full-size preview,
 * and manages a header ad and an empty-folder ad around them. The bound ListItems collection gets
 * a descending date sort and is observed for changes. Each change, scroll, resize or visibility
 * event goes through ImageVisibilityChangeDeBounce, which after a short quiet period runs
 * ImageVisibilityChange. That pass marks on-screen thumbnails hit-test visible, and the flag
 * change starts their thumbnail load. Emptiness is debounced separately by EmptyImageListDeBounce
 * before NoListItems switches ShowPanel to the empty-folder ad. Two AdRefresher instances are
 * created lazily, fed by window activation and collection changes, and disposed on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using QuavaVex.ExtensionMethods;
using QuavaVex.Enums;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for GriddedListView.xaml
    /// </summary>
    public partial class GriddedListView : UserControl,INotifyPropertyChanged
    {
        /// <summary>
        /// Preview list items
        /// </summary>
        public const int ContextPreview = 0;
        /// <summary>
        /// Download list items
        /// </summary>
        public const int ContextDownload = 1;
        /// <summary>
        /// Open list items
        /// </summary>
        public const int ContextOpen = 2;
        /// <summary>
        /// View contained email
        /// </summary>
        public const int ContextViewMail = 3;
        /// <summary>
        /// Attach an item to a new email
        /// </summary>
        public const int ContextSendMail = 4;
        /// <summary>
        /// Too many items are selected to view
        /// </summary>
        public const int ContextTooManySelected = 5;


        /// <summary>
        /// Binds two-way with immediate source update, so a binding sees each switch between grid
        /// and preview. A binding writes the dependency property directly, bypassing the CLR
        /// wrapper below, so ShowPanel and EmptyListAdVisibility notifications are raised only when
        /// code sets ShowThumbnailGrid.
        /// </summary>
        public static readonly DependencyProperty ShowThumbnailGridProperty = DependencyProperty.Register(
            "ShowThumbnailGrid", typeof(bool), typeof(GriddedListView),
            new FrameworkPropertyMetadata()
            {
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

        public static readonly DependencyProperty NoPhotosMessageProperty = DependencyProperty.Register(
            "NoPhotosMessage", typeof(string), typeof(GriddedListView), new PropertyMetadata(string.Empty));


        /// <summary>
        /// Its change callback mirrors the value into _parentWindowActivated and, while the control
        /// is visible, forwards it to both ad refreshers as a focus trigger.
        /// </summary>
        public static readonly DependencyProperty ParentWindowActivatedProperty = DependencyProperty.Register(
            "ParentWindowActivated", typeof(bool), typeof(GriddedListView),
            new PropertyMetadata(false, OnParentWindowActivatedChanged));

        /// <summary>
        /// Its change callback stores the value in _listItems and calls TrackChanges so the
        /// collection is sorted and observed. The CLR ListItems setter only sets the field and
        /// raises PropertyChanged, so it does not reach TrackChanges.
        /// </summary>
        public static readonly DependencyProperty ListItemsProperty = DependencyProperty.Register(
            "ListItems", typeof(object), typeof(GriddedListView),
            new UIPropertyMetadata(null, ListItemsChanged));

        /// <summary>
        /// Kept in step with the _noListItems field by SetNoListItems; the CLR NoListItems property
        /// reads the field, not this property.
        /// </summary>
        public static readonly DependencyProperty NoListItemsProperty = DependencyProperty.Register(
            "NoListItems", typeof(bool), typeof(GriddedListView),
            new PropertyMetadata(false));
        /// <summary>
        /// The collection currently subscribed to. It is null before the first subscription and
        /// after Unloaded, which lets Loaded subscribe again.
        /// </summary>
        private INotifyCollectionChanged _lastListener;
        private bool _parentWindowActivated;
        private object _listItems;
        private bool _canRefreshHeaderAd;
        /// <summary>
        /// Running number appended to the header ad URL. It is seeded once from the clock and
        /// incremented on each build, so successive refreshes produce distinct URLs.
        /// </summary>
        private long _headerAdRn;
        /// <summary>
        /// _adRefresher drives the header ad and _emptyFolderAdRefresher the empty-folder ad. Both
        /// are created in EnsureAdRefresher, and disposed and nulled in Unloaded.
        /// </summary>
        private AdRefresher _adRefresher;
        private AdRefresher _emptyFolderAdRefresher;

        private static void ListItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GriddedListView ctrl)
            {
                ctrl._listItems = e.NewValue;
                ctrl.TrackChanges();
            }
        }

        public string NoPhotosMessage
        {
            get { return (string) GetValue(NoPhotosMessageProperty); }
            set { SetValue(NoPhotosMessageProperty, value); }
        }
        /// <summary>
        /// Creates each refresher only when it is missing, so repeated calls reuse the existing
        /// instances and their RefreshAd subscriptions. When focusTriggered has a value it is
        /// passed to both refreshers' FocusTrigger; a call without a value only makes sure they
        /// exist.
        /// </summary>
        private void EnsureAdRefresher(bool? focusTriggered = null)
        {
            if (_adRefresher == null)
            {
                _adRefresher = new AdRefresher("mailListHeaderAd", 0);
                _adRefresher.RefreshAd += _adRefresher_RefreshAd;
            }

            if (focusTriggered.HasValue)
            {
                _adRefresher.FocusTrigger(focusTriggered.Value);
            }

            if (_emptyFolderAdRefresher == null)
            {
                _emptyFolderAdRefresher = new AdRefresher("mailListHeaderAd", 0);
                _emptyFolderAdRefresher.RefreshAd += _adRefresher_EmptyFolderRefreshAd;
            }

            if (focusTriggered.HasValue)
            {
                _emptyFolderAdRefresher.FocusTrigger(focusTriggered.Value);
            }
        }
        
        /// <summary>
        /// A hidden control still records the flag, but it neither creates the refreshers nor
        /// notifies them.
        /// </summary>
        private static void OnParentWindowActivatedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GriddedListView ctrl) {
                ctrl._parentWindowActivated = ((bool?) e.NewValue == true);
                if(ctrl.Visibility == Visibility.Visible)
                    ctrl.EnsureAdRefresher(ctrl._parentWindowActivated);
            }
        }

        /// <summary>
        /// Names the panel to show, and the empty state takes priority over the grid flag. For
        /// example, NoListItems false with ShowThumbnailGrid true gives ThumbnailGrid, while
        /// NoListItems true gives EmptyFolderAd whatever the grid flag is.
        /// </summary>
        public string ShowPanel
        {
            get
            {
                if (this.NoListItems == true)
                {

                    return "EmptyFolderAd";
                    
                }
                else if (ShowThumbnailGrid)
                {
                    return "ThumbnailGrid";
                }
                else
                {
                    return "PicturePreview";
                }
            }
        }

        /// <summary>
        /// The getter has a side effect: whenever it yields Collapsed, it resets the empty-list
        /// ad's address to about:blank. Any read, such as a binding refresh or the check in
        /// SetNoListItems, therefore unloads a hidden ad.
        /// </summary>
        public Visibility EmptyListAdVisibility
        {
            get
            {
                Visibility visibility = this.ShowPanel == "EmptyFolderAd" && UserAccount.Active.IsAdSupported? Visibility.Visible: Visibility.Collapsed;
                if (visibility == Visibility.Collapsed)
                    emptyListAd.Address = "about:blank";
                return visibility;
            }
        }

        public bool ShowThumbnailGrid
        {
            get { return (bool) (GetValue(ShowThumbnailGridProperty) as bool?); }
            set
            {
                SetValue(ShowThumbnailGridProperty, value);
                OnPropertyChanged("ShowPanel");
                OnPropertyChanged("EmptyListAdVisibility");
            }
        }

        /// <summary>
        /// Builds the empty-folder ad URL from the resource parameters, passes it through the
        /// business-metric formatter for mail and appends a cache buster, so each call loads a
        /// fresh ad. Nothing happens unless the account is ad-supported and the ad would be
        /// visible.
        /// </summary>
        private void ShowEmptyListAdIfAppropriate()
        {
            if (UserAccount.Active.IsAdSupported && EmptyListAdVisibility == Visibility.Visible)
            {
                emptyListAd.Address = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(
                    new AdUrlBuilder(Properties.Resources.Ad_MailList_EmptyFolder_Params).ToString(),
                    BusinessMetricType.Mail).ApplyCacheBuster();
            }
        }

        /// <summary>
        /// Updates the field and raises NoListItems only when the value changes or force is set. It
        /// still writes the dependency property and raises ShowPanel and EmptyListAdVisibility on
        /// every call. Returns the value it was given.
        /// </summary>
        private bool SetNoListItems(bool value, bool force = false)
        {
            // Captured before any state changes. It is true only while the ad is not yet showing,
            // so the ad URL is loaded on the move into the empty state and an already visible ad
            // is not reloaded. Example: ad Collapsed and value true gives a captured true, then
            // the state becomes empty and ShowEmptyListAdIfAppropriate sets the address.
            var empytLAdVisibility = UserAccount.Active.IsAdSupported && EmptyListAdVisibility != Visibility.Visible;
            if (force || this._noListItems != value)
            {
                this._noListItems = value;
                OnPropertyChanged("NoListItems");
            }

            SetValue(NoListItemsProperty, value);
            OnPropertyChanged("ShowPanel");
            OnPropertyChanged("EmptyListAdVisibility");

            if (value && empytLAdVisibility)
            {
                ShowEmptyListAdIfAppropriate();
            }

            return value;
        }

        /// <summary>
        /// The setter goes through SetNoListItems, so even an unchanged value refreshes the panel
        /// notifications.
        /// </summary>
        public bool NoListItems { get => _noListItems; set { SetNoListItems(value); } }

        /// <summary>
        /// Starts true, so the empty state is assumed until a collection change reports items.
        /// </summary>
        private bool _noListItems = true;

        /// <summary>
        /// Sets only the field and raises PropertyChanged. It neither writes the dependency
        /// property nor reaches the ad refreshers; OnParentWindowActivatedChanged does that.
        /// </summary>
        public bool ParentWindowActivated
        {
            get { return _parentWindowActivated; }
            set
            {
                _parentWindowActivated = value;
                OnPropertyChanged("ParentWindowActivated");
            }
        }

        /// <summary>
        /// Position in PicturesDisplayGrid.Items of the picture shown in full preview. DisplayImage
        /// sets it, and navigation and the preview-mode commands read it.
        /// </summary>
        private int _currentPictureIndex { get; set; }

        public object ListItems
        {
            get { return _listItems; }
            set
            {
                _listItems = value;
                OnPropertyChanged("ListItems");
            }
        }

        public string HeaderAdUrl
        {
            get { return _headerAdUrl; }
            private set
            {
                _headerAdUrl = value;
                OnPropertyChanged("HeaderAdUrl");
            }
        }

        /// <summary>
        /// Reads true only when both the flag and the account's ad support are set. Setting true
        /// rebuilds HeaderAdUrl only when no real URL is present or a refresh has been granted, and
        /// only while the control is Visible. Otherwise just the flag and the notification change.
        /// </summary>
        public bool ShowHeaderAd { get => _showHeaderAd && UserAccount.Active.IsAdSupported; private set
            {
                _showHeaderAd = value;
                if (value)
                {
                    if (string.IsNullOrEmpty(HeaderAdUrl) 
                        || HeaderAdUrl == "about:blank"
                        || _canRefreshHeaderAd)
                    {
                        if (Visibility == Visibility.Visible)
                        {
                            if (_headerAdRn == 0)
                            {
                                // Seeded once with the milliseconds since DateTime.MinValue; later
                                // builds only increment it. A seed of N gives rn=N on the first
                                // build and rn=N+1 on the next refresh.
                                _headerAdRn = (long)(DateTime.Now - DateTime.MinValue).TotalMilliseconds;
                            }

                            HeaderAdUrl = Properties.Resources.Ad_MailList_Header + "?rn=" + _headerAdRn++;
                            // Uses up the refresh permission, so setting true again keeps the
                            // current URL until the refresher or the first visibility pass grants
                            // another refresh.
                            this._canRefreshHeaderAd = false;
                        }
                    }
                }
                OnPropertyChanged("ShowHeaderAd");
            }
        }

        /// <summary>
        /// Header refresher callback: grants one refresh and sets ShowHeaderAd again, so the URL is
        /// rebuilt with the next rn.
        /// </summary>
        private void _adRefresher_RefreshAd(object sender, string e)
        {
            _canRefreshHeaderAd = true;
            ShowHeaderAd = true;
        }

        /// <summary>
        /// Empty-folder refresher callback; the ad is reloaded only when its visibility rules allow
        /// it.
        /// </summary>
        private void _adRefresher_EmptyFolderRefreshAd(object sender, string e)
        {
            ShowEmptyListAdIfAppropriate();
        }

        private string _headerAdUrl = "";
        private bool _showHeaderAd = true;

        /// <summary>
        /// Holds the scroll-to-top request shared between debounce callers and the delay task. The
        /// _elapsedDebounceParameters instance is also the lock guarding the debounce deadline and
        /// runningDelay.
        /// </summary>
        private class VisibilityChangeDeBounceParameters
        {
            public bool scrollToTop;
        }
        /// <summary>
        /// The moment after which the pending visibility pass may run; each debounce call pushes it
        /// later.
        /// </summary>
        private DateTime _ImageVisibilityDeBounceTime = DateTime.MinValue;
        private VisibilityChangeDeBounceParameters _elapsedDebounceParameters = new VisibilityChangeDeBounceParameters();
        private DateTime timeout = DateTime.MinValue;
        private object noImagesTaskLock = new object();
        /// <summary>
        /// Replaced for each new empty-list delay and used as the lock in EmptyImageListDeBounce.
        /// Cancelling it stops a pending switch to the empty state.
        /// </summary>
        private CancellationTokenSource runningNoImagesDelayCancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Loaded and Unloaded pair up the collection subscription and the ad teardown, since the
        /// control can be unloaded and loaded again.
        /// </summary>
        public GriddedListView()
        {
            InitializeComponent();
            this.Unloaded += GriddedListView_Unloaded;
            this.Loaded += GriddedListView_Loaded;

        }

        /// <summary>
        /// Resubscribes after a reload: Unloaded clears _lastListener, so if the bound collection
        /// still raises change events it is hooked again. The call with null arguments then resyncs
        /// the empty state and schedules a visibility pass.
        /// </summary>
        private void GriddedListView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_lastListener == null && _listItems is INotifyCollectionChanged changed)
            {
                changed.CollectionChanged += OnCollectionChanged;
                _lastListener = changed;
                OnCollectionChanged(null, null);
            }
        }

        /// <summary>
        /// Unhooks the collection and disposes both refreshers. Nulling them lets EnsureAdRefresher
        /// create fresh ones after a reload, and both ad hosts are then asked to close.
        /// </summary>
        private void GriddedListView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_lastListener != null)
            {
                _lastListener.CollectionChanged -= OnCollectionChanged;
                _lastListener = null;
            }

            _adRefresher?.Dispose();
            _emptyFolderAdRefresher?.Dispose();
            _adRefresher = null;
            _emptyFolderAdRefresher = null;
            nativeAd.RequestClose(true);
            emptyListAd.RequestClose(true);
        }

        /// <summary>
        /// The close button takes the full image's visibility, while previous and next show only
        /// when a neighbour exists. With 5 items at index 4, previous follows the image and next is
        /// hidden. With a null grid the lifted comparison is false, so next is hidden.
        /// </summary>
        private void ShowHoverElements()
        {
            FullImageClose.Visibility = FullImage.Visibility;
            FullImagePrevious.Visibility = _currentPictureIndex > 0 ? FullImage.Visibility : Visibility.Hidden;
            FullImageNext.Visibility = _currentPictureIndex < PicturesDisplayGrid?.Items?.Count - 1 ? FullImage.Visibility : Visibility.Hidden;
        }

        /// <summary>
        /// Lets DisplayImage restore the hover buttons after switching pictures while the pointer
        /// stays over the image.
        /// </summary>
        private bool _isMouseOverPicture = false;

        private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseOverPicture = true;
            ShowHoverElements();
        }

        private void UIElement_OnMouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOverPicture = false;
            FullImageClose.Visibility = Visibility.Hidden;
            FullImagePrevious.Visibility = Visibility.Hidden;
            FullImageNext.Visibility = Visibility.Hidden;
        }

        private ScrollViewer _scrollViewer;

        /// <summary>
        /// The first call made while visible does one-time setup: it grants and shows the header
        /// ad, reruns the collection-change handling and ensures the refreshers. It then finds and
        /// caches the grid's ScrollViewer, optionally scrolls to the top, and visits the images
        /// through OperateOnVisualChild, marking those in or near the viewport hit-test visible.
        /// The work is passed to StartOnUiThread because debounce callers run it from a background
        /// task.
        /// </summary>
        public void ImageVisibilityChange(bool scrollToTop = false)
        {
            new Action(() =>
            {
                if (IsVisible && !griddedListViewHasBeenVisible)
                {
                    griddedListViewHasBeenVisible = true;
                    _canRefreshHeaderAd = true;
                    ShowHeaderAd = true;
                    OnCollectionChanged(null, null);
                    EnsureAdRefresher();
                }

                if (_scrollViewer == null)
                {
                    _scrollViewer = PicturesDisplayGrid.ExGetVisualChild<ScrollViewer>();
                }
                

                if (_scrollViewer != null)
                {
                    if (scrollToTop)
                    {
                        _scrollViewer.ScrollToTop();
                        ShowThumbnailGrid = true;
                    }

                    if (_scrollViewer.Template.FindName("PART_VerticalScrollBar", _scrollViewer) is ScrollBar scrollBar)
                    {
                        // With no items the pass ends after resetting the scroll position and
                        // returning to the grid view.
                        if ((this.PicturesDisplayGrid?.Items?.Count ?? 0) == 0)
                        {
                            _scrollViewer.ScrollToTop();
                            ShowThumbnailGrid = true;
                            return;
                        }

                        // On the first visible image, this counts how many images to force in
                        // regardless of position: the slider value times the rows that fit plus
                        // one. Example: slider 4, viewport 600 and image height 150 give 600/150+1
                        // = 5 rows, so 4*5 = 20 images. A zero image height falls back to slider+1
                        // rows.
                        bool preload = true;
                        int preDisplayCount = 0;
                        PicturesDisplayGrid.OperateOnVisualChild(_scrollViewer.VerticalOffset,
                            _scrollViewer.ViewportHeight,
                            (double yoffset, double height, Image image) =>
                            {
                                if (!image.IsVisible)
                                {
                                    return;
                                }

                                var transform = image.TransformToAncestor(_scrollViewer);
                                var rect = transform.TransformBounds(new Rect(0, 0, image.ActualWidth, image.ActualHeight));
                                if (preload && preDisplayCount == 0 && IsVisible)
                                {
                                    int itemsOnVerticalEdge = image.ActualHeight <= 0 ? (int)sizeSlider.Value + 1 : (int)(_scrollViewer.ViewportHeight / image.ActualHeight) + 1;
                                    preDisplayCount = (int)sizeSlider.Value  * itemsOnVerticalEdge;
                                    preload = false;
                                }
                                var endTest = height;
                                // An image counts as in view if it spans the whole viewport, or if
                                // its top or bottom edge lies within 0..height in ScrollViewer
                                // coordinates.
                                bool isInside = (rect.Top < 0 && rect.Bottom > endTest) ||
                                                (rect.Bottom >= 0 && rect.Bottom <= height) ||
                                                (rect.Top >= 0 && rect.Top <= height);
                                // Post-decrement: the first preDisplayCount images visited are
                                // forced in even if off-screen. After that the counter goes
                                // negative and only geometry decides.
                                if (preDisplayCount-- > 0)
                                {
                                    isInside = true;
                                }
                                if (isInside)
                                {
                                    // The pass only ever sets the flag to true. The Tag cleared in
                                    // UIElement_OnIsHitTestVisibleChanged makes later changes on
                                    // the same image load nothing.
                                    image.IsHitTestVisible = true;
                                }
                            });
                    }
                }
            }).StartOnUiThread(false);
        }

        /// <summary>
        /// The single pending debounce task, or null when none is waiting; it is read and written
        /// under the _elapsedDebounceParameters lock.
        /// </summary>
        private Task runningDelay;

        /// <summary>
        /// Takes and clears the pending scroll-to-top request under the lock, then runs one
        /// visibility pass with it.
        /// </summary>
        private void ImageVisibilityChangeElapsed(object sender, ElapsedEventArgs e)
        {
            bool scrollToTop;
            lock (_elapsedDebounceParameters)
            {
                scrollToTop = _elapsedDebounceParameters.scrollToTop;
                _elapsedDebounceParameters.scrollToTop = false;
            }
            ImageVisibilityChange(scrollToTop);
        }

        /// <summary>
        /// Each call ORs in its scroll request and moves the deadline to now plus msToDelay, but
        /// starts a task only when none is running or the last one faulted. The task sleeps until
        /// the deadline, checks again because later calls may have moved it, and runs one pass once
        /// it has passed. Example: calls at 0, 30 and 60 ms with 50 ms give a single pass at about
        /// 110 ms.
        /// </summary>
        public void ImageVisibilityChangeDeBounce(bool scrollToTop = false, int msToDelay = 50)
        {
            lock (_elapsedDebounceParameters)
            {
                _elapsedDebounceParameters.scrollToTop = _elapsedDebounceParameters.scrollToTop || scrollToTop;
                _ImageVisibilityDeBounceTime = DateTime.Now.AddMilliseconds(msToDelay);
                if (runningDelay == null || runningDelay.IsFaulted)
                {
                    runningDelay = Task.Run(async () =>
                    {
                        bool waiting = false;
                        bool scrollToTopRequested = false;
                        do
                        {
                            TimeSpan delay;
                            lock (_elapsedDebounceParameters)
                            {
                                delay = _ImageVisibilityDeBounceTime.Subtract(DateTime.Now);
                                // The starting call's scrollToTop is ORed in again on each loop,
                                // so its request is still present when the pass runs.
                                _elapsedDebounceParameters.scrollToTop = _elapsedDebounceParameters.scrollToTop || scrollToTop;
                            }
                            if (0 < delay.TotalMilliseconds)
                            {
                                await Task.Delay(delay);
                            }
                            lock (_elapsedDebounceParameters)
                            {
                                waiting = DateTime.Now < this._ImageVisibilityDeBounceTime;
                                scrollToTopRequested = _elapsedDebounceParameters.scrollToTop;
                                // runningDelay is cleared under the same lock as the deadline
                                // check. A call arriving after that point therefore starts a new
                                // task instead of counting on this one.
                                if (!waiting)
                                {
                                    _elapsedDebounceParameters.scrollToTop = false;
                                    runningDelay = null;
                                }
                            }
                        } while (waiting);
                        ImageVisibilityChange(scrollToTopRequested);
                    });
                }
            }
        }
        private Task noImagesTask;

        /// <summary>
        /// An empty report starts a delayed switch to the empty state unless one is already
        /// pending. A non-empty report clears NoListItems at once and cancels the pending switch,
        /// so a list refilled within msToDelay skips the forced SetNoListItems(true, true).
        /// </summary>
        public void EmptyImageListDeBounce(bool empty= false, int msToDelay = 1000)
        {
            lock (runningNoImagesDelayCancellationSource)
            {
                if (empty)
                {
                    if (noImagesTask == null || noImagesTask.IsFaulted || noImagesTask.IsCompleted)
                    {
                        // Set without notification so that the later forced call, and any earlier
                        // read of ShowPanel, see the empty state. The notifications come from
                        // SetNoListItems(true, true) after the delay.
                        _noListItems = true;
                        runningNoImagesDelayCancellationSource = new CancellationTokenSource();
                        noImagesTask = Task.Run(async () =>
                        {
                            // Cancellation makes Task.Delay throw, so a cancelled delay ends the
                            // task in the canceled state and skips the rest. Such a task counts as
                            // completed, which lets the next empty report start a new one.
                            await Task.Delay(msToDelay, runningNoImagesDelayCancellationSource.Token);
                            if (runningNoImagesDelayCancellationSource?.Token.IsCancellationRequested != true)
                            {
                                if (!noImagesTask.IsFaulted && !noImagesTask.IsCompleted)
                                {
                                    new Action(() =>
                                    {
                                        // Checked again on the UI thread, because a non-empty
                                        // report may have cleared the field during the delay.
                                        if (_noListItems != false)
                                        {
                                            SetNoListItems(true, true);
                                        }
                                    }).StartOnUiThread(false);
                                }
                            }
                        }, runningNoImagesDelayCancellationSource.Token);

                    }
                }
                else
                {
                    // Cleared through the property so the panel notifications fire immediately.
                    NoListItems = false;
                    runningNoImagesDelayCancellationSource?.Cancel();
                }
            }
        }

        public void ImageVisibilityChangeEvent(object sender = null, RoutedPropertyChangedEventArgs<double> valueChange = null)
        {
            ImageVisibilityChangeDeBounce(false, 50);
        }

        /// <summary>
        /// Ignores the event arguments and samples the grid's item count, so callers can pass nulls
        /// to resync. Both debouncers get the emptiness flag, so an empty list also requests
        /// scroll-to-top. When empty and visible, the refreshers are ensured and told an action
        /// happened.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            
            var emptyImages = (this.PicturesDisplayGrid?.Items?.Count ?? 0) == 0;
            ImageVisibilityChangeDeBounce(emptyImages);
            EmptyImageListDeBounce(emptyImages);
            if (emptyImages && Visibility == Visibility.Visible)
            {
                EnsureAdRefresher();
                _adRefresher?.ActionTrigger();
                _emptyFolderAdRefresher?.ActionTrigger();
            }
        }

        /// <summary>
        /// Acts only on an observable collection that differs from the one already tracked; any
        /// other value leaves the previous subscription in place. It adds a descending sort on
        /// email.JavaDate to the collection's default view, then moves the CollectionChanged
        /// subscription from the old collection to the new one.
        /// </summary>
        private void TrackChanges()
        {
            if (_listItems is INotifyCollectionChanged changed && this._lastListener != changed)
            {
                ((CollectionView) CollectionViewSource.GetDefaultView(_listItems)).SortDescriptions.Add(
                    new SortDescription("email.JavaDate", ListSortDirection.Descending));

                if (_lastListener != null)
                {
                    _lastListener.CollectionChanged -= OnCollectionChanged;
                }

                changed.CollectionChanged += OnCollectionChanged;
                _lastListener = changed;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// On becoming visible, schedules a visibility pass; the first such pass also starts the
        /// header ad and the refreshers.
        /// </summary>
        private void CtrlGriddedListView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                ImageVisibilityChangeDeBounce(); 
                OnPropertyChanged("ShowPanel"); // force selection of the panel
            }
        }

        /// <summary>
        /// Switches to the full preview of one attachment: it records the attachment's index in
        /// Items (-1 if absent), binds the details, loads the image and rebuilds the details text.
        /// The text is the date, then From and sender for mail outside the sent folder or To and
        /// recipient for sent mail, then the subject. Null input leaves the view unchanged.
        /// </summary>
        private void DisplayImage(AttachedMailPart mailImageInfo)
        {
            if (mailImageInfo != null)
            {

                this._currentPictureIndex = this.PicturesDisplayGrid?.Items?.IndexOf(mailImageInfo) ?? 0;
                this.ImageDetails.DataContext = mailImageInfo;
                // Cleared before the load is requested, so the control does not keep the previous
                // picture's source.
                this.FullImage.Source = null;
                JwsSupport.Instance.GetImageIntoImageCtrl(this.FullImage, mailImageInfo.email.id, mailImageInfo.partId);

                // details contents
                ImageDetailsMessage.Text = "";
                ImageDetailsMessage.Inlines.Add(DateUtil.ToDateTime(mailImageInfo.email.JavaDate).ToShortDateString());
                if (JwsSupport.Instance.SENT_FOLDER != (mailImageInfo.email.folderId))
                {
                    ImageDetailsMessage.Inlines.Add(new Run(Properties.Resources.PictureInfoFrom) { FontWeight = FontWeights.ExtraBold });
                    ImageDetailsMessage.Inlines.Add(mailImageInfo.email.DisplaySender);
                }
                else
                {
                    ImageDetailsMessage.Inlines.Add(new Run(Properties.Resources.PictureInfoTo) { FontWeight = FontWeights.ExtraBold });
                    // For sent mail the setting chooses the raw address; otherwise the recipient
                    // name is used, falling back to the address when the name is null.
                    ImageDetailsMessage.Inlines.Add(MailSettings.Instance.SendersEmailAddress ? mailImageInfo.email.toEmail : $"{mailImageInfo.email.toName ?? mailImageInfo.email.toEmail}");
                }
                ImageDetailsMessage.Inlines.Add(new Run(Properties.Resources.PictureInfoSubject) { FontWeight = FontWeights.ExtraBold });
                ImageDetailsMessage.Inlines.Add(mailImageInfo.email.DisplaySubject);

                if (_isMouseOverPicture)
                {
                    ShowHoverElements();
                }

                this.ShowThumbnailGrid = false;
            }
        }

        /// <summary>
        /// The clicked element's DataContext identifies the attachment. A click on anything else
        /// yields null, which DisplayImage ignores.
        /// </summary>
        private void PicturesDisplayGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DisplayImage((e.OriginalSource as FrameworkElement)?.DataContext as AttachedMailPart);
        }

        private void FullImageClose_OnClick(object sender, RoutedEventArgs e)
        {
            this.ShowThumbnailGrid = true;
            _isMouseOverPicture = false;
        }

        /// <summary>
        /// Moves one step from _currentPictureIndex and ignores steps outside Items; index 0 with
        /// advance false gives -1, so nothing happens. Setting SelectedIndex keeps the grid
        /// selection in step with the preview.
        /// </summary>
        private void NextPicture(bool advance = true)
        {
            if (PicturesDisplayGrid?.Items != null)
            {
                var nextIndex = _currentPictureIndex + (advance ? 1 : -1);
                if (0 <= nextIndex && nextIndex < PicturesDisplayGrid.Items.Count)
                {
                    this.PicturesDisplayGrid.SelectedIndex = nextIndex;
                    DisplayImage(this.PicturesDisplayGrid.SelectedItem as AttachedMailPart);
                    ShowHoverElements();
                }
            }
        }

        private void FullImagePrevious_OnClick(object sender, RoutedEventArgs e)
        {
            NextPicture(false);
        }

        private void FullImageNext_OnClick(object sender, RoutedEventArgs e)
        {
            NextPicture();
        }

        /// <summary>
        /// Looks up the folder by the mail's folder id and issues the openMail command with the
        /// navigation panel hidden; null input does nothing.
        /// </summary>
        private void ViewMail(AttachedMailPart attachmentInfo)
        {
            if (attachmentInfo != null)
            {
                var jwsFolder = JwsSupport.Instance.GetFolder(attachmentInfo.email.folderId);

                CommandHandler.Instance.HandleCommand(
                    new CommandData("openMail"),
                    new OpenMailParameters()
                    {
                        MailHeader = attachmentInfo.email,
                        ShowNavigationPanel = false,
                        CurrentFolder = jwsFolder
                    });
            }
        }
        private void ViewMail_OnClick(object sender, RoutedEventArgs e)
        {
            ViewMail(this.PicturesDisplayGrid?.Items?[this._currentPictureIndex] as AttachedMailPart);
        }

        /// <summary>
        /// Each realized thumbnail schedules a scroll-to-top visibility pass on the nearest
        /// GriddedListView ancestor. The debounce folds the many load events into a single pass.
        /// </summary>
        private void AttachedThumbnailImage_OnLoaded(object sender, RoutedEventArgs e)
        {
            GriddedListView ctrl = (sender as DependencyObject)?.GetVisualParent<GriddedListView>();
            if (ctrl?.IsVisible == true)
            {
                ctrl.ImageVisibilityChangeDeBounce(true);
            }
        }

        /// <summary>
        /// Tag holds the attachment until this handler first runs, and clearing it first means
        /// later flag changes on this image do nothing. A load happens only when there is a mail
        /// id, the image has no source or holds a pack: resource, and it is visible and
        /// initialized. It then records the thumbnail URL on the part and fetches a 100w thumbnail
        /// into the control.
        /// </summary>
        private void UIElement_OnIsHitTestVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            if (sender is Image imgControl && imgControl.Tag is AttachedMailPart part)
            {
                imgControl.Tag = null;
                if (part.email?.id != null &&
                    (imgControl.Source == null || imgControl.Source.ToString().StartsWith("pack:")) &&
                    imgControl.IsVisible && imgControl.IsInitialized)
                {
                    part.Url = JwsRequestor.Instance.MakeRequestUrl($"/ws/v3/mailboxes/@.id=={JwsSupport.Instance.GetMailboxId()}/messages/@.id=={part.email.id}/content/parts/@.id=={part?.partId}/thumbnail?size=100w", null, false);
                    JwsSupport.Instance.GetImageIntoImageCtrl(imgControl, part.email.id, part.partId, "100w");
                }
            }

        }

        private void CommandBinding_OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            DisplayImage(this.PicturesDisplayGrid?.SelectedItem as AttachedMailPart);
        }

        /// <summary>
        /// Appends the first attachment of the mail whose partId matches info.partId. updatedMailId
        /// is set only while still empty, so across calls it keeps the first item's mail id. Null
        /// info or a null list does nothing.
        /// </summary>
        private void AddSelectedAttachments(AttachedMailPart info, List<IAttachmentInfo> attachments,
            ref string updatedMailId)
        {
            if (info != null && attachments != null)
            {
                if (string.IsNullOrEmpty(updatedMailId))
                {
                    updatedMailId = info.email.id;
                }

                foreach (var attachment in info.email.attachments)
                {
                    if (attachment.partId == info.partId)
                    {
                        attachments.Add(attachment);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// An empty list does nothing. Otherwise a folder is chosen and the files are downloaded,
        /// and with openAttachments each file that exists afterwards is opened.
        /// </summary>
        private void FileTransferHandlerDownload(string mailUid, List<IAttachmentInfo> attachments, bool openAttachments = false)
        {
            if (attachments.Any())
            {
                FileTransferHandler.Instance.SelectFolderAndDownloadMailAttachments(mailUid,
                    attachments, string.Empty, fileName =>
                    {
                        if (openAttachments && !string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                        {
                            FileUtility.OpenFile(fileName, false);
                        }
                    });
            }
        }

        /// <summary>
        /// Collects one attachment per selected item, then passes on a single mail id. Two pictures
        /// of mail A pass A; pictures from A and B set allTheSame, so the empty string is passed.
        /// </summary>
        private void DownloadSelectedAttachments(bool openAttachments = false)
        {
            if (this.PicturesDisplayGrid?.SelectedItems != null)
            {
                bool allTheSame = false; 
                string updatedMailId = null;
                var attachments = new List<IAttachmentInfo>();
                foreach (var item in this.PicturesDisplayGrid?.SelectedItems)
                {
                    var previousId = updatedMailId;
                    AddSelectedAttachments(item as AttachedMailPart, attachments, ref updatedMailId);
                    // Compares against the first item's id, since updatedMailId is fixed after the
                    // first item.
                    if (previousId != null && item is AttachedMailPart part && previousId != part.email.id)
                    {
                        allTheSame = true;
                    }
                }

                if (allTheSame)
                {
                    updatedMailId = string.Empty;
                }
                FileTransferHandlerDownload(updatedMailId, attachments, openAttachments);
            }
        }

        /// <summary>
        /// Single-item variant used in preview mode.
        /// </summary>
        private void DownloadAttachment(AttachedMailPart info, bool openAttachment = false)
        {
            string updatedMailId = null;
            var attachments = new List<IAttachmentInfo>();
            AddSelectedAttachments(info, attachments, ref updatedMailId);
            FileTransferHandlerDownload(updatedMailId, attachments, openAttachment);
        }
        /// <summary>
        /// Download here and Open below follow the same rule: grid mode acts on the selection,
        /// preview mode on the item at _currentPictureIndex.
        /// </summary>
        private void CommandBinding_OnDownloadExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (ShowThumbnailGrid)
                DownloadSelectedAttachments(false);
            else
                DownloadAttachment(PicturesDisplayGrid?.Items?[_currentPictureIndex] as AttachedMailPart, false);
        }

        private void CommandBinding_OnOpenExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (ShowThumbnailGrid)
                DownloadSelectedAttachments(true);
            else
                DownloadAttachment(PicturesDisplayGrid?.Items?[_currentPictureIndex] as AttachedMailPart, true);
        }

        /// <summary>
        /// Grid mode opens the mail of the selected item; preview mode opens the mail of the item
        /// at _currentPictureIndex.
        /// </summary>
        private void CommandBinding_OnViewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ViewMail(ShowThumbnailGrid? 
                         PicturesDisplayGrid?.SelectedItem as AttachedMailPart :
                         PicturesDisplayGrid?.Items?[_currentPictureIndex]     as AttachedMailPart);
        }

        private void CommandBinding_OnSendExecuted(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// The previous, next and close-preview commands act only in preview mode.
        /// </summary>
        private void CommandBinding_OnPreviousExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (!ShowThumbnailGrid)
                NextPicture(false);
        }

        private void CommandBinding_OnNextExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (!ShowThumbnailGrid)
                NextPicture(true);
        }

        private void CommandBinding_OnClosePreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (!ShowThumbnailGrid)
            {
                this.ShowThumbnailGrid = true;
                _isMouseOverPicture = false;
            }
        }

        /// <summary>
        /// In grid mode, the menu entries at positions 0, 2 and 3 show only when exactly one
        /// thumbnail is selected, and the other entries keep their visibility. In preview mode the
        /// menu is left unchanged.
        /// </summary>
        private void ThumbnailMenu_OnOpened(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = sender as ContextMenu;
            if (ShowThumbnailGrid)
            {
                var count = this.PicturesDisplayGrid?.SelectedItems?.Count ?? 0;
                if (menu.Items[2] is MenuItem item)
                {
                    item.Visibility = count == 1 ? Visibility.Visible : Visibility.Collapsed;
                }
                if (menu.Items[3] is MenuItem item3)
                {
                    item3.Visibility = count == 1 ? Visibility.Visible : Visibility.Collapsed;
                }
                if (menu.Items[0] is MenuItem item0)
                {
                    item0.Visibility = count == 1 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Resizing thumbnails changes which ones are in view, so a pass is scheduled with a longer
        /// 100 ms quiet period.
        /// </summary>
        private void SizeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.ImageVisibilityChangeDeBounce(false, 100);
        }

        private void PicturesDisplayGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as UIElement)?.IsVisible == true)
            {
                this.ImageVisibilityChangeDeBounce(false, 50);
            }
        }

        /// <summary>
        /// Every scroll step pushes the 50 ms deadline back, so the pass runs once scrolling
        /// pauses.
        /// </summary>
        private void PicturesDisplayGrid_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            this.ImageVisibilityChangeDeBounce(false, 50);
        }

        private bool griddedListViewHasBeenVisible;
        private ScrollBar _lastScrollbar;

        private void EmptyListAd_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("AdUrl");
        }
    }
}
