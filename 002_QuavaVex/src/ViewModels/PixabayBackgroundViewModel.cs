/*
 * Supplies desktop background images from the Pixabay search API. FetchPixabayImgData builds the
 * query URL, records response-cache and rate-limit diagnostics, and turns the JSON hits into
 * ThemeThumbnailInfo objects for a callback. LoadImages fills the bound Images list from those
 * results. A selection, or RandomImage, goes through DownloadToCurrentImage, which stores the full
 * image in the user database and announces a theme image change. Each request URL can be
 * redirected to another server through the static ServerUrlOverride.
 */
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.ViewModels.DesktopBackgrounds;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json.Linq;
using NLog;
using NuGet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Web;
using QuavaVex.Util;

namespace QuavaVex.ViewModels
{
    public class PixabayBackgroundViewModel : BackgroundSourceViewModelBase
    {
        /// <summary>
        /// Base query that later code extends with either the Query or the Category fragment.
        /// </summary>
        public const string BaseImageSearch = "https://pixabay.com/api/?key=YOUR_PIXABAY_API_KEY&orientation=horizontal&image_type=photo&editors_choice=true&safesearch=true&order=latest";

        public const string Query = "&q=";
        public const string Category = "&category=";
        private bool areImagesLoaded;

        /// <summary>
        /// When set, AdjustForUrlOverride sends every API and image request to this host instead of
        /// the one in the original URL.
        /// </summary>
        public static string ServerUrlOverride { get; set; }

        public static string AdjustForUrlOverride(string url)
        {
            string result = url;
            if (!string.IsNullOrEmpty(ServerUrlOverride) && Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var parsedUrl))
            {
                if (!string.IsNullOrEmpty(parsedUrl?.PathAndQuery))
                {
                    result = ServerUrlOverride;
                    result += parsedUrl.PathAndQuery.StartsWith("/") ? parsedUrl.PathAndQuery.Substring(1) : parsedUrl.PathAndQuery;
                }
            }
            return result;
        }
       
        public System.Windows.Input.ICommand SelectedItemChanged { get; private set; }    

        /// <summary>
        /// Selecting an item in the view runs MakeDefaultItem, which makes the selection the
        /// current background.
        /// </summary>
        public PixabayBackgroundViewModel()
        {
            SelectedItemChanged = new Microsoft.Practices.Prism.Commands.DelegateCommand<object>(MakeDefaultItem);
        }

        /// <summary>
        /// Loads only once for each view model instance. With an empty search term it falls back to
        /// the stored "Settings.FlickrSearchTerms" preference, and if that is also empty
        /// FetchPixabayImgData searches the nature category.
        /// </summary>
        public override void InitImages(string inSearchTerm)
        {
            if (!areImagesLoaded)
            {
                areImagesLoaded = true;
                var query = string.IsNullOrEmpty(inSearchTerm) ? PrefCache.Instance.GetPref("Settings.FlickrSearchTerms", "") : inSearchTerm;
                LoadImages(query);
            }
        }

        /// <summary>
        /// Asynchronous, so the results arrive through handleImagesInfo and not as a return value.
        /// The callback gets a list, which may be empty when there are no hits. It is not called at
        /// all when the body is not a JSON object.
        /// </summary>
        public static void FetchPixabayImgData(string searchTerm, Action<List<ThemeThumbnailInfo>> handleImagesInfo)
        {
            // Whitespace-only terms count as empty, so "   " searches the nature category instead
            // of querying for blanks.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                searchTerm = string.Empty;
            }
            
            String searchString = AdjustForUrlOverride(BaseImageSearch);

            if (string.IsNullOrEmpty(searchTerm))
            {
                searchString += Category + "nature";
            }
            else
            {
                // The term is URI-encoded, so a term such as "red car" stays inside the single q
                // parameter.
                searchString += Query + TextFilter.Instance.EncodeUriComponent(searchTerm);
            }
            
            HttpClientWrapper.DownloadStringWithHttpResponse(
                searchString,
                (downloadedString, responseMessage) =>
                {
                    // An Age header means a cache served the response, so the rate-limit headers
                    // are only read and logged for responses that came fresh from the server.
                    if (responseMessage.Headers.Age.HasValue)
                    {
                        Metrics.Instance.TrackDiagnostic("Pixabay_thumbnail_request_from_cache");
                    }
                    else
                    {
                        string remainingVal = null;
                        string timeoutVal = null;
                        if (responseMessage.Headers.TryGetValues("X-RateLimit-Remaining", out IEnumerable<string> xRateLimitRemains))
                        {
                            remainingVal = xRateLimitRemains.FirstOrDefault();
                        }
                        if(responseMessage.Headers.TryGetValues("X-RateLimit-Reset", out IEnumerable<string> xRateLimitReset))
                        {
                            timeoutVal = xRateLimitReset.FirstOrDefault();
                        }
                        Metrics.Instance.TrackDiagnostic(
                            "Pixabay_thumbnail_request",
                            new Dictionary<string, string>
                            {
                                {"c_str1", "Remaining: " + (remainingVal ?? "unknown")},
                                {"c_str2", "Timeout: " + (timeoutVal ?? "unknown")}
                            });
                    }

                    (downloadedString.JsonNetDeserialize() as JObject)?
                        .Apply(root =>
                        {
                            var imagesInfo = new List<ThemeThumbnailInfo>();

                            // The recursive "$..hits" path takes the first hits array anywhere in
                            // the document, and iterating that array yields one token for each
                            // image.
                            var hits = (from x in root.SelectToken("$..hits")
                                select x);
                            
                            foreach (var hit in hits)
                            {
                                var newImgInfo = new ThemeThumbnailInfo
                                {
                                    DisplayImage = (string)hit.SelectToken("$..largeImageURL"),
                                    ThumbnailImage = (string)hit.SelectToken("$..previewURL"),
                                    ExternalImageAttributionUrl = (string)hit.SelectToken("$..pageURL"),
                                    ExternalImageCreator = (string)hit.SelectToken("$..user"),
                                    ExternalPhotoId = (string)hit.SelectToken("$..id"),
                                    MustDownload = true,
                                    SearchAgainTerm = searchTerm
                                };

                                // Runs before the info is passed on, because
                                // DownloadToCurrentImage later uses DerivedName as the name of the
                                // stored blob.
                                newImgInfo.MakeDerivedName();

                                imagesInfo.Add(newImgInfo);
                            }

                            handleImagesInfo?.Invoke(imagesInfo);
                        });
                });
        }

        /// <summary>
        /// Downloads the full-size DisplayImage, not the thumbnail, and saves it as a ThemeImage.
        /// An explicit searchTerm takes priority over the thumbnail's SearchAgainTerm as the stored
        /// query. A null thumbnail produces an empty URL.
        /// </summary>
        public static void DownloadToCurrentImage(ThemeThumbnailInfo selectedThumbnail, string searchTerm = null, Action<Exception> exceptionCallback = null)
        {
            HttpClientWrapper.DownloadStream(
                AdjustForUrlOverride(selectedThumbnail?.DisplayImage ?? ""),
                (origFileName, stream) =>
                {
                    try
                    {
                        // The catch below also covers image decoding and every database step, so
                        // any failure is logged with the downloaded file name and passed to
                        // exceptionCallback, if one was given, instead of propagating.
                        using (var img = Image.FromStream(stream))
                        {
                            Database.Instance.WithUserWrapper(
                                userSqlWrapper =>
                                {
                                    var blobData = FileBlobData.ImageToBlob(
                                        userSqlWrapper, img, selectedThumbnail.DerivedName, true);

                                    new ThemeImage
                                    {
                                        // SelectedOrder -1 and a maximum-date expiration,
                                        // converted with ToJavaTime, are stored with the image.
                                        OrigionalName = blobData.OrigionalName,
                                        SourceId = "Pixabay",
                                        ExternalImageQuery = searchTerm ?? selectedThumbnail.SearchAgainTerm,
                                        SelectedOrder = -1,
                                        ExpirationTimestamp = System.DateTime.MaxValue.ToJavaTime(),
                                        ExternalImageAttributionUrl = selectedThumbnail.ExternalImageAttributionUrl,
                                        ExternalImageCreator = selectedThumbnail.ExternalImageCreator,
                                        ExternalPhotoId = selectedThumbnail.ExternalPhotoId,
                                        Hash = blobData.Hash
                                    }.CleanUpThemeImages(userSqlWrapper);

                                    // Published after the record is saved, so listeners refresh
                                    // from data that already holds the new image.
                                    GlobalEventHandler.Instance.GetEvent<ThemeImageChanged>().Publish(true);
                                });
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Unable to convert the download: {0} to a System.Drawing.Image.", origFileName);
                        exceptionCallback?.Invoke(e);
                    }
                });
        }

        /// <summary>
        /// Picks one result of the search at random and makes it the current background. Nothing
        /// happens when the search returns no images.
        /// </summary>
        public static void RandomImage(string searchTerm = "")
        {
            FetchPixabayImgData(searchTerm, imagesInfo =>
            {
                if (imagesInfo.Any())
                {
                    // The clock ticks are truncated to int for the seed. Next(0, Count) returns 0
                    // to Count-1, so 20 results give an index from 0 to 19.
                    var seed = (int) DateTime.Now.Ticks;
                    var random = new Random(seed);
                    var index = random.Next(0, imagesInfo.Count());
                    DownloadToCurrentImage(imagesInfo[index], searchTerm);
                }
            });
        }

        private static Logger _logger = LogManager.GetLogger("PixabayHandler");

        /// <summary>
        /// Replaces the whole Images list with the new results instead of appending to it. Each
        /// entry shows the preview URL as its FileName and keeps the large image URL in
        /// DownloadInfo.OrigionalName for a later download.
        /// </summary>
        public override void LoadImages(string searchTerm = "")
    {
            FetchPixabayImgData(searchTerm, imagesInfo =>
            {
                // Images is cleared and refilled under its own SyncObject, so readers holding that
                // lock never see a half-filled list.
                lock (Images.SyncObject)
                {
                    Images.Clear();
                    Images.AddRange(imagesInfo.Select(thumbnail => new ThemeData
                    {
                        FileName = thumbnail.ThumbnailImage,
                        CanDelete = false,
                        DownloadInfo = new ThemeImageDownloadInfo
                        {
                            OrigionalName = thumbnail.DisplayImage,
                            SourceId = "Pixabay",
                            ExternalImageQuery = searchTerm ?? thumbnail.SearchAgainTerm,
                            SelectedOrder = -1,
                            ExpirationTimestamp = System.DateTime.MaxValue.ToJavaTime(),
                            ExternalImageAttributionUrl = thumbnail.ExternalImageAttributionUrl,
                            ExternalImageCreator = thumbnail.ExternalImageCreator,
                            ExternalPhotoId = thumbnail.ExternalPhotoId
                        }
                    }));
                }
                // Signals the end of the busy state once the list is filled.
                GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(false);
                // The download callback may run off the UI thread, so the Images change
                // notification is marshalled to it for the bindings.
                QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    base.OnPropertyChanged(() => Images);
                });
            });
        }

        /// <summary>
        /// Reverses the mapping done in LoadImages: OrigionalName becomes DisplayImage again and
        /// FileName becomes ThumbnailImage. MakeDerivedName then runs again, so
        /// DownloadToCurrentImage has a blob name.
        /// </summary>
        public ThemeThumbnailInfo MakeThemeThumbnailInfo(ThemeData themeItem)
        {
            return new ThemeThumbnailInfo
            {
                DisplayImage = themeItem.DownloadInfo.OrigionalName,
                ThumbnailImage = themeItem.FileName,
                SearchAgainTerm = themeItem.DownloadInfo.ExternalImageQuery,
                ExternalImageAttributionUrl = themeItem.DownloadInfo.ExternalImageAttributionUrl,
                ExternalImageCreator = themeItem.DownloadInfo.ExternalImageCreator,
                ExternalPhotoId = themeItem.DownloadInfo.ExternalPhotoId,
                MustDownload = true,
            }.Apply(t => t.MakeDerivedName());
        }

        private void MakeDefaultItem(object inItem)
        {
            // Parameters that are not ThemeData are ignored.
            if (inItem is ThemeData newItem)
            {
                DownloadToCurrentImage(MakeThemeThumbnailInfo(newItem));
            }
        }

        public override bool CanSearch => true;
    }
}
