/*
 * Hosts the suite's shell window and routes work between it, the view model and the singleton
 * managers. The constructor starts the embedded browser engine and subscribes to
 * forced-accelerator events. It also installs preview command handlers, so the five edit commands
 * in _commandToName are sent to whichever MDI child holds focus rather than handled by the shell.
 * Once the window has loaded, menu items that show gesture text become window-level KeyBindings,
 * so their shortcuts still work when the menu bar is hidden. The shortcut carousel is a view over
 * the view model's ToolbarItemList: clicks, drops and context-menu moves go to ToolbarHandler, and
 * collection changes refresh the scroll arrows. The background browser is created only after the
 * MDI canvas has loaded and the window procedure is hooked; the remaining handlers drive debug
 * actions and the favorites quick view menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Specialized;
using System.Reflection;
using Newtonsoft.Json;
using System.Windows.Data;
using System.Windows.Media.TextFormatting;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Windows.Threading;
using System.Threading.Tasks;
using EM = QuavaVex.Models.EmailModel;
using QuavaVex.Views;
using QuavaVex.Util;
using RenroTix;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using QuavaVex.Models;
using QuavaVex.Events;
using System.Security;
using QuavaVex.Models.AddressBook;
using QuavaVex.ViewModels;
using System.Management;
using NLog;
using System.Windows.Automation;

// App logging
using NLog;
using QuavaVex.Util.Favorites.v2;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models.Favorites;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IView, IDragDataSource
    {
        #region Constants
        /// <summary>
        /// Key under which Window_Closed saves the last valid window position.
        /// </summary>
        public const string WindowName = "QuavaVex.Views.MainWindow";
        #region Favorite AutomationProperty Constants
        /// <summary>
        /// Automation ID given to every favorite link in the quick view menu, at top level and
        /// inside folders alike; recent items instead get FavoriteQuickViewRecentItem plus a
        /// 1-based counter, for example FavQuickViewRecent1, FavQuickViewRecent2.
        /// </summary>
        private const string FavoriteQuickViewItem = "FavQuickViewItem";
        private const string FavoriteQuickViewRecentItem = "FavQuickViewRecent";
        #endregion Favorite AutomationProperty Constants
        #endregion
        #region Fields
        /// <summary>
        /// Becomes true when the URL combo's selection changes and is cleared when its dropdown
        /// opens and after it closes, so closing the dropdown navigates only if a selection was
        /// made while it was open.
        /// </summary>
        private bool _changedWhileComboDropOpen = false;

        private static NLog.Logger _logger = LogManager.GetLogger("MainWindow.xaml.cs");

        /// <summary>
        /// SetBackground does nothing until both of these flags are true; mdiCanvas_Loaded sets the
        /// first and OnSourceInitialized sets the second, and each then calls
        /// backgroundBinding.Retry so the pending background can be applied in whichever order they
        /// occur.
        /// </summary>
        private bool _mdiReady = false;
        private bool _mainWindowHooked = false;
        /// <summary>
        /// Created once by reflection in SetBackground and reused for every later background URL.
        /// </summary>
        private Window _backgroundBrowser = null;
        private QuavaVex.Util.DragSupport heartDragSupport = null;
        /// <summary>
        /// The instance field and the three static fields hold the mutexes taken by the Debug &gt;
        /// Mutex toggles; each stays null while its toggle is off, and the finalizer releases
        /// whichever ones are still set.
        /// </summary>
        private System.Threading.Mutex _lanravex_app_Mutex = null;
        private static System.Threading.Mutex _lanravex_inst_Mutex = null;
        private static System.Threading.Mutex _lanravex_uninst_Mutex = null;
        private static System.Threading.Mutex _lanravex_shutting_down_Mutex = null;
        /// <summary>
        /// Maps each intercepted edit command to a member name; InvokeCommandOnElement looks for a
        /// public method with that name or a property with "Command" appended, so Copy resolves to
        /// Copy() or CopyCommand on the focused element. Commands not listed here are never
        /// intercepted.
        /// </summary>
        private Dictionary<ICommand, string> _commandToName = new Dictionary<ICommand, string>
        {
            { ApplicationCommands.Undo, "Undo" },
            { ApplicationCommands.Cut, "Cut" },
            { ApplicationCommands.Copy, "Copy" },
            { ApplicationCommands.Paste, "Paste" },
            { ApplicationCommands.SelectAll, "SelectAll" }
        };
        /// <summary>
        /// Menu-derived KeyBindings keyed by AcceleratorForceKeyEvent.KeyGestureToInt, so forced
        /// key events can find their binding directly; a later menu item with the same gesture
        /// overwrites an earlier one. The extra numeric-keypad and Shift bindings for zoom are not
        /// stored here.
        /// </summary>
        private Dictionary<int, KeyBinding> _menuAccelerators = new Dictionary<int, KeyBinding>();
        /// <summary>
        /// Updated only while the window is Normal or Maximized and its bounds are valid, so a
        /// minimized position is never saved on close.
        /// </summary>
        private WindowPosition lastValidPosition;

        /// <summary>
        /// Icons for the quick view menu, shared by all instances and loaded on the first menu
        /// build.
        /// </summary>
        private static BitmapImage heartIconImage = null;
        private static BitmapImage folderIconImage = null;

        #endregion  Fields

        #region Constructors
        /// <summary>
        /// The browser engine is initialized before InitializeComponent builds the XAML tree. The
        /// Model is read only after that call, because the view model is the DataContext declared
        /// in XAML.
        /// </summary>
        public MainWindow()
        {
            // Focuses whatever element is passed as the parameter; a null parameter makes Focus
            // throw.
            this.FocusCommand = new DelegateCommand<UIElement>(element =>
            {
                element.Focus();
            });

            this.FavoriteQuickViewCommand = new DelegateCommand(ShowFavoriteQuickView);

            CefHandler.Instance.InitCef();
            //  Init cookie store to enable cookie reading/writing from cef
            Models.MetricsUserData.Instance.SetCookieStoreAvailable(true);

            _logger.Warn("Begining InitializeComponent.");
            InitializeComponent();
            _logger.Warn("InitializeComponent finished.");

            // The XAML compiler attaches no handler named on an element of this assembly's own types.
            urlInput.Loaded += urlInput_Loaded;
            urlInput.KeyDown += urlInput_KeyDown;
            urlInput.SelectionChanged += urlInput_SelectionChanged;
            urlInput.DropDownOpened += urlInput_DropDownOpened;
            urlInput.DropDownClosed += urlInput_DropDownClosed;
            urlInput.GotFocus += urlInput_GotFocusOrMouse;
            urlInput.PreviewMouseDown += urlInput_PreviewMouseDown;
            mdiCanvas.Loaded += mdiCanvas_Loaded;

            // Subscribed with a strong reference, so the handler stays alive without another
            // reference to it. The key code is first looked up in the menu-derived accelerators;
            // failing that, every window KeyBinding whose gesture encodes to the same integer is
            // executed, so more than one command can run.
            GlobalEventHandler.Instance.GetEvent<AcceleratorForceKeyEvent>().Subscribe(keycode => {
                KeyBinding binding;
                if (_menuAccelerators.TryGetValue(keycode, out binding))
                {
                    binding.Command.Execute(binding.CommandParameter);
                }
                else
                {
                    // Not in _menuAccelerators dictionary. Maybe it's a binding defined in XAML instead of this file.
                    foreach (InputBinding inputBinding in this.InputBindings)
                    {
                        var keyBinding = inputBinding as KeyBinding;
                        if (keyBinding != null && keyBinding.Command != null)
                        {
                            var keyGesture = keyBinding.Gesture as KeyGesture;
                            if (keyGesture != null)
                            {
                                if (AcceleratorForceKeyEvent.KeyGestureToInt(keyGesture) == keycode)
                                {
                                    keyBinding.Command.Execute(keyBinding.CommandParameter);
                                }
                            }
                        }
                    }
                }
            }, true);

            // Preview handlers on the window see edit commands before the normal routing does,
            // which lets them redirect Cut/Copy/Paste and the others to the focused MDI child.
            CommandManager.AddPreviewCanExecuteHandler(this, OnPreviewCanExecuteHandler);
            CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecutedEvent);

            // Gives the UI metrics hooks the shared Metrics instance before any tracked UI event
            // is raised.
            MetricsUIEventHooks.MetricsProvider = Metrics.Instance;

            // SetBackground ignores values while the MDI canvas and window hook are not ready; the
            // Retry calls made once each becomes ready give it another chance.
            backgroundBinding.Changed += SetBackground;

            // Hook up monitoring of size of app window.
            // Used for QA Automation so that we know if user resizes window while testing.
            SizeChanged += (sender, args) => RefreshWindowPositionAndSize();

            LocationChanged += (sender, args) => RefreshWindowPositionAndSize();

            // The saved position is restored first. Shortcuts are wired here because the menu
            // items from XAML exist by now, and the jump list needs the message loop that is
            // running by this point.
            Loaded += (sender, args) =>
            {
                WindowManager.Instance.LoadMainWindowPosition(this);

                WireUpKeyboardShortcuts();

                // Add an entry in the Dialer list in the taskbar, and supporting dynamic Jumplist tasks
                // ( ! ) CRITICAL:  This cannot be done within App.xaml.cs because there's no
                // Postmessage() subsytem at that point to properly handle Windows 8 differences
                JumpListHandler.AddTasks();
            };

            // Passes this window as the IDragDataSource, so dragging the heart image asks
            // GetDragData for the active page's favorite data.
            heartDragSupport = new DragSupport(this, this.BtnFavorite, this.FavoriteImage, false);

            // Keeps the carousel scroll arrows in step with items being added, removed or moved.
            this.Model.ToolbarItemList.CollectionChanged += ToolbarItemList_CollectionChanged;

            Model.OnInitialized(this);

            //  Trigger TimeLine LANRAVEX App launch event.
            if ((((QuavaVex.App)System.Windows.Application.Current).AppState == App.ApplicationState.ColdStart))
            {
                _logger.Warn("Setting to preloaded");
                Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.PreloadEvent.ToString());
                ((App)Application.Current).AppState = App.ApplicationState.Preloaded;
            }

            // Used by the window-list items that PopulateOpenWindowsList adds to the Window menu;
            // each item passes its own Window as the parameter.
            this.SwitchWindowCommand = new DelegateCommand<Window>(this.SwitchWindow);
        }

        /// <summary>
        /// Releases any debug-held mutexes when the window object is finalized; those set to null
        /// by the toggles are skipped.
        /// </summary>
        ~MainWindow()
        {
            if (_lanravex_app_Mutex != null)
            {
                try { _lanravex_app_Mutex.ReleaseMutex(); } catch (Exception) { }
            }

            if (_lanravex_inst_Mutex != null)
            {
                try { _lanravex_inst_Mutex.ReleaseMutex(); } catch (Exception) { }
            }

            if (_lanravex_uninst_Mutex != null)
            {
                try { _lanravex_uninst_Mutex.ReleaseMutex(); } catch (Exception) { }
            }

            if (_lanravex_shutting_down_Mutex != null)
            {
                try { _lanravex_shutting_down_Mutex.ReleaseMutex(); } catch (Exception) { }
            }
        }
        #endregion  Constructors

        #region Methods

        #region Keyboard command routing

        /// <summary>
        /// Decides whether the shell claims an edit command. When focus belongs to another window
        /// and the command is one of the five listed in _commandToName, the command is marked
        /// executable and handled, so menu items and shortcuts stay enabled for the child. Every
        /// other command is left unhandled for normal routing.
        /// </summary>
        private void OnPreviewCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            var windowWithFocus = WindowManager.Instance.GetWindowWithFocus();

            bool handledByWindow = (this == windowWithFocus);
            // Only the keys of _commandToName count; any other routed command always falls through
            // to the else branch.
            bool isRoutedCommand = _commandToName.ContainsKey(e.Command);

            if (!handledByWindow && isRoutedCommand)
            {
                // Note:  These commands will never fire for an embedded browser control,
                //        because the browser control swallows the events.
                e.CanExecute = true;
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Runs an edit action on an element by reflection. First it looks for a public method
        /// named commandName and invokes it with no arguments. If there is none, it reads a
        /// property named commandName + "Command" and calls that object's Execute with the element
        /// as its argument. For example, "Paste" on a control exposing only PasteCommand ends as
        /// PasteCommand.Execute(control).
        /// </summary>
        private void InvokeCommandOnElement(string commandName, IInputElement element)
        {
            // A null element (nothing focused) is ignored.
            if (element == null) return;

            DependencyObject targetElement = element as DependencyObject;
            Type elementType = targetElement.GetType();

            // This special error handling exists because WindowsFormsHost will not fire the correct events.
            // It follows this pattern:
            //
            // UI Hosting QuavaVex UIElement
            // e.g:    WindowsFormsHost > UserControl > CefWebBrowser ...
            //
            //         WindowsFormsHost > WebBrowser > CefWebBrowser ...
            if (elementType.Name == "WindowsFormsHost")
            {
                // Walks logical parents from the WindowsFormsHost until it reaches a type whose
                // full name starts with "QuavaVex.", which is the application control that exposes
                // the edit members. If no such ancestor exists, targetElement ends as null and
                // nothing is invoked.
                while (targetElement != null && !elementType.FullName.StartsWith("QuavaVex."))
                {
                    targetElement = LogicalTreeHelper.GetParent(targetElement);
                    elementType = targetElement?.GetType();
                }
            }

            if (targetElement != null)
            {
                // GetMethod with only a name matches public methods, and the later Invoke passes
                // no arguments, so a matching method must take no parameters.
                MethodInfo method = elementType.GetMethod(commandName);

                if (default(MethodInfo) != method)
                {
                    method.Invoke(targetElement, null);
                }
                else
                {
                    Object command = null;
                    // This fallback is reached only when no method named commandName exists; a
                    // property that exists but holds null does nothing.
                    PropertyInfo commandProperty = elementType.GetProperty(commandName + "Command");
                    if (default(PropertyInfo) != commandProperty)
                    {
                        command = commandProperty.GetValue(targetElement, null);
                    }

                    if (command != null)
                    {
                        method = command.GetType().GetMethod("Execute");
                        if (default(MethodInfo) != method)
                        {
                            method.Invoke(command, new object[] { targetElement });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Carries out an edit command for the focused MDI child under the same condition as
        /// OnPreviewCanExecuteHandler. The focused element is read before the child is reactivated,
        /// so the control that had focus inside the child is the one that gets the command.
        /// </summary>
        private void OnPreviewExecutedEvent(object sender, ExecutedRoutedEventArgs e)
        {
            var windowWithFocus = WindowManager.Instance.GetWindowWithFocus();

            bool handledByWindow = (this == windowWithFocus);
            bool isRoutedCommand = _commandToName.ContainsKey(e.Command);

            if (!handledByWindow && isRoutedCommand)
            {
                // Note:  These commands will never fire for an embedded browser control,
                //        because the browser control swallows the events.
                var focusedElement = FocusManager.GetFocusedElement(windowWithFocus);

                // Give focus back to the MDI child
                WindowManager.Instance.ActivateWindow(windowWithFocus);

                // For the mail window, focus on its grid (a cell, row or the ExtendedDataGrid
                // itself) goes to the mail window's own InvokeCommandOnElement; any other focused
                // element in that window uses the shell's reflection path.
                var mailWindow = windowWithFocus as MailBoxV2;
                if (mailWindow != null)
                {
                    if (focusedElement is DataGridCell || focusedElement is DataGridRow || focusedElement is ExtendedDataGrid)
                    {
                        mailWindow.InvokeCommandOnElement(_commandToName[e.Command], focusedElement);
                    }
                    else
                    {
                        InvokeCommandOnElement(_commandToName[e.Command], focusedElement);
                    }
                }
                else
                {
                    InvokeCommandOnElement(_commandToName[e.Command], focusedElement);
                }

                // Marking the command handled stops the shell from also running it on its own
                // focused element.
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Copies menu shortcuts onto the window, because menu gestures only work while the menu is
        /// shown. Every nested MenuItem is visited. Items are kept if they have non-blank gesture
        /// text and a command, except RoutedUICommands that already carry a KeyGesture, since those
        /// bind themselves. Each gesture string is converted by KeyGestureConverter, with
        /// ParseKeyGesture as the fallback, then added to InputBindings and _menuAccelerators.
        /// </summary>
        private void WireUpKeyboardShortcuts()
        {
            KeyGestureConverter keyGestureConverter = new KeyGestureConverter();
            // Evaluates to "+OemPlus", because nameof(Key.OemPlus) yields the enum member name.
            const string fullKeyPlus = "+" + nameof(Key.OemPlus);  // The string used in the Path.ParseKeyGesture to denote "+" or "="

            // Go through the menu hierarchy to find the menu items that have key bindings.
            // Do this because binding keys to menu items only works when the main menu is visible.
            // When the main window menu is hidden then we want the key bindings to still work.
            foreach (var menuItem in FullMenuBar.Items.Cast<MenuItem>()
                .SelectManyNested(d => d.Items.Cast<object>().Where(e=> e is MenuItem).Cast<MenuItem>())
                .Where(m => !string.IsNullOrWhiteSpace(m.InputGestureText)
                    && m.Command != null
                    && (!(m.Command is RoutedUICommand) // combine cases with xml defined commands (RoutedUICommand)
                        || ((m.Command is RoutedUICommand) && !((RoutedUICommand)m.Command).InputGestures.Cast<InputGesture>().Any(g => g is KeyGesture)))))
            {
                KeyGesture keyGesture = null;
                Exception convertException = null;

                // A gesture written as "Ctrl++" has a literal plus as its key; replacing "++"
                // turns it into "Ctrl+OemPlus", which both converters can split on "+".
                string keyboardShortcut = menuItem.InputGestureText.Replace("++", fullKeyPlus);
                try
                {
                    // The converter may throw or return null for text it cannot read. The
                    // exception is kept and logged only if ParseKeyGesture then also fails to
                    // produce a gesture.
                    keyGesture = keyGestureConverter.ConvertFrom(keyboardShortcut) as KeyGesture;
                }
                catch (Exception ex)
                {
                    convertException = ex;
                }

                if (keyGesture == null)
                {
                    keyGesture = ParseKeyGesture(keyboardShortcut);
                }

                if (keyGesture != null)
                {
                    var binding = new KeyBinding(menuItem.Command, keyGesture)
                    {
                        CommandParameter = menuItem.CommandParameter,
                        CommandTarget = menuItem.CommandTarget
                    };
                    InputBindings.Add(binding);
                    // Registered under its integer code, so a forced key event with the same code
                    // executes this binding directly.
                    _menuAccelerators[AcceleratorForceKeyEvent.KeyGestureToInt(keyGesture)] = binding;

                    // Specific case to switching zoom in/zoom out. OemPlus/OemMinus don't work with firefox tabs.
                    if (keyGesture.Key == Key.OemPlus)
                    {
                        // Duplicate zoom in ++ shortcut keys. (Switch to the plus key)
                        KeyGesture target = new KeyGesture(Key.Add, keyGesture.Modifiers, keyGesture.DisplayString);
                        ModifierKeys modifierKeys = keyGesture.Modifiers;
                        // Adds Shift to whatever modifiers the menu gesture had; if Shift was
                        // already present, the result is unchanged.
                        modifierKeys |= ModifierKeys.Shift;
                        KeyGesture normalPlus = new KeyGesture(Key.OemPlus, modifierKeys, keyGesture.DisplayString);
                        
                        this.InputBindings.Add(new KeyBinding(menuItem.Command, target)
                        {
                            CommandParameter = menuItem.CommandParameter,
                            CommandTarget = menuItem.CommandTarget
                        });

                        //  Also add ctrl + shift + plus key
                        this.InputBindings.Add(new KeyBinding(menuItem.Command, normalPlus)
                        {
                            CommandParameter = menuItem.CommandParameter,
                            CommandTarget = menuItem.CommandTarget
                        });
                    }

                    // A minus gesture also gets a keypad Subtract binding with the same modifiers,
                    // for example Ctrl+OemMinus and Ctrl+Subtract.
                    if (keyGesture.Key == Key.OemMinus)
                    {
                        // Duplicate zoom out -- ++ shortcut keys. (Switch to the minus key)
                        KeyGesture target = new KeyGesture(Key.Subtract, keyGesture.Modifiers, keyGesture.DisplayString);
                        this.InputBindings.Add(new KeyBinding(menuItem.Command, target)
                        {
                            CommandParameter = menuItem.CommandParameter,
                            CommandTarget = menuItem.CommandTarget
                        });
                    }
                }
                else if (convertException != null)
                {
                    _logger.Error(convertException, "Failed to convert {0} to key gesture", keyboardShortcut);
                }
                else
                {
                    _logger.Error("Failed to convert {0} to key gesture", keyboardShortcut);
                }
            }
        }

        /// <summary>
        /// Takes the string version of the keyboard shortcut and parse it into the appropriate <see cref="KeyGesture"/> value.
        /// </summary>
        /// <param name="keyboardShortcut">The keyboard shortcut text eg: <code>ctrl+p</code></param>
        /// <seealso cref="KeyGesture"/>
        public static KeyGesture ParseKeyGesture(string keyboardShortcut)
        {
            KeyGesture returnValue = null;
            const string fullKeyPlus = "+" + nameof(Key.OemPlus);  // The string used in the Path.ParseKeyGesture to denote "+" or "="

            if (!string.IsNullOrWhiteSpace(keyboardShortcut))
            {
                keyboardShortcut = keyboardShortcut.Replace("++", fullKeyPlus);
                // Splitting on "+" with empty entries removed means "Ctrl+ +P" and "Ctrl+P" give
                // the same parts.
                var keys = keyboardShortcut.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, "+");

                // The key is tried first as an exact Key enum name (for example "F5" or
                // "OemPlus"), then as a punctuation symbol.
                if (Enum.TryParse(keys.LastOrDefault(), out Key key)
                || MainWindow.IsOemKey(keys.LastOrDefault(), out key))
                {
                    ModifierKeys modifierKeys = ModifierKeys.None;

                    // Every part except the last is treated as a modifier and OR-ed into the
                    // result.
                    foreach (string modifier in keys.Take(keys.Count() - 1)) // This part handles Ctrl+Shift+Alt, etc.
                    {
                        ModifierKeys modifierKey = ModifierKeys.None;

                        // Exact enum names such as "Control" or "Shift" are parsed directly;
                        // otherwise the upper-cased aliases CTRL, ALT, SHIFT and WINDOWS are
                        // accepted. Any other word leaves ModifierKeys.None and adds nothing.
                        if (!Enum.TryParse(modifier, out modifierKey))
                        {
                            switch (modifier.ToUpper())
                            {
                                case "CTRL":
                                    modifierKey = ModifierKeys.Control;
                                    break;
                                case "ALT":
                                    modifierKey = ModifierKeys.Alt;
                                    break;
                                case "SHIFT":
                                    modifierKey = ModifierKeys.Shift;
                                    break;
                                case "WINDOWS":
                                    modifierKey = ModifierKeys.Windows;
                                    break;
                                default:
                                    break;
                            }
                        }

                        modifierKeys = modifierKeys | modifierKey;
                    }

                    returnValue = new KeyGesture(key, modifierKeys);
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Handles the <see cref="Key"/> that are not valid for the <see cref="Enum.TryParse{TEnum}(string, out TEnum)"/>.
        /// </summary>
        /// <param name="value">The value to be parsed to find a valid <see cref="Key"/> enumeration value.</param>
        /// <param name="key">The <see cref="Key"/> value representation.</param>
        public static bool IsOemKey(string value, out Key key)
        {
            bool returnValue = true;
            key = Key.None;

            switch (value.Trim()) // Trimmed, as in some cases there might be spaces in during in between (eg Ctrl+-)
            {
                case "-":
                    key = Key.OemMinus;
                    break;
                case "+":
                    key = Key.OemPlus;
                    break;
                case "\\":
                    key = Key.Oem102;
                    break;
                case ",":
                    key = Key.OemComma;
                    break;
                case "[":
                    key = Key.Oem4;
                    break;
                case "]":
                    key = Key.Oem6;
                    break;
                case ".":
                    key = Key.OemPeriod;
                    break;
                case "|":
                    key = Key.Oem5;
                    break;
                case "?":
                    key = Key.Oem2;
                    break;
                case "\"":
                    key = Key.Oem7;
                    break;
                case ";":
                    key = Key.Oem1;
                    break;
                case "~":
                    key = Key.OemTilde;
                    break;
                default:
                    returnValue = false;
                    break;
            }

            return returnValue;
        }

        #endregion  Keyboard command routing

        /// <summary>
        /// Forcing layout first makes HasOverflowItems reflect the changed item list before the
        /// arrow visibility is recomputed.
        /// </summary>
        private void ToolbarItemList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            theToolbarCarosel.UpdateLayout();
            RefreshCarouselScrollersStates(theToolbarCarosel);
        }

        /// <summary>
        /// Null if the DataContext is ever replaced with something other than MainWindowViewModel.
        /// </summary>
        public MainWindowViewModel Model
        {
            get { return this.DataContext as MainWindowViewModel; }
        }

        private ICommand SwitchWindowCommand { get; set; }

        /// <summary>
        /// The window handle exists from this point, which is why HookWndProc runs here. The
        /// startup and launch metrics and the report tasks are started before the base call.
        /// Setting _mainWindowHooked and calling Retry lets a background URL that arrived earlier
        /// be applied now.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            CrashRateTracker.Instance.StartupEvent();

            Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.AppLaunchEvent.ToString());

            CommandHandler.Instance.RunReportS4UTasks();

            base.OnSourceInitialized(e);
            ((MainWindowViewModel)this.DataContext).HookWndProc.Execute(this);
            _mainWindowHooked = true;
            backgroundBinding.Retry();
        }

        /// <summary>
        /// Adds the window to the MDI canvas, moves it only when commandData is given, and always
        /// activates it, so the new child comes to the front and gets focus.
        /// </summary>
        public void DisplayInMdi( Window win, CommandData commandData = null )
        {
            mdiCanvas.AddChild(win, false);
            if (null != commandData)
            {
                mdiCanvas.Move(win, commandData, false, false);
            }
            mdiCanvas.Activate( win );
        }

        private void urlInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (!string.IsNullOrWhiteSpace(((QuavaVex.Controls.AutoCompleteUrlBar)sender).Text))
                {
                    bool isCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    if (isCtrlDown)
                    {
                        ((QuavaVex.Controls.AutoCompleteUrlBar)sender).Text = ("http://" + ((QuavaVex.Controls.AutoCompleteUrlBar)sender).Text + ".com");
                    }
                }

                Model.FieldEnterKey.Execute(((QuavaVex.Controls.AutoCompleteUrlBar)sender).Tag);
            }
        }

        /// <summary>
        /// Enter runs the same FieldEnterKey command as the URL bar, passing this control's Tag to
        /// tell the fields apart.
        /// </summary>
        private void searchInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Model.FieldEnterKey.Execute(((Control)sender).Tag);
            }
        }

        /// <summary>
        /// Shared by both toolbars. The template's overflow grid is hidden and the main border's
        /// margin is removed, so the toolbar uses the full width of its column. Templates without
        /// these parts are left as they are.
        /// </summary>
        private void Toolbar_Loaded(object sender, EventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;

            // Move the arrows and border around like we want
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (null != overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (null != mainPanelBorder)
            {
                mainPanelBorder.Margin = new Thickness();
            }
        }

        private void theToolbarCarosel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshCarouselScrollersStates(sender);
        }

        /// <summary>
        /// Shows both scroll arrows only when the carousel has items that do not fit, and hides
        /// both otherwise. While the toolbar is not visible the arrows are left unchanged, because
        /// overflow is not measured then.
        /// </summary>
        private void RefreshCarouselScrollersStates(object sender)
        {
            ToolBar toolBar = sender as ToolBar;
            if (null != toolBar && toolBar.IsVisible)
            {
                if (toolBar.HasOverflowItems)
                {
                    this.Button_Left.Visibility = Visibility.Visible;
                    this.Button_Right.Visibility = Visibility.Visible;
                }
                else
                {
                    this.Button_Left.Visibility = Visibility.Collapsed;
                    this.Button_Right.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shows the background page in a browser window that is created on the first call and
        /// reused on later ones. Trailing spaces, tabs and line breaks are stripped (for example
        /// "page\r\n" becomes "page"). Null or empty input, or a call made before both readiness
        /// flags are set, does nothing.
        /// </summary>
        void SetBackground(string url)
        {
            //  Get rid of trailing whitespace
            if (url != null)
            {
                url = url.TrimEnd(new char[] { ' ', '\r', '\n', '\t' });
            }

            if (_mdiReady && _mainWindowHooked && null != url && 0 < url.Length)
            {
                Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // False while _backgroundBrowser is still null, which leads to creation; once the
                // instance exists, later calls only change its URL.
                bool alreadyExists = this._backgroundBrowser is QuavaVex.Util.IBrowserControlContainer;
                if (!alreadyExists)
                {
                    // Created by type name through reflection; if that type is missing, the result
                    // is null and the block below is skipped.
                    _backgroundBrowser = (Window)asm.CreateInstance("QuavaVex.Views.BackgroundBrowser");
                }

                if (null != _backgroundBrowser)
                {
                    QuavaVex.Util.IBrowserControlContainer container = _backgroundBrowser as QuavaVex.Util.IBrowserControlContainer;
                    if (null != container)
                    {
                        container.SetUrl(url);
                    }
                    if (!alreadyExists)
                    {
                        // Added to the canvas only when it has just been created, so repeated
                        // background changes never add a second child; the true argument marks it
                        // differently from normal children added in DisplayInMdi.
                        mdiCanvas.AddChild(_backgroundBrowser, true);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the canvas ready and retries the background, which may have arrived before the
        /// canvas loaded.
        /// </summary>
        private void mdiCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            PerformanceTracker.Instance.TrackEvent("MdiLoaded");
            _mdiReady = true;
            backgroundBinding.Retry();
        }

        /// <summary>
        /// Detaches the MDI manager from WindowManager, then saves the last Normal or Maximized
        /// position, if one was recorded, under WindowName.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            WindowManager.Instance.MdiManager = null;
            if (lastValidPosition != null)
            {
                lastValidPosition.SaveWindowPosition(MainWindow.WindowName, false);
            }
        }
        /// <summary>
        /// XamlWriter.Save records current property values, so bindings and event handlers are not
        /// carried into the text.
        /// </summary>
        public string ToolbarToXaml()
        {
            return System.Windows.Markup.XamlWriter.Save(LoadableToolbar);
        }
        /// <summary>
        /// WindowManager.FromXaml builds the new element and puts it in place of LoadableToolbar;
        /// true means an element was produced.
        /// </summary>
        public bool ToolbarFromXaml(string xamlStr)
        {
            UIElement newui = WindowManager.Instance.FromXaml(LoadableToolbar, xamlStr);
            return (null != newui);
        }
        public string MenuToXaml()
        {
            return System.Windows.Markup.XamlWriter.Save(FullMenuBar);
        }
        /// <summary>
        /// Same replacement as ToolbarFromXaml, applied to the menu bar.
        /// </summary>
        public bool MenuFromXaml(string xamlStr)
        {
            UIElement newui = WindowManager.Instance.FromXaml(FullMenuBar, xamlStr);
   
            return (null != newui);
        }
        /// <summary>
        /// Debug action that replaces the whole menu with a fixed layout. Its items use MenuCommand
        /// with either JSON or plain-text parameters, and the last two items test empty and
        /// unrecognised parameters.
        /// </summary>
        private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuFromXaml(@"<Menu Name=""FullMenuBar"" VerticalAlignment=""Top"" Grid.Row=""0"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
  <MenuItem Header=""A"">
  </MenuItem>
  <MenuItem Header=""B"">
  </MenuItem>
  <MenuItem Header=""C"">
  </MenuItem>
  <MenuItem Header=""File"">
    <MenuItem Header=""Sign On""  Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""form"":""QuavaVex.Views.SignOn""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <MenuItem Header=""Read Mail"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""mailbox""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <MenuItem Header=""Show Browser"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""browse""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <MenuItem Header=""New Browser"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""browse"",""forceNewWindow"":true}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <Separator />
    <MenuItem Header=""Choose Picture"" Command=""{Binding ChooseBackgroundCommand}"" />
    <Separator />
    <MenuItem Header=""Exit"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""exit""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
  </MenuItem>
  <MenuItem Header=""Debug"">
    <MenuItem Header=""Edit FeatureFlags"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""form"":""QuavaVex.EditFeatureFlags""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <Separator />
    <MenuItem Header=""Show Token"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""form"":""QuavaVex.TokenDisplay""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <MenuItem Header=""Show Test"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""form"":""QuavaVex.MailTest""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <Separator />
    <MenuItem Header=""Debug Sign On"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""toggleDevTools"",""form"":""QuavaVex.Views.SignOn""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <MenuItem Header=""Debug Browser"" Command=""{Binding MenuCommand}"">
        <MenuItem.CommandParameter>
            <![CDATA[{""command"":""toggleDevTools"",""form"":""QuavaVex.Views.BrowserWindow""}]]>
        </MenuItem.CommandParameter>
    </MenuItem>
    <Separator />
    <MenuItem Header=""No Click Tag"" Command=""{Binding MenuCommand}"" CommandParameter="""" />
    <MenuItem Header=""Unknown Click Tag Command"" Command=""{Binding MenuCommand}"" CommandParameter=""badCommand"" />
  </MenuItem>
</Menu>
");
        }
        /// <summary>
        /// Round-trips the toolbar through XAML as a debug check. The lazy pattern rewrites every
        /// ToolbarResources image path up to its first ".png" to the print icon before the text is
        /// loaded back.
        /// </summary>
        private void ReplaceToolbarItem_Click(object sender, RoutedEventArgs e)
        {
            string toolbarXml = ToolbarToXaml();
            Regex r = new Regex(@"ToolbarResources.*?\.png", RegexOptions.Multiline);
            toolbarXml = r.Replace(toolbarXml, "MailResources/print.png");
            ToolbarFromXaml(toolbarXml);
        }
        /// <summary>
        /// Debug action that adds a fixed user-generated entry to the carousel through
        /// ToolbarHandler.
        /// </summary>
        private void AddDalradexToCarousel_Click(object sender, RoutedEventArgs e)
        {
            ToolbarHandler.Instance.AddItemToCarousel(
                "http://www.carrier.example/",
                "pack://application:,,,/QuavaVex;component/ToolbarResources/Dalradex.png",
                "Dalradex",
                true, 
                ToolbarItemData.ItemSources.UserGenerated);
        }
        /// <summary>
        /// Walks the carousel by position. Every item whose TargetURL contains "dalradex"
        /// (case-sensitive) gets a new target, icon and label, and the view is refreshed after each
        /// match.
        /// </summary>
        private void RedirectDalradex_Click(object sender, RoutedEventArgs e)
        {
            for( int i = 0; i < ToolbarHandler.Instance.CarouselItemCount(); ++i )
            {
                var toolbarItem = ToolbarHandler.Instance.GetCarouselItemAtPosition(i);
                if (toolbarItem != null && toolbarItem.TargetURL.Contains("dalradex") )
                {
                    toolbarItem.TargetURL = "http://www.portal.example/";
                    toolbarItem.IconSource = "http://www.portal.example/favicon.ico";
                    toolbarItem.Label = "LANRAVEX";
                    ToolbarHandler.Instance.RefreshAttachedView();
                }
            }
        }
        /// <summary>
        /// Shifts the carousel one way and then refreshes, since the shift alone does not update
        /// the bound view.
        /// </summary>
        private void Button_Right_Click(object sender, RoutedEventArgs e)
        {
            ToolbarHandler.Instance.CarouselShiftRight();
            ToolbarHandler.Instance.RefreshAttachedView();
        }

        private void Button_Left_Click(object sender, RoutedEventArgs e)
        {
            ToolbarHandler.Instance.CarouselShiftLeft();
            ToolbarHandler.Instance.RefreshAttachedView();
        }

        private void Carousel_Button_Click(object sender, RoutedEventArgs e)
        {
            string commandParmJson = (sender as Button)?.CommandParameter?.ToString();
            if (null != commandParmJson)
            {
                if (commandParmJson.ToLower().Contains("{\"command\":\""))
                {
                    CommandHandler.Instance.HandleCommand(commandParmJson);
                }
                else
                {
                    CommandData command = new CommandData();
                    command.target = "_blank";
                    command.url = commandParmJson;
                    CommandHandler.Instance.HandleCommand(command);
                }
            }
        }
        
        /// <summary>
        /// Keyboard activation always treats the parameter as a plain URL and opens it with target
        /// "_blank"; unlike the click handler it does not check for JSON commands.
        /// </summary>
        private void Carousel_KeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Space == e.Key || Key.Return == e.Key || Key.Return == e.Key)
            {
                CommandData command = new CommandData();
                command.target = "_blank";
                command.url = (sender as System.Windows.Controls.Button).CommandParameter.ToString();
                CommandHandler.Instance.HandleCommand(command);
            }
        }

        private int GetCarouselItemCount()
        {
            return theToolbarCarosel.Items.Count;
        }

        /// <summary>
        /// A broken icon is swapped for the default icon, so the button never shows a blank image.
        /// </summary>
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            ((Image)sender).Source = new BitmapImage(new Uri(FavIconHandler.DefaultIconPath));
        }

        /// <summary>
        /// Any selection change while the dropdown is open counts; the navigation itself waits for
        /// DropDownClosed.
        /// </summary>
        private void urlInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                _changedWhileComboDropOpen = true;
            }
        }

        private void urlInput_DropDownOpened(object sender, EventArgs e)
        {
            _changedWhileComboDropOpen = false;
        }

        /// <summary>
        /// Navigates to the selected history entry's URL only if the selection changed while the
        /// list was open. Opening and closing without a choice does nothing, and the flag is
        /// cleared either way.
        /// </summary>
        private void urlInput_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            HistoryData selectedItem = comboBox.SelectedItem as HistoryData;
            if (_changedWhileComboDropOpen && selectedItem != null)
            {
                CommandHandler.Instance.HandleCommand(new CommandData(selectedItem.Url));
            }
            _changedWhileComboDropOpen = false;
        }

        /// <summary>
        /// Positions are read only in Normal or Maximized state, and only ones with valid bounds
        /// replace lastValidPosition, so minimized or off-screen values never reach the saved start
        /// position.
        /// </summary>
        private void RefreshWindowPositionAndSize()
        {
            if (WindowState.Normal == this.WindowState || WindowState.Maximized == this.WindowState)
            {
                WindowPosition currentPosition = WindowManager.Instance.GetWindowPosition(this);
                if (currentPosition != null && currentPosition.HasValidBound)
                {
                    lastValidPosition = currentPosition;
                }
            }
        }

        /// <summary>
        /// Closing is always cancelled. The first request is turned into the "exit" command, and
        /// later requests while CommandHandler.AppIsClosing is true do nothing further.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            if (!CommandHandler.Instance.AppIsClosing)
            {
                CommandHandler.Instance.HandleCommand("exit");
            }
        }

        /// <summary>
        /// Shows the link cursor only for favorite data and refuses anything else. The event is not
        /// marked handled.
        /// </summary>
        private void Favorites_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.HasFavoriteDropData())
            {
                e.Effects = DragDropEffects.Link;
            }
        }

        /// <summary>
        /// Finds a carousel item's ID from a context-menu click. The MenuItem's CommandParameter is
        /// bound to its ContextMenu, whose PlacementTarget is the carousel button, whose Tag holds
        /// the item ID. It returns -1 if any step is missing, and every caller treats -1 as "do
        /// nothing".
        /// </summary>
        private int GetToolbarIDFromObjectForContextMenu(object sender)
        {
            int toolbarID = -1;
            MenuItem mi = sender as MenuItem;
            if (null != mi)
            {
                ContextMenu cm = mi.CommandParameter as ContextMenu;
                if (null != cm)
                {
                    Button btn = cm.PlacementTarget as Button;
                    if (null != btn)
                    {
                        toolbarID = int.Parse(btn.Tag.ToString());
                    }
                }
            }
            return toolbarID;
        }

        /// <summary>
        /// Adds each dropped favorite as a bookmark, passing an empty string as the first argument.
        /// The adds run one after another, and a failed add with a message is logged without
        /// stopping the rest.
        /// </summary>
        private async void Favorites_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.HasFavoriteDropData())
            {
                var favList = e.Data.GetFavoriteDropData();
                if (null != favList)
                {
                    foreach (Models.DropData.Favorite favItem in favList)
                    {
                        var result = await QuavaVex.Util.Favorites.v2.FavoritesHandlerV2.Instance.Add(String.Empty, Enums.FavoriteAssetType.Bookmark, favItem.Title, favItem.Url);
                        if (!result.Success && !String.IsNullOrWhiteSpace(result.Message))
                        {
                            _logger.Error(result.Message);
                        }
                    }
                }
                else
                {
                    string type = "UNKNOWN TYPE";
                    var dropData = e.Data.GetFavoriteDropData();
                    if (null != dropData)
                    {
                        type = dropData.GetType().ToString();
                    }
                    _logger.Error($"Failure to get the dragged fav items. Dragged data is of type {type}");
                }
            }
        }

        /// <summary>
        /// Accepts favorite data as a link and marks the event handled so it does not bubble
        /// further.
        /// </summary>
        private void theToolbar_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.HasFavoriteDropData())
            {
                e.Effects = DragDropEffects.Link;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Drops on the fixed toolbar only raise the "comingSoon" command; nothing is added.
        /// </summary>
        private void theToolbar_Drop(object sender, DragEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("comingSoon");
        }

        /// <summary>
        /// Same rule as the fixed toolbar. Handling it here stops the surrounding StackPanel's
        /// DragOver from also running.
        /// </summary>
        private void theToolbarCarosel_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.HasFavoriteDropData())
            {
                e.Effects = DragDropEffects.Link;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Adds each dropped favorite to the carousel. The icon is downloaded when DownloadFavIcon
        /// is set, used as-is when it is already a pack URI, and otherwise built by FavIconHandler.
        /// When insertBeforeId is given, every new item is moved before that same item, which keeps
        /// the dropped order: dropping A then B before T gives A, B, T.
        /// </summary>
        private async System.Threading.Tasks.Task DropItemInCarousel(DragEventArgs dragEventArgs, int insertBeforeId = -1)
        {
            var favList = dragEventArgs.Data.GetFavoriteDropData();
            if (null != favList)
            {
                string dragSource = null;
                StringBuilder droppedIds = new StringBuilder();
                // Counts down to zero on the last item, so the flag passed to AddItemToCarousel is
                // true only for the final favorite of a drop; two items give false then true.
                int favoriteCountDown = favList.Count();
                foreach (Models.DropData.Favorite favItem in favList)
                {
                    --favoriteCountDown; // Decrement counter to find the last item
                    // The last non-empty DragSource wins, and source IDs are joined with ", " (for
                    // example "3, 7") for the single metric sent after the loop.
                    if (!string.IsNullOrEmpty(favItem.DragSource))
                    {
                        dragSource = favItem.DragSource;
                    }
                    if (!string.IsNullOrEmpty(favItem.SourceId))
                    {
                        if (0 < droppedIds.Length) { droppedIds.Append(", "); }
                        droppedIds.Append(favItem.SourceId);
                    }
                    if (null != favItem)
                    {
                        string favIconUrl = null;

                        if (favItem.DownloadFavIcon) // Flag when site has link
                        {
                            favIconUrl = await FavIconHandler.Instance.MakeToolbarIconFromUrlAsync(favItem.FavoriteIcon);
                        }
                        else if (null != favItem.FavoriteIcon && favItem.FavoriteIcon.Contains("pack://")) // Uses pack when default (can be missing)
                            favIconUrl = favItem.FavoriteIcon;
                        else
                        {
                            favIconUrl = FavIconHandler.Instance.MakeToolbarIcon(favItem.FavoriteIcon);
                        }

                        int newToolbarID = ToolbarHandler.Instance.AddItemToCarousel(
                                favItem.Url,
                                favIconUrl,
                                favItem.Title,
                                true,
                                ToolbarItemData.ItemSources.UserGenerated,
                                Models.Database.Instance.OpenUserContext(null, true),
                                favItem.FavIconUrl,
                                favoriteCountDown == 0, // Only run once for all the item
                                favItem.IsAaf
                            );

                        // Without a target ID the new item stays where AddItemToCarousel placed
                        // it.
                        if (-1 != insertBeforeId)
                        {
                            ToolbarHandler.Instance.MoveToolbarItemBefore(newToolbarID, insertBeforeId);
                        }
                    }
                }
                // The metric is sent only when both a drag source and at least one source ID were
                // found.
                if (!String.IsNullOrEmpty(dragSource) && 0 < droppedIds.Length)
                {
                    var toolbarMetricsParams = new Dictionary<string, string>() { { "c_str1", droppedIds.ToString() } };
                    Models.Metrics.Instance.TrackAction(dragSource, "dropOntoCarousel", toolbarMetricsParams);
                }
            }
            else
            {
                string type = "UNKNOWN TYPE";
                var dropData = dragEventArgs.Data.GetFavoriteDropData();
                if (null != dropData)
                {
                    type = dropData.GetType().ToString();
                }
                _logger.Error($"Failure to get the dragged fav items. Dragged data is of type {type}");
            }
        }

        /// <summary>
        /// Finds the carousel button under the drop point by walking up the visual tree from the
        /// hit element; its Tag, bound to the item ID, becomes the insert-before target. A drop
        /// that hits no button leaves -1, which keeps AddItemToCarousel's placement. Marking the
        /// event handled first stops the StackPanel's drop handler from adding the same favorites
        /// again.
        /// </summary>
        private void theToolbarCarosel_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;

            int insertBeforeId = -1;
            var dropPoint = e.GetPosition(theToolbarCarosel);
            var hit = VisualTreeHelper.HitTest(theToolbarCarosel, dropPoint);

            DependencyObject src = hit.VisualHit;

            while (null != src)
            {
                var button = src as Button;
                if (null != button)
                {
                    insertBeforeId = (int)button.Tag;
                    break;
                }
                src = VisualTreeHelper.GetParent(src);
            }

            // The returned Task is not awaited, so the handler returns before the async adds
            // finish.
            DropItemInCarousel(e, insertBeforeId);
        }

        private void RightOfTheToolbarCarosel_DragOver(object sender, DragEventArgs e)
        {
            // this just repeats theToolbarCarosel_DragOver
            theToolbarCarosel_DragOver(sender, e);
        }

        /// <summary>
        /// Drops in the empty area to the right of the carousel add items without a target ID.
        /// </summary>
        private void RightOfTheToolbarCarosel_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            DropItemInCarousel(e);
        }

        /// <summary>
        /// Removes the item whose ID is found from the clicked menu entry; -1 means the menu was
        /// not attached to a carousel button.
        /// </summary>
        private void CarouselRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                ToolbarHandler.Instance.RemoveItemFromCarousel(id);
            }
        }

        /// <summary>
        /// Sends the item to the "selectIcon" command as its context object, then refreshes the
        /// carousel view.
        /// </summary>
        private void CarouselEditItem_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                var targetItem = ToolbarHandler.Instance.GetCarouselItemWithID(id);
                CommandData cmdData = new CommandData() { command = "selectIcon", ContextObject = targetItem };
                CommandHandler.Instance.HandleCommand(cmdData);
                ToolbarHandler.Instance.RefreshAttachedView();
            }
        }

        /// <summary>
        /// Moves the item one place left; the move to the right below uses an offset of +1.
        /// </summary>
        private void CarouselMoveLeft_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                ToolbarHandler.Instance.MoveToolbarItem(id, -1);
            }
        }

        private void CarouselMoveRight_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                ToolbarHandler.Instance.MoveToolbarItem(id, 1);
            }
        }

        /// <summary>
        /// The offset is the full MAX_CAROUSEL_ITEMS, negative here for the first slot and positive
        /// for the last.
        /// </summary>
        private void CarouselMoveToFirst_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                ToolbarHandler.Instance.MoveToolbarItem(id, -1 * ToolbarHandler.MAX_CAROUSEL_ITEMS);
            }
        }

        private void CarouselMoveToLast_Click(object sender, RoutedEventArgs e)
        {
            int id = GetToolbarIDFromObjectForContextMenu(sender);
            if (-1 != id)
            {
                ToolbarHandler.Instance.MoveToolbarItem(id, ToolbarHandler.MAX_CAROUSEL_ITEMS);
            }
        }

        /// <summary>
        /// Placeholder action that only raises "comingSoon".
        /// </summary>
        private void CarouselAddAnIcon_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("comingSoon");
        }

        /// <summary>
        /// Enables every entry of a carousel button's context menu only while the active account is
        /// signed in, and disables them all otherwise. The check runs each time the menu opens, so
        /// sign-in changes apply on the next opening.
        /// </summary>
        private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement target = sender as FrameworkElement;
            if (target == null) return;

            ContextMenu cm = target.ContextMenu;
            if (cm == null) return;

            // Each menu entry is cast to Control; MenuItem and Separator both derive from Control.
            foreach (Control item in cm.Items)
            {
                if (!UserAccount.Active.IsSignedIn)
                {
                    item.IsEnabled = false;
                }
                else
                {
                    item.IsEnabled = true;
                }
            }
        }

        #region Your Address book and contacts

        /// <summary>
        /// This method adds the trusted sender
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void addTrustedSender_Click(object sender, RoutedEventArgs e)
        {
            // the following is to test calling the addTrustedSender
            EM.Instance.AddTrustedSenderAsync("trusted.sender@example.com", new AddresBookCallbackHandler(
                    (bool success, string err) =>
                    {
                        return;
                    }
                ));
        }

        /// <summary>
        /// Debug counterpart of addTrustedSender_Click, with the same fixed address and an ignored
        /// result.
        /// </summary>
        private void removeTrustedSender_Click(object sender, RoutedEventArgs e)
        {
            // the following is to test calling the removeTrustedSender
            EM.Instance.RemoveTrustedSenderAsync("trusted.sender@example.com", new AddresBookCallbackHandler(
                    (bool success, string err) =>
                    {
                        return;
                    }
                ));
        }

        /// <summary>
        /// This event handler handles the callbacks from AddTrustedSender, RemoveTrustedSender, Remove Contact
        /// </summary>
        /// <param name="success"></param>
        /// <param name="errorMessage"></param>
        private void OnAddressActionComplete(bool success, string errorMessage)
        {
        }

        /// <summary>
        /// This event handler handles the callback from GetContact api
        /// </summary>
        /// <param name="success"></param>
        /// <param name="errorMessage"></param>
        /// <param name="payload"></param>
        private void OnGetContactCallback(bool success, string errorMessage, IContact payload)
        {
        }
        #endregion Your Address book and contacts


        /// <summary>
        /// For testing.
        /// Default language
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageDefault_Click(object sender, RoutedEventArgs e)
        {
            // Each language entry only sets UpdateHandler.Cobrand, then ShowLanguageChangeWarning
            // resets the published toolbar.
            UpdateHandler.Cobrand = "";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// German language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageGerman_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the default entry, with its own Cobrand value.
            UpdateHandler.Cobrand = "de-de";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Compuserve language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageCompuserve_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.Cobrand = "en-us-cs";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Yahoo language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageYahoo_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.Cobrand = "en-us-yo";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Desktop Gold language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageDesktopGold_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.Cobrand = "en-us-dg";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// UK language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageUK_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.Cobrand = "en-gb";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Canada language, Channel, and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchLanguageCanada_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.Cobrand = "en-ca";
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Alpha Channel and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchChannelAlpha_Click(object sender, RoutedEventArgs e)
        {
            // Channel changes go through CommandHandler commands rather than Cobrand, followed by
            // the same warning and toolbar reset.
            CommandHandler.Instance.HandleCommand("SetReleaseAlpha");
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// Beta Channel and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchChannelBeta_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("SetReleaseBeta");
            ShowLanguageChangeWarning();
        }

        /// <summary>
        /// For testing.
        /// GM Channel and Brand.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchChannelGM_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("SetReleaseGM");
            ShowLanguageChangeWarning();
        }

        /// <summary>
        ///  This will reset the published toolbar in case this has a value
        /// </summary>
        private void ShowLanguageChangeWarning()
        {
            // The message box blocks until dismissed; only after that is the published toolbar
            // reset with both flags true.
            MessageBox.Show("Note: Changing these parameters requires a restart of the app to fully take effect");
            ToolbarHandler.Instance.ResetPublishedToolbar(true, true);
        }

        /// <summary>
        /// Mutex.LANRAVEX_App Menu/Toolbar.
        /// Toggles locking the global mutex "_LANRAVEX_AppMutex"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Mutex_LANRAVEX_App_Click(object sender, RoutedEventArgs e)
        {
            // The checkable menu item flips IsChecked before Click runs, so false here means the
            // user has just unchecked it and the held mutex should be released.
            MenuItem menuItem = (MenuItem)sender;

            if (false == (bool)menuItem.IsChecked)
            {
                // We want to release the mutex.
                try
                {
                    // ReleaseMutex must run on the thread that owns the mutex; these clicks run on
                    // the UI thread that created it. Any exception is swallowed, so a failed
                    // release leaves the item unchecked.
                    _lanravex_app_Mutex.ReleaseMutex();
                    _lanravex_app_Mutex = null;
                    menuItem.IsChecked = false;
                }
                catch (Exception) { }
            }
            else
            {
                // We want to lock down the mutex.
                try
                {
                    bool result = false;
                    // The "Global\" prefix places the mutex in the machine-wide namespace, so it
                    // is visible to processes in other sessions. Asking for initial ownership
                    // succeeds only when this call creates the mutex, which result reports.
                    _lanravex_app_Mutex = new System.Threading.Mutex(true, @"Global\_LANRAVEX_AppMutex", out result);
                    if (true == result)
                        menuItem.IsChecked = true;
                    else
                    {
                        _lanravex_app_Mutex.Dispose();
                        _lanravex_app_Mutex = null;
                        menuItem.IsChecked = false;
                        MessageBox.Show("Mutex is already locked.");
                    }
                }
                catch (System.Threading.AbandonedMutexException) { }
            }
        }

        /// <summary>
        /// Mutex.LANRAVEX_Inst Menu/Toolbar.
        /// Toggles locking the global mutex "LANRAVEXInst"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Mutex_LANRAVEX_Inst_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle pattern as Mutex_LANRAVEX_App_Click, applied to the static installer
            // mutex field.
            MenuItem menuItem = (MenuItem)sender;

            if( false == (bool)menuItem.IsChecked )
            {
                // We want to release the mutex.
                try
                {
                    _lanravex_inst_Mutex.ReleaseMutex();
                    _lanravex_inst_Mutex = null;
                    menuItem.IsChecked = false;
                }
                catch (Exception) { }
            }
            else
            {
                // We want to lock down the mutex.
                try
                {
                    bool result = false;
                    _lanravex_inst_Mutex = new System.Threading.Mutex(true, "Global\\LANRAVEXInst", out result);
                    if (true == result)
                        menuItem.IsChecked = true;
                    else
                    {
                        _lanravex_inst_Mutex.Dispose();
                        _lanravex_inst_Mutex = null;
                        menuItem.IsChecked = false;
                        MessageBox.Show("Mutex is already locked.");
                    }
                }
                catch (System.Threading.AbandonedMutexException) { }
            }
        }


        /// <summary>
        /// Mutex.LANRAVEX_Uninst Menu/Toolbar.
        /// Toggles locking the global mutex "LANRAVEXUninst"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Mutex_LANRAVEX_Uninst_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle pattern, for the static uninstaller mutex field.
            MenuItem menuItem = (MenuItem)sender;

            if (false == (bool)menuItem.IsChecked)
            {
                // We want to release the mutex.
                try
                {
                    _lanravex_uninst_Mutex.ReleaseMutex();
                    _lanravex_uninst_Mutex = null;
                    menuItem.IsChecked = false;
                }
                catch (Exception) { }
            }
            else
            {
                // We want to lock down the mutex.
                try
                {
                    bool result = false;
                    _lanravex_uninst_Mutex = new System.Threading.Mutex(true, "Global\\LANRAVEXUninst", out result);
                    if (true == result)
                        menuItem.IsChecked = true;
                    else
                    {
                        _lanravex_uninst_Mutex.Dispose();
                        _lanravex_uninst_Mutex = null;
                        menuItem.IsChecked = false;
                        MessageBox.Show("Mutex is already locked.");
                    }
                }
                catch (System.Threading.AbandonedMutexException) { }
            }
        }

        /// <summary>
        /// Mutex.WAOL_ShuttingDown Menu/Toolbar.
        /// Toggles locking the global mutex "WaolShuttingdownMutex"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Mutex_WAOL_ShuttingDown_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle pattern, for the static shutting-down mutex field.
            MenuItem menuItem = (MenuItem)sender;

            if (false == (bool)menuItem.IsChecked)
            {
                // We want to release the mutex.
                try
                {
                    _lanravex_shutting_down_Mutex.ReleaseMutex();
                    _lanravex_shutting_down_Mutex = null;
                    menuItem.IsChecked = false;
                }
                catch (Exception) { }
            }
            else
            {
                // We want to lock down the mutex.
                try
                {
                    bool result = false;
                    _lanravex_shutting_down_Mutex = new System.Threading.Mutex(true, "Global\\WaolShuttingdownMutex", out result);
                    if (true == result)
                        menuItem.IsChecked = true;
                    else
                    {
                        _lanravex_shutting_down_Mutex.Dispose();
                        _lanravex_shutting_down_Mutex = null;
                        menuItem.IsChecked = false;
                        MessageBox.Show("Mutex is already locked.");
                    }
                }
                catch (System.Threading.AbandonedMutexException) { }
            }
        }

        /// <summary>
        /// This routine will snoop out what windows exist and see if LANRAVEX legacy client is running.
        /// </summary>
        private static bool IsLANRAVEXClientRunning()
        {
            // Walks every top-level window in Z-order, from the desktop's first child through
            // GW_HWNDNEXT, and compares each class name exactly with the two frame class names.
            // The result is true if any window matches, whichever of the two style flags it set.
            bool bRunning = false;
            bool bExtantMinimized = false;
            bool bExtantMaximized = false;

            //  Get the first window in the Z-ordering.
            //  Then check to see if it's a visible or invisible LANRAVEX frame window.

            for (IntPtr hWnd = Win32API.GetWindow(Win32API.GetDesktopWindow(), (uint)Win32API.GW_CHILD);
                hWnd != IntPtr.Zero;
                hWnd = Win32API.GetWindow(hWnd, (uint)Win32API.GW_HWNDNEXT))
            {
                // Now we have to see what type of LANRAVEX class it is.

                StringBuilder szClassName = new StringBuilder(256);
                // Class names are read into a 256-character buffer; a longer name would be cut
                // short and then fail the exact comparison.
                Win32API.GetClassName(hWnd, szClassName, szClassName.Capacity);
                if ((0 == string.Compare(szClassName.ToString(), @"LANRAVEX Frame")) ||
                    (0 == string.Compare(szClassName.ToString(), @"LANRAVEX Frame25")))
                {
                    ulong uStyle = Win32API.GetWindowLong(hWnd, Win32API.GWL_STYLE);
                    if ((0 == (uStyle & Win32API.WS_VISIBLE)))
                        bExtantMaximized = true;
                    else
                        bExtantMinimized = true;
                }
            }

            int state = 0;
            if (bExtantMaximized)
                state = 2;      // Immediate exit
            else if (bExtantMinimized)
                state = 1;      // Delayed exit

            if( 0 == state )
            {
                // Never found a window.  Gone.
                bRunning = false;
            }
            else
            {
                bRunning = true;
            }

            return bRunning;
        }

        /// <summary>
        /// Debug action that reports the result of IsLANRAVEXClientRunning in a message box.
        /// </summary>
        private void Is_WAOL_Running(Object sender, RoutedEventArgs e)
        {
            if(true == IsLANRAVEXClientRunning())
            {
                MessageBox.Show("WAOL is running.");
            }
            else
            {
                MessageBox.Show("No WAOL process running.");
            }
        }

        /// <summary>
        /// Lock_Legacy_Click.
        /// Locks out the client so it cannot launch while testing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lock_Legacy_Click(object sender, RoutedEventArgs e)
        {
            LockLegacy();
        }

        /// <summary>
        /// The message box is inside the using block, so importObj is disposed only after the user
        /// presses OK. Being async void, exceptions from the lock attempt are not returned to the
        /// caller.
        /// </summary>
        private async void LockLegacy()
        {
            using (var importObj = new Models.LegacyImport())
            {
                if (await importObj.LockOutLegacyClientsAsync())
                {
                    MessageBox.Show("Successfully locked out legacy.  Press OK to release.", "Success", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show("Failed to lock out legacy");
                }
            }
        }

        /// <summary>
        /// For testing.
        /// CreateDesktopShorcut Menu/Toolbar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateDesktopShorcut_Click(object sender, RoutedEventArgs e)
        {
            // Shared by the Help entry and the Debug shortcut entry; both simply call
            // UpdateHandler.
            UpdateHandler.CreateShortcuts();
        }

        /// <summary>
        /// For testing.
        /// UpdateDesktopShortcut Menu/Toolbar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateDesktopShortcut_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.UpdateShortcuts();
        }

        /// <summary>
        /// For testing.
        /// Backup the desktop shortcut in the backup locations.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackupShortcut_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.BackupDesktopShortcut();
        }

        /// <summary>
        /// For testing.
        /// DeleteDesktopShortcut Menu/Toolbar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteDesktopShortcut_Click(object sender, RoutedEventArgs e)
        {
            //  Remove the desktop shortcut.
            string filename = System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location);

            // Removes desktop shortcuts for the entry assembly's file name through Squirrel's
            // UpdateManager, which is disposed once the call returns.
            string updateUrl = null;   //  Not really used here.
            using (Squirrel.UpdateManager updateManager = new Squirrel.UpdateManager("", "QuavaVex", updateUrl))
            {
                updateManager.RemoveShortcutsForExecutable(filename, Squirrel.ShortcutLocation.Desktop);
            }
        }

        /// <summary>
        /// For testing.
        /// RunDataUninstaller Menu item.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunDataUninstaller_Click(object sender, RoutedEventArgs e)
        {
            // The uninstall debug entries call UpdateHandler directly, with no confirmation step.
            UpdateHandler.RunUninstallCleaner();
        }

        /// <summary>
        /// AdjustUninstall Menu/Toolbar.
        /// During testing it is convenient to adjust uninstall values before doing a live uninstall.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AdjustUninstall_Click(object sender, RoutedEventArgs e)
        {
            UpdateHandler.AdjustUninstallValues();
        }

        /// <summary>
        /// MDI child focus is tracked in code rather than through XAML, so the canvas is told here
        /// to clear its focused child when the URL bar gets attention. The null check covers events
        /// raised before the canvas exists during startup.
        /// </summary>
        private void urlInput_GotFocusOrMouse(object sender, RoutedEventArgs e)
        {
            //  Since Mdi Canvas visibility is handled WITHOUT XAML -- for speed -- the Mdi 
            //  Canvas does not see these events.  So we must send them explicitly.
            //  So the MDI canvas can take the appropriate action.
            //  Do not rigger when in a menu command, such as edit...find, or if the element is not there yet...during startup.

            if (null != mdiCanvas)
                mdiCanvas.ClearWindowWithFocus();
        }

        /// <summary>
        /// Same as the URL bar handler: focusing the search box clears the canvas's focused child.
        /// </summary>
        private void search_GotFocusOrMouse(object sender, RoutedEventArgs e)
        {
            //  Since Mdi Canvas visibility is handled WITHOUT XAML -- for speed -- the Mdi 
            //  Canvas does not see these events.  So we must send them explicitly.
            //  So the MDI canvas can take the appropriate action.
            //  Do not rigger when in a menu command, such as edit...find, or if the element is not there yet...during startup.

            if( null != mdiCanvas )
                mdiCanvas.ClearWindowWithFocus();
        }

        /// <summary>
        /// Raising CanExecuteChanged makes the menu check SaveCurrentWindowPosition again before it
        /// is shown. The cast requires that command to be a DelegateCommand. The window list is
        /// rebuilt on every opening.
        /// </summary>
        private void WindowsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // This line disables the "Set this Window Position as Start Position" menu
            // when a floating window like Mail That is on top.
            ((DelegateCommand)Model.SaveCurrentWindowPosition).RaiseCanExecuteChanged();

            // Populate window listing too
            PopulateOpenWindowsList();
        }

        private void SwitchWindow(Window window)
        {
            WindowManager.Instance.ActivateWindow(window);
        }

        /// <summary>
        /// Rebuilds the dynamic part of the Window menu. Every item after windowListingSeparator is
        /// removed, counting down from the end so the indexes stay valid. Open MDI windows are then
        /// added sorted by title, with the focused one checked and automation IDs
        /// MenuWindows_Item1, MenuWindows_Item2 and so on. If the separator is missing, nothing is
        /// removed.
        /// </summary>
        private void PopulateOpenWindowsList()
        {
            int startIndex = WindowsMenu.Items.IndexOf(windowListingSeparator);
            if (startIndex >= 0)
            {
                for (int i = WindowsMenu.Items.Count - 1; i > startIndex; i--)
                {
                    WindowsMenu.Items.RemoveAt(i);
                }
            }

            Window focusedWindow = null;
            int count = 1;
            foreach (Window window in WindowManager.Instance.MdiManager.GetOpenMdiWindows(out focusedWindow).OrderBy(w => w.GetTitle()))
            {
                MenuItem windowSwitch = new MenuItem();
                windowSwitch.IsChecked = (window == focusedWindow);
                windowSwitch.Header = window.GetTitle();
                windowSwitch.Command = this.SwitchWindowCommand;
                windowSwitch.CommandParameter = window;

                windowSwitch.SetValue(AutomationProperties.AutomationIdProperty, $"MenuWindows_Item{count}");

                WindowsMenu.Items.Add(windowSwitch);
                count++;
            }
        }

        private void urlInput_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            //  Since Mdi Canvas visibility is handled WITHOUT XAML -- for speed -- the Mdi 
            //  Canvas does not see these events.  So we must send them explicitly.
            //  So the MDI canvas can take the appropriate action.
            //  Do not rigger when in a menu command, such as edit...find, or if the element is not there yet...during startup.

            if (null != mdiCanvas)
                mdiCanvas.ClearWindowWithFocus();
        }

        #region Entry Protect

        /// <summary>
        /// Waits delay milliseconds, then asks the manager to make sure the component is installed,
        /// passing true.
        /// </summary>
        public async Task CheckEntryProtectInstall(int delay)
        {
            await Task.Delay(delay); // milliseconds
            Models.EntryProtectManager.Instance.EnsureEntryProtectIsInstalled(true);
        }

        #endregion

        /// <summary>
        /// Get the drag data to drag the favorite into the carousel.
        /// </summary>
        /// <param name="Id">Not Used</param>
        /// <returns></returns>
        public DataObject GetDragData(string Id)
        {
            DataObject data = null;
            var browserContainer = mdiCanvas.GetActiveMdiChild() as QuavaVex.Util.IBrowserControlContainer;
            if (null != browserContainer)
            {
                var browserControl = (browserContainer as QuavaVex.Util.IDevTools).GetBrowserControl();

                if (browserControl.AttemptBrowserInitialization(null))
                {
                    string title = browserControl.Title;
                    // A page without a title is given an empty one, so the favorite never carries
                    // a null title.
                    if (null == title)
                    {
                        title = "";
                    }
                    string favIconUrl;
                    // Returns the local icon path and sets favIconUrl to the remote address, so
                    // both go into the favorite data.
                    string favIcon = QuavaVex.Util.FavIconHandler.Instance.GetTargetFavIconPathForPage(browserControl.PageIconID, out favIconUrl);

                    Models.DropData.Favorite buildDragData = new Models.DropData.Favorite
                    {
                        Url = browserControl.CurrentAddress,
                        Title = title,
                        FavoriteIcon = favIcon,
                        FavIconUrl = favIconUrl
                    };
                    // https://technet.microsoft.com/en-us/library/clipboard-formats.aspx
                    var enumerableList = buildDragData.ToEnumerable();
                    // The payload is the favorite wrapped as an enumerable, the same shape that
                    // GetFavoriteDropData reads back in the drop handlers.
                    data = new DataObject("Favorite", enumerableList); // Copy and Paste (for window to pc)
                    data.SetData(DataFormats.Html, Models.DropData.Favorite.ToClibpoardHtml(enumerableList), true); // Drag and Drop (Host OLE drop)
                }
            }
            return data; // Start drag operation
        }

        #endregion  Methods



        private void Window_Rendered(object sender, EventArgs e)
        {
            PerformanceTracker.Instance.TrackEvent("MainWindowRendered");
            // The window is first rendered once it is shown, so messages held while Loading can now run.
            if (((App)Application.Current).AppState == App.ApplicationState.Loading)
                ((App)Application.Current).AppState = App.ApplicationState.Loaded;
        }



        /// <summary>
        /// Every time a File or View submenu opens, Save, Print, Zoom and Find are enabled from
        /// what the active MDI child supports. Save and Save As are always enabled together, while
        /// Print and Quick Print follow CanPrint and CanPrintPreview separately.
        /// </summary>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var mdiManager = WindowManager.Instance.MdiManager;
            Window activeChild = mdiManager.GetActiveMdiChild();
            //  Save As...
            if (activeChild.CanSave())
            {
                this.saveAsMenuItem.IsEnabled = true;
                this.saveMenuItem.IsEnabled = true;
            }
            else
            {
                this.saveAsMenuItem.IsEnabled = false;
                this.saveMenuItem.IsEnabled = false;
            }

            var printCommands = activeChild.GetPrintEnabled();
            printMenuItem.IsEnabled = printCommands.CanPrint;
            quickPrintMenuItem.IsEnabled = printCommands.CanPrintPreview;

            //  Zoom In / Zoom Out...
            if (activeChild.CanZoom())
            {
                EnableZoomMenuItems(true);
            }
            else
            {
                EnableZoomMenuItems(false);
            }
            //  Find...

            if (activeChild.CanZoom())
            {
                EnableZoomMenuItems(true);
            }
            else
            {
                EnableZoomMenuItems(false);
            }
            if (activeChild.CanFind())
            {
                FindMenuItem.IsEnabled = true;
            }
            else
            {
                FindMenuItem.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sets every child of the Zoom menu to the same state; each child is cast to MenuItem, so
        /// a Separator in that menu would make the cast throw.
        /// </summary>
        private void EnableZoomMenuItems(bool enabled = true)
        {
            foreach (object child in ZoomRootMenu.Items)
            {
                var menuItem = (MenuItem)child;
                menuItem.IsEnabled = enabled;
            }
        }

        #region New Boggle Menu Bar

        /// <summary>
        /// Exposed as properties so XAML bindings can use them; both are set in the constructor.
        /// </summary>
        public ICommand FocusCommand { get; private set; }
        public ICommand FavoriteQuickViewCommand { get; private set; }

        /// <summary>
        /// Test handlers that only show which button was clicked.
        /// </summary>
        private void OnButton1Clicked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Button 1 Clicked");
        }

        private void OnButton2Clicked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Button 2 Clicked");
        }

        #endregion

        /// <summary>
        /// Rebuilds the quick view on each right-button release, so the menu shows the current
        /// recent items and favorites.
        /// </summary>
        private void Favorites_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var toolbarButton = sender as Button;
            BuildFavoriteQuickViewMenu(toolbarButton);
        }

        /// <summary>
        /// Builds a fresh quick view menu and attaches it to the button, replacing the previous
        /// one. The top entry opens the favorites window through a JSON command and is followed by
        /// a plain header item with no command. Recent items pass their URL to ToolbarCommand.
        /// Top-level bookmarks call GoToFavorite, and each folder is filled recursively through
        /// AddFavoriteToFlyout.
        /// </summary>
        private void BuildFavoriteQuickViewMenu(Button button)
        {
            if (heartIconImage == null)
            {
                heartIconImage = new BitmapImage(new Uri("pack://application:,,,/QuavaVex;component/Resources/FavoriteHeart.PNG"));
            }

            if (folderIconImage == null)
            {
                folderIconImage = new BitmapImage(new Uri("pack://application:,,,/QuavaVex;component/Resources/ClosedFolder.PNG"));
            }

            // The available favorite actions when right clicking the favorites heart
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem()
            {
                Header = Properties.Resources.FavoritePlaces,
                Command = this.Model.ToolbarCommand,
                CommandParameter = "{\"command\":\"favorites\" }" // goes to FavoritesWindow
            });

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(new MenuItem() { Header = Properties.Resources.FavoritesRecentlyVisistedHeader });
            List<FavoritesHandlerV2.RecentFavItem> recentItems = Util.Favorites.v2.FavoritesHandlerV2.Instance.GetRecentFavItems();
            int count = 1;
            // The counter starts at 1 and rises only for recent items, giving FavQuickViewRecent1,
            // FavQuickViewRecent2, and so on.
            foreach (FavoritesHandlerV2.RecentFavItem recentVisited in recentItems)
            {
                var recentItem = new MenuItem()
                {
                    Header = recentVisited.Name,
                    Command = this.Model.ToolbarCommand,
                    CommandParameter = recentVisited.Url,
                    Icon = new Image { Source = heartIconImage }
                };
                recentItem.SetValue(AutomationProperties.AutomationIdProperty, $"{FavoriteQuickViewRecentItem}{count++}");
                contextMenu.Items.Add(recentItem);
            }

            contextMenu.Items.Add(new Separator());

            // Add the current user's favorites
            foreach (var favoriteItem in Util.Favorites.v2.FavoritesHandlerV2.Instance.Favorites)
            {
                if (favoriteItem.Type == Enums.FavoriteAssetType.Bookmark)
                {
                    // Item is a favorite add it with the heart icon
                    var item = new MenuItem()
                    {
                        Header = favoriteItem.Name,
                        Command = new DelegateCommand(() =>
                        {
                            Util.Favorites.v2.FavoritesHandlerV2.Instance.GoToFavorite(favoriteItem.Name, favoriteItem.Url);
                        }),
                        Icon = new Image { Source = heartIconImage }
                    };
                    item.SetValue(AutomationProperties.AutomationIdProperty, FavoriteQuickViewItem);
                    contextMenu.Items.Add(item);
                }
                else
                {
                    // Item is a folder recursively add all sub folders and favorites
                    var folderMenuItem = new MenuItem()
                    {
                        Header = favoriteItem.Name,
                        Icon = new Image { Source = folderIconImage }
                    };

                    // Passing true makes the folder's children go straight into folderMenuItem
                    // instead of into another wrapper item with the same name.
                    AddFavoriteToFlyout(favoriteItem, folderMenuItem, true);
                    contextMenu.Items.Add(folderMenuItem);
                }
            }

            button.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Recursively build folders and favorite links 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="folderMenuItem"></param>
        private void AddFavoriteToFlyout(IFavoriteItem input, MenuItem folderMenuItem, bool rootFolderItem = false)
        {
            if (input.Type == Enums.FavoriteAssetType.Bookmark)
            {
                // Item is a favorite add it with the heart icon
                var favoriteItem = new MenuItem()
                {
                    Header = input.Name,
                    CommandParameter = input.Url,
                    Icon = new Image { Source = heartIconImage },
                    Command = new DelegateCommand(() =>
                    {
                        Util.Favorites.v2.FavoritesHandlerV2.Instance.GoToFavorite(input.Name, input.Url);
                    })
                };
                favoriteItem.SetValue(AutomationProperties.AutomationIdProperty, FavoriteQuickViewItem);
                folderMenuItem.Items.Add(favoriteItem);
            }
            else
            {
                // Item is a folder recursively add all sub folders and favorites
                MenuItem childFolderItem;
                if (!rootFolderItem)
                {
                    childFolderItem = new MenuItem()
                    {
                        Header = input.Name,
                        Icon = new Image { Source = folderIconImage }
                    };
                }
                else
                {
                    childFolderItem = folderMenuItem;
                }

                foreach (Models.Favorites.V2.FavoriteItem favItem in input.Children)
                {
                    AddFavoriteToFlyout(favItem, childFolderItem);
                }

                if (!rootFolderItem)
                {
                    folderMenuItem.Items.Add(childFolderItem);
                }
            }
        }

        /// <summary>
        /// Keyboard route to the quick view: builds the menu on the Favorites button and opens it
        /// directly. Setting IsOpen does not raise ContextMenuOpening, so this path records its own
        /// metric.
        /// </summary>
        private void ShowFavoriteQuickView()
        {
            BuildFavoriteQuickViewMenu(this.Favorites);
            this.Favorites.ContextMenu.IsOpen = true;
            FireFavoriteQuickViewMetric("KeybrdShortcut");
        }

        /// <summary>
        /// When ShowToolbarIcon is false, the carousel view is refreshed on every window resize.
        /// </summary>
        private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!this.Model.ShowToolbarIcon)
            {
                ToolbarHandler.Instance.RefreshAttachedView();
            }
        }

        private void Favorites_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Metrics - Only fire this event for the context menu, if triggered
            // from the Favorites placeholder button, left click via SwitchToFavorites command
            FireFavoriteQuickViewMetric("FavsBtnCtxtMnu");
        }

        /// <summary>
        /// Both quick view routes report the same view name and differ only in c_str1:
        /// "KeybrdShortcut" for the shortcut, "FavsBtnCtxtMnu" for the button.
        /// </summary>
        private void FireFavoriteQuickViewMetric(string invocationType)
        {
            Models.Metrics.Instance.TrackView("FavoritePlacesQuickView", new Dictionary<string, string>()
            {
                { "c_str1", invocationType }
            });
        }

        /// <summary>
        /// Gives the combo's editable text box (template part PART_EditableTextBox) the
        /// URL-bar menu from the window resources. It returns quietly if the sender is not a
        /// ComboBox or the part is missing, and logs any exception instead of letting it escape.
        /// </summary>
        private void urlInput_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var comboBox = sender as ComboBox;
                if (comboBox == null) return;

                var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                if (textBox == null) return;
                textBox.ContextMenu = this.FindResource("urlInputContextMenu") as ContextMenu;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while loading url bar context menu");
            }
        }

    } // class MainWindow
}
