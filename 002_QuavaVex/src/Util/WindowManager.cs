/*
 * Keeps a process-wide registry of application windows keyed by a derived name, and opens, finds,
 * activates, positions and closes them. It works through an MdiCanvas when one is set and through
 * plain WPF windows otherwise. FormByName and DisplayWindow run InterernalCreateOrShow on the UI
 * thread, which derives a registry name from CommandData, reuses or reflectively creates the
 * window, hooks Activated, Closing and Closed, applies context and a saved or supplied position,
 * and then shows it. Activation moves a window to the front of its name's list, so name lookups
 * return the most recently activated one, and closing unregisters it. Window moves are queued and
 * saved after a short debounce timer, and CloseWindows and Shutdown tear everything down in order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Forms;
using NLog;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using QuavaVex.Controls;
using QuavaVex.Ext;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Views;
using QuavaVex.Events;

namespace QuavaVex.Util
{
    public class WindowManager
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("WindowManager");
        public Window MainWindow { get; set; }
        /// <summary>
        /// Debounce timer for queued position saves; it is created on the first queued save and
        /// restarted by each later one.
        /// </summary>
        private Timer _toSavePositionTimer;
        public MdiCanvas MdiManager { get; set; }
        /// <summary>
        /// Matches names ending in an underscore plus optional digits, such as the "Form_1" names
        /// given to forced new windows; windows with such names are left out of position saving.
        /// </summary>
        private Regex _countedWindow = new Regex("_[\\d]*$", RegexOptions.Compiled);
        /// <summary>
        /// Windows waiting for a position save, keyed by registry name so that repeated moves of
        /// one window collapse into a single entry.
        /// </summary>
        private Dictionary<string, Window> _toSavePosition = new Dictionary<string, Window>();

        /// <summary>
        /// Private so that Instance is the only creator; the static registries start empty here.
        /// </summary>
        private WindowManager()
        {
            AllWindowsClosing = false;
            windowByName = new Dictionary<string, List<Window>>();
            nameByWindow = new Dictionary<Window, string>();
        }

        /// <summary>
        /// Stops the debounce timer when the manager is finalized so no further Tick is raised by
        /// it.
        /// </summary>
        ~WindowManager()
        {
            if (_toSavePositionTimer != null)
            {
                _toSavePositionTimer.Stop();
                _toSavePositionTimer = null;
            }
        }

        /// <summary>
        /// Created lazily on first access and then reused for the rest of the process.
        /// </summary>
        public static WindowManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WindowManager();
                return _instance;
            }
        }

        /// <summary>
        /// Set to true by CloseWindows before it closes anything; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool AllWindowsClosing { get; private set; }

        /// <summary>
        /// Prefers the MDI canvas's record of the window. When there is no canvas, or the canvas
        /// returns null, it builds a record from the window's own Left, Top, Width and Height, the
        /// bounds of its current display and whether it is maximized.
        /// </summary>
        internal WindowPosition GetWindowPosition(Window win)
        {
            WindowPosition posToSave = null;
            
            if (MdiManager != null)
                posToSave = MdiManager.GetWindowPosition(win);
            if (posToSave == null)
            {
                posToSave = new WindowPosition(win.Left, win.Top, win.Width, win.Height, GetCurrentDisplayBound(win));
                posToSave.maximized = win.WindowState == WindowState.Maximized;
            }

            return posToSave;
        }

        /// <summary>
        /// Does nothing without an MDI canvas; compare MoveWindow, which passes false for both Move
        /// flags where this passes true.
        /// </summary>
        public void SetWindowPosition(Window childWindow, WindowPosition pos)
        {
            if (childWindow == null || pos == null)
                return;
            
            if (MdiManager != null)
                MdiManager.Move(childWindow, pos, true, true);
        }

        /// <summary>
        /// Converts the bounds of the monitor holding the window from device pixels to WPF units by
        /// dividing by the device transform scale. For example, a 1920x1080 screen with M11 = M22 =
        /// 1.5 gives 1280x720. The window must already have a presentation source and a handle.
        /// </summary>
        private static Rect GetCurrentDisplayBound(Window win)
        {
            Matrix matrix = PresentationSource.FromVisual(win).CompositionTarget.TransformToDevice;
            var hwnd = new WindowInteropHelper(win);
            var baseline = Screen.FromHandle(hwnd.Handle);
            var rect = baseline.Bounds;
            return new Rect(rect.Left / matrix.M11, rect.Top / matrix.M22, rect.Width / matrix.M11, rect.Height / matrix.M22);
        }

        /// <summary>
        /// With no name the position is saved keyed by the window itself; with a name it is saved
        /// under that name. Any exception, including one caused by a null window, is logged and not
        /// rethrown.
        /// </summary>
        public void SaveWindowPosition(Window win, string name = null)
        {
            try
            {
                WindowPosition posToSave = GetWindowPosition(win);
                if (string.IsNullOrEmpty(name))
                    posToSave.SaveWindowPosition(win);
                else
                    posToSave.SaveWindowPosition(name, false);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in WindowManager.SaveWindowPosition, (null == win) = {0}", win == null);
            }
        }

        /// <summary>
        /// Tick handler for the debounce timer that can also be called directly. It stops the timer
        /// so it does not repeat, saves each queued window under its registry name, then empties
        /// the queue.
        /// </summary>
        public void SaveWindowPositions(object myObject, EventArgs myEventArgs)
        {
            if (_toSavePositionTimer != null)
                _toSavePositionTimer.Stop();
            foreach (var o in _toSavePosition)
                SaveWindowPosition(o.Value, o.Key);
            _toSavePosition.Clear();
        }

        /// <summary>
        /// Debounced save request. Only registered windows whose names are not counted names are
        /// queued, and each call restarts the 100 ms timer, so a drag that raises many moves saves
        /// once, 100 ms after the last move.
        /// </summary>
        public void QueueWindowPositionSave(Window win)
        {
            string name = null;
            if (nameByWindow.TryGetValue(win, out name))
            {
                if (!_countedWindow.IsMatch(name))
                {
                    _toSavePosition[name] = win;
                    if (_toSavePositionTimer != null)
                        _toSavePositionTimer.Stop();
                    else
                    {
                        _toSavePositionTimer = new Timer();
                        _toSavePositionTimer.Interval = 100;//ms = .1s
                        _toSavePositionTimer.Tick += new EventHandler(SaveWindowPositions);
                    }
                    _toSavePositionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Restores the main window from the position stored under its type name. No valid stored
        /// bound, or a stored maximized flag, gives a maximized window; otherwise the stored
        /// dimensions are resolved against the bounds of the current display. Errors are logged,
        /// not rethrown.
        /// </summary>
        internal void LoadMainWindowPosition(Window window)
        {
            var data = new CommandData();
            data.LoadWindowPosition("QuavaVex.Views.MainWindow");
            if (!data.HasValidBound )
            {
                window.WindowState = WindowState.Maximized;
            }
            else if (data.maximized)
                window.WindowState = WindowState.Maximized;
            else
            {
                try
                {
                    var rect = data.DimensionsToRect(GetCurrentDisplayBound(window));
                    window.Width = rect.Width;
                    window.Height = rect.Height;
                    window.Left = rect.X;
                    window.Top = rect.Y;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception in WindowManager.LoadMainWindowPosition, (null == window) =  {0}", window == null);
                }
            }
        }

        /// <summary>
        /// Lets windows that implement ICloseHandler react to closing; this handler never sets
        /// Cancel, so the close always proceeds from here.
        /// </summary>
        private void win_Closing(object sender, CancelEventArgs e)
        {
            var ic = sender as ICloseHandler;
            if (ic != null)
                ic.OnWindowClosing(true);
        }

        /// <summary>
        /// Unregisters the window once it has closed, which also unhooks all three handlers.
        /// </summary>
        private void win_Closed(object sender, EventArgs e)
        {
            RemoveWindow(sender as Window);
        }

        /// <summary>
        /// Moves the activated window to index 0 of its name's list, so GetWindowByName, which
        /// takes the first entry, returns the most recently activated window. Any exception, such
        /// as a name with no list, is ignored.
        /// </summary>
        private void win_Activated(object sender, EventArgs e)
        {

            Window win = sender as Window;
            string name = null;
            if (nameByWindow.TryGetValue(win, out name))
            {
                try
                {
                    lock (windowByNameLock)
                    {
                        List<Window> wins = windowByName[name];
                        wins.Remove(win);
                        wins.Insert(0, win); //we are the top!
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes the window from both registries. An emptied list stays in windowByName, which is
        /// why lookups check its count. The three handlers are unhooked even for windows that were
        /// never registered.
        /// </summary>
        public void RemoveWindow(Window win)
        {
            string name = null;
            if (nameByWindow.TryGetValue(win, out name))
            {
                nameByWindow.Remove(win);
                try
                {
                    lock (windowByNameLock)
                    {
                        windowByName[name].Remove(win);
                    }
                }
                catch
                {
                }
            }

            win.Activated -= new EventHandler(win_Activated);
            win.Closing -= new CancelEventHandler(win_Closing);
            win.Closed -= new EventHandler(win_Closed);

        }

        /// <summary>
        /// Maps each registry name to the windows sharing it, most recently activated first; access
        /// is guarded by windowByNameLock.
        /// </summary>
        private static Dictionary<string, List<Window>> windowByName;
        /// <summary>
        /// Reverse map from each window to its registry name, read by activation, removal, position
        /// queuing and CloseWindows.
        /// </summary>
        private static Dictionary<Window, string> nameByWindow;
        private object windowByNameLock = new object();

        /// <summary>
        /// Registers the window under name, or under name_extension when an extension is given,
        /// creating the list on first use; one name may hold several windows.
        /// </summary>
        private void AddWindowByName(Window win, string name, string nameExtension = null)
        {
            string concatName = name;
            if (null != nameExtension)
                concatName += "_" + nameExtension;

            lock (windowByNameLock)
            {
                if (!windowByName.ContainsKey(concatName))
                    windowByName[concatName] = new List<Window>();
                windowByName[concatName].Add(win);
            }
            nameByWindow[win] = concatName;
        }

        /**
         *  returns the top most window of the specifed Type
         */
        public Window GetWindowById<T>(object id)
        {

            // A null id is matched as an empty string.
            if (id == null)
                id = String.Empty;

            Window foundWindow = null;
            // Scans the MDI canvas's windows of type T on the UI thread and returns the first
            // whose window or DataContext implements IWindowLocator and accepts the id; otherwise
            // it returns null. MdiManager must be set.
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                foreach (Window win in MdiManager.GetWindows(typeof(T)))
                {
                    var pm = win as IWindowLocator;
                    if (pm == null && win != null)
                        pm = win.DataContext as IWindowLocator;

                    if (pm != null && pm.IsMatch(id))
                    {
                        foundWindow = win;
                        break;
                    }
                }
            }, true);

            return foundWindow;
        }

        /**
         * Return the top window of the given class
         * 
         * If found, the window will be restored if is was minimized
         * and the MDI asked to verify that its window is not max'ed
         * and all in the manner of returning foundWindow to a usable
         * state (if foundWindow != null .. of course)
         * 
         * (will search other windows [non MDI] for the given typeName)
         * 
         * returns null if not found
         */
        public Window GetWindowByTypeName(string typeName)
        {
            Window foundWindow = null;
            if (MdiManager != null)
            {
                // The MDI canvas is asked first, and RestoreCurrentWindowIfMaximized runs on its
                // result before any fallback search.
                foundWindow = MdiManager.WindowGetTopWindow(typeName, false);
                RestoreCurrentWindowIfMaximized(foundWindow);
            }

            if (foundWindow == null)
            {
                // Without an MDI match, the application's windows are scanned for an exact full
                // type name; the registry is scanned instead only when there is no current
                // Application.
                if (System.Windows.Application.Current != null)
                {
                    foreach (var currWin in System.Windows.Application.Current.Windows)
                    {
                        if (currWin.GetType().FullName == typeName)
                        {
                            foundWindow = currWin as Window;
                            break;
                        }
                    }
                }
                else
                {
                    lock (windowByNameLock)
                    {
                        foreach (var pair in windowByName)
                        {
                            foreach (var win in pair.Value)
                            {
                                if (win.GetType().FullName == typeName)
                                {
                                    foundWindow = win;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Applies to windows found by the fallback searches as well as by the canvas.
            if (foundWindow != null && foundWindow.WindowState == WindowState.Minimized)
                foundWindow.WindowState = WindowState.Normal;

            return foundWindow;
        }

        /// <summary>
        /// Acts only when there is a canvas, the window is not the active child and the active
        /// child is maximized; in that case it calls FindFirstMdiChild(1).
        /// </summary>
        private void RestoreCurrentWindowIfMaximized(Window window)
        {
            if (MdiManager != null && null != window && !IsActiveWindow(window))
            {
                //in MDI default is display new windows in Max mode,
                //so don't hide the current window with this new 
                // window
                var current = MdiManager.GetActiveMdiChild();
                if (current != null && current.WindowState ==  WindowState.Maximized)
                    MdiManager.FindFirstMdiChild(1);
            }
        }

        /*
         * Is there a window by the provided name?
         */
        public bool HasWindowByName(string name)
        {
            bool found = false;
            lock (windowByNameLock)
            {
                List<Window> windows = null;
                // True only for a non-null name whose list exists and is non-empty, so lists
                // emptied by RemoveWindow count as absent.
                found = null != name && windowByName.TryGetValue(name, out windows) && null != windows && windows.Any();
            }
            return found;
        }

        /**
         * Search through all Windows of the first that matches the hashed name
         * if not found returns null
         * 
         * Null valued parameters should be treated as ""
         * 
         * If found, the window will be restored if is was minimized
         * and the MDI asked to verify that its window is not max'ed
         * and all in the manner of returning foundWindow to a usable
         * state (if foundWindow != null .. of course)
         */
        public Window GetWindowByName(string name, string nameExtension = null, bool restoreIfMinimized = true, bool restoreCurrentWindow = true)
        {
            Window retVal = null;

            // An empty extension adds nothing: ("A", "") looks up "A", while ("A", "B") looks up
            // "A_B".
            var concUiName = name;
            if (null != nameExtension && 0 < nameExtension.Length)
                concUiName += "_" + nameExtension;

            lock (windowByNameLock)
            {
                List<Window> windows;
                // The first entry is the most recently activated window, because win_Activated
                // keeps that window at index 0.
                if (windowByName.TryGetValue(concUiName, out windows) && 0 < windows.Count)
                    retVal = windows.First();
            }

            if (retVal != null && MdiManager != null)
            {
                // Unlike GetWindowByTypeName, this calls FindFirstMdiChild(1) whenever the window
                // is not active, without checking whether the active child is maximized.
                if (restoreCurrentWindow && null != retVal && !IsActiveWindow(retVal))
                {
                    //in MDI default is display new windows in Max mode,
                    //so don't hide the current window with this new 
                    // window
                    MdiManager.FindFirstMdiChild(1);
                }
            }

            // Close, ThreadClose and ThreadHide pass false here, so a minimized window is not
            // restored before it is closed or hidden.
            if (restoreIfMinimized && retVal != null && retVal.WindowState == WindowState.Minimized)
                retVal.WindowState = WindowState.Normal;

            return retVal;
        }

        /*
         * Retrieve a window based on the typeName.
         * Will check mdi manager first then look for other windows if needed
         * 
         * If typeName is empty, it will use a combination of name and 
         * nameExtenstion to find the window
         * 
         * On return, the result of this call may be null
         */
        public Window GetWindowByTypeOrName(string typeName, string name, string nameExtension = null)
        {
            // Whitespace-only type names count as missing and fall back to the name lookup.
            bool haveTypeName = !string.IsNullOrWhiteSpace(typeName);
            
            if (haveTypeName)
                return GetWindowByTypeName(typeName);

            return GetWindowByName(name, nameExtension);
        }

        /// <summary>
        /// Makes the same Move call as SetWindowPosition, but with both flags false.
        /// </summary>
        public void MoveWindow(Window childWin, WindowPosition pos)
        {
            if (MdiManager != null && childWin != null && pos != null)
                MdiManager.Move(childWin, pos, false, false);
        }

        /// <summary>
        /// Finds an open browser window by full type name; returns null when none exists or the
        /// window found does not implement ILanravexBrowser.
        /// </summary>
        public ILanravexBrowser GetExistingBrowserWindow()
        {
            var browserWin = GetWindowByTypeName("QuavaVex.Views.BrowserWindow");

            return browserWin as ILanravexBrowser;
        }

        /// <summary>
        /// Command data that forces a new browser window; FillIn is called on it before it is
        /// returned.
        /// </summary>
        public CommandData CreateBrowserWindowCommandData()
        {
            var data = new CommandData();
            data.forceNewWindow = true;
            data.form = "QuavaVex.Views.BrowserWindow";
            data.FillIn();
            return data;
        }

        public ILanravexBrowser CreateNewBrowserWindow()
        {
            var win = FormByName(CreateBrowserWindowCommandData());
            return win as ILanravexBrowser;
        }

        /// <summary>
        /// Reuses an existing browser window and creates one only when none is found.
        /// </summary>
        public ILanravexBrowser GetBrowserWindow()
        {
            return GetExistingBrowserWindow() ?? CreateNewBrowserWindow();
        }

        /// <summary>
        /// When the -SuppressMDI- feature flag is absent and a canvas exists, the canvas activates
        /// the window; otherwise it is shown and activated as an ordinary window.
        /// </summary>
        public void ActivateWindow(Window win)
        {
            if (!FeatureFlags.Instance.HasFeatureFlag("-SuppressMDI-") && MdiManager != null)
                //MdiActivate will check to see if it is previously activated
                MdiManager.Activate(win);
            else
            {
                win.Show();
                win.Activate();
            }
        }

        /// <summary>
        /// Instantiates a type by full name from the assembly that contains WindowManager, on the
        /// UI thread. An empty name, or an exception from creation, is logged, tracked as
        /// FailedToCreateClassByName and yields null. A name not found in that assembly also yields
        /// null from CreateInstance, but without logging or tracking.
        /// </summary>
        public static object CreateByClassName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                _logger.Error("Attempted to create class without name");
                Models.Metrics.Instance.TrackEvent("FailedToCreateClassByName", new Dictionary<string, string>() { {"c_str1",""} });
                return null;
            }

            object retVal = null;
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                try
                {
                    var assem = System.Reflection.Assembly.GetAssembly(typeof(WindowManager));
                    retVal = assem.CreateInstance(fullName);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Caught exception while creating instance of: {0}", fullName);
                    Models.Metrics.Instance.TrackEvent("FailedToCreateClassByName", new Dictionary<string, string>() { {"c_str1", fullName} } );
                    retVal = null;
                }
            }, true);
            return retVal;
        }


        /// <summary>
        /// Shared core of FormByName and DisplayWindow, run on the UI thread. It derives the
        /// registry name, finds or creates the window, applies the resize mode and context, places
        /// the window on first show, and then activates it or shows it modally. toShow supplies an
        /// existing window to display instead of one found by lookup.
        /// </summary>
        private Window InterernalCreateOrShow(CommandData commandData, Window toShow = null)
        {
            var openType = commandData.GetOpenType();

            if (string.IsNullOrEmpty(commandData.form))
            {
                _logger.Error("FormByName called with null or empty commandData.form.");
                return null;
            }

            var nameAndData = commandData.form;

            // A forced new window without title or target gets the first free counted name. For
            // example, with windows registered under "F" and "F_1", the loop tries "F", then
            // "F_1", and settles on "F_2".
            if ((openType == CommandData.openBrowserType.ForceANewWindow) && string.IsNullOrEmpty(commandData.title) && string.IsNullOrEmpty(commandData.target))
            {
                int i = 1;
                lock (windowByNameLock)
                {
                    List<Window> windows = null;
                    while (windowByName.TryGetValue(nameAndData, out windows) && 0 < windows.Count)
                    {
                        nameAndData = string.Format("{0}_{1}", commandData.form, i++);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(commandData.title))
            {
                // A title takes precedence over a target as the name suffix, giving for example
                // "F_Help".
                nameAndData += "_" + commandData.title;
            }
            else if (!string.IsNullOrEmpty(commandData.target))
            {
                nameAndData += "_" + commandData.target;
            }

            // A supplied window counts as new, so it receives resize handling and placement.
            bool isNewWindow = toShow != null;
            // No lookup is made for a supplied window, for open types up to HighestForceNew, or
            // for modal forms. Otherwise an unsuffixed name is searched by type name and a
            // suffixed one by registry name.
            var win = toShow ?? (((openType <= CommandData.openBrowserType.HighestForceNew) || commandData.modal) ? null : GetWindowByTypeOrName(nameAndData == commandData.form ? commandData.form : null, nameAndData));

            // OnlyIfActive never creates a window. Any other open type creates one by reflection
            // when none was found, then registers it and hooks its handlers.
            if (openType != CommandData.openBrowserType.OnlyIfActive && win == null)
            {
                win = CreateByClassName(commandData.form) as Window;
                if (win != null)
                {
                    isNewWindow = true;  
                    AddWindowByName(win, nameAndData);
                    win.Activated += new EventHandler(win_Activated);
                    win.Closing += new CancelEventHandler(win_Closing);
                    win.Closed += new EventHandler(win_Closed);
                }
            }
            else if (toShow != null && win == toShow)
            {
                // Removing the handlers before adding them keeps a supplied window from getting
                // them twice when it is displayed again.
                win.Closing -= new CancelEventHandler(win_Closing);
                win.Closed -= new EventHandler(win_Closed);
                win.Closing += new CancelEventHandler(win_Closing);
                win.Closed += new EventHandler(win_Closed);
            }

            if (win != null)
            {
                if (isNewWindow)
                {
                    // A null canResize leaves ResizeMode alone, and false allows only minimizing.
                    // True makes a non-resizable window resizable and keeps an existing grip mode.
                    if (commandData.canResize != null)
                    {
                        if (false == (bool)commandData.canResize)
                            win.ResizeMode = ResizeMode.CanMinimize;
                        else
                        {
                            if (win.ResizeMode != ResizeMode.CanResize && win.ResizeMode != ResizeMode.CanResizeWithGrip)
                                win.ResizeMode = ResizeMode.CanResize;
                        }
                    }

                }

                var browserContainer = win as IBrowserControlContainer;
                // A URL goes to a browser container. Otherwise a non-empty string context goes to
                // an IStringContextContainer on the window or its DataContext, and failing that,
                // ContextObject goes to an IObjectContextContainer, which may receive null.
                if (browserContainer != null && !string.IsNullOrEmpty(commandData.url))
                {
                    browserContainer.SetUrl(commandData.url);
                }
                else
                {
                    if (!string.IsNullOrEmpty(commandData.GetContextData()) && (win is IStringContextContainer || win.DataContext is IStringContextContainer))
                    {
                        var containerObj = (win is IStringContextContainer) ? (win as IStringContextContainer) : (win.DataContext as IStringContextContainer);
                        if (containerObj != null)
                            containerObj.SetContext(commandData.GetContextData());
                    }
                    else
                    {
                        var objContainer = (win as IObjectContextContainer) ?? (win.DataContext as IObjectContextContainer);
                        if(objContainer != null)
                            objContainer.SetContext(commandData.ContextObject);
                    }
                }

                // read commandData positioning params
                bool isSavedPositionLoaded = false;
                // Only new windows are placed here; a reused window is just activated, unless the
                // request is modal or marked Background.
                if (isNewWindow)
                {
                    // Get saved Position
                    var saveOpenPos = win as WindowWithPosition;
                    WindowPosition pos = null;
                    bool positionLoaded = false;
                    // A loaded saved position wins. If none was loaded, the non-empty CommandData
                    // fields are merged into the opening position, or CommandData itself becomes
                    // the position when there is no opening position.
                    if (saveOpenPos != null)
                    {
                        positionLoaded = saveOpenPos.LoadWindowPosition();
                        pos = saveOpenPos.OpeningPosition;
                    }

                    // Attempt to honor provided INO for initial Position
                    if (!positionLoaded && !commandData.IsEmpty())
                    {
                        if (pos != null)
                            pos.CopNonEmpytPositions(commandData);
                        else
                            pos = commandData;
                    }

                    // if we provided anything, it would not be empty - so force in a do not resize value
                    if (pos == null || pos.IsEmpty())
                    {
                        // An empty position falls back to defaults whose canResize mirrors the
                        // window's current ResizeMode.
                        pos = new WindowPosition();
                        pos.canResize = (win.ResizeMode == ResizeMode.CanResize || win.ResizeMode == ResizeMode.CanResizeWithGrip);
                    }

                    if (!string.IsNullOrEmpty(commandData.title))
                        win.Title = commandData.title;
                
                    // MDI placement is posted to the window's dispatcher and yields first, so this
                    // method returns before the window is placed in the canvas and activated.
                    if (!FeatureFlags.Instance.HasFeatureFlag("-SuppressMDI-") && MdiManager != null && !commandData.modal)
                    {
                        win.Dispatcher.InvokeAsync<Task>(async () =>
                        {
                            await Task.Yield();//so the window gets fully shown before we DisplayInMdi

                            MdiManager.DisplayInMdi(win, pos, isNewWindow && !isSavedPositionLoaded);
                            if (isNewWindow || commandData.activate != CommandData.activateEnum.Background)
                                ActivateWindow(win); //MdiActivate will check to see if it is previously activated
                        });
                    }
                    else
                    {
                        // Without MDI, the position is resolved against the main window's current
                        // size, or the primary screen when there is no main window, and then
                        // offset by the main window's top-left corner. For example, a rect at
                        // (100, 50) with the main window at (200, 300) places the window at (300,
                        // 350).
                        double width = MainWindow != null ? MainWindow.ActualWidth : SystemParameters.PrimaryScreenWidth;
                        double height = MainWindow != null ? MainWindow.ActualHeight : SystemParameters.PrimaryScreenHeight;

                        Rect r = pos.DimensionsToRect(width, height, double.NaN, double.NaN);
                        win.Left = r.Left + (MainWindow != null ? MainWindow.Left : 0);
                        win.Top = r.Top + (MainWindow != null ? MainWindow.Top : 0);
                        // Resolved widths or heights below 10 are ignored, and the window keeps
                        // its own size in that dimension.
                        if (r.Width >= 10) // HACK
                            win.Width = r.Width;
                        if(r.Height >= 10) // HACK
                            win.Height = r.Height;
                        if (!commandData.modal && (isNewWindow || commandData.activate != CommandData.activateEnum.Background))
                            ActivateWindow(win); //MdiActivate will check to see if it is previously activated
                    }
                }
                else  if (!commandData.modal && commandData.activate != CommandData.activateEnum.Background)
                    ActivateWindow(win); //MdiActivate will check to see if it is previously activated

                // Modal windows are owned by the application's main window and shown with
                // ShowDialog, which blocks until the dialog closes, so the window returned has
                // already closed. Exceptions are logged.
                if (commandData.modal)
                {
                    try
                    {
                        win.Owner = System.Windows.Application.Current.MainWindow;
                        win.ShowInTaskbar = false;
                        if (win is IModalPresenter)
                        {
                            (win as IModalPresenter).IsModal = true;
                        }
                        win.ShowDialog();
                    }
                    catch (Exception e)
                    { 
                        _logger.Error(e, "Caught exception from modal dialog.");
                    }
                }
            }
            return win;
        }

        /**
         * Presents a form based on the name given
         * it will first check for a dialog with that name, then for a form with that name
         * check all currently open non-MDI windows for a window with that name
         * if none are found and allowCreate is true (the default)
         *      create the first non-MDI form by that name
         * urlOrContext sets the data field of the form to point toward an html page or
         *      provide a way to get at astring context 
         *   
         * NOTE: this call is thread safe
         *    
         * returns the created window
         */
        public Window FormByName(CommandData commandData)
        {
            Window retVal = null;
            // retVal is assigned only inside the delegate, so the value returned is whatever it
            // held when StartOnUiThread returned.
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
            {
                retVal = InterernalCreateOrShow(commandData);
            }, true);
            return retVal;
        }

        /// <summary>
        /// Shows a window the caller already created, using the same naming, context and placement
        /// rules as FormByName.
        /// </summary>
        public Window DisplayWindow(Window win, CommandData commandData)
        {
            Window retVal = null;
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(this, () =>
            {
                retVal = InterernalCreateOrShow(commandData, win);
            }, true);
            return retVal;
        }

        /**
         * FormByName wrapper with more convenient parameters
         * -- note that form is the proper parameter and CommandData is the preferred
         *    call
         */
        public Window ShowFormByName(string name, string UrlOrContext = "", bool allowCreate = true)
        {
            // Wraps the string arguments in command data that permits reuse of an existing window;
            // a false allowCreate sets mustExist.
            var cd = new CommandData();
            cd.forceNewWindow = false;
            cd.mustExist = !allowCreate;
            cd.form = name;
            cd.url = UrlOrContext;
            cd.FillIn();
            return FormByName(cd);
        }
        
        /// <summary>
        /// Counterpart of ShowFormByName that sets forceNewWindow; Close and ThreadClose use it to
        /// reopen a window.
        /// </summary>
        private Window NewFormByName(string name, string UrlOrContext = "")
        {
            var cd = new CommandData();
            cd.forceNewWindow = true;
            cd.form = name;
            cd.url = UrlOrContext;
            cd.FillIn();
            return FormByName(cd);
        }

        /**
         * Must match by full name but can match by full title as well
         */
        public void ShowDevToolsByFrom(string name, string title = null)
        {
            // Opens developer tools on every application window whose full type name equals name
            // and, when a title is given, whose title matches exactly; all exceptions are ignored.
            try
            {
                if ((System.Windows.Application.Current != null) && (System.Windows.Application.Current.Windows != null))
                {
                    foreach (Window currWin in System.Windows.Application.Current.Windows)
                    {
                        if (currWin.GetType().FullName == name)
                        {
                            if (title == null || title == currWin.Title)
                            {
                                var dev = currWin as IDevTools;
                                if (dev != null)
                                    dev.ShowDevTools();
                            }
                        }
                    }
                }
            }
            catch
            {
                //pass 
            }
        }

        /**
         * good for dev time of QA when unknown window has focus
         */
        public void ShowDevToolsForFirstBrowserWindow()
        {
            // Walks registered windows in dictionary order and opens developer tools on the first
            // one that supports them.
            try
            {
                foreach (var winKvp in nameByWindow)
                {
                    var dev = winKvp.Key as IDevTools;
                    if (dev != null)
                    {
                        dev.ShowDevTools();
                        break;// one is enough
                    }
                }
            }
            catch
            {
                //pass 
            }
        }

        /*
         * an MDI aware means to identify if we have the current focus
         */
        public bool IsActiveWindow(Window toTest)
        {
            // With MDI, a window counts as active only when it is the canvas's active child,
            // whatever WPF's IsActive says.
            if (MdiManager != null)
                return toTest == MdiManager.GetActiveMdiChild();

            return toTest != null && toTest.IsActive;
        }

        /*
         * If the provided window is null, we will assume the current focus.
         */
        public bool BrowserIsActive(Window win = null)
        {
            //given the IDs of the current childWin we should be able to tell whether 
            //it is a pop-up and if the top level window is a our browser
            if (win == null && MdiManager != null)
                win = MdiManager.GetActiveMdiChild();

            // Instances of BrowserWindow or BrowserPopup count, but any type derived from
            // BrowserPopup does not. With no window and no active child the result is false.
            if (win != null)
            {
                if((win is BrowserWindow || win is BrowserPopup))
                    return !win.GetType().IsSubclassOf(typeof(QuavaVex.Views.BrowserPopup));
            }
            return false;
        }
        
        /// <summary>
        /// The main window decides first; otherwise the loop keeps the IsActive of the last modal
        /// presenter that has IsModal set.
        /// </summary>
        public bool IsApplicationActive
        {
            get
            {
                bool active = false;
                if (System.Windows.Application.Current != null)
                {
                    active = System.Windows.Application.Current.MainWindow.IsActive;
                    if (!active)
                    {
                        foreach(Window window in System.Windows.Application.Current.Windows)
                        {
                            if ((window is IModalPresenter) && (window as IModalPresenter).IsModal)
                                active = window.IsActive;
                        }
                    }
                }
                return active;
            }
        }

        public void Close(string name, string nameExtension = null, bool reopen = false)
        {
            // When reopening, the extension is passed to NewFormByName as the new window's URL or
            // context.
            var win = GetWindowByName(name, nameExtension, false);
            if (win != null)
                win.Close();
            if (reopen)
                NewFormByName(name, nameExtension);
        }

        /**
         * Run window.close and reopen on the window's own thread with the given name
         * (Used for our faux-downloads dialog to give them a fresh start)
         */
        public static void ThreadClose(string name, string nameExtension = null, bool reopen = false)
        {
            try
            {
                var win = WindowManager.Instance.GetWindowByName(name, nameExtension, false);
                if (win != null)
                {
                    // The close and the optional reopen are queued asynchronously on the window's
                    // dispatcher, so they run after this method returns and outside its try block.
                    win.Dispatcher.BeginInvoke((Action)delegate()
                    {
                        win.Close();
                        if (reopen)
                            WindowManager.Instance.NewFormByName(name, nameExtension);
                    });
                }
            }
            catch
            {
                //pass - these windows are faux and it's not a big deal if it fails
            }
        }

        /**
         * Run window.hide on the window's own thread with the given name
         * (Used for our faux-windows that aren't really windows)
         * NOTE: TOAST UPDATE must call this on instances of TOAST windows
         */
        public static void ThreadHide(string name, string nameExtension = null)
        {
            try
            {
                var win = WindowManager.Instance.GetWindowByName(name, nameExtension, false);
                if (win != null)
                {
                    // Hide is queued on the window's dispatcher; the window stays registered.
                    win.Dispatcher.BeginInvoke((Action)delegate()
                    {
                        win.Hide();
                    });
                }
            }
            catch
            {
                //pass - these windows are faux and it's not a big deal if it fails
            }
        }

        public void CloseWindows()
        {
            // Set first so that code run by the closing windows can see that shutdown is in
            // progress.
            AllWindowsClosing = true;

            // The keys are copied because each close runs win_Closed, which removes entries from
            // nameByWindow.
            var winList = new List<Window>(nameByWindow.Keys);
            foreach (var win in winList)
                win.Close();
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.Windows != null)
            {
                // The remaining application windows are closed as well, except the main window.
                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if (win != System.Windows.Application.Current.MainWindow)
                        win.Close();
                }
            }

            // Both registries end up empty even if some window remained open.
            lock (windowByNameLock)
            {
                windowByName.Clear();
            }
            nameByWindow.Clear();
        }

        public void Shutdown()
        {
            // Closes the child windows before dropping the main window reference and shutting down
            // the application.
            CloseWindows();
            Instance.MainWindow = null;

            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Falls back to the application's main window when there is no canvas or the canvas
        /// reports no focused window.
        /// </summary>
        public Window GetWindowWithFocus()
        {
            Window retWin = null;
            if (MdiManager != null)
                retWin = MdiManager.GetWindowWithFocus();

            if (retWin == null)
                retWin = System.Windows.Application.Current != null ? System.Windows.Application.Current.MainWindow : null;

            return retWin;
        }

        /*
         * Returns the top most child window based on Z-ordering
         * 
         * retVal : top most child - null if it is the main window or no child was found
         */
        public Window TopChildWindow()
        {
            // Without a canvas there is no child ordering, so the result is null.
            if (MdiManager == null)
                return null;

            return MdiManager.WindowGetTopWindow(null, true);
        }

        /*
         * Call the MDI manager to switch windows
         *
         * Setting value to true goes "down"
         * 
         * retVal : the compute next child (might not be valid)
         */
        public Window SwitchChildWindow(bool next)
        {
            // Returns null without a canvas.
            Window retVal = null;
            if (MdiManager != null)
                retVal = MdiManager.SwitchMDIWindow(next);

            return retVal;
        }

        /// <summary>
        /// Parses xamlStr into a new element and gives it obj's DataContext. When obj sits in a
        /// Panel, the new element is inserted at obj's index before obj is removed, so sibling
        /// order is kept: an obj at index 2 is pushed to 3 by the insert and then removed. Without
        /// a Panel parent, the new element is returned unattached.
        /// </summary>
        public FrameworkElement FromXaml(FrameworkElement obj, string xamlStr)
        {
            FrameworkElement newObj = null;
            using (var xamlStream = xamlStr.ToStream())
            {
                newObj = (FrameworkElement)System.Windows.Markup.XamlReader.Load(xamlStream);
                newObj.BeginInit();
                if (newObj != null)
                {
                    newObj.DataContext = obj.DataContext;
                    var parent = VisualTreeHelper.GetParent(obj) as System.Windows.Controls.Panel;
                    if (parent != null)
                    {
                        parent.Children.Insert(parent.Children.IndexOf(obj), newObj);
                        parent.Children.Remove(obj);
                    }
                }
                newObj.EndInit();
                newObj.UpdateLayout();
            }
            return newObj;
        }

        /// <summary>
        /// Defaults used when the restore-size preferences are absent.
        /// </summary>
        static double _restoreWidthPercentage = 0.75;
        static double _restoreHeightPercentage = 0.75;
        /// <summary>
        /// Read from preferences on every access rather than cached here.
        /// </summary>
        public static double RestoreWidthPercentage { get { return PrefCache.Instance.GetPref<double>("RestoreWidthPercentage", _restoreWidthPercentage); } }
        public static double RestoreHeightPercentage { get { return PrefCache.Instance.GetPref<double>("RestoreHeightPercentage", _restoreHeightPercentage); } }


        /// <summary>
        /// When a window that is not a browser becomes active, publishes NotAPage as the current
        /// page URL information.
        /// </summary>
        public void ActivationCleanup(Window currentWin, bool isActive)
        {
            if (isActive && !BrowserIsActive(currentWin))
            {
                GlobalEventHandler.Instance.GetEvent<PageCurrentUrlEvent>().Publish(PageCurrentUrlInfo.NotAPage);
            }
        }

        private static WindowManager _instance = null;

        /// <summary>
        /// Runs the action inline when there is no application or dispatcher, or when already on
        /// the UI thread. Otherwise it queues the action at the given priority, and drops it if the
        /// dispatcher has begun shutting down.
        /// </summary>
        public static void UiThreadRunAsync(Action action, System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.DataBind)
        {
            if (System.Windows.Application.Current == null || System.Windows.Application.Current.Dispatcher == null || System.Windows.Application.Current.Dispatcher.CheckAccess())
                action();
            else if (!System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(action, priority);
            }
        }
    }
}
