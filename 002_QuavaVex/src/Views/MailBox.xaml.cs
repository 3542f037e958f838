/*
 * Code-behind for the mailbox window. It keeps the mail tab control and the view model's
 * SelectedTab in step, rebinds search suggestions to the chosen filter, and turns the view model's
 * colour strings into application-wide tab brushes, which the constructor first resets to their
 * defaults. It also relays the standard edit commands: while another window has focus, Undo, Cut,
 * Copy, Paste and SelectAll raised here are enabled and then run by reflection on that window's
 * focused element. A static flag guarded by a lock records whether a mailbox is open; the
 * constructor sets it, and OnClosing clears it and removes the event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Mvvm;

using QuavaVex.Util;
using QuavaVex.ViewModels;
using QuavaVex.Enums;
using QuavaVex.Models;
using QuavaVex.ExtensionMethods;
using QuavaVex.Controls;
using LanravexExtendedControls;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MailBox.xaml
    /// </summary>
    public partial class MailBox : WindowWithPosition, IView, IMailFolderSelector, ICloseHandler, IActivateMdiChild
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("MailBox");

        /// <summary>
        /// Guards _isOpen, which is static and therefore shared by every MailBox; the last
        /// SetIsOpenValue call wins.
        /// </summary>
        private static object _isOpenLock = new object();
        private static bool _isOpen = false;

        /// <summary>
        /// Maps each relayed command to the name that reflection looks up, first as a method and
        /// then as a property with Command appended; commands missing from this map are never
        /// relayed.
        /// </summary>
        private Dictionary<ICommand, string> _commandToName = new Dictionary<ICommand, string>()
                    {
                        {ApplicationCommands.Undo, "Undo"},
                        {ApplicationCommands.Cut, "Cut"},
                        {ApplicationCommands.Copy, "Copy"},
                        {ApplicationCommands.Paste, "Paste"},
                        {ApplicationCommands.SelectAll, "SelectAll"}
                    };

        #region Class Members

        public MailBox()
        {
            SetIsOpenValue(true);
            InitializeComponent();
            searchFilter.SelectionChanged += searchFilter_SelectionChanged;
            // Model reads DataContext, so the DataContext must already be a MailBoxViewModel once
            // InitializeComponent returns, or this line throws.
            Model.PropertyChanged += OnModelPropertyChanged;
            UserAccount.ActiveUserChanged += OnActiveUserChanged;
            EmailModel.Instance.MailboxOpenedRefreshRate();
            CommandManager.AddPreviewCanExecuteHandler(this, OnPreviewCanExecuteHandler);
            CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecutedEvent);

            // These application resources outlive any one window, and OnModelPropertyChanged
            // replaces them with custom brushes, so each new mailbox starts from the defaults.
            Application.Current.Resources["ETabFillSelectedBrush"] = Application.Current.Resources["ETabFillSelectedBrushDefault"];
            Application.Current.Resources["ETabFillBrush"] = Application.Current.Resources["ETabFillBrushDefault"];
            Application.Current.Resources["ETabTextBrush"] = Application.Current.Resources["ETabTextBrushDefault"];
            Application.Current.Resources["ETabTextSelectedBrush"] = Application.Current.Resources["ETabTextSelectedBrushDefault"];
        }


        private MailBoxViewModel Model
        {
            get
            {
                return this.DataContext as MailBoxViewModel;
            }
        }

        #endregion

        #region Events

        private void OnActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e != null && e.Change == UserAccount.UserChange.signedOut)
            {
                this.Close();
            }
        }

        private void searchFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mailSearchString != null)
            {
                // If the filter is "none", clear the binding to emails, otherwise use them to power the autocomplete popup
                if ((EmailSearchFilter)searchFilter.SelectedItem == EmailSearchFilter.None)
                {
                    BindingOperations.ClearBinding(mailSearchString, ExtendedAutoCompleteBox.ItemsSourceProperty);
                }
                else
                {
                    mailSearchString.SetBinding(ExtendedAutoCompleteBox.ItemsSourceProperty, new Binding("EmailSuggestions"));
                }
            }
        }

        /// <summary>
        /// When the user selects a tab that is not the active tab,
        /// record the type of the tab that is being switched to.
        /// </summary>
        /// <param name="sender">the tab control that received the tab change</param>
        /// <param name="e">additional event information</param>
        private void OnMailTabChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                TabItem selectedTab = e.AddedItems[0] as TabItem;
                if (selectedTab != null)
                {
                    // Writing the tab's Tag to the model raises SelectedTab, and
                    // OnModelPropertyChanged maps that value back to the tab whose Tag equals it.
                    Model.SelectedTab = selectedTab.Tag;
                }
            }
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // If the MailBoxViewModel set SelectedTab to a folder type other than None, select the correct tab item
            if (e.PropertyName == "SelectedTab" && Model.IsMailTabAFolderType((MailTabType)Model.SelectedTab))
            {
                // object.Equals compares the boxed tag with SelectedTab by value; if no tab
                // matches, the selection stays as it is.
                TabItem matchingTab = mailboxTabs.ItemContainerGenerator.Items.Cast<TabItem>().FirstOrDefault(t => object.Equals(t.Tag, Model.SelectedTab));
                if (matchingTab != null)
                {
                    matchingTab.IsSelected = true;
                }
            }
            else if (e.PropertyName == "ETabFillColor" && !String.IsNullOrEmpty(Model.ETabFillColor))
            {
                try
                {
                    // For example, "#FF0000" or "Red" gives a red brush that replaces the
                    // application resource; an unparsable string throws FormatException and the
                    // previous brush stays.
                    Color color = (Color)ColorConverter.ConvertFromString(Model.ETabFillColor);
                    Application.Current.Resources["ETabFillBrush"] = new SolidColorBrush(color);
                }
                catch (System.FormatException) { } // Don't do anything if the control color was not valid
            }
            else if (e.PropertyName == "ETabFillSelectedColor" && !String.IsNullOrEmpty(Model.ETabFillSelectedColor))
            {
                try
                {
                    Color color = (Color)ColorConverter.ConvertFromString(Model.ETabFillSelectedColor);
                    Application.Current.Resources["ETabFillSelectedBrush"] = new SolidColorBrush(color);
                }
                catch (System.FormatException) { } // Don't do anything if the control color was not valid
            }
            else if (e.PropertyName == "ETabTextColor" && !String.IsNullOrEmpty(Model.ETabTextColor))
            {
                try
                {
                    Color color = (Color)ColorConverter.ConvertFromString(Model.ETabTextColor);
                    Application.Current.Resources["ETabTextBrush"] = new SolidColorBrush(color);
                }
                catch (System.FormatException) { } // Don't do anything if the control color was not valid
            }
            else if (e.PropertyName == "ETabTextSelectedColor" && !String.IsNullOrEmpty(Model.ETabTextSelectedColor))
            {
                try
                {
                    Color color = (Color)ColorConverter.ConvertFromString(Model.ETabTextSelectedColor);
                    Application.Current.Resources["ETabTextSelectedBrush"] = new SolidColorBrush(color);
                }
                catch (System.FormatException) { } // Don't do anything if the control color was not valid
            }

        }


        #region WindowWithPosition Members

        /// <summary>
        /// Loads the window position, called when MdiWindow is created
        /// </summary>
        /// <returns>True if position is loaded, false if position be default, meaning the window is absolutely positioned</returns>
        public override bool LoadWindowPosition()
        {
            // Default placement used when no saved position exists: left 0, height 0.8, and a
            // width parsed from the MailBoxScreenWidth resource, which must hold an integer or
            // int.Parse throws.
            bool ret = base.LoadWindowPosition(new WindowPosition
                                               {
                                                   left = 0.0,
                                                   height = 0.8,
                                                   width = int.Parse(QuavaVex.Properties.Resources.MailBoxScreenWidth)
                                               });

            if (!ret)
            {
                // If the window position was not loaded, restore to the high resolution settings.
                _openingPosition.minOpenHeight = 470;
            }
            // Gives the view model a delegate that closes this window.
            Model.CloseView = this.Close;
            return ret;
        }

        #endregion

        #region command routing

        /// <summary>
        /// Enables a mapped command and marks it handled only while another window has focus, so
        /// this window can relay it; in every other case normal routing decides.
        /// </summary>
        private void OnPreviewCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            Window activeWindow = WindowManager.Instance.GetWindowWithFocus();
            if (this != activeWindow && _commandToName.TryGetValue(e.Command, out string name))
            {
                e.CanExecute = true;
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }

        }        

        /// <summary>
        /// Runs a command by name on an element through reflection. It tries, in order, a public
        /// method with that name, the SelectAll case for data grid cells and rows, and a property
        /// named name plus Command, whose Execute is called with the element as its argument. An
        /// element that is not a DependencyObject does nothing.
        /// </summary>
        public void InvokeCommandOnElement(string commandName, IInputElement element)
        {
            if (element == null) { return; }

            DependencyObject dp = element as DependencyObject;

            if (dp != null)
            {
                Type type = dp.GetType();

                MethodInfo methodInfo = type.GetMethod(commandName);
                if (null != methodInfo)
                {
                    methodInfo.Invoke(dp, null);
                    return;
                }

                if (String.Equals(commandName, "SelectAll", StringComparison.OrdinalIgnoreCase))
                {
                    //select all  works for datagrids instead
                    if (element is DataGridCell || element is DataGridRow)
                    {
                        // Walks up the visual tree to the nearest ExtendedDataGrid; if none is
                        // found nothing is selected, and the Command property is still not tried.
                        DependencyObject parent = VisualTreeHelper.GetParent(dp);
                        while (parent != null && parent.IsNotA<ExtendedDataGrid>())
                        {
                            parent = VisualTreeHelper.GetParent(parent);
                        }
                        ExtendedDataGrid grid = parent as ExtendedDataGrid;
                        if (grid != null)
                        {
                            grid.SelectAll();
                        }
                        return;
                    }
                }

                object command = null;
                PropertyInfo commandInfo = type.GetProperty(commandName + "Command");
                if (null != commandInfo)
                {
                    command = commandInfo.GetValue(dp, null);
                }

                if (command != null)
                {
                    // Execute is looked up on the command's runtime type, and the focused element
                    // is passed as its parameter.
                    methodInfo = command.GetType().GetMethod("Execute");
                    if (null != methodInfo)
                    {
                        methodInfo.Invoke(command, new object[] { dp });
                    }
                }
            }
        }

        private void OnPreviewExecutedEvent(object sender, ExecutedRoutedEventArgs e)
        {
            Window activeWindow = WindowManager.Instance.GetWindowWithFocus();
            if ((this != activeWindow) && _commandToName.TryGetValue(e.Command, out string name))
            {
                // The focused element is read before the other window is activated, and the
                // command then runs on it; for example, Copy raised here while another window has
                // focus copies from that window's focused control.
                IInputElement activeElement = FocusManager.GetFocusedElement(activeWindow);
                WindowManager.Instance.ActivateWindow(activeWindow);
                InvokeCommandOnElement(name, activeElement);
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        #endregion

        #region Attachments and Inline Attachments

        private class ImageUiExchange
        {
            public Image ImageCtrl { get; set; }

            public MemoryStream MemStream { get; set; }

            public ImageUiExchange(Image inImageCtrl, MemoryStream inMemStream)
            {
                ImageCtrl = inImageCtrl;
                MemStream = inMemStream;
            }
        }

        #endregion

        //leaking event handlers because OnClosed isn't always called.
        protected override void OnClosing(CancelEventArgs e)
        {
            UserAccount.ActiveUserChanged -= OnActiveUserChanged;
            Model.PropertyChanged -= OnModelPropertyChanged;
            Model.WindowClosedCommand.Execute(null);
            Model.CleanUp();
            // The flag is cleared as soon as closing starts, whether or not the close completes.
            SetIsOpenValue(false);
            base.OnClosing(e);
        }


        /// <summary>
        /// Reads the shared flag under the lock; it is true when the latest SetIsOpenValue call
        /// passed true.
        /// </summary>
        public static bool IsOpen()
        {
            bool ret = false;
            lock (_isOpenLock)
            {
                ret = _isOpen;
            }

            return ret;
        }


        /// <summary>
        /// Returns the value just stored, read inside the same lock.
        /// </summary>
        public static bool SetIsOpenValue(bool isOpen)
        {
            lock (_isOpenLock)
            {
                _isOpen = isOpen;
                return _isOpen;
            }
        }

 

        #endregion

        #region IMailFolderSelector

        public void Select(MailFolderType folderType)
        {
            Model.SelectFolder(folderType);
        }

        #endregion

        #region ICloseHandler

        /// <summary>
        /// Passes the force flag to the tab and both ad panels, and always reports that closing may
        /// continue.
        /// </summary>
        public bool OnWindowClosing(bool force)
        {
            _logger.Warn("Start OnWindowClosing for MailBox.");
            ETab.RequestClose(force);
            towerAd.RequestClose(force);
            footerAd.RequestClose(force);
            _logger.Warn("End OnWindowClosing for MailBox.");
            return true;
        }
        #endregion

        #region IActivateMdiChild
        public void OnActiveChildChanged(bool isActive)
        {
            Model.OnActivatedChanged(isActive);
        }

        public void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            // The model counts as active only when both the application and this child are active;
            // for example, an active app with another child active gives false.
            Model.OnActivatedChanged(isAppActive && isChildActive);
        }

        #endregion


    }
}
