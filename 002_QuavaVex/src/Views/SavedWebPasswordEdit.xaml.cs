/*
 * Dialog that edits the id and password of one saved web login and writes the result to the user
 * database. SetItemData loads the record first. Save then builds a fresh record keeping the
 * original domain and last-used time, deletes the old record if the id changed, and inserts or
 * updates the new one.
 */
using System.Windows;
using QuavaVex.Models;
using NuGet;

namespace QuavaVex.Views
{
    public partial class SavedWebPasswordEdit : Window
    {
        private WebIdAndPassword itemData;

        public SavedWebPasswordEdit()
        {
            InitializeComponent();
        }

        public void SetItemData(ref WebIdAndPassword input)
        {
            itemData = input;
            if (itemData != null)
            {
                // A null input leaves the boxes empty and makes Save write nothing.
                IdTextBox.Text = itemData.Id;
                PasswordTextBox.Text = itemData.WebPassword;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes must be non-empty for a write; otherwise nothing is stored, yet the
            // dialog still closes with DialogResult true.
            if (itemData != null && !IdTextBox.Text.IsEmpty() && !PasswordTextBox.Text.IsEmpty())
            {
                WebIdAndPassword newInput = new WebIdAndPassword();
                newInput.Id = IdTextBox.Text;
                newInput.WebPassword = PasswordTextBox.Text;
                newInput.Domain = itemData.Domain;
                newInput.LastUsed = itemData.LastUsed;
                // A changed id deletes the old row first, so the login does not remain under both
                // ids.
                if (itemData != null && (itemData.Id != IdTextBox.Text))
                {
                    itemData.Delete(Database.Instance.UserContext);
                }
                newInput.InsertOrUpdate(Database.Instance.UserContext, false, true);

            }
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
