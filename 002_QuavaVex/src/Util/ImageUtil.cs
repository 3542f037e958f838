/*
 * Static helpers for downloading web images, putting images on the clipboard, saving them as PNG,
 * reading their size and shrinking them for mail. The fire-and-forget download passes the target
 * path and clipboard flag to DownloadCompleted inside a private options object given as the
 * WebClient user state. On error or cancellation, DownloadCompleted writes a bundled placeholder
 * image to that path through SaveImage. OptimizeImageData and OptimizeImage share one resize rule:
 * cap the width at maxImageWidth, scale the height and DPI by the same ratio, and copy the
 * orientation property. OptimizeImage also re-encodes the result to a temporary JPEG.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using QuavaVex.Models;

namespace QuavaVex.Util
{
    public static class ImageUtil
    {
        /// <summary>
        /// Shared by every method here; failures are logged rather than thrown in most paths.
        /// </summary>
        static NLog.Logger _logger = LogManager.GetLogger("ImageUtil");

        /// <summary>
        /// Returns as soon as the download starts. The clipboard copy and file deletion happen
        /// later in DownloadCompleted, which reads the options object passed as user state.
        /// </summary>
        public static void DownloadWebImage(string imageURL, string filename, bool copyToClipboard = false)
        {
            using (WebClient client = new WebClient())
            {
                Uri targetImage = new Uri(imageURL);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);

                // Carries the caller's choices to the completion callback, since the event
                // arguments hold only the user state.
                downloadedImageOptions dio = new downloadedImageOptions();
                dio.copyToClipboard = copyToClipboard;
                dio.targetFileName = filename;

                client.DownloadFileAsync(targetImage, filename, dio);
            }
        }

        /// <summary>
        /// Awaits the download, so a failed download surfaces as an exception to the caller instead
        /// of going through the placeholder path. When copyToClipboard is set, the file is loaded
        /// onto the clipboard and then deleted.
        /// </summary>
        public static async Task DownloadWebImageAsync(string imageURL, string filename, bool copyToClipboard = false)
        {
            using (WebClient client = new WebClient())
            {
                Uri targetImage = new Uri(imageURL);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);

                await client.DownloadFileTaskAsync(targetImage, filename);

                if (copyToClipboard)
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so no handle stays open on it
                    // and the delete below can succeed.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(filename, UriKind.Absolute);
                    image.EndInit();
                    Clipboard.SetImage(image);
                    // The image is already on the clipboard at this point, so a failed delete is
                    // only logged and the method still completes normally.
                    try
                    {
                        if (System.IO.File.Exists(filename))
                        {
                            System.IO.File.Delete(filename);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Delete tmp image file failed.");
                    }

                }
            }
        }

        /// <summary>
        /// GetTempFileName creates an empty file, which the download then overwrites. This returns
        /// before the image reaches the clipboard.
        /// </summary>
        public static void CopyWebImageToClipboard(string imageURL)
        {
            String filename = Path.GetTempFileName();
            DownloadWebImage(imageURL, filename, true);// download and load to clipboard
        }

        /// <summary>
        /// Handles completion in priority order: error, then cancellation, and only after a
        /// successful download the clipboard copy. On error or cancellation the target file
        /// receives the placeholder image and the clipboard is left unchanged.
        /// </summary>
        public static void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                downloadedImageOptions dio = e.UserState as downloadedImageOptions;

                if (e.Error != null)
                {
                    _logger.Error(e.Error, "Image failed to download.");
                    ErrorDownloadingImage(dio.targetFileName);
                }
                else if (e.Cancelled)
                {
                    _logger.Warn("Image download cancelled.");
                    ErrorDownloadingImage(dio.targetFileName);
                }
                else if (dio != null && dio.copyToClipboard)
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(dio.targetFileName, UriKind.Absolute);
                    image.EndInit();
                    Clipboard.SetImage(image);
                    // Safe to delete right after loading because OnLoad has already read the file
                    // into memory.
                    File.Delete(dio.targetFileName);
                }

                WebClient client = sender as WebClient;

                if (client != null)
                {
                    // Unsubscribing with a new delegate instance still works, because delegates
                    // for the same static method compare equal.
                    client.DownloadFileCompleted -= new AsyncCompletedEventHandler(DownloadCompleted);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the handler stops here and is logged only at Debug level.
                _logger.Debug(ex, "Error while download image.");
                //Unexpected crashes are occuring when a user attempts to download an image and then terminates the app.
                //This wrapper will swallow the errors that come from own app being closed.
            }
        }

        /// <summary>
        /// Does either the clipboard copy or the PNG write, never both. Any failure is ignored, so
        /// the caller cannot tell whether the file exists afterwards.
        /// </summary>
        public static void SaveImage(BitmapImage image, string localFilePath, bool copyToClipboard = false)
        {
            try
            {
                if (copyToClipboard)
                {
                    Clipboard.SetImage(image);
                }
                else
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));

                    // Creates missing parent folders; this does nothing when the folder already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
                    // FileMode.Create overwrites an existing file, such as the empty temp file a
                    // failed download leaves behind.
                    using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        encoder.Save(fileStream);
                    }
                }
            }
            catch (Exception)
            {
                // we tried, not that big of a deal...
            }
        }

        private static void ErrorDownloadingImage(string localFilePath)
        {
            // Loads the placeholder from the application's resources and writes it as PNG where
            // the downloaded image should have been, so readers of that path still find an image.
            SaveImage(new BitmapImage(new Uri("pack://application:,,,/ImageResources/image_notfound.png")), localFilePath, false);
        }

        public static void SaveBase64toPNG(string filePath, string base64Data)
        {
            // Writes the decoded bytes unchanged with no re-encoding. Malformed base64 throws
            // FormatException to the caller.
            File.WriteAllBytes(filePath, Convert.FromBase64String(base64Data));
        }

        /// <summary>
        /// Returns 0 both for a missing file and for one GDI+ cannot load, so 0 is not a real
        /// height.
        /// </summary>
        public static int GetImageFileHeight(string fileName)
        {
            int height = 0;
            if (File.Exists(fileName))
            {
                try
                {
                    using (Image image = Image.FromFile(fileName))
                    {
                        height = image.Height;
                    }
                }
                catch (Exception)
                {
                    // don't care
                }
            }
            return height;
        }


        /// <summary>
        /// Same contract as GetImageFileHeight: 0 means missing or unreadable.
        /// </summary>
        public static int GetImageFileWidth(string fileName)
        {
            int width = 0;
            if (File.Exists(fileName))
            {
                try
                {
                    using (Image image = Image.FromFile(fileName))
                    {
                        width = image.Width;
                    }
                }
                catch (Exception)
                {
                    // don't care
                }
            }
            return width;
        }

        // analysis disable NonLocalizedString
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;

            ImageCodecInfo[] encoders;

            encoders = ImageCodecInfo.GetImageEncoders();

            // Linear search over the installed GDI+ encoders by exact MIME string. Returns null
            // when no encoder matches.
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }

            return null;
        }
        // analysis restore NonLocalizedString

        private class downloadedImageOptions
        {
            public downloadedImageOptions() { }
            /// <summary>
            /// DownloadCompleted reads this flag to decide whether to load the file onto the
            /// clipboard and delete it. targetFileName is also where the placeholder goes on
            /// failure.
            /// </summary>
            public bool copyToClipboard = false;
            public string targetFileName = "";
        }

        /// <summary>
        /// Rejects palette images with 1 to 511 entries and images with more than one frame in
        /// their first dimension. For example, a 256-color GIF is rejected, while a single-frame
        /// 24-bit JPEG (no palette entries) passes.
        /// </summary>
        public static bool CanBeOptomized(Image image)
        {
            FrameDimension frameDimensions = new FrameDimension(image.FrameDimensionsList.First());
            int paletteColorsCount = image.Palette.Entries.Count();
            if ((paletteColorsCount != 0 && paletteColorsCount < 512) || image.GetFrameCount(frameDimensions) > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the input instance itself when Flags is zero or the image cannot be optimized.
        /// Otherwise it returns a new Bitmap, and the input is not disposed here.
        /// </summary>
        public static Image OptimizeImageData(Image image, int maxImageWidth)
        {
            Image optimizedImage = image;
            if (image.Flags != 0)
            {
                if (CanBeOptomized(image))
                {
                    // PROCESS:
                    // 1) If image is > maxImageWindowWidth, resize image to match the width of maxImageWindowWidth
                    // ...maintain ratio, resize height based on width ratio
                    // 2) resize res
                    // 3) copy orientation if present

                    int newImageWidth = image.Width;
                    // Only shrinks, never enlarges: a 600-pixel-wide image with a limit of 800
                    // stays 600 wide with a ratio of 1.
                    if (maxImageWidth < newImageWidth)
                    {
                        newImageWidth = maxImageWidth;
                    }

                    var newImageHeight = image.Height;
                    var imageWidthRatio = 1f;
                    if (newImageWidth != image.Width)
                    {
                        // Example: 2000x1500 with a limit of 800 gives a ratio of 0.4 and a height
                        // of 600. Fractional heights are truncated by the int cast, so 1001
                        // becomes 400.
                        imageWidthRatio = (float)maxImageWidth / (float)image.Width;
                        newImageHeight = (int)(image.Height * imageWidthRatio);
                    }

                    var newBM = new Bitmap(image, newImageWidth, newImageHeight);

                    if ((image.Flags & (int)ImageFlags.HasRealDpi) != 0)
                    {
                        // Scales the DPI by the same ratio to keep the physical print size. For
                        // example, 2000 px at 300 DPI and 800 px at 120 DPI both measure about
                        // 6.67 inches.
                        newBM.SetResolution(image.HorizontalResolution * imageWidthRatio, image.VerticalResolution * imageWidthRatio);
                    }

                    // Property 274 holds the orientation. It is copied onto the redrawn bitmap so
                    // the result displays rotated the same way as the source.
                    if (image.PropertyIdList.Contains(274))
                    {
                        PropertyItem prop = image.GetPropertyItem(274);
                        newBM.SetPropertyItem(prop);
                    }

                    optimizedImage = newBM;
                }
            }

            return optimizedImage;
        }

        // analysis disable StringLiteralsWithoutNewFormat
        public static string OptimizeImage(string imageFile, ref MailSettings.MailImageOptions imageOptions, int maxImageWidth, List<string> tempImageFiles, Func<MailSettings.MailImageOptions> promptForImageOptions = null)
        {
            // Returns the original path when no conversion happens, a new temporary .jpg path when
            // the image is shrunk for mail, and null when the file is not an image. Because
            // imageOptions is passed by ref, a prompted choice flows back to the caller.
            string newOrginalImageFile = imageFile;

            try
            {
                // Added this here as a convenience so that we don't have to add this line in a bunch of spots
                if ((Application.Current == null) && (imageOptions == MailSettings.MailImageOptions.promptMe))
                {
                    // With no WPF Application there is nothing to prompt through, so promptMe
                    // falls back to full and no conversion happens.
                    imageOptions = MailSettings.MailImageOptions.full;
                }

                using (FileStream fs = File.OpenRead(newOrginalImageFile))
                {
                    using (Image image = Image.FromStream(fs))
                    {
                        if (image.Flags != 0)
                        {
                            bool canBeOptomized = CanBeOptomized(image);

                            // The prompt appears only for images that can actually be optimized.
                            // Without a prompt callback, the choice defaults to forMail.
                            if (imageOptions == MailSettings.MailImageOptions.promptMe && canBeOptomized)
                            {
                                if (promptForImageOptions != null)
                                {
                                    imageOptions = promptForImageOptions();
                                }
                                else
                                {
                                    imageOptions = MailSettings.MailImageOptions.forMail;
                                }
                            }

                            if (MailSettings.MailImageOptions.forMail == imageOptions && canBeOptomized)
                            {
                                // PROCESS:
                                // 1) If image is > maxImageWindowWidth, resize image to match the width of maxImageWindowWidth
                                // ...maintain ratio, resize height based on width ratio
                                // 2) resize res
                                // 3) copy orientation if present

                                int newImageWidth = image.Width;
                                if (maxImageWidth < newImageWidth)
                                {
                                    newImageWidth = maxImageWidth;
                                }

                                var newImageHeight = image.Height;
                                var imageWidthRatio = 1f;
                                if (newImageWidth != image.Width)
                                {
                                    imageWidthRatio = (float)maxImageWidth / (float)image.Width;
                                    newImageHeight = (int)(image.Height * imageWidthRatio);
                                }

                                using (Bitmap newBM = new Bitmap(image, newImageWidth, newImageHeight))
                                {
                                    if ((image.Flags & (int)ImageFlags.HasRealDpi) != 0)
                                    {
                                        newBM.SetResolution(image.HorizontalResolution * imageWidthRatio, image.VerticalResolution * imageWidthRatio);
                                    }

                                    if (image.PropertyIdList.Contains(274))
                                    {
                                        PropertyItem prop = image.GetPropertyItem(274);
                                        newBM.SetPropertyItem(prop);
                                    }

                                    // build a new file with .jpg extension
                                    string keepThisInCaseWeWantToChangeLater = ".jpg";
                                    bool renamed = false;
                                    // Builds a path in the temp folder from the source name with a
                                    // .jpg extension, then passes it through
                                    // CheckDuplicateFileName.
                                    newOrginalImageFile = FileTransferHandler.CheckDuplicateFileName(Path.GetTempPath() + (Path.GetFileNameWithoutExtension(imageFile) + keepThisInCaseWeWantToChangeLater), out renamed, true);

                                    //--------- this is the translate to JPG code
                                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                                    // JPEG quality comes from the Edit.JpegQuality preference,
                                    // with 85 as the default.
                                    myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, QuavaVex.Models.PrefCache.Instance.GetPref("Edit.JpegQuality", 85L, true));
                                    newBM.Save(newOrginalImageFile, GetEncoderInfo("image/jpeg"), myEncoderParameters);


                                    // Adds the created temporary file to the caller's list. The
                                    // lock serializes this with other code that locks the same
                                    // list.
                                    lock (tempImageFiles)
                                    {
                                        tempImageFiles.Add(newOrginalImageFile);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A Flags value of zero is treated the same as a file that is not an
                            // image.
                            newOrginalImageFile = null;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including a file that is not an image, is logged at Info level and
                // yields null. If the failure happens after the new path is chosen, the logged
                // name is that temporary path.
                _logger.Info(ex, "Probably just a warning - file drag and drop checks all dropped files. The file: {0} did not open as an image.", newOrginalImageFile);
                newOrginalImageFile = null;
            }
            // analysis restore StringLiteralsWithoutNewFormat

            return newOrginalImageFile;
        }
    }
}
