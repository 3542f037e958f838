/*
 * Runs the message-writing window: it sets up the recipient fields, the embedded browser editor
 * and its context menus, then hands the editor and an expand callback to the ComposeMailViewModel
 * found in DataContext once the window loads. Script running in the editor page calls back into
 * the nested TinyMceInteractionHandler, which moves each call onto the UI thread and forwards it
 * to the same view model. After the first page load with status 200 the window focuses a recipient
 * field and then reports itself initialized to anyone registered through
 * AddInitializationCompleteCallback. Closing goes through OnClosing, which asks the view model
 * whether unsent text may be discarded unless the close came from the host. Sign-out is handled by
 * queueing a pending action on the active account rather than closing at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RenroTix;
using LanravexExtendedControls;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using CefSharp;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Controls.BrowserControlSupport;
using System.Threading.Tasks;
using System.ComponentModel;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for ComposeMail.xaml
    /// </summary>
    public partial class ComposeMail : WindowWithPosition, IView, IMessageCreator, IDevTools, ICloseHandler, ILongInitialization
    {
        /// <summary>
        /// The editor control, used both as the first focus target and as the marker SetTargetFocus
        /// checks to tell whether the user has already moved focus elsewhere.
        /// </summary>
        private readonly UIElement initialFocusedElement;

        /// <summary>
        /// Attached property whose change callback copies a CommandBindingCollection into the
        /// target element's CommandBindings; it hides an inherited member of the same name.
        /// </summary>
        new public static readonly DependencyProperty RegisterCommandBindingsProperty =
            DependencyProperty.RegisterAttached("RegisterCommandBindings", typeof(CommandBindingCollection), typeof(ComposeMail),
                new PropertyMetadata(new PropertyChangedCallback(OnCommandBindingChanged)));

        public static CommandBindingCollection GetRegisterCommandBindings(DependencyObject obj)
        {
            return (CommandBindingCollection)obj.GetValue(RegisterCommandBindingsProperty);
        }

        public static void SetRegisterCommandBindings(DependencyObject obj, CommandBindingCollection value)
        {
            obj.SetValue(RegisterCommandBindingsProperty, value);
        }

        /// <summary>
        /// Built in the constructor before the first context menu, because both menu layouts hold a
        /// reference to this command.
        /// </summary>
        public ICommand ToggleEditorCommand;
        /// <summary>
        /// The editor starts in HTML mode; ToggleEditor flips this flag and keeps
        /// Model.PlainTextMode equal to its negation.
        /// </summary>
        private bool _editingAsHtml = true;

        /// <summary>
        /// Switches the page between the rich editor and a raw textarea by running script in the
        /// main frame; when no main frame exists, neither the flag, the menu nor the model changes.
        /// </summary>
        private void ToggleEditor()
        {
            var mainFrame = MailEditor.GetMainFrame();
            if (mainFrame != null)
            {
                if (_editingAsHtml)
                {
                    // HTML to plain: reads the editor content as text, turns the editor off,
                    // writes that text into the textarea and clears its inline style.
                    mainFrame.EvaluateScriptAsync(@"var editText = tinyMCE.get('editArea').getContent({ format: 'text' });tinyMCE.execCommand('mceToggleEditor', false, 'editArea');document.getElementById('editArea').value = editText;document.getElementById('editArea').style = '';");
                }
                else
                {
                    // Plain to HTML: converts the textarea text with the page function
                    // plainTextToMarkup before turning the editor back on, so line breaks survive
                    // as markup.
                    mainFrame.EvaluateScriptAsync(@"var editText = plainTextToMarkup(document.getElementById('editArea').value);tinyMCE.execCommand('mceToggleEditor', false, 'editArea');document.getElementById('editArea').value = editText;");
                }
                // The scripts are queued, not awaited, so the flag and menu change before the page
                // has finished switching.
                _editingAsHtml = !_editingAsHtml;
                BuildEditorContextMenu(!_editingAsHtml);
                Model.PlainTextMode = !_editingAsHtml;
            }
        }

        public ComposeMail()
        {
            InitializeComponent();

            this.initialFocusedElement = MailEditor;
            
            //Only turn on Js dialogs in debug menu
            if (MainWindowViewModel.IsDebugMenuOn())
            {
                // The browser shows JavaScript dialogs only when the debug menu is on.
                MailEditor.AllowJsDialogs = true;
            }

            FocusManager.SetFocusedElement(initialFocusedElement, initialFocusedElement);
            ToggleEditorCommand = new DelegateCommand(ToggleEditor);
            // Must follow the creation of ToggleEditorCommand; built earlier, the menu would hold
            // a null toggle entry.
            BuildEditorContextMenu();
           
            InitializeAutoCompleteTextboxes();

            // A close asked for by the view model sets CloseTriggeredByHostAction so OnClosing
            // skips the CanClose check, and the _isClosing guard avoids calling Close again once a
            // close has already been accepted.
            Model.CloseViewAction = () =>
            {
                CloseTriggeredByHostAction = true;
                try
                {
                    if (!_isClosing)
                    {
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while calling close on compose mail.");
                }
            };

            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
            // Read before InitAddressControl, which uses it to decide which of the two To controls
            // to hide.
            UsingNewAddressControl = PrefCache.Instance.GetPref("Feature.UseNewAddressControl", true);
            InitAddressControl();
            Loaded += Window_Loaded;
            Unloaded += Window_Unloaded;
            bccTosUpdated.IsVisibleChanged += bccTosUpdated_IsVisibleChanged;

            MailEditor.Browser.FocusHandler = new ExtendedBrowserFocusHandler(MailEditor);

            var clrCallbacks = new TinyMceInteractionHandler(Model);
            // Registered as a non-async bound object under the name clrCallbacks; OnFrameLoadEnded
            // binds it into the page after each load.
            MailEditor.Browser.JavascriptObjectRepository.Register("clrCallbacks", clrCallbacks, false/*isAsync*/);
        }

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ComposeMail.xaml.cs");

        public string AddressExtractFilter(string text, int caretIndex, out int startIndex)
        {
            var separatorIndex = text.LastIndexOf(",");
            if (separatorIndex < 0 || separatorIndex >= caretIndex)
            {
                startIndex = -1;
                return text;
            }
            else
            {
                startIndex = separatorIndex + 1;
                while (startIndex < text.Length && text[startIndex] == ' ')
                {
                    startIndex++;
                }
                return text.Substring(startIndex);
            }
        }
        
        public override bool LoadWindowPosition()
        {
            // These defaults are used only when no saved position exists; in that case the opening
            // height is also capped at 715.
            bool isPosLoaded = base.LoadWindowPosition(new WindowPosition() { top = 0.0, height = 0.8, width = 820.0d});
            if (!isPosLoaded)
            {
                _openingPosition.maxOpenHeight = 715d;
            }

            return isPosLoaded;
        }

        /// <summary>
        /// Reacts only to the pre-sign-out stage, and only while this window is visible, by
        /// queueing an action that runs with the sign-out reason.
        /// </summary>
        void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e.Change == UserAccount.UserChange.preSignedOut)
            {
                if (!IsVisible)
                {
                    // If the Compose Mail windows isn't open, we don't need to queue up an action to close it
                    return;
                }

                UserAccount.Active.AddPendingSignoutAction(UserAccount.PendingActionPriority.First, (reason) =>
                {
                    // For app exit or no reason, the window closes through OnClosing like any
                    // other non-host close; the Closed handler is removed before being added so it
                    // is attached exactly once.
                    if (reason == UserAccount.SignOutReason.AppExit || reason == UserAccount.SignOutReason.None)
                    {
                        // App triggered sign out or first guest account sign in: close the compose window without prompting the user
                        this.Focus();
                        Closed -= ComposeMail_Closed;
                        Closed += ComposeMail_Closed;
                        this.Close();
                    }
                    else
                    {
                        // In any case where we don't close the window, we are removing the delayed sign out
                        UserAccount.Active.RemovePendingSignoutAction();
                    }
                    // Don't close the compose window: keep it open with any content still in it, for example if the user has
                    // initiated sign-out independent of the app (either using the OS or by signing in with a different account),
                    // we don't want to forcibly close their compose window and lose all their data
                });
            }
        }

        /// <summary>
        /// Removes the pending sign-out action after the window has closed; OnClosing unhooks this
        /// when CanClose reports that it created a draft.
        /// </summary>
        private void ComposeMail_Closed(object sender, EventArgs e)
        {
            UserAccount.Active.RemovePendingSignoutAction();
        }

        private Dictionary<string, object> javaScriptCallbacks;
        /// <summary>
        /// Created lazily on first read, holding a new handler bound to whatever view model
        /// DataContext holds at that moment.
        /// </summary>
        public IDictionary<string, object> JavaScriptCallbacks
        {
            get
            {
                if (javaScriptCallbacks == null)
                {
                    javaScriptCallbacks = new Dictionary<string, object>
                    {
                        { "clrCallbacks", new TinyMceInteractionHandler(Model) }
                    };
                }

                return javaScriptCallbacks;
            }
        }

        private bool UsingNewAddressControl;

        /// <summary>
        /// Null whenever DataContext is not a ComposeMailViewModel, so callers either check it or
        /// rely on DataContext having been set.
        /// </summary>
        private ComposeMailViewModel Model
        {
            get
            {
                return this.DataContext as ComposeMailViewModel;
            }
        }
        
        private bool CloseTriggeredByHostAction { get; set; }
        
        private static void OnCommandBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;
            if (uiElement != null)
            {
                var commandBindings = e.NewValue as CommandBindingCollection;
                if (commandBindings != null)
                {
                    uiElement.CommandBindings.AddRange(commandBindings);
                }

            }
        }

        private bool _isClosing = false;
        /// <summary>
        /// For a user or sign-out close, Model.CanClose decides whether to cancel and reports
        /// through createdDraft whether it saved a draft. Only when the close goes ahead is the
        /// model disposed and _isClosing set.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!CloseTriggeredByHostAction)
            {
                if (Model != null)
                {
                    bool createdDraft;
                    e.Cancel = !(Model.CanClose(out createdDraft));
                    if (createdDraft)
                    {
                        Closed -= ComposeMail_Closed;
                    }
                }
            }

            if (!e.Cancel)
            {
                Model?.Dispose();
                base.OnClosing(e);
                _isClosing = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            UserAccount.ActiveUserChanged -= UserAccount_ActiveUserChanged;
            base.OnClosed(e);
        }

        private void InitializeAutoCompleteTextboxes()
        {
            // Each field's suggestion search sees only the address being typed after the last
            // comma.
            sendTos.ExtractFilter = AddressExtractFilter;
            copyTos.ExtractFilter = AddressExtractFilter;
            bccs.ExtractFilter = AddressExtractFilter;

            // OneWayToSource with a 300 ms delay pushes the typed keyword to the view model only
            // after typing pauses, and never writes back into the box.
            sendTos.SetBinding(ExtendedAutoCompleteBox.SearchTextProperty,
                new Binding("SendToKeyword") { Mode = BindingMode.OneWayToSource, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Delay = 300});

            copyTos.SetBinding(ExtendedAutoCompleteBox.SearchTextProperty,
                new Binding("CopyToKeyword") { Mode = BindingMode.OneWayToSource, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Delay = 300 });

            bccs.SetBinding(ExtendedAutoCompleteBox.SearchTextProperty,
                new Binding("BccKeyword") { Mode = BindingMode.OneWayToSource, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Delay = 300 });
        }

        /// <summary>
        /// Replaces the browser's extra context menu entries for the current mode; both modes route
        /// Paste through Model.PasteCommand and end with the command that switches modes.
        /// </summary>
        private void BuildEditorContextMenu(bool plainTextMode = false)
        {
            if (plainTextMode)
            {
                // Plain text mode
                MailEditor.ContextMenuExtension = new BrowserContextMenuList
                {
                    { "-", null },
                    { "Undo", null },
                    { "Redo", null },
                    { "-", null },
                    { "Cut", null },
                    { "Copy", null },
                    { "Paste", Model.PasteCommand },
                    { "Delete", null },
                    { "-", null },
                    { "SelectAll", null },
                    { "-", null },
                    { QuavaVex.Properties.Resources.EditAsHTML, ToggleEditorCommand },
                };
            }
            else
            {
                // HTML Mode
                var fontMenu = new BrowserContextMenuList
                {
                    { QuavaVex.Properties.Resources.ComposeContextBold, Model.BoldCommand },
                    { QuavaVex.Properties.Resources.ComposeContextItalics, Model.ItalicsCommand },
                    { QuavaVex.Properties.Resources.ComposeContextUnderline, Model.UnderlineCommand },
                    { QuavaVex.Properties.Resources.ComposeContextBackgroundColor, Model.SetTextBackgroundColorCommand },
                };

                // A tuple of label, null command and child list makes a submenu entry instead of a
                // command entry.
                var styleMenu = new Tuple<string, ICommand, BrowserContextMenuList>(QuavaVex.Properties.Resources.ComposeContextText, null, fontMenu);

                var paragraphMenu = new BrowserContextMenuList
                {
                    { QuavaVex.Properties.Resources.ComposeContextAlignLeft, Model.AlignLeftCommand },
                    { QuavaVex.Properties.Resources.ComposeContextCenter, Model.AlignCenterCommand },
                    { QuavaVex.Properties.Resources.ComposeContextAlignRight, Model.AlignRightCommand },
                };

                var alignMenu = new Tuple<string, ICommand, BrowserContextMenuList>(QuavaVex.Properties.Resources.ComposeContextJustification, null, paragraphMenu);

                // Set only in the HTML branch, so after a switch to plain text it keeps the value
                // set here.
                MailEditor.OverrideContextMenuInvocationType = QuavaVex.Util.SearchHandler.SearchInvocationType.MailContextMenu;
                MailEditor.ContextMenuExtension = new BrowserContextMenuList
                {
                    { "-", null },
                    { styleMenu },
                    { alignMenu },
                    { "-", null },
                    { QuavaVex.Properties.Resources.ComposeContextInsertPicture, Model.InsertPictureCommand },
                    { QuavaVex.Properties.Resources.ComposeContextInsertTextFile, Model.InsertTextFileCommand },
                    { QuavaVex.Properties.Resources.ComposeContextInsertHyperlink, Model.InsertHyperlinkCommand },
                    { "-", null },
                    { QuavaVex.Properties.Resources.SpellCheckButton, Model.RunSpellCheckCommand },
                    { "-", null },
                    { QuavaVex.Properties.Resources.UndoCommand, Model.UndoCommand },
                    { QuavaVex.Properties.Resources.RedoCommand, Model.RedoCommand },
                    { "-", null },
                    { "Cut", null },
                    { "Copy", null },
                    { "Paste", Model.PasteCommand },
                    { "Delete", null },
                    { "-", null },
                    { "SelectAll", null },
                    { "-", null },
                    { QuavaVex.Properties.Resources.EditAsPlainText, ToggleEditorCommand },
                };
            }
        }

        /// <summary>
        /// Passes the incoming mail data straight to the view model, which fills the fields.
        /// </summary>
        void IMessageCreator.SetFields(IMailData data)
        {
            Model.SetFields(data);
        }

        /// <summary>
        /// Does nothing until the browser exists.
        /// </summary>
        public void ShowDevTools()
        {
            var browser = MailEditor.GetBrowser();
            if (browser != null)
            {
                browser.GetHost().ShowDevTools();
            }
        }

        public BrowserControl GetBrowserControl()
        {
            return MailEditor;
        }

        /// <summary>
        /// Stops typeahead reloads and asks the browser to close, passing force through; it always
        /// reports that the window may close.
        /// </summary>
        public bool OnWindowClosing(bool force)
        {
            GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Unsubscribe(contactsTypeaheadChangedToken);

            MailEditor.RequestClose(force);

            return true;
        }

        private SubscriptionToken contactsTypeaheadChangedToken;
        /// <summary>
        /// Loads the recipient suggestion lists, subscribes to reload them when the contacts
        /// typeahead changes, and lets each address control turn typed text into an AddressData.
        /// Skipped in the designer, and any exception is only logged as a warning.
        /// </summary>
        public void InitAddressControl()
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this))
                {
                    return;
                }

                sendTosUpdated.FetchingData = true;
                LoadTypeaheads(0);
                contactsTypeaheadChangedToken = GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Subscribe(LoadTypeaheads);

                sendTosUpdated._createObjectDelegate += CreateAddressData;
                ccTosUpdated._createObjectDelegate += CreateAddressData;
                bccTosUpdated._createObjectDelegate += CreateAddressData;
                // Both To controls share one grid cell, as do both Cc controls, so one of each
                // pair is collapsed according to the preference.
                if (UsingNewAddressControl)
                {
                     sendTos.Visibility = Visibility.Collapsed;
                     copyTos.Visibility = Visibility.Collapsed;
                }
                else
                {
                    sendTosUpdated.Visibility = Visibility.Collapsed;
                    ccTosUpdated.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex);
            }
        }

        /// <summary>
        /// Shared by all three address controls; the typed text is normalized by
        /// NormalizeLanravexScreenName before the AddressData is built.
        /// </summary>
        object CreateAddressData(string address)
        {
            return new AddressData(address.NormalizeLanravexScreenName());
        }

        /// <summary>
        /// Queued on the UI dispatcher, so it may be called from any thread, including the event
        /// subscription. For each of the three address controls it chooses a list by the same
        /// preference and then refreshes the control.
        /// </summary>
        void LoadTypeaheads(int count = 0)
        {
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // With this preference on, the control gets an empty list and is marked as still
                // fetching, so suggestions arrive later from elsewhere.
                if (PrefCache.Instance.GetPref("Feature.AlvavikSuggestions", false, true))
                {
                    sendTosUpdated.AvailableList = new System.Collections.ObjectModel.ObservableCollection<AddressData>();
                    sendTosUpdated.FetchingData = true;
                }
                else
                {
                    sendTosUpdated.AvailableList = EmailModel.Instance.CreateObservableAddressBookTypeahead();
                    // A fresh list to type from has been created above, so we don't need to force that fetch here.
                    sendTosUpdated.FetchingData = false;
                }
                sendTosUpdated.Refresh();

                if (PrefCache.Instance.GetPref("Feature.AlvavikSuggestions", false, true))
                {
                    ccTosUpdated.AvailableList = new System.Collections.ObjectModel.ObservableCollection<AddressData>();
                    ccTosUpdated.FetchingData = true;
                }
                else
                {
                    ccTosUpdated.AvailableList = EmailModel.Instance.CreateObservableAddressBookTypeahead();
                    // A fresh list to type from has been created above, so we don't need to force that fetch here.
                    ccTosUpdated.FetchingData = false;
                }
                ccTosUpdated.Refresh();

                if (PrefCache.Instance.GetPref("Feature.AlvavikSuggestions", false, true))
                {
                    bccTosUpdated.AvailableList = new System.Collections.ObjectModel.ObservableCollection<AddressData>();
                    bccTosUpdated.FetchingData = true;
                }
                else
                {
                    bccTosUpdated.AvailableList = EmailModel.Instance.CreateObservableAddressBookTypeahead();
                    // A fresh list to type from has been created above, so we don't need to force that fetch here.
                    bccTosUpdated.FetchingData = false;
                }
                bccTosUpdated.Refresh();

                (DataContext as ComposeMailViewModel)?.ResetSendToSuggestions();
            }));
        }

        /// <summary>
        /// loads editor, and sets needed action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The editor and the expand callback are handed to the view model only when it is
            // present at load time.
            var model = DataContext as ComposeMailViewModel;

            if (model != null)
            {
                model.SetEditor(MailEditor);
                model.SetExpandExtras(expand => ExpandExtras(expand));
            }

            MailEditor.Browser.FrameLoadEnd += this.OnFrameLoadEnded;
        }
        
        /// <summary>
        /// Each frame load binds the clrCallbacks object into the page; the first load with status
        /// 200 unhooks this handler, so later loads run neither the binding nor the focus step.
        /// </summary>
        private void OnFrameLoadEnded(object sender, FrameLoadEndEventArgs e)
        {
            MailEditor.Browser.GetMainFrame().ExecuteJavaScriptAsync(
                @"(async function (){await CefSharp.BindObjectAsync(""clrCallbacks"", ""clrCallbacks""); })();");

            // Set focus after initial html page has loaded.
            if (e.HttpStatusCode == 200)
            {
                MailEditor.Browser.FrameLoadEnd -= this.OnFrameLoadEnded; // Don't focus again later on
                SetTargetFocus(); // It's now safe to change the focus (the default may be the web browser control)
            }
        }

        /// <summary>
        /// Posted to the dispatcher so it runs after the current work. Focus moves only if it still
        /// rests on the editor and the message is a forward, new message or draft; replies keep
        /// focus in the editor.
        /// </summary>
        public void SetTargetFocus()
        {
            Application.Current.Dispatcher.BeginInvoke((System.Action)(async () =>
            {
                // Focus is not implemented immediately if called now, because the page is not fully loaded, so we wait a little
                if (Keyboard.FocusedElement == initialFocusedElement)
                {
                    if ((Model.ComposeOption == ComposeMailOption.Forward) ||
                        (Model.ComposeOption == ComposeMailOption.New) ||
                        (Model.ComposeOption == ComposeMailOption.Draft))
                    {
                        // A short wait before moving focus, because a focus change made at once is
                        // not applied while the page is still settling.
                        await Task.Delay(100);
                        if (UsingNewAddressControl)
                        {
                            FocusManager.SetFocusedElement(sendTosUpdated, sendTosUpdated._searchTextBox);
                        }
                        else
                        {
                            sendTos.Focus();
                            Keyboard.Focus(sendTos);
                        }
                        if ((Model.ComposeOption == ComposeMailOption.Draft) && !UsingNewAddressControl)
                        {
                            // In draft mode, position the insert point after the last recipient
                            sendTos.SelectText(sendTos.Text.Length, 0);
                        }
                    }
                }
                // Initialization counts as complete after this step whether or not focus moved,
                // and every registered callback then runs.
                _focusHasBeenSet = true;
                if (_callbacks != null)
                {
                    _callbacks();
                }
            }));
        }

        private bool _focusHasBeenSet = false;
        private Action _callbacks;
        /// <summary>
        /// Becomes true only after SetTargetFocus has run.
        /// </summary>
        public bool IsInitializationComplete()
        {
            return _focusHasBeenSet;
        }

        /// <summary>
        /// Callbacks are combined into one delegate and run each time SetTargetFocus completes; one
        /// added after that point runs only if SetTargetFocus runs again.
        /// </summary>
        public void AddInitializationCompleteCallback(Action callback)
        {
            _callbacks += callback;
        }

        /// <summary>
        /// cleans up used resources
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the editor from the view model when the window unloads.
            var model = DataContext as ComposeMailViewModel;

            if (model != null)
            {
                model.ClearEditor();
            }
        }

        private void sendTos_GotFocus(object sender, RoutedEventArgs e)
        {
            _logger.Debug("ComposeMail To field got focus.");
        }

        /// <summary>
        /// Marks the press handled and captures the mouse on the item for any button, so the
        /// matching release reaches this item.
        /// </summary>
        private void Attachment_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var itm = sender as ListViewItem;

            if (itm != null)
            {
                // Always handle so we can capture mouse here, even on right click.
                e.Handled = true;
                itm.CaptureMouse();
            }
        }

        private void Attachment_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var itm = sender as ListViewItem;

            if (itm != null && itm.IsMouseCaptured)
            {
                // Release capture even on right click.
                itm.ReleaseMouseCapture();

                // The attachment opens only if the pointer is still over the element at release,
                // so dragging off the item cancels the open.
                var el = e.OriginalSource as UIElement;
                if (el != null && el.InputHitTest(e.GetPosition(el)) != null)
                {
                    Model.OpenAttachmentCommand.Execute(itm.DataContext as QuavaVex.Models.IAttachmentInfo);
                }
            }
        }

        /// <summary>
        /// Enter opens the focused attachment and marks the key handled so the list does nothing
        /// more with it.
        /// </summary>
        private void Attachment_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var itm = sender as ListViewItem;

                if (itm != null)
                {
                    // Open the selected item.
                    Model.OpenAttachmentCommand.Execute(itm.DataContext as QuavaVex.Models.IAttachmentInfo);
                    e.Handled = true;
                }
            }
        }

        /// <summary>Files dragged over the attachment list: the model's AttachmentsListDropHandler picks the effect.</summary>
        private void AttachmentList_DragOver(object sender, DragEventArgs e)
        {
            var handler = Model?.AttachmentsListDropHandler;
            if (handler != null)
            {
                var dropInfo = new GongSolutions.Wpf.DragDrop.DropInfo(sender, e, null, GongSolutions.Wpf.DragDrop.EventType.None);
                handler.DragOver(dropInfo);
                e.Effects = dropInfo.Effects;
                e.Handled = true;
            }
        }

        /// <summary>Files dropped on the attachment list are attached by the model's AttachmentsListDropHandler.</summary>
        private void AttachmentList_Drop(object sender, DragEventArgs e)
        {
            var handler = Model?.AttachmentsListDropHandler;
            if (handler != null)
            {
                handler.Drop(new GongSolutions.Wpf.DragDrop.DropInfo(sender, e, null, GongSolutions.Wpf.DragDrop.EventType.None));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs on every visibility change but acts only when the Bcc control becomes visible.
        /// </summary>
        private async void bccTosUpdated_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Put focus into the new field the first time it's shown after a delay, but don't change the focus if
            // the fields have already been filled in, because the user may have already been typing into one of the others.
            if (bccTosUpdated.IsVisible)
            {
                // After 200 ms, focus moves into Bcc only if nothing is focused or the focused
                // control is hidden, so text the user is typing elsewhere keeps focus.
                await Task.Delay(200);
                var control = FocusManager.GetFocusedElement(this) as Control;
                if ((control == null) || !control.IsVisible)
                {
                    FocusManager.SetFocusedElement(bccTosUpdated, bccTosUpdated._searchTextBox);
                }
            }
        }

        //If pane is opening we want to increase column widths to size needed display new extra pane
        public void ExpandExtras(bool expand = true)
        {
            // The panel's orientation records the current state: horizontal means expanded, so a
            // call asking for the current state does nothing.
            bool currentlyExpanded = ButtonPanel.Orientation == Orientation.Horizontal;
            if (expand != currentlyExpanded)
            {
                ButtonPanel.Orientation = expand ? Orientation.Horizontal : Orientation.Vertical;
                Grid.SetRowSpan(ButtonPanel, expand ? 1 : 5);
                Grid.SetColumnSpan(MailEditor, expand ? 4 : 1);
                Grid.SetColumnSpan(attachmentList, expand ? 4 : 1);
                Grid.SetColumnSpan(ProgressBar, expand ? 4 : 1);
                Grid.SetColumnSpan(ProgressLabel, expand ? 4 : 1);
                Grid.SetColumnSpan(BottomButtonRow, expand ? 4 : 1);
                var extendedColumn = ComposeMailLayoutGrid.ColumnDefinitions[2];
                // Expanding widens the third column to 222, the editor and the rows under it span
                // all four columns, and the button panel drops to a single row.
                extendedColumn.Width = expand ? new GridLength(222) : new GridLength(0);
                ExpandOrShrink.WindowCollapsed = !expand;

                var oldMinWidth = MinWidth;
                // Example: MinWidth 600 becomes 822 on expand and 378 on shrink. Expanding widens
                // the window before raising MinWidth; shrinking lowers MinWidth before narrowing,
                // so the smaller Width is not held at the old minimum.
                var newMinWidth = oldMinWidth + (expand ? 222 : -222);
                if (0 < (newMinWidth - oldMinWidth))
                {
                    Width = ActualWidth + (newMinWidth - oldMinWidth);
                }
                MinWidth = newMinWidth;
                if (0 > (newMinWidth - oldMinWidth))
                {
                    Width = ActualWidth + (newMinWidth - oldMinWidth);
                }
            }
        }

        /// <summary>
        /// Methods here are called by script in the editor page; each call is moved onto the UI
        /// thread through the dispatcher before it touches the view model.
        /// </summary>
        public class TinyMceInteractionHandler : ITinyMceInteractionHandler
        {
            public TinyMceInteractionHandler(ComposeMailViewModel model)
            {
                Model = model;
            }

            protected ComposeMailViewModel Model { get; private set; }

            /// <summary>
            /// Runs synchronously on the UI thread: stores the new body, requests an autosave and
            /// records an undo snapshot when the view model sees the need.
            /// </summary>
            public void ContentChanged(string content)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Model.PlainTextBody = content;
                    Model.TriggerAutoSave(false);
                    Model.CreateSnapshotIfNeeded();
                });
            }

            /// <summary>
            /// Blocks the calling script until the image selection finishes, then returns the
            /// images it inserted as JSON; returns an empty string when no model is set.
            /// </summary>
            public string BrowseImages()
            {
                string retVal = string.Empty;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Model != null)
                    {
                        Model.SelectImageSourceCommand.Execute(null);
                        retVal = Model.LastInsertedImages.ToJson(false);
                    }
                });
                return retVal;
            }

            /// <summary>
            /// Queued with InvokeAsync, so the script call returns before the image is added to the
            /// inline image list.
            /// </summary>
            public void AddToEmbeddedImages(string fileName)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (Model != null)
                    {
                        Model.BuildInlineImagesList(new string[] { fileName });
                    }
                });
            }

            /// <summary>
            /// Shows an open dialog filtered to .txt files, without multi-select, and returns the
            /// whole text of the first chosen file; cancelling returns an empty string.
            /// </summary>
            public string LoadTextFile()
            {
                string retVal = string.Empty;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var files = DialogHandler.ShowOpenFileDialog(string.Format("{0} ({1})|{1}", QuavaVex.Properties.Resources.TextFiles, "*.txt"), false, null);
                    if (files.Count() > 0)
                    {
                        retVal = File.ReadAllText(files.First());
                    }
                });
                return retVal;
            }

            /// <summary>
            /// Calls the view model's expand delegate, which Window_Loaded sets to ExpandExtras, on
            /// the UI thread; nothing happens while either is null.
            /// </summary>
            public void ShowExtras(bool show)
            {
                new Action(() => Model?.ExpandExtras?.Invoke(show)).StartOnUiThread(false);
            }
        }
    }
}
