/*
 * Manages the user's own desktop backgrounds in the settings view. It loads the stored local
 * images into the shared Images collection, adds files the user picks, removes selected items and
 * marks one as default. Loading runs on a worker thread through LoadLocalImages, which raises
 * SettingBusyToggle around the work. Images is kept ending with a CanAdd placeholder tile while
 * fewer than MaxLocalImages entries exist. Loads strip that tile first and add it back afterward,
 * and removals restore it through AddPlusToEndIfNeeded.
 */
using QuavaVex.Events;
using QuavaVex.Models;
using static QuavaVex.Models.Database;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.ViewModels.DesktopBackgrounds;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Win32;
using static System.Environment;
using System.ComponentModel;
using System.Data.SQLite;

namespace QuavaVex.ViewModels
{
    public class LocalFilesDesktopViewModel : BackgroundSourceViewModelBase
    {
        public delegate void ControlEvent();

        private static NLog.Logger _logger = NLog.LogManager.GetLogger(nameof(LocalFilesDesktopViewModel));

        /// <summary>
        /// Set before the first LoadImages call, so the constructor and InitImages together load at
        /// most once; deferLoadingForTesting leaves it false until InitImages runs.
        /// </summary>
        public Boolean areImagesLoaded = false;

        public long MaxLocalImages { get; private set; }

        public LocalFilesDesktopViewModel(Boolean deferLoadingForTesting = false)
        {
            // Upper bound on stored local backgrounds, read from preferences with 20 as the
            // fallback. It is used both for the placeholder check and for rejecting file
            // selections that are too large.
            MaxLocalImages = PrefCache.Instance.GetPref("TestConfig.MaxLocakBackgrounds", 20L);
            // Command handlers receive the view's parameter as Object and ignore values of the
            // wrong type.
            WireCollectionToList = new DelegateCommand<Object>(SetCollectionOnList);
            Add = new DelegateCommand(AddImage);
            Remove = new DelegateCommand<Object>(RemoveImage);
            RemoveItem = new DelegateCommand<Object>(RemoveThemeItem);
            SelectedItemChanged = new DelegateCommand<Object>(MakeDefaultItem);
            // Closing the settings aborts any pending remote theme download; passing true keeps
            // EndDownload from publishing the busy-indicator reset.
            GlobalEventHandler.Instance.GetEvent<SettingClosing>().Subscribe((eve) => ThemeData.EndDownload(true));
            if (!deferLoadingForTesting)
            {
                areImagesLoaded = true;
                LoadImages();
            }
        }

        /// <summary>
        /// Loads on first use when the constructor deferred loading; later calls do nothing, and
        /// the search term is not used.
        /// </summary>
        public override void InitImages(String inSearchTerm)
        {
            if (!areImagesLoaded)
            {
                areImagesLoaded = true;
                LoadImages();
            }
        }

        public ICommand WireCollectionToList { get; private set; }
        public ICommand Add { get; private set; }
        public ICommand Remove { get; private set; }
        public ICommand RemoveItem { get; private set; }
        public ICommand SelectedItemChanged { get; private set; }



        /// <summary>
        /// Binds an ItemsControl passed as the command parameter to the shared Images collection;
        /// any other parameter type is ignored.
        /// </summary>
        private void SetCollectionOnList(Object list)
        {
            ItemsControl ic = list as ItemsControl;
            if (ic != null)
            {
                ic.ItemsSource = Images;
            }
        }



        /// <summary>
        /// Appends a placeholder only when the last item is a real image. An empty collection gets
        /// nothing, and no MaxLocalImages check is made here, unlike the end of
        /// InternalLoadLocalImages.
        /// </summary>
        public void AddPlusToEndIfNeeded()
        {
            lock (Images.SyncObject) //locks stop itteration errors
            {
                if (Images.Any())
                {
                    //If the last one is not set to can add then add the add collection item
                    ThemeData last = Images.Last();
                    if (last != null && !last.CanAdd)
                        Images.Add(new ThemeData { CanAdd = true });
                }
            }
        }

        /// <summary>
        /// With backupImages, the given files are first stored through DesktopBackgroundHandler.
        /// Images is then rebuilt from every background whose SourceId is "-LOCAL-", reading each
        /// blob from the user database. Without backupImages, the file names are wrapped as unsaved
        /// ThemeData entries. fullReload also clears the handler's Backgrounds first.
        /// </summary>
        public void InternalLoadLocalImages(String[] localImages, Boolean fullReload = false, Boolean backupImages = false)
        {
            if (fullReload)
            {
                DesktopBackgroundHandler.Instance.Backgrounds.Clear();
                lock (Images.SyncObject) //locks stop itteration errors
                {
                    Images.Clear();
                }
            }
            else
            {
                // A kept placeholder would end up in the middle of the list once new items are
                // appended after it.
                lock (Images.SyncObject) //locks stop itteration errors
                {
                    //If the last one is set to can add then remove the can add item
                    if (Images.Any())
                    {
                        ThemeData lastImg = Images.Last();

                        if (lastImg != null)
                        {
                            if (lastImg.CanAdd)
                            {
                                Images.Remove(lastImg);
                            }
                        }
                    }
                }
            }

            if (backupImages)
            {
                if (localImages != null)
                {
                    DesktopBackgroundHandler.Instance.AddBackgrounds(localImages);
                }

                // The list is rebuilt from the handler below, so the old entries go here; after a
                // fullReload it is already empty.
                if (!fullReload)
                {
                    lock (Images.SyncObject) //locks stop itteration errors
                    {
                        Images.Clear();
                    }
                }

                using (UserDbContext context = Database.Instance.OpenUserContext())
                {
                    // If no user context opens, nothing is loaded from storage, but the
                    // placeholder step below still runs.
                    if (context != null)
                    {
                        SQLiteCommand cmd = Database.Instance.GetCommandForContext(context);
                        List<ThemeData> newThemes = new List<ThemeData>();
                        foreach (ThemeImage ti in DesktopBackgroundHandler.Instance.Backgrounds)
                        {
                            if (ti.SourceId == "-LOCAL-")
                            {
                                ThemeData tmd = new ThemeData();
                                // One command object from the context is reused for every blob
                                // read.
                                tmd.LoadThemeBitmap(ti, ti.GetBlob(context, cmd));
                                newThemes.Add(tmd);
                            }
                        }

                        Images.Append(newThemes); //This does not post to the collection                    
                    }
                }
            }
            else
            {
                if (localImages != null)
                {
                    Images.Append(Array.ConvertAll(localImages, fileName => new ThemeData(fileName)));
                }
            }

            // Example: with MaxLocalImages 20, a list of 19 images gets a placeholder tile, while
            // a list of 20 gets none, so no further add is offered.
            if (Images == null || MaxLocalImages > Images.Count)
            {
                Images.Append(new ThemeData[] { new ThemeData { CanAdd = true } });
            }
        }

        /// <summary>
        /// The finally block clears the busy indicator even when the load throws, and the exception
        /// still reaches the awaiting caller.
        /// </summary>
        private async Task LoadLocalImages(String[] localImages, Boolean fullReload = false, Boolean backupImages = false)
        {
            try
            {
                GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(true);
                await Task.Run(() => InternalLoadLocalImages(localImages, fullReload, backupImages));
            }
            finally
            {
                GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(false);
            }
        }

        /// <summary>
        /// ValidateSelectedFiles can reject a selection before the dialog closes. Accepted files
        /// are stored with backupImages true, so Images is rebuilt from the database. Load failures
        /// are logged rather than escaping this async void method.
        /// </summary>
        private async void AddImage()
        {
            var ofd = new OpenFileDialog
            {
                Multiselect = true,
                FileName = "",
                DefaultExt = ".jpg",
                Filter = "Images|*.jpg;*.jpeg;*.png;*.gif|All Files|*.*",
                InitialDirectory = GetFolderPath(SpecialFolder.MyPictures),
                ShowReadOnly = true
            };
            ofd.FileOk += ValidateSelectedFiles;
            var selected = ofd.ShowDialog();
            if ((selected == true) && ofd.FileNames.Any())
            {
                try
                {
                    await LoadLocalImages(ofd.FileNames, false, true);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception while adding local background images.");
                }
            }
        }

        /// <summary>
        /// Runs inside one user-database transaction. It removes the stored record when the item
        /// has ImageInfo, drops the item from Images and commits. It then reloads the handler's
        /// background list from the same context and restores the placeholder. Unsaved entries
        /// without ImageInfo are only removed from the list.
        /// </summary>
        public void RemoveImage(Object inImageData)
        {
            Database.Instance.WithUserWrapper((sqlWrapper) =>
            {
                ThemeData img = inImageData as ThemeData;
                if (img != null && img.ImageInfo != null)
                {
                    img.ImageInfo.RemoveOneImage(sqlWrapper);
                }

                if (img != null)
                    Images.Remove(img);

                sqlWrapper.Commit();

                DesktopBackgroundHandler.Instance.GetBackgrounds(sqlWrapper.Context);
                AddPlusToEndIfNeeded();
            });
        }

        /// <summary>
        /// Multi-selection form of RemoveImage: the parameter is expected to be an IList of the
        /// selected items, and entries that are not ThemeData are skipped.
        /// </summary>
        private void RemoveThemeItem(Object inItem)
        {
            IList imgList = inItem as IList;
            if (imgList != null)
            {
                Database.Instance.WithUserWrapper((sqlWrapper) =>
                {
                    // Items are collected first, so that Images is edited in one locked pass after
                    // all stored records are removed.
                    List<ThemeData> imgsToRemove = new List<ThemeData>();
                    foreach (var img in imgList)
                    {
                        ThemeData tmd = img as ThemeData;
                        if (tmd != null && tmd.ImageInfo != null)
                        {
                            tmd.ImageInfo.RemoveOneImage(sqlWrapper);
                        }

                        if (tmd != null)
                            imgsToRemove.Add(tmd);
                    }

                    lock (Images.SyncObject) //locks stop itteration errors
                    {
                        foreach (ThemeData tmd in imgsToRemove)
                        {
                            Images.Remove(tmd);
                        }
                    }

                    sqlWrapper.Commit();

                    DesktopBackgroundHandler.Instance.GetBackgrounds(sqlWrapper.Context);
                    AddPlusToEndIfNeeded();
                });
            }
        }

        /// <summary>
        /// Stored and unsaved items are handled differently inside ThemeData.MakeDefaultImage.
        /// </summary>
        private void MakeDefaultItem(Object inItem)
        {
            ThemeData tmd = inItem as ThemeData;
            if (tmd != null)
            {
                tmd.MakeDefaultImage();
            }
        }

        /// <summary>
        /// Runs on the dialog's FileOk event, and setting Cancel keeps the dialog open. Example:
        /// with MaxLocalImages 20 and 18 stored backgrounds, 2 slots remain, so selecting 3 files
        /// shows the message and cancels.
        /// </summary>
        private void ValidateSelectedFiles(Object sender, CancelEventArgs e)
        {
            var ofd = sender as OpenFileDialog;
            if (MaxLocalImages - DesktopBackgroundHandler.Instance.Backgrounds.Count < ofd.FileNames.Length)
            {
                DialogHandler.ShowLanravexMessage(Resources.ExpressionsTooManyTitle, string.Format(Resources.ExpressionsTooManyMessage, MaxLocalImages));
                e.Cancel = true;
            }
        }

        //No search for the local image files
        public override bool CanSearch { get; } = false;
        /// <summary>
        /// Each call reloads the stored local images with a null file list, so nothing new is
        /// added. The load is started without awaiting it, so this method returns before the load
        /// finishes.
        /// </summary>
        public override void LoadImages(String searchTerm = "")
        {
            //ignore the incoming search term for local files. 
            LoadLocalImages(null, false, true);
        }


    }
}
