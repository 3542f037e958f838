/*
 * Turns typed, pasted or chosen recipients into AddressData entries held in SelectedList, while
 * AvailableList supplies the suggestion popup through its default collection view, which
 * SearchFilter narrows. Key, wheel and mouse handlers all lead to HandleKeys, which decides
 * whether the popup is open and which row is highlighted, or to SelectSelectedItem, which commits
 * the highlighted row or an exact text match and expands groups when required. Routed commands
 * bound in the constructor act on a single entry, and a global AddressRemoveRequest subscription
 * removes entries until the control is unloaded or its hosting window closes. When a preference is on, key releases also
 * start a background fetch of remote suggestions, which then replaces the contents of
 * AvailableList on the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;
using QuavaVex.Ext;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Jws;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System.Collections.ObjectModel;

namespace QuavaVex.Controls
{
    public partial class AddressControl : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance; only the group-expansion code in SelectSelectedItem writes to
        /// it.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("AddressControl");

        #region Commands

        // Declare the routed commands.
        public static RoutedUICommand ExpandGroupCommand = new RoutedUICommand("Expand Group", "ExpandGroupCommand", typeof (AddressControl));
        /// <summary>
        /// Each command is bound to its Execute/CanExecute pair in the constructor, and the
        /// entry-level commands expect the entry itself as the command parameter.
        /// </summary>
        public static RoutedUICommand CopyCommand = new RoutedUICommand("Copy", "CopyCommand", typeof(AddressControl));
        public static RoutedUICommand CopyAllCommand = new RoutedUICommand("Copy All", "CopyAllCommand", typeof(AddressControl));
        public static RoutedUICommand CutCommand = new RoutedUICommand("Cut", "CutCommand", typeof(AddressControl));
        public static RoutedUICommand RemoveCommand = new RoutedUICommand("Remove", "RemoveCommand", typeof(AddressControl));
        /// <summary>
        /// Bound separately from RemoveCommand; its handler clears the whole list rather than
        /// removing one entry.
        /// </summary>
        public static RoutedUICommand RemoveAllCommand = new RoutedUICommand("Remove", "RemoveCommand", typeof(AddressControl));
        public static RoutedUICommand EditCommand = new RoutedUICommand("Edit", "EditCommand", typeof(AddressControl));
        public static RoutedUICommand EditContactCommand = new RoutedUICommand("EditContact", "EditContactCommand", typeof(AddressControl));
        /// <summary>
        /// Opens the suggestion popup unconditionally; its CanExecute always answers true.
        /// </summary>
        public static RoutedUICommand ShowDropDown = new RoutedUICommand("ShowDropDown", "ShowDropDownCommand", typeof(AddressControl));

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the two plain CLR properties, ExpandGroupsOnSend and
        /// FetchingData; the dependency properties notify through WPF's own property system
        /// instead.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public string Email { get; set; }

        #endregion

        #region Validation Errors

        /// <summary>
        /// Reports a validation failure in a message box only while the popup is closed and only
        /// when an error is added, so failures that occur while a suggestion is being chosen, and
        /// errors being cleared, produce no message.
        /// </summary>
        private void validationError(object sender, ValidationErrorEventArgs e)
        {
            if (!_popup.IsOpen && e.Action == ValidationErrorEventAction.Added)
            {
                MessageBox.Show(e.Error.ErrorContent.ToString());
            }
        }

        #endregion
        #region IMultiSelctTextBoxData

        /// <summary>
        /// The interface that data that can be edited or deleted in the hyperlink buttons.
        /// </summary>
        public interface IMultiSelctTextBoxData
        {
            /// <summary>
            /// Matched case-insensitively and exactly by SelectSelectedItem, as a substring by
            /// SearchFilter, and used by SearchFilter to hide suggestions that are already
            /// selected.
            /// </summary>
            string DisplayText { get; set; }
            /// <summary>
            /// The value that Copy, Copy All and Cut place on the clipboard.
            /// </summary>
            string TargetAddress { get; set; }
            /// <summary>
            /// Enables ExpandGroupCommand and sends SelectSelectedItem into the group-expansion
            /// path.
            /// </summary>
            bool IsGroup { get; set; }
            /// <summary>
            /// Key for the address book lookup in ExpandGroupCommand and for the contact and
            /// distribution-list fetches; a blank value changes how EditContactCommand is enabled.
            /// </summary>
            string ContactID { get; set; }
        }

        #endregion

        #region Elements

        /// <summary>
        /// The list of avaiable selections.
        //
        // NOTE: This must implement the IMultiSelectTextBoxData interface.
        /// </summary>
        public static readonly DependencyProperty AvailableListProperty =
            DependencyProperty.Register("AvailableList", typeof(ObservableCollection<AddressData>), typeof(AddressControl), new UIPropertyMetadata(AvailableList_Changed));

        /// <summary>
        /// Source of the suggestions. SelectSelectedItem enumerates it directly when matching typed
        /// text, and Refresh and SearchFilter work through its default view.
        /// </summary>
        public ObservableCollection<AddressData> AvailableList
        {
            get { return (ObservableCollection<AddressData>)GetValue(AvailableListProperty); }
            set { SetValue(AvailableListProperty, value); }
        }

        /// <summary>
        /// Runs only when a new collection instance is assigned, not when an existing one changes.
        /// It attaches SearchFilter to that collection's default view and marks the list as loaded,
        /// and SelectSelectedItem refuses to commit until that flag is set.
        /// </summary>
        private static void AvailableList_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var addressControl = sender as AddressControl;
            if (addressControl != null)
            {
                var cv = addressControl.GetListCollectionView();
                if (cv != null)
                {
                    cv.Filter = addressControl.SearchFilter;
                }
                addressControl._availableListLoaded = true;
            }
        }

        /// <summary>
        /// The list of current selected values
        /// </summary>
        public static readonly DependencyProperty SelectedListProperty =
            DependencyProperty.Register("SelectedList", typeof(IList), typeof(AddressControl), new UIPropertyMetadata(null));
        
        /// <summary>
        /// The committed entries. The constructor seeds it with an empty ObservableCollection of
        /// AddressData, and a binding may later replace it. SearchFilter hides any suggestion whose
        /// DisplayText equals the DisplayText of an entry here.
        /// </summary>
        public IList SelectedList
        {
            get { return (IList)GetValue(SelectedListProperty); }
            set { SetValue(SelectedListProperty, value); }
        }

        public static readonly DependencyProperty CurrentSearchTextProperty =
            DependencyProperty.Register("CurrentSearchText", typeof(String), typeof(AddressControl));

        /// <summary>
        /// Copy of the search box text, updated at the end of every HandleKeys call and cleared
        /// after each commit; FetchSuggestionsFromAlvavik copies it into _cachedString to use as the
        /// query.
        /// </summary>
        public string CurrentSearchText
        {
            get { return (string)GetValue(CurrentSearchTextProperty); }
            set { SetValue(CurrentSearchTextProperty, value); }
        }
        /// <summary>
        /// Whether to allow creation of new choices.
        /// </summary>
        public static readonly DependencyProperty AllowNewItemsProperty =
            DependencyProperty.Register("AllowNewItems", typeof(bool), typeof(AddressControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Defaults to true. Typed text that matches no suggestion becomes a new entry only when
        /// this is set and _createObjectDelegate has a handler.
        /// </summary>
        public bool AllowNewItems
        {
            get { return (bool) GetValue(AllowNewItemsProperty); }
            set { SetValue(AllowNewItemsProperty, value); }
        }

        /// <summary>
        /// The maximum number of items that can appear in the selected items list.
        /// </summary>
        public static readonly DependencyProperty MaxSelectedItemsProperty =
            DependencyProperty.Register("MaxSelectedItems", typeof(int?), typeof(AddressControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Null means no limit. With a limit of 3 and three entries already present,
        /// SelectSelectedItem returns false, so the typed text stays in the box. Paste and group
        /// expansion add entries without checking this limit.
        /// </summary>
        public int? MaxSelectedItems
        {
            get { return (int?)GetValue(MaxSelectedItemsProperty); }
            set { SetValue(MaxSelectedItemsProperty, value); }
        }

        /// <summary>
        /// The function that creates a new selection.
        /// </summary>
        /// <param name="DisplayName"></param>
        /// <returns></returns>
        public delegate object CreateObjectDelegate(String DisplayName);

        /// <summary>
        /// An event that delegates the creation of a new object to the parent.
        /// </summary>
        public event CreateObjectDelegate _createObjectDelegate;

        /// <summary>
        /// Whether to expand the group into its individual addresses when sending, or wait and do it server-side.
        /// </summary>
        private bool _expandGroupsOnSend;
        /// <summary>
        /// Initialised from the Feature.ExpandGroupsOnSend preference in the constructor. When it
        /// is false, SelectSelectedItem replaces a chosen group with its members' primary
        /// addresses; when it is true, the group entry itself is added.
        /// </summary>
        public bool ExpandGroupsOnSend
        {
            get { return _expandGroupsOnSend; }
            set
            {
                _expandGroupsOnSend = value;
                NotifyPropertyChanged("ExpandGroupsOnSend");
            }
        }
        
        /// <summary>
        /// Indicates whether or not a search is currently being performed (used to display message).
        /// </summary>
        private bool _fetchingData;
        /// <summary>
        /// Set to false by the remote suggestion callbacks as each result is added; raises
        /// PropertyChanged so that bindings refresh.
        /// </summary>
        public bool FetchingData
        {
            get { return _fetchingData; }
            set
            {
                _fetchingData = value;
                NotifyPropertyChanged("FetchingData");
            } 
        }

        public delegate IList FillAvailableListDelegate();
        
        #endregion

        #region Property changes

        /// <summary>
        /// Re-runs SearchFilter over AvailableList's default view. It is called after every change
        /// to SelectedList, so a chosen entry drops out of the suggestions and a removed one can
        /// return. It does nothing while AvailableList is null.
        /// </summary>
        public void Refresh()
        {
            var cv = GetListCollectionView();
            if (cv != null)
            {
                cv.Refresh();
            }
        }

        #endregion

        #region Constructors and deconstructors

        /// <summary>
        /// At design time the constructor stops after InitializeComponent, so the data context,
        /// command bindings, paste hook, preference read and event subscription are never set up in
        /// the designer.
        /// </summary>
        public AddressControl()
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The control is its own binding source, so XAML bindings resolve against the
            // properties declared in this class.
            DataContext = this;
            // Starts as an empty collection, so the handlers can add to it without a null check.
            SelectedList = new ObservableCollection<AddressData>();
            CurrentSearchText = "";
            // Lets PopupRepositioning place the popup below the control and close it whenever the
            // mouse is outside the control.
            _popup.CustomPopupPlacementCallback += PopupRepositioning;
            CommandBindings.Add(new CommandBinding(ExpandGroupCommand, ExpandGroupCommand_Execute, ExpandGroupCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(CopyCommand, CopyCommand_Execute, CopyCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(CopyAllCommand, CopyAllCommand_Execute, CopyAllCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(CutCommand, CutCommand_Execute, CutCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(RemoveCommand, RemoveCommand_Execute, RemoveCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(RemoveAllCommand, RemoveAllCommand_Execute, RemoveAllCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(EditCommand, EditCommand_Execute, EditCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(ShowDropDown, ShowDropDown_Execute, ShowDropDown_CanExecute));
            CommandBindings.Add(new CommandBinding(EditContactCommand, EditContactCommand_Execute, EditContactCommand_CanExecute));
            // Intercepts paste into the search box so that text holding several addresses becomes
            // separate entries; see OnPaste.
            DataObject.AddPastingHandler(_searchTextBox, OnPaste);
            ExpandGroupsOnSend = PrefCache.Instance.GetPref("Feature.ExpandGroupsOnSend", false, false);
            // Removal requests from elsewhere in the app arrive on the UI thread. Prism is told to
            // keep a strong reference to the handler, so the subscription lasts until
            // OnParentWindowClosed removes it, on Unloaded or when the window closes. The filter
            // admits only requests whose data is already in this control's SelectedList, so
            // several address boxes can share the one event.
            deleteRequestToken = SubscribeRemoveRequest();
            // The window is reachable only once the control sits in a loaded tree, so the Closed
            // hook that ends the subscription is attached here rather than in the constructor.
            // A subscription ended by Unloaded is renewed here as well.
            Loaded += (s, e) =>
                      {
                          if (deleteRequestToken == null) { deleteRequestToken = SubscribeRemoveRequest(); }
                          parentWindow = Window.GetWindow(this);
                         if(parentWindow!=null) { parentWindow.Closed += OnParentWindowClosed; }
                      };
            Unloaded += (s, e) => OnParentWindowClosed(this, EventArgs.Empty);
            
        }

        /// <summary>
        /// Returned by Subscribe; it is the only handle that can undo the subscription.
        /// </summary>
        private Microsoft.Practices.Prism.PubSubEvents.SubscriptionToken deleteRequestToken;
        /// <summary>
        /// Captured on Loaded so that the Closed handler can detach itself.
        /// </summary>
        private Window parentWindow;

        /// <summary>
        /// Ends the removal-request subscription when the control is unloaded or the hosting
        /// window closes. Because the
        /// subscription holds a strong reference, it would otherwise keep this control reachable
        /// from the global event. The handler then unhooks itself from the window.
        /// </summary>
        private void OnParentWindowClosed(object sender, EventArgs e)
        {
            if (deleteRequestToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<AddressRemoveRequest>().Unsubscribe(deleteRequestToken);
                deleteRequestToken = null;
            }
            if (parentWindow != null) { parentWindow.Closed -= OnParentWindowClosed; }
        }

        private Microsoft.Practices.Prism.PubSubEvents.SubscriptionToken SubscribeRemoveRequest()
        {
            return GlobalEventHandler.Instance.GetEvent<AddressRemoveRequest>().Subscribe(data =>
                                                                                                    {
                                                                                                        // The routed command is executed with this control
                                                                                                        // as its target, so it reaches the binding here;
                                                                                                        // RemoveCommand_Execute then removes the
                                                                                                        // entry and returns focus to the search box.
                                                                                                        if (data != null && RemoveCommand != null)
                                                                                                        {
                                                                                                            RemoveCommand.Execute(data, this);
                                                                                                        }
                                                                                                    },ThreadOption.UIThread,true,data =>
                                                                                                    {
                                                                                                       return SelectedList.Contains(data);
                                                                                                    });
        }

        #endregion

        #region Events

        #region Clipboard
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text is handled, with format conversion allowed; for any other data the
            // paste goes ahead unchanged.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                return;
            }
            var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Splits on the AddressDelimiters separators and drops empty pieces, so "ann, bob"
                // yields the two pieces "ann" and "bob".
                var addresses = text.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, AddressDelimiters);

                if (addresses.Any())
                {
                    foreach (var strAddr in addresses)
                    {
                        // Each piece is normalized and wrapped directly, without a lookup against
                        // AvailableList and without a Refresh afterwards.
                        SelectedList.Add(new AddressData(strAddr.NormalizeLanravexScreenName()));
                    }
                    e.CancelCommand(); // The text will be in search box. So clear it all
                }
                else
                {
                    // No valid addresses, so fill the search box with it. Works well for full names, for instance.
                    CurrentSearchText = text;
                }
            }
        }
        #endregion
        #region Executions/toggles
        /// <summary>
        /// Replaces a group entry with one entry per member. The group is found in the address book
        /// by ContactID and removed from SelectedList, then each DistroList member is normalized
        /// and appended to the end of the list. The members therefore appear after all other
        /// entries rather than where the group was. CanExecute limits this to entries with IsGroup
        /// set.
        /// </summary>
        private void ExpandGroupCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            /*
             * Given the guid, remove it, expand the group, in-line, and add back in each of the members in the group.
             */
            var item = e.Parameter as AddressData;
            if (item != null)
            {
                var mailing = EmailModel.Instance.AddressBook.GetFirstOrDefault(d => d.Id == item.ContactID);
                if (mailing == null) { return; }
                SelectedList.Remove(item);
                foreach (var distItem in mailing.DistroList)
                {
                    SelectedList.Add(new AddressData(distItem.NormalizeLanravexScreenName()));
                }
            }
        }

        /// <summary>
        /// Copies only this entry's TargetAddress; any exception thrown by the clipboard is
        /// swallowed, so the command never fails visibly.
        /// </summary>
        private void CopyCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null)
            {
                try
                {
                    Clipboard.SetDataObject(item.TargetAddress);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The parameter must be an entry for the command to run, but the text is built from every
        /// entry in SelectedList, joined by "; ". Entries with targets A, B and C give "A; B; C".
        /// Items that do not implement the interface are skipped and add no separator.
        /// </summary>
        private void CopyAllCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var item =
                e.Parameter as IMultiSelctTextBoxData;
            if (item!=null)
            {
                var text = "";
                if (SelectedList != null)
                {
                    var first = true;
                    foreach (var listitem in SelectedList)
                    {
                        var addressData = listitem as IMultiSelctTextBoxData;
                        if (addressData != null)
                        {
                            if (!first) { text += "; ";}
                            text += addressData.TargetAddress;
                            first = false;
                        }
                    }
                }
                StringUtil.SafeClipboardText(text);
            }
        }

        /// <summary>
        /// Copies the address through StringUtil.SafeClipboardText, then removes the entry and
        /// refreshes, so the entry can reappear among the suggestions.
        /// </summary>
        private void CutCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null)
            {
                StringUtil.SafeClipboardText(item.TargetAddress);
                SelectedList.Remove(item);
                Refresh();
            }
        }

        /// <summary>
        /// Makes the search box the logically focused element, removes the entry and refilters,
        /// then moves keyboard focus to the ScrollViewer and finally to the search box, so typing
        /// continues in the box. Global removal requests also arrive here.
        /// </summary>
        private void RemoveCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null)
            {
                FocusManager.SetFocusedElement(_searchTextBox, _searchTextBox);
                SelectedList.Remove(item);
                Refresh();
                ScrollViewer.Focus();
                _searchTextBox.Focus();
            }
        }

        /// <summary>
        /// Clears every entry and the typed text, whichever entry is passed; the parameter only has
        /// to be an entry for anything to happen.
        /// </summary>
        private void RemoveAllCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null)
            {
                FocusManager.SetFocusedElement(_searchTextBox, _searchTextBox);
                SelectedList.Clear();
                _searchTextBox.Text = string.Empty;
                Refresh();
                _searchTextBox.Focus();
            }
        }

        private void ShowDropDown_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Opens the popup without changing its filter or its highlighted row.
        /// </summary>
        private void ShowDropDown_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            _popup.IsOpen = true;
        }

        /// <summary>
        /// Enabled only for entries with IsGroup set, which keeps ExpandGroupCommand_Execute away
        /// from plain addresses.
        /// </summary>
        private void ExpandGroupCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null && item.IsGroup)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// These commands are always enabled; their Execute handlers simply ignore a parameter that
        /// is not an entry.
        /// </summary>
        private void RemoveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void RemoveAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CopyCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CopyAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        private void EditCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var botBox = e.Parameter as IMultiSelctTextBoxData;
            if (botBox == null)
            {
                return;
            }
            
        }

        private void EditCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// An AddressData entry that is not in the address book switches to inline editing through
        /// EditMode, and the method returns there. Any other entry has its contact fetched
        /// asynchronously by ContactID, and on success an "addressCard" command is dispatched with
        /// that contact as its context.
        /// </summary>
        private void EditContactCommand_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var userData = e.Parameter as AddressData;
            if (userData != null)
            {
                var data = userData;
                if (!data.IsInAddressBook)
                {
                    data.EditMode = true;
                    return;
                }
            }
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item != null)
            {
                // Nothing is shown when the fetch fails or returns no contact.
                EmailModel.Instance.GetContactAsync(item.ContactID,
                                                    (success, error, contact) =>
                                                        {
                                                            var theContact = contact;
                                                            if (success && contact != null)
                                                            {
                                                                CommandHandler.Instance.HandleCommand(
                                                                    new CommandData("addressCard")
                                                                        {
                                                                            ContextObject
                                                                                =
                                                                                theContact
                                                                                
                                                                        }, null);

                                                            }
                                                        });
            }
            
        }

        /// <summary>
        /// The first test enables only non-group entries that have a ContactID. The second test
        /// then enables any AddressData with a blank ContactID, which lets Execute reach its
        /// inline-edit path. A group AddressData with a blank ContactID therefore ends up enabled,
        /// while a group with a ContactID stays disabled.
        /// </summary>
        private void EditContactCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as IMultiSelctTextBoxData;
            if (item == null || string.IsNullOrWhiteSpace(item.ContactID) || item.IsGroup)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = true;
            }
            var userData = e.Parameter as AddressData;
            if (userData != null)
            {
                var data = userData;
                if (string.IsNullOrWhiteSpace(data.ContactID) == true)
                {
                    e.CanExecute = true;
                }
            }
        }

        #endregion

        #endregion

        #region Private methods

        /// <summary>
        /// The popup calls this whenever it places itself, and as a side effect it closes the popup
        /// when the mouse is not over this control. The single placement puts the popup at the
        /// bottom of root and cancels the popup's own offset. With root.ActualHeight 30 and a zero
        /// offset, the popup lands at (0.01, 30) relative to its target.
        /// </summary>
        private CustomPopupPlacement[] PopupRepositioning(Size popupSize, Size targetSize, Point offset)
        {
            var mousePos = Mouse.GetPosition(this);
            if (InputHitTest(mousePos) == null)
            {
                _popup.IsOpen = false;
            }
            return new[] { new CustomPopupPlacement(new Point(0.01 - offset.X, root.ActualHeight-offset.Y), PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>
        /// Returns true if item goes into the selected items list successfully, false if not.
        /// </summary>
        /// <returns></returns>
        private bool SelectSelectedItem()
        {
            // Returns false when the limit has been reached. The key handlers then leave the key
            // unhandled and the text stays in the box.
            if (MaxSelectedItems != null)
            {
                if (SelectedList.Count >= MaxSelectedItems.Value)
                {
                    // already at max
                    return false;
                }
            }
            // Until an AvailableList has been assigned, the popup is opened instead of committing
            // anything.
            if (!_availableListLoaded)
            {
                _popup.IsOpen = true;
                return false;
            }
            var strippedName = string.Empty;
            var addedItem = false;
            IMultiSelctTextBoxData selected = null;
            // With the popup open, only its highlighted row counts, and strippedName stays empty,
            // so the new-item path below cannot run. With the popup closed, the typed text must
            // equal some DisplayText while ignoring case; typing "ann lee" matches "Ann Lee".
            if (_popup.IsOpen)
            {
                // An item in the popup list is selected. Go with that.
                if (_searchDataListBox.SelectedItem is IMultiSelctTextBoxData)
                {
                    selected = _searchDataListBox.SelectedItem as IMultiSelctTextBoxData;
                }
            }
            else
            {
                strippedName = _searchTextBox.Text;

                foreach (IMultiSelctTextBoxData item in AvailableList)
                {
                    if (item != null && item.DisplayText.Equals(strippedName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        selected = item;
                        break;
                    }
                }
            }
            
            // Only typed text with no match reaches the creation delegate. Its result is added to
            // SelectedList below, and a new AddressData with the same display text is inserted
            // into AvailableList through AddSorted.
            if (selected == null && AllowNewItems && strippedName != string.Empty && _createObjectDelegate != null)
            {
                var newSelected = _createObjectDelegate.Invoke(strippedName);
                if (newSelected != null && newSelected is IMultiSelctTextBoxData)
                {
                    selected = newSelected as IMultiSelctTextBoxData;
                    AvailableList.AddSorted(new AddressData(selected.DisplayText), null);
                }
            }
            if (selected != null)
            {

                // While ExpandGroupsOnSend is off, a group is never added as a single entry; its
                // members are fetched asynchronously instead. The box is still cleared and true is
                // returned at once, before any member arrives.
                if (selected.IsGroup && ExpandGroupsOnSend == false)
                {
                    try
                    {
                        EmailModel.Instance.GetDistributionListAsync(selected.ContactID, (success, error, contact) =>
                        {
                            // Exceptions inside the callback are logged and swallowed here; the
                            // outer try covers only starting the request.
                            try
                            {
                                if (success && contact != null && contact is IMailList &&
                                    (contact as IMailList).DistroList_Contact_Uid_List?.Any() == true)
                                {
                                    var mailing = (contact as IMailList);
                                    // Joins the distinct member IDs to address book entries with
                                    // an equal Id and yields one PrimaryEmail per match, in the
                                    // order of the member IDs. IDs 1, 2, 2 and 9, with only 1 and
                                    // 2 in the book, give two addresses. The query is deferred, so
                                    // it is actually evaluated inside the UI-thread action below.
                                    var commonUsers =
                                        mailing.DistroList_Contact_Uid_List.Distinct()
                                                  .Join(EmailModel.Instance.AddressBook.Distinct(), o => o,
                                                        i => i.Id,
                                                        (o, i) => i.PrimaryEmail);
                                        // Members are added to SelectedList on the UI thread,
                                        // followed by a Refresh so that they disappear from the
                                        // suggestions.
                                        ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                                        {
                                            foreach (var item in commonUsers)
                                            {
                                                SelectedList.Add(new AddressData(item.NormalizeLanravexScreenName()));
                                            }
                                            Refresh();
                                        }, false);

                                    
                                }
                                else if (!success)
                                {
                                    // Keeps the chosen group as one entry when its members cannot be fetched.
                                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                                    {
                                        SelectedList.Add(selected);
                                        Refresh();
                                    }, false);
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e,"AddressBook Get Group Callback Error");
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e,"Exception while expanding group.");
                    }
                }
                else
                {
                    SelectedList.Add(selected);
                }
                // Every successful commit clears the box and the copied search text, closes the
                // popup and refilters, so the committed entry drops out of the suggestions.
                _searchTextBox.Text = string.Empty;
                _searchTextBox.Focus();
                CurrentSearchText = string.Empty;
                // On any list update, lose any current search text
                _popup.IsOpen = false;
                addedItem = true;
                Refresh();
            }
            return addedItem;
        }

        /// <summary>
        /// Filter predicate for AvailableList's view. It hides suggestions whose DisplayText
        /// exactly equals that of a selected entry (case-sensitive), shows everything while the box
        /// is empty, and otherwise keeps DisplayText values that contain the typed text anywhere,
        /// ignoring case. Typing "lee" keeps "Ann Lee" unless "Ann Lee" is already selected.
        /// Objects that do not implement the interface are always hidden.
        /// </summary>
        private bool SearchFilter(object obj)
        {
            var multiObj = obj as IMultiSelctTextBoxData;
            if (multiObj != null)
            {
                if (SelectedList != null)
                {
                    foreach(var item in SelectedList)
                    {
                        var itemData = item as IMultiSelctTextBoxData;
                        if (itemData != null && itemData.DisplayText == multiObj.DisplayText)
                        {
                            return false;
                        }
                    }
                }
                // Reads the live box text, so the view is only current after Refresh; KeyUp calls
                // Refresh on every key release.
                if (_searchTextBox.Text == string.Empty)
                {
                    return true;
                }

                if (multiObj.DisplayText.IndexOf(_searchTextBox.Text, 0, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the shared default view of AvailableList, so a filter set here applies wherever
        /// that collection is shown through its default view. The cast holds for IList sources such
        /// as ObservableCollection, whose default view is a ListCollectionView.
        /// </summary>
        private ListCollectionView GetListCollectionView()
        {
            if (AvailableList != null)
            {
                return (ListCollectionView)CollectionViewSource.GetDefaultView(AvailableList);
            }
            return null;
        }

        /// <summary>
        /// Starts from the real keyboard focus when it is inside this control or the popup, and
        /// otherwise from the logical focus of this control's scope. It then walks up the visual
        /// tree, falling back to the logical parent where the visual chain ends, such as at a
        /// popup's root, until it reaches this control or the suggestion list.
        /// </summary>
        protected bool HasFocus()
        {
            DependencyObject focusScope = (IsKeyboardFocusWithin || _popup.IsKeyboardFocusWithin)
                                              ? Keyboard.FocusedElement as DependencyObject
                                              : FocusManager.GetFocusedElement(this) as DependencyObject;
            while (focusScope != null)
            {
                if (focusScope == this || focusScope == _searchDataListBox)
                {
                    return true;
                }
                DependencyObject oldFocusScope = focusScope;
                focusScope = VisualTreeHelper.GetParent(focusScope);
                if (focusScope == null)
                {
                    var frameworkElement = oldFocusScope as FrameworkElement;
                    if (frameworkElement != null)
                    {
                        focusScope = frameworkElement.Parent;
                    }
                }
            }
            return false;
        }

        #endregion

        #region Custom event handlings
        private void _searchDataListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectSelectedItem();
        }

        /// <summary>
        /// Tab, Enter, comma and semicolon commit the current text or the highlighted row. With the
        /// popup closed, the text binding is pushed first, and a validation error stops the commit.
        /// Handled is set only when an entry was actually added.
        /// </summary>
        private void _searchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Return:
                case Key.OemComma:
                case Key.Oem1: //SemiColon
                    {
                        if (!_popup.IsOpen)
                        {
                            var expression = _searchTextBox.GetBindingExpression(TextBox.TextProperty);
                            expression.UpdateSource();
                            if (expression.HasError)
                            {
                                return;
                            }
                        }
                        e.Handled = SelectSelectedItem(); 
                        break;
                    }
            }
        }

        /// <summary>
        /// Refilters on every key release so that the view matches the text just typed. Commit and
        /// arrow keys stop here because KeyDown or PreviewKeyDown has already acted on them; every
        /// other key goes to HandleKeys to open, close or keep the popup.
        /// </summary>
        private void _searchTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            Refresh();
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Return:
                case Key.Up:
                case Key.Down:
                case Key.OemComma:
                case Key.Oem1: //SemiColon
                    return;
            }
            e.Handled = HandleKeys(e.Key,false);
        }

        /// <summary>
        /// Arrows and Backspace are taken in the preview phase, before the TextBox acts on them.
        /// Backspace in an empty box removes the last entry. Tab also commits here, so if an entry
        /// is added the key is handled before ordinary keyboard navigation sees it.
        /// </summary>
        private void _searchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                case Key.Back:
                    e.Handled = HandleKeys(e.Key,true);
                    break;

                case Key.Tab:
                    {
                        if (!_popup.IsOpen)
                        {
                            var expression = _searchTextBox.GetBindingExpression(TextBox.TextProperty);
                            if (expression != null)
                            {
                                expression.UpdateSource();
                                if (expression.HasError)
                                {
                                    return;
                                }
                            }
                        }
                        e.Handled = SelectSelectedItem();
                        break;
                    }
            }
        }

        /// <summary>
        /// Converts a key into a popup state (shouldOpen) and a highlighted row (selectedIndex),
        /// then applies both, copies the text into CurrentSearchText and, when the suggestions
        /// preference is on, starts a remote fetch. Down moves down one row and opens the popup if
        /// it is closed. Up moves up one row, never above 0, and only while the popup is open. F4
        /// toggles the popup, Escape closes it, and Backspace in an empty box closes it and, in the
        /// preview phase, also removes the last entry.
        /// </summary>
        private bool HandleKeys(Key Key, bool previewDown)
        {
            var handled = false;
            bool? shouldOpen = null;
            int? selectedIndex = null;
            switch (Key)
            {
                case Key.Down:
                    if (_popup.IsOpen)
                        selectedIndex = _searchDataListBox.SelectedIndex + 1;
                    shouldOpen = true;
                    handled = true;
                    break;
                case Key.Up:
                    if (_popup.IsOpen)
                    {
                        selectedIndex = Math.Max(_searchDataListBox.SelectedIndex - 1, 0);
                        shouldOpen = true;
                        handled = true;
                    }
                    break;
                case Key.F4:
                    if (_popup.IsOpen)
                        shouldOpen = false;
                    else
                        shouldOpen = true;
                    handled = true;
                    break;
                case Key.Escape:
                    if (_popup.IsOpen)
                    {
                        shouldOpen = false;
                        handled = true;
                    }
                    break;
                case Key.Back:
                    if (_searchTextBox.Text == string.Empty)
                    {
                        if (previewDown && SelectedList.Count > 0)
                        {
                            SelectedList.RemoveAt(SelectedList.Count-1);
                            Refresh();
                        }
                        shouldOpen = false;
                        handled = true;
                    }
                    break;
                default:
                    break;
            }
            // Rule for keys with no rule of their own: an empty box always closes the popup;
            // otherwise the popup opens when at least one suggestion passes the filter or when
            // there is no AvailableList. Text such as "zz" that matches nothing closes it.
            if (shouldOpen == null)
            {
                if (_searchTextBox.Text == string.Empty) // Always close empty items
                {
                    shouldOpen = false;
                }
                else
                {
                    var listCollectionView = GetListCollectionView();
                    if (listCollectionView == null || listCollectionView.Count > 0)
                    {
                        shouldOpen = true;
                    }
                    else
                    {
                        shouldOpen = false;
                    }
                }
            }
            
            if (shouldOpen != null)
            {
                // When the popup was closed beforehand, the highlight always restarts at row 0.
                if (!_popup.IsOpen)
                {
                    selectedIndex = null;
                }
                _popup.IsOpen = shouldOpen.Value;

                if (_popup.IsOpen)
                {
                    if (selectedIndex != null)
                    {
                        _searchDataListBox.SelectedIndex = selectedIndex.Value;
                        _searchDataListBox.ScrollIntoView(_searchDataListBox.SelectedItem);
                    }
                    else
                    {
                        _searchDataListBox.SelectedIndex = 0;
                        _searchDataListBox.ScrollIntoView(_searchDataListBox.SelectedItem);
                    }
                }
            }
            CurrentSearchText = _searchTextBox.Text;
            // Every key release that reaches HandleKeys starts a remote fetch when this preference
            // is on, whether or not the text changed, and each fetch runs on its own
            // BackgroundWorker.
            if (PrefCache.Instance.GetPref("Feature.AlvavikSuggestions", false, true))
            {
                FetchSuggestionsFromAlvavik();
            }
            return handled;
        }

        /// <summary>
        /// Scrolling up or down acts like the Up or Down arrow and moves the highlight; a zero
        /// delta does nothing.
        /// </summary>
        private void _searchTextBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                HandleKeys(Key.Up, false);
            }
            else if (e.Delta < 0)
            {
                HandleKeys(Key.Down, false);
            }
        }

        /// <summary>
        /// The popup is open at this point, so SelectSelectedItem commits the row that was clicked
        /// and highlighted.
        /// </summary>
        private void _searchDataListBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SelectSelectedItem();
        }

        /// <summary>
        /// Pushes the typed text through its binding and validation when focus leaves while the
        /// popup is closed; while the popup is open, nothing is pushed.
        /// </summary>
        private void _searchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_popup.IsOpen)
            {
                var expression = _searchTextBox.GetBindingExpression(TextBox.TextProperty);
                expression.UpdateSource();
            }
        }

        /// <summary>
        /// Returns focus to the search box so that typing continues there after a click in the
        /// list.
        /// </summary>
        private void _searchDataListBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _searchTextBox.Focus();
        }

        private void _searchDataListBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var element = e.NewFocus as FrameworkElement;
            var elementName = element?.Name;
        }

        #endregion

        /// <summary>
        /// Focus that lands on an entry is passed to the search box, except when it comes from the
        /// button named PART_RemoveButton, which keeps focus.
        /// </summary>
        private void TextBlock_GotFocus(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;
            if(button == null || button.Name != "PART_RemoveButton")
            { 
                _searchTextBox.Focus();
            }
        }


        private void TextBlock_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _searchTextBox.Focus();
        }

        /// <summary>
        /// Acts only on a click in the ScrollViewer's own area, where the hit test returns the
        /// ScrollViewer itself. Such a click focuses the search box, scrolls to the end and is
        /// marked handled. Clicks on entries or on the box pass through untouched.
        /// </summary>
        private void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var hitResult = VisualTreeHelper.HitTest(ScrollViewer, e.GetPosition(sender as UIElement));
            if (hitResult != null && hitResult.VisualHit == ScrollViewer)
            {
                _searchTextBox.Focus();
                Keyboard.Focus(_searchTextBox);
                ScrollViewer.ScrollToBottom();
                e.Handled = true;
            }
        }

        /// <summary>
        /// When an inline edit box becomes visible, focus and select-all are queued through
        /// StartOnUiThread; any exception is swallowed.
        /// </summary>
        private void AddressInput_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var textBox = sender as TextBox;
                if (textBox != null && textBox.IsVisible)
                {
                    ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
                    {
                        textBox.Focus();
                        textBox.SelectAll();
                    }, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enter and Escape both write the edited text to its source; Escape does not revert the
        /// edit.
        /// </summary>
        private void AddressInput_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                var textBox = sender as TextBox;
                if (textBox != null)
                {
                    UpdateEditedAddress(textBox);
                    e.Handled = true;
                }
            }
        }

        private void AddressInput_OnLostFocus(object sender, RoutedEventArgs e)
        {
            UpdateEditedAddress(sender as TextBox);
        }

        /// <summary>
        /// Pushes the edit box text to its bound entry, which also runs that binding's validation.
        /// </summary>
        private void UpdateEditedAddress(TextBox textBox)
        {
            if (textBox != null)
            {
                var expression = textBox.GetBindingExpression(TextBox.TextProperty);
                expression.UpdateSource();
            }
        }

        #region Data Retrieval methods
        /// <summary>
        /// Copies the search text into _cachedString while still on the UI thread, because the
        /// worker reads that field and CurrentSearchText is a dependency property that cannot be
        /// read from a background thread.
        /// </summary>
        private void FetchSuggestionsFromAlvavik()
        {
            _cachedString = CurrentSearchText;
            _fetchGeneration++;
            var bw = new BackgroundWorker();
            bw.DoWork += DoFetchSuggestionsFromAlvavik;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and chooses between the contact-search request and the
        /// suggestion request according to a feature preference.
        /// </summary>
        private void DoFetchSuggestionsFromAlvavik(object sender, DoWorkEventArgs e)
        {
            if (PrefCache.Instance.GetPref("Feature.AlvavikContactSuggestions", false, true))
            {
                DoFetchSuggestionsFromAlvavikUsingContacts();
            }
            else
            {
                DoFetchSuggestionsFromAlvavikUsingSuggestions();
            }
        }

        /// <summary>
        /// Results are applied only when r holds rows. On the UI thread, the ListBox's view loses
        /// its filter and every item in AvailableList is replaced by the results. Each result's
        /// display text is "n (e)" when both n and e are non-blank and nd otherwise, and c and e
        /// are passed on to AddressData.
        /// </summary>
        private void DoFetchSuggestionsFromAlvavikUsingSuggestions()
        {
            var serverUrl = string.Empty;
            var generation = _fetchGeneration;
            JwsSupport.Instance.GetAlvavikSuggestion(out serverUrl, _cachedString, null,
                                                   response =>
                                                       {
                                                           if (response != null &&
                                                               response.r.Any())
                                                           {
                                                               ExtensionMethods.ExtensionMethods.StartOnUiThread(
                                                                   new Action(
                                                                       () =>
                                                                           {
                                                                               if (generation != _fetchGeneration) { return; }
                                                                               var results = new List<string>();
                                                                               var searchDataListBox = _searchDataListBox;
                                                                               ListCollectionView available =
                                                                                   searchDataListBox.ItemsSource as
                                                                                   ListCollectionView;
                                                                               if (available == null)
                                                                               {
                                                                                   available =
                                                                                       new ListCollectionView(
                                                                                           _searchDataListBox.Items);
                                                                                   _searchDataListBox.ItemsSource =
                                                                                       available;
                                                                               }
                                                                               // With the filter removed, typed text no longer
                                                                               // narrows these results on the client side; they are
                                                                               // shown as the service returned them.
                                                                               available.Filter = null;
                                                                               // The collection instance does not change, so
                                                                               // AvailableList_Changed does not run and
                                                                               // SearchFilter is not put back on the view.
                                                                               AvailableList.Clear();
                                                                               foreach(var suggestion in response.r)
                                                                               {
                                                                                   string displayName;
                                                                                   if (!string.IsNullOrWhiteSpace(suggestion.n) && !string.IsNullOrWhiteSpace(suggestion.e))
                                                                                   {
                                                                                       displayName = string.Format("{0} ({1})", suggestion.n, suggestion.e);
                                                                                   }
                                                                                   else
                                                                                   {
                                                                                       displayName = suggestion.nd;
                                                                                   }

                                                                                   var xobm = new AddressData(displayName, suggestion.c, suggestion.e);
                                                                                   AvailableList.Add(xobm);
                                                                                   FetchingData = false;
                                                                               }
                                                                           }), false);
                                                                           }
                                                   });
        }

        /// <summary>
        /// Follows the same flow as the suggestion variant, with two differences. The display text
        /// is set only when both n and e are non-blank and otherwise stays empty, and i is passed
        /// to AddressData instead of c.
        /// </summary>
        private void DoFetchSuggestionsFromAlvavikUsingContacts()
        {
            var serverUrl = string.Empty;
            var generation = _fetchGeneration;
            JwsSupport.Instance.GetAlvavikContactSearch(out serverUrl, _cachedString, null,
                                                   response =>
                                                   {
                                                       if (response != null &&
                                                           response.r.Any())
                                                       {
                                                           ExtensionMethods.ExtensionMethods.StartOnUiThread(
                                                               new Action(
                                                                   () =>
                                                                   {
                                                                       if (generation != _fetchGeneration) { return; }
                                                                       var results = new List<string>();
                                                                       var searchDataListBox = _searchDataListBox;
                                                                       ListCollectionView available =
                                                                           searchDataListBox.ItemsSource as
                                                                           ListCollectionView;
                                                                       if (available == null)
                                                                       {
                                                                           available =
                                                                               new ListCollectionView(
                                                                                   _searchDataListBox.Items);
                                                                           _searchDataListBox.ItemsSource =
                                                                               available;
                                                                       }
                                                                       available.Filter = null;
                                                                       AvailableList.Clear();
                                                                       foreach (var suggestion in response.r)
                                                                       {
                                                                           string displayName = "";
                                                                           if (!string.IsNullOrWhiteSpace(suggestion.n) && !string.IsNullOrWhiteSpace(suggestion.e))
                                                                           {
                                                                               displayName = string.Format("{0} ({1})", suggestion.n, suggestion.e);
                                                                           }

                                                                           var xobm = new AddressData(displayName, suggestion.i, suggestion.e);
                                                                           AvailableList.Add(xobm);
                                                                           FetchingData = false;
                                                                       }
                                                                   }), false);
                                                   }
                                               });
        }
        #endregion

        #region Class Vars
        /// <summary>
        /// Set to true by AvailableList_Changed and never reset; SelectSelectedItem refuses to
        /// commit until it is set.
        /// </summary>
        private bool _availableListLoaded = false;
        /// <summary>
        /// Separators that OnPaste passes to SplitAndTrim: space, tab, semicolon, comma and line
        /// breaks.
        /// </summary>
        private readonly string[] AddressDelimiters = new string[] { " ", "\t", ";", ",", "\n", Environment.NewLine, "," };
        /// <summary>
        /// Snapshot of the query, written on the UI thread by FetchSuggestionsFromAlvavik and read by
        /// the background worker.
        /// </summary>
        private string _cachedString = string.Empty;
        /// <summary>
        /// Counts started fetches; only results of the latest one are applied.
        /// </summary>
        private int _fetchGeneration = 0;
        #endregion

        
    }
}
