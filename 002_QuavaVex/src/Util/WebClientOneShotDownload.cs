/*
 * Runs one WebClient download of a URL, either into memory or to a file, and passes its completion
 * on to the caller's handler. Each start creates a hidden client. The completion wrapper logs any
 * error to NLog and to the optional LogToString builder, invokes the handler, then disposes the
 * client. A failed start goes through the same completion path, so the handler is called on
 * failure too.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Net;
using System.Text;

namespace QuavaVex.Util
{
    public class WebClientOneShotDownload
    {
        /// <summary>
        /// Handlers accumulate, because each Safe call adds its argument; calling twice on one
        /// instance invokes both handlers at the next completion.
        /// </summary>
        public event DownloadDataCompletedEventHandler DownloadDataHandler;
        public event AsyncCompletedEventHandler DownloadFileHandler;
        private string _url;
        private static Logger _logger = LogManager.GetLogger("WebClientDownloadAndCleanup");

        private WebClient _hiddenClient;
        /// <summary>
        /// Optional; when set, each error is also appended here as text with the exception message
        /// and the URL.
        /// </summary>
        public StringBuilder LogToString { get; set; }

        private void DownloadDataAndCleanup(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                if (e?.Error != null)
                {
                    _logger.Error(e.Error, "Error sending exception to DownloadDataHandler from downloading: {0}", _url);
                    LogToString?.AppendFormat("Exception: {0}\nError sending exception to DownloadDataHandler from downloading: {1}", e.Error.Message, _url);
                }

                // The caller's handler runs inside the try, so an exception it throws is logged
                // and not passed on.
                DownloadDataHandler?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while downloading trying to download of: {0}", _url);
                LogToString?.AppendFormat("Exception: {0}\nError while downloading trying to download of: {1}", ex.Message, _url);
            }
            finally
            {
                if (null != _hiddenClient)
                {
                    _hiddenClient.Dispose();
                    _hiddenClient = null;
                }
                // In finally, so it runs after every data completion with the URL, whether the
                // download succeeded, failed or never started.
                TestWebServer.CountDownOnDataHandled(_url);
            }
        }

        public void SafeDownloadDataAsync(DownloadDataCompletedEventHandler downloadDataHandler)
        {
            try
            {
                DownloadDataHandler += downloadDataHandler;
                _hiddenClient = new WebClient();
                _hiddenClient.DownloadDataCompleted += DownloadDataAndCleanup;
                // The client is kept in a field until the completion wrapper, the catch below or
                // the finalizer disposes it.
                _hiddenClient.DownloadDataAsync(new Uri(_url));
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error while downloading trying to start the download of: {0}", _url);
                LogToString?.AppendFormat("Exception: {0}\nError while downloading trying to start the download of: {1}", ex.Message, _url);
                if (null != _hiddenClient)
                {
                    _hiddenClient.Dispose();
                    _hiddenClient = null;
                }
                // On a failed start the handler still fires, with a null event argument, so
                // handlers must accept null; the error itself appears only in the logs.
                DownloadDataAndCleanup(this, null);
            }
        }


        private void DownloadFileAndCleanup(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e?.Error != null)
                {
                    _logger.Error(e.Error, "Error sending exception to DownloadFileHandler from downloading: {0}", _url);
                    LogToString?.AppendFormat("Exception: {0}\nError sending exception to DownloadFileHandler from downloading: {1}", e.Error.Message, _url);
                }

                DownloadFileHandler?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while downloading trying to download of: {0}", _url);
                LogToString?.AppendFormat("Exception: {0}\nError while downloading trying to download of: {1}", ex.Message, _url);
            }
            finally
            {
                if (null != _hiddenClient)
                {
                    _hiddenClient.Dispose();
                    _hiddenClient = null;
                }
            }
        }

        public void SafeDownloadFileAsync(AsyncCompletedEventHandler downloadFileHandler, string path)
        {
            try
            {
                DownloadFileHandler += downloadFileHandler;
                _hiddenClient = new WebClient();
                _hiddenClient.DownloadFileCompleted += DownloadFileAndCleanup;
                _hiddenClient.DownloadFileAsync(new Uri(_url), path);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while downloading trying to start the download of: {0}", _url);
                LogToString?.AppendFormat("Exception: {0}\nError while downloading trying to start the download of: {1}", ex.Message, _url);
                if (null != _hiddenClient)
                {
                    _hiddenClient.Dispose();
                    _hiddenClient = null;
                }
                // Unlike the data path, the file handler gets event args that carry the start
                // exception, with Cancelled false.
                DownloadFileAndCleanup(this, new AsyncCompletedEventArgs(ex, false, null));
            }
        }

        public WebClientOneShotDownload(string url)
        {
            _url = url;
        }

        /// <summary>
        /// The finalizer disposes a client left behind when no completion ran.
        /// </summary>
        ~WebClientOneShotDownload()
        {
            if(null != _hiddenClient)
            {
                _hiddenClient.Dispose();
                _hiddenClient = null;
            }
        }
    }
}
