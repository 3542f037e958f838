/*
 * Hosts a save drop-down whose menu lists destination folders on Lanravex and on My PC, rebuilt
 * from the bound properties every time the menu opens. Callers supply the folders, the current
 * message location, and the save, local-save and create commands as dependency properties.
 * ContextMenuHandler turns these into submenu items under the first two entries of the drop-down's
 * context menu.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.MailInterfaces;
using QuavaVex.Util;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Interaction logic for SaveMailDropDownControl.xaml
    /// </summary>
    public partial class SaveMailDropDownControl : System.Windows.Controls.UserControl
    {

        public SaveMailDropDownControl()
        {
            InitializeComponent();

            // Relies on the XAML order of the context menu: item 0 hosts Lanravex destinations and
            // item 1 hosts My PC destinations. A different order or item type gives the wrong item
            // or null.
            SavedOnLanravexMenuItem = saveDropDownMenu.DropDownContextMenu.Items[0] as MenuItem;
            SavedOnMyPcMenuItem = saveDropDownMenu.DropDownContextMenu.Items[1] as MenuItem;

            saveDropDownMenu.DropDownContextMenu.Opened += this.OnDropDownMenuOpened;
        }

        private void OnDropDownMenuOpened(object sender, RoutedEventArgs e)
        {
            // Without folders, no menu is built and the two items keep whatever they held before.
            if (MailFolders != null)
            {
                ContextMenuHandler.BuildMenuForLanravexDestinations("DropButtonSave", MailFolders, SavedOnLanravexMenuItem, MessageLocation, SaveCommand, CreateCommand);
                // The outgoing flag is false when MessageLocation is null. The current location is
                // passed as a one-element array, which may hold null.
                ContextMenuHandler.BuildMenuForMyPcDestinations("DropButtonSave", MailFolders, (bool?)(MessageLocation != null && MessageLocation.IsOutgoing), SavedOnMyPcMenuItem, SaveLocalCommand, CreateCommand, new MailFolderBase[] { MessageLocation });
            }
        }

        #region Properties

        /// <summary>
        /// Captured once in the constructor and reused on every menu opening.
        /// </summary>
        private MenuItem SavedOnLanravexMenuItem { get; set; }
        private MenuItem SavedOnMyPcMenuItem { get; set; }

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Read at each menu opening, so a change takes effect the next time the menu opens.
        /// </summary>
        public static readonly DependencyProperty MessageLocationProperty = DependencyProperty.Register("MessageLocation", typeof(MailFolderBase), typeof(SaveMailDropDownControl));
        public MailFolderBase MessageLocation
        {
            get { return this.GetValue(MessageLocationProperty) as MailFolderBase; }
            set { this.SetValue(MessageLocationProperty, value); }
        }

        public static readonly DependencyProperty MailFoldersProperty = DependencyProperty.Register("MailFolders", typeof(IEnumerable<MailFolderBase>), typeof(SaveMailDropDownControl));
        public IEnumerable<MailFolderBase> MailFolders
        {
            get { return this.GetValue(MailFoldersProperty) as IEnumerable<MailFolderBase>; }
            set { this.SetValue(MailFoldersProperty, value); }
        }

        public static readonly DependencyProperty SaveCommandProperty = DependencyProperty.Register("SaveCommand", typeof(ICommand), typeof(SaveMailDropDownControl));
        public ICommand SaveCommand
        {
            get { return this.GetValue(SaveCommandProperty) as ICommand; }
            set { this.SetValue(SaveCommandProperty, value); }
        }

        /// <summary>
        /// The field name differs from the registered name. Bindings and styles refer to this
        /// property as CreateCommand.
        /// </summary>
        public static readonly DependencyProperty CreateFolderCommandProperty = DependencyProperty.Register("CreateCommand", typeof(ICommand), typeof(SaveMailDropDownControl));
        public ICommand CreateCommand
        {
            get { return this.GetValue(CreateFolderCommandProperty) as ICommand; }
            set { this.SetValue(CreateFolderCommandProperty, value); }
        }

        /// <summary>
        /// SaveLocalCommand Dependency Property
        /// </summary>
        public static readonly DependencyProperty SaveLocalCommandProperty = DependencyProperty.Register("SaveLocalCommand", typeof(ICommand), typeof(SaveMailDropDownControl));
        public ICommand SaveLocalCommand
        {
            get { return (ICommand)this.GetValue(SaveLocalCommandProperty); }
            set { this.SetValue(SaveLocalCommandProperty, value); }
        }

        #endregion
    }
}
