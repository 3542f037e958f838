using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroTix;
using MahApps.Metro.Controls;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using QuavaVex.Enums;
using QuavaVex.Models;
using QuavaVex.Jws;
using QuavaVex.ExtensionMethods;
using QuavaVex.Controls;
using System.Management;


namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MailBoxV2.xaml
    /// </summary>
    public partial class MailBoxV2 : WindowWithPosition, IView, IMailFolderSelector, ICloseHandler, IActivateMdiChild
    {
        private static object _isOpenLock = new object();
        private static bool _isOpen = false;

        private readonly Dictionary<ICommand, string> _commandToName = new Dictionary<ICommand, string>
        {
            { ApplicationCommands.Undo, "Undo" },
            { ApplicationCommands.Cut, "Cut" },
            { ApplicationCommands.Copy, "Copy" },
            { ApplicationCommands.Paste, "Paste" },
            { ApplicationCommands.SelectAll, "SelectAll" }
        };

        public const double MinMailFolderWidth = 150d;
        public const double DefaultMailFolderWidth = 192d;
        public const string MoveToTag = "MoveTo";
        public const string SaveToTag = "SaveTo";

        private MenuItem openSavedOnLanravex;
        private MenuItem openSavedOnMyPC;

        public MailBoxV2()
        {
            SetIsOpenValue(true);

            JwsSupport.CurrentMailViewType = JwsSupport.MailViewType.headers;

            InitializeComponent();
            // The XAML compiler attaches no handler named on an element of this assembly's own types.
            mailSearchInput.KeyDown += mailSearchInput_KeyDown;

            UserAccount.ActiveUserChanged += OnActiveUserChanged;
            EmailModel.Instance.MailboxOpenedRefreshRate();

            // Add handlers for window availability events
            CommandManager.AddPreviewCanExecuteHandler(this, OnPreviewCanExecuteHandler);
            CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecutedEvent);
            Application.Current.Resources["ETabFillSelectedBrush"] = Application.Current.Resources["ETabFillSelectedBrushDefault"];
            Application.Current.Resources["ETabFillBrush"] = Application.Current.Resources["ETabFillBrushDefault"];
            Application.Current.Resources["ETabTextBrush"] = Application.Current.Resources["ETabTextBrushDefault"];
            Application.Current.Resources["ETabTextSelectedBrush"] = Application.Current.Resources["ETabTextSelectedBrushDefault"];
            ContentRendered += OnContentRendered;
            DataContextChanged += OnDataContextChange;
            PopulateMoreTabDropdownMenu();
        }

        /// <summary>Applies the more tab dropdown menu items when the DataContext changes.</summary>
        private void OnDataContextChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            PopulateMoreTabDropdownMenu();
        }

        /// <summary>
        /// (Programmatically because of complications with command parameter binding) populates the context menu that 
        /// looks like an Outlook email folder list for the drafts/deleted/spam folders to navigate to them.
        /// </summary>
        private void PopulateMoreTabDropdownMenu()
        {
            // get the current viewmodel
            var viewModel = this.DataContext as MailBoxV2ViewModel;

            // clear what's there
            moreTabContextMenu.Items.Clear();
            
            // add the special folders to the collection
            moreTabContextMenu.Items.Add(new MenuItem() { Header = Properties.Resources.DraftFolder, Command = viewModel.OpenFolderCommand, CommandParameter = MailFolderType.Drafts });
            moreTabContextMenu.Items.Add(new MenuItem() { Header = Properties.Resources.DeletedMailFolder, Command = viewModel.OpenFolderCommand, CommandParameter = MailFolderType.Deleted });
            moreTabContextMenu.Items.Add(new MenuItem() { Header = Properties.Resources.SpamMailFolder, Command = viewModel.OpenFolderCommand, CommandParameter = MailFolderType.Spam });
            moreTabContextMenu.Items.Add(new Separator());
            this.openSavedOnLanravex = new MenuItem { Header = Properties.Resources.RemoteSavedRootFolderName, Command = viewModel.OpenFolderCommand, CommandParameter = MailFolderType.RemoteSaved };
            moreTabContextMenu.Items.Add(openSavedOnLanravex);
            this.openSavedOnMyPC = new MenuItem { Header = Properties.Resources.LocalEmailRoot, Command = viewModel.OpenFolderCommand, CommandParameter = MailFolderType.LocalSaved };
            moreTabContextMenu.Items.Add(openSavedOnMyPC);                        
            moreTabContextMenu.Items.Add(new Separator());
            moreTabContextMenu.Items.Add(new MenuItem() { Header = Properties.Resources.ShowFolderList, Command = viewModel.ShowFolderListCommand });        
        }


        void OnContentRendered(object sender, EventArgs e)
        {
            this.StartOnUiThread(() =>
            {
                if (ViewModel?.SelectedFolderHasMail ?? false)
                {
                    ViewModel.SelectedIndex = 0;
                    ViewModel.InFocus = true;
                }

            });

        }

        private MailBoxV2ViewModel ViewModel => DataContext as MailBoxV2ViewModel;

        private void OnActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {

            if (e != null)
            {
                if (e.Change == UserAccount.UserChange.signedOut)
                {
                    Close();                  
                }
                else if (e.Change == UserAccount.UserChange.reassigned)
                {
                    ViewModel.OnUserChanged();
                }
            }
        }        

        /// <summary>Passes the newly selected mail tab on to the view model.</summary>
        private void OnMailTabChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var selectedTab = e.AddedItems[0] as TabItem;
                if (selectedTab != null)
                {
                    try
                    {
                        ViewModel.SelectedTab = (MailTabType)selectedTab.Tag;
                        // keep the focus off the tab header itself
                        if (FocusManager.GetFocusedElement(this)?.GetType() == typeof(TabItem))
                        {
                            FocusManager.SetFocusedElement(this, this);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// This is a failsafe mechanism to ensure that we can not open multiple mailboxes at the same time.
        /// </summary>
        /// <returns></returns>
        public static bool IsOpen()
        {
            lock (_isOpenLock)
            {
                return _isOpen;
            }

        }
        /// <summary>
        /// A failsafe mechanism to ensure that we can not open multiple mailboxes at the same time.
        /// </summary>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public static bool SetIsOpenValue(bool isOpen)
        {
            lock (_isOpenLock)
            {
                _isOpen = isOpen;
                return _isOpen;
            }
        }
        public override bool LoadWindowPosition()
        {
            bool isSaved = LoadWindowPosition(
                    new WindowPosition()
                    {
                        left = 0,
                        height = 0.80,
                        width = Int32.Parse(Properties.Resources.MailBoxScreenWidth)
                    });
            if (!isSaved)
            {
                this._openingPosition.minOpenHeight = 470;
            }
            // Gives the view model a delegate that closes this window (another user selected).
            ViewModel.CloseView = this.Close;
            return isSaved;
        }
        private void OnPreviewCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            {
                var focusedWindow = WindowManager.Instance.GetWindowWithFocus();
                if (!Equals(this, focusedWindow))
                {
                    string commandName;
                    if (_commandToName.TryGetValue(e.Command, out commandName))
                    {
                        e.CanExecute = true;
                        e.Handled = true;
                        return;
                    }
                }
            }

            e.Handled = false;

        }

        private void OnPreviewExecutedEvent(object sender, ExecutedRoutedEventArgs e)
        {
            {
                var focusedWindow = WindowManager.Instance.GetWindowWithFocus();
                if (!Equals(this, focusedWindow))
                {
                    string commandName;
                    if (_commandToName.TryGetValue(e.Command, out commandName))
                    {
                        var focusedElement = FocusManager.GetFocusedElement(focusedWindow);
                        // look at the currently focused element and do our workarounds
                        WindowManager.Instance.ActivateWindow(focusedWindow);
                        InvokeCommandOnElement(commandName, focusedElement);
                        e.Handled = true;
                        return;
                    }
                }
            }

            e.Handled = false;

        }


        /// <summary>Invokes a method or command on the specified dependency object.</summary>
        /// <remarks>
        /// This is a very important fix to be able to access native text commands "Copy, Cut, Paste, SelectAll" from
        /// other windows other than ContactCard and when the target of that command is a native edit control.
        /// 
        /// We group these routines all together for now since we are not sure exactly what needs to be done since browser windows behave
        /// differently than textbox fields or the main webview itself.  We might need to split up the listed commands into some kind of also-static
        /// map to better refine the method and command access later with some added polymorphism.
        /// </remarks>
        /// <param name="commandName">The name of the command (or a method) to invoke on the dependency object</param>
        /// <param name="element">The element on which to invoke the command</param>
        public void InvokeCommandOnElement(string commandName, IInputElement element)
        {
            if (element == null)
            {
                return;
            }
            var depObj = element as DependencyObject;
            if (depObj != null)
            {
                var type = depObj.GetType();
                // special case: if there is a method that takes no params with the name of the command, use it first
                // also a special case: unlike copy or cut or paste, select all has no methods on a textbox and operates directly on the property though the native command is defined
                var plainMethod = type.GetMethod(commandName);
                if (null != plainMethod)
                {
                    plainMethod.Invoke(depObj, null);
                    return;
                }
                // more special cases: for general datagridrows and cells, like those used in the contact card address book, they do not support any of these methods and just need to use WPF's select all
                if (String.Equals(commandName, "SelectAll", StringComparison.OrdinalIgnoreCase) 
                    && (element as DataGridCell != null || element as DataGridRow != null))
                {
                    // search for parent of this element until the visual tree until you find a container object
                    DependencyObject parent = VisualTreeHelper.GetParent(depObj);
                    while (parent != null && parent.IsNotA<ExtendedDataGrid>())
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                    // then try and run the select all method since this worked (in testing 2/3/2016) in a datagridcell in the contactcard address book.
                    ExtendedDataGrid resultGrid = parent as ExtendedDataGrid;
                    if (resultGrid != null)
                    {
                        resultGrid.SelectAll();
                    }
                    return;
                }
                // now we keep considering another case since apparently for the reading pane, the focused element is the webview itself and it has no methods but 
                // the _commandToName parameter is going to look like Copy, Cut, Paste, or SelectAll.  Copy and Paste are implicitly handled since WPF's edit copy and paste
                // actually does something very similar under the hood, but Cut and SelectAll need some special massaging
                object objCommand = null;
                PropertyInfo commandProperty = type.GetProperty(commandName + "Command");
                if (null != commandProperty)
                {
                    objCommand = commandProperty.GetValue(depObj, null);
                }

                // ...invoking the command's Execute method. 
                if (objCommand != null)
                {
                    plainMethod = objCommand.GetType().GetMethod("Execute");
                    if (null != plainMethod)
                    {
                        plainMethod.Invoke(objCommand, new object[] { depObj });
                    }
                }
            }
        }

        private void mailSearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ((MailBoxV2ViewModel)DataContext).SearchMailAsync();
                
            }
        }        

        /// <summary>Selects the specified mail folder if a mail folder with that type can be found.</summary>
        /// <param name="folderType">The mail folder type to search for and navigate to.</param>
        public void Select(MailFolderType folderType)
        {
            ViewModel?.SwitchToFolderByType(folderType, true, true);
        }

        public bool OnWindowClosing(bool force)
        {
            UserAccount.ActiveUserChanged -= OnActiveUserChanged;            
            ViewModel?.WindowClosedCommand.Execute(null);
            ViewModel?.CleanUp();
            SetIsOpenValue(false);
            return true;
        }

        public void OnActiveChildChanged(bool isActive)
        {
            ViewModel?.OnActivatedChanged(isActive);            
        }

        public void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            ViewModel?.OnActivatedChanged(isAppActive && isChildActive);
        }

        /// <summary>Shows the more tab context menu.</summary>
        /// <param name="sender">The object that sent the event.</param>
        /// <param name="e">The event arguments.</param>
        private void moreTab_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (moreTab?.ContextMenu != null)
            {
                ContextMenuHandler.BuildMenuForLanravexDestinations(
                    "Open",
                    ViewModel.MailFolders,
                    this.openSavedOnLanravex,
                    null,
                    ViewModel.OpenFolderCommand,
                    null);

                ContextMenuHandler.BuildMenuForMyPcDestinations(
                    "Open",
                    ViewModel.MailFolders,
                    null,
                    this.openSavedOnMyPC,
                    ViewModel.OpenFolderCommand,
                    null);

                moreTab.ContextMenu.IsOpen = true;
            }

            e.Handled = true;
        }
    }
}
