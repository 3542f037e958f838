/*
 * Modal dialog for renaming a favorite whose name is already taken. It opens with the old name
 * selected in the text box, and after a save the caller reads NewName.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Controls;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.ViewModels;
using System.Windows.Input;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for FavoriteNameConflict.xaml
    /// </summary>
    public partial class FavoriteNameConflict : Window, IView
    {
        public FavoriteNameConflict(string orignalName, IEnumerable<string> namesToExclude)
        {
            InitializeComponent();

            // Needs DataContext to hold a FavoriteNameConflictViewModel after InitializeComponent.
            // The new name starts out equal to the old one.
            Model.ExcludedNames = namesToExclude;
            Model.OldName = orignalName;
            Model.NewName = orignalName;

            // Focus is set on Loaded, once the window is shown. Selecting all lets typing replace
            // the name.
            this.Loaded += (sender, e) =>
            {
                Keyboard.Focus(newNameTextbox);
                newNameTextbox.SelectAll();
            };
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes a dialog opened with ShowDialog, which then returns true.
            this.DialogResult = true;
        }

        #region Private Members

        private FavoriteNameConflictViewModel Model
        {
            get { return this.DataContext as FavoriteNameConflictViewModel; }
        }

        public string NewName
        {
            get { return Model.NewName; }
        }
        #endregion
    }
}
