/*
 * Backs the favorites settings panel. Its commands save all favorites to a file, load favorites
 * from a file either replacing or appending to the current set, and reset the font and text
 * preferences. Loading runs open dialog, then FavoritesHandlerV2.LoadAsync, then for a replace a
 * confirmation and a mandatory backup of the current favorites, then BulkAdd, with a message box
 * reporting each outcome. FavoriteFontSize reads and writes FavoriteSettings.Instance directly, so
 * the panel and the shared settings stay in step.
 */
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Favorites.v2;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Web;
using NLog;
using QuavaVex.Views;
using QuavaVex.Models.Favorites;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// Represents the favorites settings control viewmodel.
    /// </summary>
    public class FavoritesSettingsControlViewModel : BindableBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FavoritesSettingsControlViewModel"/> class.
        /// </summary>
        public FavoritesSettingsControlViewModel()
        {
            this.SaveCommand = new DelegateCommand(this.SaveFavorites);
            // Replace and append share one method; the replace flag selects the confirmation and
            // backup step and is passed on to BulkAdd.
            this.ReplaceCommand = new DelegateCommand(() => UploadFavorites(replace: true));
            this.AppendCommand = new DelegateCommand(() => UploadFavorites(replace: false));
            this.ResetFontAndTextCommand = new DelegateCommand(() =>
            {
                FavoriteSettings.Instance.Reset(FavoriteSettings.FavoritePrefCategory.fontAndText);
                // Reset changes the stored font size behind this view model, so a change is raised
                // for the bound property to re-read it.
                OnPropertyChanged(() => this.FavoriteFontSize);                
            });
        }

        /// <summary>
        /// Uploads the favorites.
        /// </summary>
        private async void UploadFavorites(bool replace)
        {
            var fileNames = DialogHandler.ShowOpenFileDialog(Resources.ManageFavoritesOpenFileExtensions, false, DialogHandler.FavoritesFileDirectory);
            // A cancelled dialog or an empty selection gives a null file name, and the method then
            // does nothing.
            var fileName = fileNames != null ? fileNames.FirstOrDefault() : null;
            if (fileName != null && !string.IsNullOrWhiteSpace(fileName))
            {
                // Check the file format
                var proceedToUpload = true;
                IEnumerable<IFavoriteItem> favorites = await FavoritesHandlerV2.Instance.LoadAsync(fileName);
                // A null or empty load result gets the same open-file error, whether the file held
                // nothing or could not be read as favorites.
                if (favorites != null && favorites.Any())
                {
                    if (replace)
                    {
                        if (DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsReplaceFavorites,
                            Resources.FavoritesSettingsReplaceWarning, null, true) == MessageBoxEx.SelectedButton.OK)
                        {
                            // The backup goes to the user's Personal folder. Its name comes from
                            // the default save-name format and the active screen name, with
                            // invalid file name characters replaced by '_'.
                            string backupLocation = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), string.Format(Resources.ManageFavoritesSaveDefaultFileNameFormat, UserAccount.ActiveScreenname).ReplaceInvalidFileNameCharacters('_'));
                            bool dummy;
                            // Only the returned path is used; the out flag is discarded.
                            backupLocation = FileTransferHandler.CheckDuplicateFileName(backupLocation, out dummy, true);
                            // A replace only proceeds once this backup save succeeds. On failure
                            // the user is told the replace was cancelled and the current favorites
                            // are kept.
                            if ((await FavoritesHandlerV2.Instance.SaveAsync(backupLocation)).Success)
                            {
                                DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsReplaceFavorites,
                                    string.Format(Resources.FavoritesSettingsBackupConfirmationFormatString, backupLocation));
                            }
                            else
                            {
                                DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsReplaceFavorites, Resources.FavoriteSettingsReplaceCanceled);
                                proceedToUpload = false;
                            }
                        }
                        else
                        {
                            // Declining the confirmation cancels silently, with no further
                            // message.
                            proceedToUpload = false;
                        }
                    }

                    // Appends skip the block above, so proceedToUpload is still true and the
                    // loaded favorites are added directly.
                    if (proceedToUpload == true)
                    {
                        // BulkAdd receives the replace flag, so the same call either swaps out or
                        // extends the current favorites.
                        var uploadSucceeded = await FavoritesHandlerV2.Instance.BulkAdd(favorites, replace);
                        if (uploadSucceeded)
                        {
                            DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsReplaceFavorites, Resources.FavoritesSettingsUpdatedSuccessfully);
                        }
                        else
                        {
                            DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsReplaceFavorites, Resources.FavoritesSettingsUpdateFailed);
                        }
                    }
                }
                else
                {
                    DialogHandler.ShowLanravexMessage(Resources.FavoritesSettingsManageFavorites,
                        Resources.FavoritesSettingsOpenFileError);
                }
            }
        }

        /// <summary>
        /// Saves the favorites.
        /// </summary>
        private async void SaveFavorites()
        {
            // The suggested file name is built from the active screen name, and the dialog starts
            // in the last-used favorites directory.
            string fileName = DialogHandler.ShowSaveFileDialog(string.Format(Resources.ManageFavoritesSaveDefaultFileNameFormat, UserAccount.ActiveScreenname), Resources.ManageFavoritesSaveFileExtensions, false, DialogHandler.FavoritesFileDirectory);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // The directory is remembered before saving, so later open and save dialogs start
                // there even if this save fails.
                DialogHandler.FavoritesFileDirectory = Path.GetDirectoryName(fileName);

                var saveResult = await FavoritesHandlerV2.Instance.SaveAsync(fileName);

                string message = string.Empty;
                // Success shows the confirmation text, and a failure shows the handler's own
                // message. A failure with a blank message shows nothing. Both cases use the
                // Information icon.
                if (saveResult.Success == true)
                {
                    message = Resources.SaveFavoritesConfirmationMessage;
                }
                else if (!string.IsNullOrWhiteSpace(saveResult.Message))
                {
                    message = saveResult.Message;
                }

                if (!string.IsNullOrWhiteSpace(message))
                {
                    DialogHandler.ShowMessage(Resources.SaveFavoritesConfirmationTitle,
                            message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }

            }
        }

        /// <summary>
        /// Gets or sets the favorites font to display the favorites.
        /// </summary>
        public Enums.FontSize FavoriteFontSize
        {
            get
            {
                return FavoriteSettings.Instance.FavoriteFontSize;
            }
            set
            {
                // Writes straight to the shared FavoriteSettings and then notifies, so the binding
                // re-reads the stored value.
                FavoriteSettings.Instance.FavoriteFontSize = value;
                OnPropertyChanged(() => this.FavoriteFontSize);
            }
        }

        /// <summary>
        /// Gets the command used to save favorites.
        /// </summary>
        public ICommand SaveCommand
        {
            get; private set;
        }

        /// <summary>
        /// Gets the command used to replace favorites.
        /// </summary>
        public ICommand ReplaceCommand
        {
            get; private set;
        }

        /// <summary>
        /// Gets the command used to append favorites.
        /// </summary>
        public ICommand AppendCommand
        {
            get; private set;
        }

        /// <summary>
        /// Gets the command used to reset the favorites font and text.
        /// </summary>
        public ICommand ResetFontAndTextCommand
        {
            get; private set;
        }
    }
}
