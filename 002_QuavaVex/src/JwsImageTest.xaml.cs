/*
 * Fetches one message part as an image through JwsSupport.GetImage and shows it in the window. The
 * message and part ids are taken from the path typed into SourceImageUrl. The response callback
 * reads the whole body into a byte array on the thread that delivers it, and only the WPF objects
 * are built back on the dispatcher thread. The constructor starts loading mailbox and folder data
 * on a background task.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using QuavaVex.Jws;
using QuavaVex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for JwsImageTest.xaml
    /// </summary>
    public partial class JwsImageTest : Window
    {
        /// <summary>
        /// Group 1 is the text after "messages/@.id==" and group 2 the text after
        /// "content/parts/@.id==", each running up to the next slash; for
        /// "messages/@.id==M1/content/parts/@.id==2" they are "M1" and "2".
        /// </summary>
        private Regex FindIds = new Regex("messages/@\\.id==([^/]*)/content/parts/@\\.id==([^/]*)", RegexOptions.Compiled);
        public JwsImageTest()
        {
            InitializeComponent();

            // Runs on the thread pool so the window opens without waiting; the task is not
            // awaited, so its result and errors are not seen here.
            Task.Run(() =>
            {
                JwsSupport.Instance.LoadMailboxAndFolders(null);
            });


        }



        private void FetchImage_Click(object sender, RoutedEventArgs e)
        {
            string imageUrl = SourceImageUrl.Text;
            string messageId = "";
            string partId = "";
            Match match = FindIds.Match(imageUrl);
            // Without a match nothing is requested and no message is shown.
            if (match.Success)
            {
                messageId = match.Groups[1].Value;
                partId = match.Groups[2].Value;
                JwsSupport.Instance.GetImage(messageId, partId, this.Compression.Text, new WebRequestDataReader(
                    (StreamOrString streamOrString, WebRequestState state) =>
                    {
                        if (!state.IsErrored())
                        {
                            var responseStream = streamOrString.GetStream();
                            var response = state.Request.GetResponse();
                            // A 10 MiB buffer (10,485,760 bytes) is used when the response does
                            // not report a positive ContentLength.
                            var contentLength = 10 * 1024 * 1024L;
                            if (0 < response.ContentLength)
                            {
                                contentLength = response.ContentLength;
                            }
                            var buffer = new byte[contentLength];
                            var pos = 0;
                            int size = 0;
                            do
                            {
                                // The loop stops when Read returns 0, either at end of stream or
                                // once pos reaches the buffer length and the requested count is 0;
                                // pos ends as the number of bytes received.
                                size = responseStream.Read(buffer, pos, buffer.Length - pos);
                                pos += size;
                            } while (0 < size);
                            var trimmedDataBuffer = buffer;
                            if (pos < contentLength)
                            {
                                // For example, 20,000 bytes read into the 10 MiB default buffer
                                // are copied into a 20,000-byte array, so the image stream gets
                                // only the received data.
                                trimmedDataBuffer = new byte[pos];
                                Array.Copy(buffer, trimmedDataBuffer, trimmedDataBuffer.Length);
                            }

                            // Return to the UX thread...
                            DisplayImage.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                var stream = new MemoryStream(trimmedDataBuffer);

                                var image = new BitmapImage();
                                image.BeginInit();
                                // OnLoad makes EndInit decode the whole stream at once, which is
                                // why the MemoryStream can be disposed a few lines later while the
                                // image stays on screen.
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.StreamSource = stream;
                                image.EndInit();

                                DisplayImage.Stretch = System.Windows.Media.Stretch.Uniform;
                                DisplayImage.Source = image;
                                DisplayImage.Visibility = Visibility.Visible;
                                stream.Dispose();
                                stream = null;
                            }));
                        }
                        else
                        {
                            var errorMessageText = streamOrString.GetString();
                            // Return to the UX thread...
                            DisplayImage.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                DisplayImage.Visibility = Visibility.Hidden;
                                DialogHandler.ShowLanravexMessage("GetPart...Thumbnail failed", errorMessageText);
                            }));
                        }

                        return true;
                    }));
            }
        }


    }
}
