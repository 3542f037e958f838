/*
 * Represents one tile in the background list. A tile is either a stored image (ImageInfo plus raw
 * bytes decoded lazily into a WPF BitmapImage), an unsaved file name, or the CanAdd placeholder.
 * MakeDefaultImage and CreateThemeImage turn a local file or a remote URL into a stored ThemeImage
 * through RawImageToThemeImage. That method shrinks the image to the primary screen width unless
 * it is precompressed. Remote downloads are tracked in the static _imgRequest under
 * _imgRequestLock, and starting or ending one aborts the previous request.
 */
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Util;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace QuavaVex.ViewModels
{
    public class ThemeData
    {
        /// <summary>
        /// fileUrl may be null, as for the placeholder tile; for an unsaved item it is the path
        /// stored when the item is made default.
        /// </summary>
        public ThemeData(string fileUrl = null)
        {
            FileName = fileUrl;
        }

        //Do not delete this even if it is not being used.  Binding will not work for the return type that is needed. 
        public ThemeData Current
        {
            get
            {
                return this;
            }
        }
          

        /// <summary>
        /// Raw image bytes waiting to be decoded; set by LoadThemeBitmap and cleared on the first
        /// read of BitmapImageSource.
        /// </summary>
        private MemoryStream _ms = null;
        public string FileName { get; set; }
        public ThemeImage ImageInfo { get; private set; }
        public ThemeImageDownloadInfo DownloadInfo { get; set; }

        private BitmapImage _bitmapImageSource = null;
        /// <summary>
        /// Decodes on first read. OnLoad makes WPF read the whole stream during EndInit, which is
        /// why the stream can be disposed right after. On failure the stream is dropped too, so a
        /// bad image returns null on every later read without retrying.
        /// </summary>
        public BitmapImage BitmapImageSource
        {
            get
            {
                if (_bitmapImageSource == null && _ms != null)
                {
                    try
                    {
                        _bitmapImageSource = new BitmapImage();
                        _bitmapImageSource.BeginInit();
                        _bitmapImageSource.CacheOption = BitmapCacheOption.OnLoad;
                        _bitmapImageSource.StreamSource = _ms;
                        _bitmapImageSource.EndInit();
                        _ms.Dispose();
                        _ms = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);            
                        _bitmapImageSource = null;
                        _ms?.Dispose();
                        _ms = null;
                    }
                }
                return _bitmapImageSource;
            }
        }

        /// <summary>
        /// True when an image is decoded or still waiting to be decoded; an item loaded with empty
        /// data reports false.
        /// </summary>
        public Boolean IsBitmap()
        {
            return _bitmapImageSource != null || _ms != null;
        }


        /// <summary>
        /// Marks the item as a stored, deletable image. Null or zero-length data leaves no bytes,
        /// so BitmapImageSource stays null.
        /// </summary>
        public void LoadThemeBitmap(ThemeImage inThemeData, byte[] data)
        {
            ImageInfo = inThemeData;     
            CanAdd = false;            
            CanDelete = true;

            if (data != null && data.Length > 0)
            {
                _ms = new MemoryStream(data);
            }            
        }

        /// <summary>
        /// A stored image (one with an AddedOrder) is marked default directly. Otherwise the item
        /// is saved as a new image with SelectedOrder -1, which makes RawImageToThemeImage publish
        /// ThemeImageChanged once it is stored. An existing DownloadInfo, such as a remote one, is
        /// reused instead of a local one.
        /// </summary>
        public void MakeDefaultImage()
        {
            if (ImageInfo?.AddedOrder != null)
            {
                ImageInfo.MakeDefault();
                GlobalEventHandler.Instance.GetEvent<ThemeImageChanged>().Publish(true);
            }
            else
            {
                if (DownloadInfo == null)
                {
                    DownloadInfo = new ThemeImageDownloadInfo
                    {
                        OrigionalName = FileName,
                        SourceId = "-LOCAL-",
                        SelectedOrder = -1
                    };
                }
                CreateThemeImage(false);
            }
        }

        /// <summary>
        /// Saves img as a ThemeImage and attaches it to thisTheme when one is given. If
        /// OptimizeImageData returns null, nothing is saved or published. Only SelectedOrder -1
        /// raises ThemeImageChanged; the static CreateThemeImage default of 0 does not.
        /// </summary>
        private static void RawImageToThemeImage(ThemeData thisTheme, System.Drawing.Image img, ThemeImageDownloadInfo imageInfo, Boolean isPreCompressed = false, SqlTransactionWrapper wrapper = null)
        {
            Image imageToSave = null;
            if (isPreCompressed)
            {
                imageToSave = img;
            }
            else
            {
                imageToSave = ImageUtil.OptimizeImageData(img, (int)System.Windows.SystemParameters.PrimaryScreenWidth);
            }

            if (imageToSave != null)
            {
                ThemeImage ti = ThemeImage.CreateThemeImage(imageToSave, imageInfo, isPreCompressed, wrapper);

                if (thisTheme != null)
                    thisTheme.ImageInfo = ti;
                if (-1 == imageInfo.SelectedOrder)
                {
                    GlobalEventHandler.Instance.GetEvent<ThemeImageChanged>().Publish(true);
                }
            }
        }

        /// <summary>
        /// Decodes a WebClient result and stores it as this item's image, skipping cancelled,
        /// failed or untagged downloads. Errors are logged, and the finally block detaches the
        /// handler from the sender.
        /// </summary>
        private void DownloadDataCallback(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                ThemeImageDownloadInfo tidi = e.UserState as ThemeImageDownloadInfo;

                if (tidi != null && !e.Cancelled && e.Error == null)
                {
                    using (MemoryStream ms = new MemoryStream(e.Result))
                    {
                        using (Image img = Image.FromStream(ms))
                        {
                            RawImageToThemeImage(this, img, tidi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "");
            }
            finally
            {
                WebClient wc = sender as WebClient;
                if (wc != null)
                {
                    wc.DownloadDataCompleted -= new DownloadDataCompletedEventHandler(DownloadDataCallback);
                }
            }
        }

        static NLog.Logger _logger = NLog.LogManager.GetLogger("ThemeData");

        /// <summary>
        /// Stores a local file as a ThemeImage, optionally within the caller's transaction. Files
        /// that cannot be opened or decoded are logged as warnings and leave thisTheme unchanged.
        /// </summary>
        public static void CreateThemeImage(ThemeData thisTheme, string fileName, long inSelectedOrder = 0, Boolean isPreCompressed = false, SqlTransactionWrapper wrapper = null)
        {
            try
            {
                ThemeImageDownloadInfo imageInfo = new ThemeImageDownloadInfo
                {
                    OrigionalName = fileName,
                    SourceId = "-LOCAL-",
                    SelectedOrder = inSelectedOrder
                };

                using (FileStream fs = File.OpenRead(fileName))
                {
                    using (Image img = Image.FromStream(fs))
                    {
                        RawImageToThemeImage(thisTheme, img, imageInfo, isPreCompressed, wrapper);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex,"Unable to open the file as an image.");
            }
        }


        /// <summary>
        /// The one in-flight remote image request shared by all instances; it is read and replaced
        /// under _imgRequestLock.
        /// </summary>
        static WebRequestState _imgRequest = null;
        static object _imgRequestLock = new object();

        /// <summary>
        /// Ends downloads
        /// </summary>
        /// <param name="isClosing">Pass true if we're closing the application and will not show any busy screens</param>
        public static void EndDownload(Boolean isClosing = false)
        {
            // Records whether a request was pending, so the busy indicator is hidden only when one
            // was actually cancelled, and never while closing.
            Boolean shouldHide = false;
            lock (_imgRequestLock)
            {
                if (_imgRequest != null)
                {
                    shouldHide = true;
                    _imgRequest.IgnoreResponse();
                    _imgRequest.Request.Abort();
                    _imgRequest = null;
                }
            }

            if (shouldHide && !isClosing)
                GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(false);
        }

        /// <summary>
        /// CreateThemeImage calls this while holding _imgRequestLock.
        /// </summary>
        private void InternalEndDownload()
        {
            if (_imgRequest != null)
            {
                _imgRequest.IgnoreResponse();
                _imgRequest.Request.Abort();
                _imgRequest = null;
            }
        }
        
        /// <summary>
        /// DownloadInfo must be set beforehand; if it is null, the exception is caught and logged
        /// like an unreadable file. Local sources are read and stored synchronously, and any other
        /// source is fetched by URL.
        /// </summary>
        public void CreateThemeImage(Boolean isPreCompressed = false)
        {            
            try
            {
                if ("-LOCAL-" == DownloadInfo.SourceId)
                {
                    using (FileStream fs = File.OpenRead(DownloadInfo.OrigionalName))
                    {
                        using (Image img = Image.FromStream(fs))
                        {
                            RawImageToThemeImage(this, img, DownloadInfo, isPreCompressed);
                        }
                    }
                }
                else
                {
                    DownloadInfo.HasRawFormat = false;

                    // inUrl is passed by ref to AdjustRequestStateForData, and the resulting value
                    // is the one requested below.
                    String inUrl = DownloadInfo.OrigionalName;
                    GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(true);

                    //we are syncronized by the main thread since it calls UI components.
                    lock (_imgRequestLock)
                    {
                        // Starting a download cancels the previous one, so repeated clicks leave
                        // only the latest request.
                        InternalEndDownload();
                        _imgRequest = WebRequestor.Instance.AdjustRequestStateForData(ref inUrl, "", (data, request) =>
                        {                            
                            try
                            {
                                var ms = data.GetStream();
                                if (!request.IsErrored() && ms != null)
                                {
                                    using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                                    {
                                        RawImageToThemeImage(this, img, DownloadInfo);
                                    }
                                }
                            }
                            finally
                            {
                                GlobalEventHandler.Instance.GetEvent<SettingBusyToggle>().Publish(false);
                                lock (_imgRequestLock)
                                {
                                    _imgRequest = null;
                                }
                            }
                            return true;
                        }, "GET");
                        _imgRequest.NeadsMainThread = false;
                    }
                    
                    WebRequestor.Instance.RequestAsynchronous(inUrl, _imgRequest, true);
                }
            }


            //Do not fire up a dialog since we are doing a blocking call on the main thread.  We want to show the busy. 
            catch (Exception ex)
            {
               _logger.Warn(ex,"Unable to open the file as an image.");
            }
        }


        /// <summary>
        /// Set on the trailing placeholder tile that triggers adding images; LoadThemeBitmap clears
        /// it for stored images.
        /// </summary>
        public Boolean CanAdd { get; set; }

        public Boolean CanDelete { get; set; } = true;
    }
}
