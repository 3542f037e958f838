/*
 * Backs a dialog for choosing a toolbar item's label and icon from a searchable catalog. The
 * constructor starts loading catalog assets without waiting for them and filters the default
 * collection view by SearchText. SetContext then copies the item's label and icon and puts its
 * favicon first in the list. SaveSelection writes the choice back to the item, downloading a
 * remote icon into a per-save file, stores the item and closes the window. Label and
 * SelectedImagePath together drive CanSave.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Input;
using QuavaVex.Models;
using QuavaVex.Models.SelectIcon;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using NuGet;
using System.Threading.Tasks;
using System.Collections.Generic;
using QuavaVex.Util.SelectIcon;

namespace QuavaVex.ViewModels
{
    public class SelectIconViewModel : BindableBase, IObjectContextContainer
    {
        public SelectIconViewModel()
        {
            SaveCommand = new DelegateCommand<IClosable>(SaveSelection);
            CancelCommand = new DelegateCommand<IClosable>(DiscardSelection);
            // When the favicon shown first fails to download, it is swapped for the default icon;
            // failures of other assets are ignored.
            ImageDownloadFailedCommand = new DelegateCommand<IconAsset>(
                asset =>
                {
                    if (asset != null && asset.AssetPath == this.defaultFavIconUrl && asset == Icons[0])
                    {
                        Icons.RemoveAt(0);
                        Icons.Insert(
                            0,
                            new IconAsset() { AssetPath = FavIconHandler.DefaultIconPath });
                    }
                });

            Icons = new ObservableCollection<IconAsset>();
            // Not awaited: the catalog arrives later and is appended at the end, so the favicon
            // that SetContext inserts at index 0 stays first whichever happens first.
            InitializeIconsCatalog();
            // Filtering goes through the default view of Icons, so any view bound to the same
            // collection sees the same filter.
            collectionView = CollectionViewSource.GetDefaultView(Icons);
            if (collectionView != null)
            {
                collectionView.Filter = IconFilter;
            }
        }

        async Task InitializeIconsCatalog()
        {
            Icons.AddRange(await IconAssetsHandler.Instance.GetAssets(false));
        }

        /// <summary>
        /// An empty search shows every icon; otherwise items that are not IAssetData are hidden.
        /// Title and description match anywhere and keywords must match whole, both ignoring case:
        /// "mail" matches the title "Gmail" and the keyword "Mail" but not the keyword "email".
        /// </summary>
        bool IconFilter(object icon)
        {
            if (string.IsNullOrEmpty(this.SearchText))
            {
                return true;
            }

            IAssetData locData = icon as IAssetData;
            bool res = false;
            if (null != locData)
            {
                // The regexes are rebuilt only when the search text differs from the cached one,
                // because the filter runs for every item on each refresh. Escape makes characters
                // such as "." or "+" literal.
                if (this.SearchText != filter)
                {
                    filter = this.SearchText;
                    findInString = new Regex(
                        Regex.Escape(this.SearchText),
                        RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    findWholeString = new Regex(
                        "^" + Regex.Escape(this.SearchText) + "$",
                        RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }

                if (null != locData.Title)
                {
                    res = findInString.IsMatch(locData.Title);
                }

                if (!res && null != locData.Description)
                {
                    res = findInString.IsMatch(locData.Description);
                }

                if (!res && null != locData.KeywordsList)
                {
                    foreach (string key in locData.KeywordsList)
                    {
                        res = findWholeString.IsMatch(key);
                        if (res)
                        {
                            break;
                        }
                    }
                }
            }

            return res;
        }

        void DiscardSelection(IClosable window)
        {
            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Only absolute http or https URIs count as remote; relative paths, file paths and pack
        /// URIs are used as they are.
        /// </summary>
        bool IsRemoteAsset(Uri uri)
        {
            return uri == null || !uri.IsAbsoluteUri ? false : uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// async void because it is bound to a command; the window closes only after any download
        /// has finished or failed.
        /// </summary>
        async void SaveSelection(IClosable window)
        {
            if (ItemData != null)
            {
                // A fresh GUID for each save names the downloaded icon file.
                Guid pageGuid = Guid.NewGuid();

                ItemData.Label = Label;

                if (!string.IsNullOrWhiteSpace(SelectedImagePath))
                {
                    Uri uri;
                    if (Uri.TryCreate(SelectedImagePath, UriKind.RelativeOrAbsolute, out uri) && IsRemoteAsset(uri))
                    {
                        try
                        {
                            await FavIconHandler.Instance.SaveIconAsync(pageGuid, SelectedImagePath);
                            ItemData.IconSource = FavIconHandler.Instance.MakeToolbarIcon(
                                FavIconHandler.Instance.GetFavIconPath(pageGuid, false));
                            // The alternate URL is kept only when the user chose something other
                            // than the item's own favicon.
                            ItemData.AlternateIconUrl = SelectedImagePath != ItemData.FavIconUrl ? SelectedImagePath : String.Empty;
                        }
                        catch (Exception e)
                        {
                            // A failed download still saves the item, using the default icon.
                            ItemData.IconSource = FavIconHandler.DefaultIconPath;
                            ItemData.AlternateIconUrl = String.Empty;
                            logger.Error(e, "Error downloading toolbar icon.");
                        }
                    }
                    else
                    {
                        ItemData.IconSource = SelectedImagePath;
                        ItemData.AlternateIconUrl = string.Empty;
                    }
                }

                // The item is stored whichever branch ran; with no item set, the dialog just
                // closes.
                ToolbarItemModel.StoreItem(ItemData, true, null, false);
            }

            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Captures the resource file name that follows ToolbarResources/ in a pack URI.
        /// </summary>
        static Regex toolbarResourceMatch = new Regex(@"pack://application:\S+;component/ToolbarResources/(\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        NLog.Logger logger = NLog.LogManager.GetLogger("SelectIconViewModel");

        public void SetContext(object info)
        {
            var itemData = info as ToolbarItemData;
            if (itemData != null)
            {
                // Fixed label limit of 10 characters for the view.
                this.MaxLabelLength = 10;
                this.Label = itemData.Label;
                this.SelectedImagePath = itemData.IconSource;
                // The item's own favicon, or the default icon when it has none, becomes the first
                // catalog entry and the value that ImageDownloadFailedCommand watches for.
                this.defaultFavIconUrl = string.IsNullOrWhiteSpace(itemData.FavIconUrl)
                    ? FavIconHandler.DefaultIconPath
                    : itemData.FavIconUrl;

                if (!string.IsNullOrWhiteSpace(defaultFavIconUrl))
                {
                    this.Icons.Insert(
                        0,
                        new IconAsset() { AssetPath = defaultFavIconUrl });
                }
            }

            // Assigned even when the context is not a ToolbarItemData; in that case saving only
            // closes the window.
            this.ItemData = itemData;
        }

        ToolbarItemData ItemData { get; set; }

        public IconAsset SelectedIcon
        {
            get
            {
                return selectedIcon;
            }
            set
            {
                // Choosing an icon copies its path, while clearing the selection keeps the last
                // path.
                if (SetProperty(ref selectedIcon, value) && value != null)
                {
                    SelectedImagePath = value.AssetPath;
                }
            }
        }

        public string SelectedImagePath
        {
            get
            {
                return selectedImagePath;
            }
            set
            {
                if (SetProperty(ref selectedImagePath, value))
                {
                    // CanSave is computed, so its change is raised by hand whenever one of its
                    // inputs changes.
                    OnPropertyChanged(() => CanSave);
                }
            }
        }

        public ObservableCollection<IconAsset> Icons { get; private set; }

        public int MaxLabelLength
        {
            get
            {
                return maxLabelLength;
            }
            set
            {
                SetProperty(ref maxLabelLength, value);
            }
        }

        public bool CanSave
        {
            get
            {
                return (!string.IsNullOrWhiteSpace(Label) && !string.IsNullOrWhiteSpace(SelectedImagePath));
            }
        }

        public string Label
        {
            get
            {
                return label;
            }
            set
            {
                if (SetProperty(ref label, value))
                {
                    OnPropertyChanged(() => CanSave);
                }
            }
        }

        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (SetProperty(ref searchText, value))
                {
                    // Reruns the filter over all icons for the new text.
                    this.collectionView.Refresh();
                }
            }
        }

        public ICommand SaveCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand ImageDownloadFailedCommand { get; private set; }

        int maxLabelLength;
        string label;
        string selectedImagePath;
        IconAsset selectedIcon;
        string defaultFavIconUrl;
        string searchText;
        ICollectionView collectionView;
        string filter;
        Regex findInString;
        Regex findWholeString;
    }
}
