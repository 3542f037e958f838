/*
 * Handles requests to the mail service and the client-side state those requests fill in. Attribute
 * and account updates go through JwsRequestor.Instance.MailRequest, with placeholder dictionaries
 * such as [mId] or [name] carrying the values. Images and attachments are downloaded with
 * WebClient or HttpWebRequest, and results come back through callbacks or are pushed onto a WPF
 * Image control on its dispatcher. A folder registry pairs _jwsFolders (by id) with
 * _jwsFolderIdsByName (trimmed, lower-cased name to id), and both are changed only under a lock on
 * _jwsFolders. Server-supplied values such as account and mailbox ids live in _jwsReceivedValues,
 * which SaveAccountId, LoadPrimaryMailboxId and SaveMboxInfo fill and the folder-name properties
 * read. A three-minute timer, guarded by _rateLimitTimerLock, marks the rate-limited state.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Automation;
using Timer = System.Timers.Timer;
using alvavik = QuavaVex.Models.AddressBook.alvavik;
using System.Security.Cryptography;
using System.Text;

namespace QuavaVex.Jws
{
    public partial class JwsSupport
    {
        #region Zero JWS
        // Called when we have to save JWS data
        public void SetAttribute(
            string attribute,
            JValue value,
            WebRequestJsonReader responseHandler = null,
            Dictionary<string, string> optionalParameters = null,
            IJwsRequest jwsRequest = null,
            bool doNotQueue = false,
            bool skipErrorMessage = false)
        {
            // A null attribute or value returns silently: no request is sent and responseHandler
            // is never called.
            if (attribute == null || value == null)
            {
                return;
            }

            var payload = MakeAttributeUpdateRequest(attribute, value);
            // The batch pairs a read of the current attribute with a nested PUT that carries the
            // payload, and _attributeTestAndSet sits between them. Both paths keep the literal
            // token [mailboxId] rather than an id. For attribute "theme" the path becomes
            // "/ws/v3/mailboxes/@.id==[mailboxId]/attributes/@.id==theme".
            var setAttributesRequests = new JwsBatchRequest(new JwsBatchRequestElement("CurrentAttributeInfo",
                                                                  string.Format("/ws/v3/mailboxes/@.id=={0}/attributes/@.id=={1}", "[mailboxId]", attribute),
                                                                    _attributeTestAndSet,
                                                                    new JwsBatchRequestElement("PutAttributeChange",
                                                                        string.Format("/ws/v3/mailboxes/@.id=={0}/attributes/@.id=={1}", "[mailboxId]", attribute),
                                                                        JwsRequestMethods.PUT) { payload = payload }));

            JwsRequestor.Instance.MailRequest(setAttributesRequests, responseHandler,
                                              skipErrorMessage: skipErrorMessage,
                                              extraOpthings: optionalParameters,
                                              doNotQueue: doNotQueue);
        }
        #endregion /Zero JWS

        #region JWS Image support
        public void GetImage(string mailId,
            string partId,
        string imageSize,
            WebRequestDataReader responseHandler,
            Dictionary<string, string> optionalParameters = null,
            IJwsRequest jwsRequest = null,
            CancellationTokenSource cancellationTokenSource = null,
            bool doNotQueue = false)
        {
            // A dictionary passed in by the caller is filled in place, not copied. Values the
            // caller already put under [mId], [pId] or [thumbnailSize] take precedence over the
            // arguments.
            var anyOpthings = optionalParameters ?? new Dictionary<string, string>();
            // A null, empty or whitespace-only size selects the full image request instead of the
            // thumbnail request.
            var thumbnail = !string.IsNullOrWhiteSpace(imageSize);

            if (anyOpthings.ContainsKey("[mId]") == false)
            {
                anyOpthings["[mId]"] = mailId;
            }

            if (anyOpthings.ContainsKey("[pId]") == false)
            {
                anyOpthings["[pId]"] = partId;
            }

            if (thumbnail)
            {
                if (anyOpthings.ContainsKey("[thumbnailSize]") == false)
                {
                    anyOpthings["[thumbnailSize]"] = imageSize;
                }
            }

            // An explicit jwsRequest overrides both stock requests. Otherwise _getImageThumbnail
            // is used when a size was given, and _getImage when it was not.
            JwsRequestor.Instance.MailRequest(jwsRequest ?? (thumbnail ? _getImageThumbnail : _getImage),
                responseHandler,
                extraOpthings: anyOpthings,
                doNotQueue: doNotQueue);
        }
        #endregion /JWS Image support

        /// <summary>
        /// One policy object is shared by every WebClient that GetImageIntoImageCtrl creates.
        /// CacheIfAvailable lets a cached copy of a thumbnail answer the request.
        /// </summary>
        readonly System.Net.Cache.RequestCachePolicy _imageCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
        /// <summary>
        /// Can be called from any thread. The bitmap is built inside BeginInvoke because a WPF
        /// control and the bitmap it shows must be used on the control's own dispatcher thread.
        /// </summary>
        public void DataToImageControl(Image imageCtrl,
                        byte[] data)
        {
            var localData = new MemoryStream(data);
            imageCtrl.Dispatcher.BeginInvoke((Action)(() =>
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes EndInit read and decode the whole stream at once, so the stream can
                // be disposed at the end of this delegate without losing the image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = localData;
                bitmap.EndInit();

                imageCtrl.Stretch = Stretch.Uniform;
                imageCtrl.Source = bitmap;
                imageCtrl.Visibility = Visibility.Visible;
                // The control is capped at the bitmap's own size, so Uniform stretch can shrink
                // the image but never enlarge it. A zero or NaN size, which can occur when
                // decoding yields no usable dimensions, leaves the existing caps unchanged.
                if (0 < bitmap.Height && 0 < bitmap.Width
                    && !double.IsNaN(bitmap.Height) && !double.IsNaN(bitmap.Width))
                {
                    imageCtrl.MaxHeight = bitmap.Height;
                    imageCtrl.MaxWidth = bitmap.Width;
                }
                // Disposing here, after the control has its source, works because OnLoad already
                // copied the pixels out of the stream.
                localData.Dispose();
                localData = null;
            }));
        }

        public void GetImageIntoImageCtrl(Image imageCtrl,
                        string mailId,
                        string partId,
                        string imageSize = null)
        {
            using (var request = new WebClient())
            {
                // With no size the query string is empty, so the URL ends in "thumbnail?". A size
                // of "200" gives "thumbnail?size=200".
                var thumbnail = string.IsNullOrEmpty(imageSize) ? "" : "size=" + imageSize;

                var url = JwsRequestor.Instance.MakeRequestUrl(
                    string.Format("/ws/v3/mailboxes/@.id=={0}/messages/@.id=={1}/content/parts/@.id=={2}/thumbnail?{3}",
                      Instance.GetMailboxId(), mailId, partId, thumbnail));

                // The bearer token is added only for URLs in the mail domain, so other hosts never
                // receive it.
                if (url.IsMailDomain())
                {
                    request.Headers.Add(HttpRequestHeader.Authorization, string.Format("Bearer {0}", UserAccount.Active.EncodedToken));
                }

                request.CachePolicy = _imageCachePolicy;
                // Only a completed download without errors reaches the image control. On
                // cancellation or error the control keeps whatever it showed before.
                request.DownloadDataCompleted += (from, ev) =>
                {
                    if (!ev.Cancelled && ev.Error == null)
                    {
                        DataToImageControl(imageCtrl, ev.Result);
                    }
                };
                request.DownloadDataAsync(new Uri(url));
            }
        }
        #region Download Attachments
        /// <summary>
        /// Performs the actual byte download for DownloadAttachment, either directly or as step 2
        /// after a redirect. origionalUrl is used only in log text. isMail picks the "Step 1"/"Step
        /// 2" log label and the c_str2 metric value ("1" for mail-domain URLs, "2" otherwise).
        /// Every failure path shown here passes null to dataCallback.
        /// </summary>
        void DownloadAttachmentByUrl(string downloadUrl, Action<byte[]> dataCallback, string origionalUrl = null)
        {
            bool isMail = false;
            try
            {
                using (var client = new WebClient())
                {
                    // isMail is set before anything that can throw, so both catch blocks report
                    // the right step.
                    isMail = downloadUrl.IsMailDomain();

                    if (downloadUrl.IsMailDomain())
                    {
                        client.Headers.Add(HttpRequestHeader.Authorization, string.Format("Bearer {0}", UserAccount.Active.EncodedToken));
                    }

                    // The handler turns each outcome into one callback: the bytes on success, null
                    // after logging on error, and null on cancellation.
                    client.DownloadDataCompleted += (sender, completedArgs) =>
                    {
                        if (!completedArgs.Cancelled)
                        {
                            if (completedArgs.Error is null)
                            {
                                dataCallback?.Invoke(completedArgs.Result);
                            }
                            else
                            {
                                _logger.Error("DownloadAttachmentByUrl failed  message: {0}  downloadUrl: {1}.", completedArgs?.Error?.Message, downloadUrl);
                                dataCallback?.Invoke(null);
                            }
                        }
                        else
                        {
                            dataCallback?.Invoke(null);
                        }
                    };

                    // A relative or malformed URL is rejected before any request is made, and the
                    // caller gets null straight away.
                    if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri uri))
                    {
                        client.DownloadDataAsync(uri);
                    }
                    else
                    {
                        _logger.Warn("Unable to make a System.Uri from: {0}", downloadUrl);
                        dataCallback?.Invoke(null);
                    }
                }
            }
            catch (AggregateException e)
            {
                _logger.Warn("DownloadAttachmentByUrl -> {0} Url: {1}  Origional Url: {2}. AggregateException - trying to expand its components",
                    isMail ? "Step 2 after the WebRequest redirect" : "Step 1 before the WebRequest redirect",
                    downloadUrl, origionalUrl ?? string.Empty);

                var mesg = e.Message;
                // Each inner exception is logged. The metric keeps only the message of the last
                // one, or the outer message when there are no inner exceptions.
                foreach (var ie in e.InnerExceptions)
                {
                    _logger.Warn(ie, "DownloadAttachmentByUrl -> Step 2 inner exception");
                    mesg = ie.Message;
                }
                Metrics.Instance.TrackEvent("DownloadAttachment_Failure", new Dictionary<string, string>()
                {
                    { "c_str1", mesg },
                    { "c_str2", isMail ? "1" : "2" }
                });
                dataCallback?.Invoke(null);
            }
            catch (Exception e)
            {
                Metrics.Instance.TrackEvent("DownloadAttachment_Failure", new Dictionary<string, string>()
                {
                    { "c_str1", e.Message },
                    { "c_str2", isMail ? "1" : "2" }
                });
                _logger.Warn(e,
                    "DownloadAttachmentByUrl -> {0} Url: {1}  Origional Url: {2}",
                    isMail ? "Step 2 after the WebRequest redirect" : "Step 1 before the WebRequest redirect",
                    downloadUrl, origionalUrl ?? string.Empty);
                dataCallback?.Invoke(null);
            }
        }


        /// <summary>
        /// Mail-domain URLs are downloaded directly. Any other URL takes two steps. Step 1 sends a
        /// request that does not follow redirects and reads the Location header. Step 2 downloads
        /// that location through DownloadAttachmentByUrl, which gets the original URL for its logs.
        /// Every outcome ends in dataCallback, with null on failure.
        /// </summary>
        public void DownloadAttachment(string downloadUrl, Action<byte[]> dataCallback)
        {
            var isMailUri = downloadUrl.IsMailDomain();

            if (isMailUri)
            {
                DownloadAttachmentByUrl(downloadUrl, dataCallback);
                return;
            }

            bool isOk = false;

            try
            {
#pragma warning disable SYSLIB0014
                var request = (HttpWebRequest)WebRequest.Create(downloadUrl);
#pragma warning restore SYSLIB0014
                // Turning off auto-redirect makes the 3xx response come back to this code, so its
                // Location header can be read instead of being followed.
                request.AllowAutoRedirect = false;
                // Once the request object exists, the continuation is responsible for calling
                // dataCallback. The finally block passes null only when creation threw, for
                // example on a URL that cannot be parsed.
                isOk = true;

                request.GetResponseAsync().ContinueWith(
                        response =>
                        {
                            string redirect = "[Failed to find HttpResponseHeader.Location]";

                            // A faulted task wraps the real error in an AggregateException, so the
                            // inner message is preferred for the log.
                            if (response.IsFaulted)
                            {
                                string message =
                                    response.Exception?.InnerException?.Message ??
                                    response.Exception?.Message;

                                _logger.Error(response.Exception,
                                    "DownloadAttachment -> Step 1 failed to download: {0}  with the message: {1}",
                                    downloadUrl, message);

                                dataCallback?.Invoke(null);
                                return;
                            }

                            // Only the Location header is needed, so the response is disposed as
                            // soon as the header is read. A missing header gives null here.
                            redirect = response?.Result?.Headers?[HttpResponseHeader.Location];
                            response?.Result?.Dispose();
                            // An empty or missing Location, or one that begins with "[", counts as
                            // no redirect, and the caller gets null.
                            if (string.IsNullOrEmpty(redirect) || redirect.StartsWith("["))
                            {
                                _logger.Warn("DownloadAttachment -> Step 1 we received not IsFaulted on download of: {0}  But it gave no redirect url.");
                                dataCallback?.Invoke(null);
                                return;
                            }

                            // This runs on the continuation's thread. DownloadAttachmentByUrl
                            // decides again from the redirect URL whether to attach the bearer
                            // token.
                            DownloadAttachmentByUrl(redirect, dataCallback, downloadUrl);
                        });
            }
            catch (AggregateException ae)
            {
                // isMailUri is always false in this block, because mail-domain URLs returned
                // before the try. The metric is therefore always recorded with c_str2 "1".
                if (!isMailUri)
                {
                    _logger.Warn("DownloadAttachment -> Step 1 before the WebRequest redirect  Original Url: {0}. AggregateException - trying to expand its components",
                        downloadUrl);

                    var mesg = ae.Message;
                    foreach (var e in ae.InnerExceptions)
                    {
                        _logger.Warn(e, "DownloadMailAttachments -> inner exception");
                        mesg = e.Message;
                    }
                    Metrics.Instance.TrackEvent("DownloadAttachment_Failure", new Dictionary<string, string>()
                    {
                        { "c_str1", mesg },
                        { "c_str2", "1" }
                    });
                }
            }
            catch (Exception e)
            {
                if (!isMailUri)
                {
                    Metrics.Instance.TrackEvent("DownloadAttachment_Failure", new Dictionary<string, string>()
                    {
                        { "c_str1", e.Message },
                        { "c_str2", "1" }
                    });
                    _logger.Warn(e, "DownloadAttachment Step 1 before the WebRequest redirect  Origional Url: {0}", downloadUrl);
                }
            }
            finally
            {
                if (!isOk)
                {
                    dataCallback?.Invoke(null);
                }
            }
        }
        /// <summary>
        /// Wraps DownloadAttachment and decodes the bytes as UTF-8. Null bytes from a failed
        /// download become a null string.
        /// </summary>
        public void DownloadUtf8Attachment(string downloadUrl, Action<string> stringCallback)
        {
            DownloadAttachment(downloadUrl, (bytes) =>
            {
                // isOk separates a decoding failure from an exception thrown inside
                // stringCallback. If GetString throws, the caller still gets null. If the callback
                // itself throws, it is not called a second time. In both cases the exception is
                // logged and rethrown on the download's callback thread.
                bool isOk = false;
                try
                {
                    if (bytes != null)
                    {
                        var retVal = System.Text.Encoding.UTF8.GetString(bytes);
                        isOk = true;
                        stringCallback?.Invoke(retVal);
                    }
                    else
                    {
                        isOk = true;
                        stringCallback?.Invoke(null);
                    }

                }
                catch (Exception e)
                {
                    if (!isOk)
                    {
                        stringCallback?.Invoke(null);
                    }
                    _logger.Warn(e, "DownloadUtf8Attachment url: {0}, unable to convert to utf.", downloadUrl);
                    throw;
                }
            });
        }
        #endregion /Download Attachments

        #region A couple of jws requests we use
        /// <summary>
        /// Sends _updateAccount, or the caller's jwsRequest, with the name, value and account id
        /// placed under placeholder keys. A dictionary passed in is filled in place, and keys the
        /// caller already set are kept.
        /// </summary>
        public void SetAccountPropertyString(
                string propertyName,
                string propertyValue,
                string accountId = "1",
                Dictionary<string, string> optionalParameters = null,
                IJwsRequest jwsRequest = null,
                CancellationTokenSource cancellationTokenSource = null)
        {
            var anyOpthings = optionalParameters ?? new Dictionary<string, string>();

            if (anyOpthings.ContainsKey("[name]") == false)
            {
                anyOpthings["[name]"] = propertyName;
            }

            if (anyOpthings.ContainsKey("[value]") == false)
            {
                // Backslashes are escaped before quotes so that the backslashes added for quotes
                // are not doubled. a"b\c becomes a\"b\\c. A null propertyValue throws here unless
                // the caller already supplied [value].
                anyOpthings["[value]"] = propertyValue.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }

            if (anyOpthings.ContainsKey(JwsSupport.ACCOUNT_ID) == false)
            {
                anyOpthings[JwsSupport.ACCOUNT_ID] = accountId;
            }

            // On success the response refreshes the account values through SaveAccountId. The
            // handler returns false when the request errored.
            var responseHandler = new WebRequestJsonReader(
                        (JObject jobject, WebRequestState request) =>
                        {
                            if (!request.IsErrored())
                            {
                                SaveAccountId(jobject);
                            }
                            return !request.IsErrored();
                        });

            JwsRequestor.Instance.MailRequest(
                    jwsRequest ?? _updateAccount,
                    responseHandler,
                    skipErrorMessage: false,
                    extraOpthings: anyOpthings);
        }

        #endregion
        #region JWS Data handling

        #region logged in user's email addresses

        /// <summary>
        /// Filled by SaveAccountId with lower-cased addresses split on newlines. It is null when
        /// the response lists no sending addresses.
        /// </summary>
        public string[] UserSendingEmails { get; private set; }

        #endregion

        #region Rate Limit Handling
        /// <summary>
        /// Timer callback that ends the rate-limit window. It runs on a thread-pool thread, hence
        /// the lock. Once the timer is nulled, IsRateLimited returns false.
        /// </summary>
        public void OnRateLimitComplete(Object source, ElapsedEventArgs e)
        {
            lock (_rateLimitTimerLock)
            {
                _rateLimitTimer?.Stop();
                _rateLimitTimer?.Dispose();
                _rateLimitTimer = null;
            }
        }

        /// <summary>
        /// Starts at 100 and grows by one with every RateLimitWarned call, so a changed value shows
        /// that another warning came in since it was last read.
        /// </summary>
        long _rateLimitId = 100;

        public long RateLimitId
        {
            get
            {
                return _rateLimitId;
            }
            set
            {
                _rateLimitId = value;
            }
        }

        /// <summary>
        /// True from the first RateLimitWarned call until the timer fires three minutes after the
        /// latest warning.
        /// </summary>
        public bool IsRateLimited()
        {
            lock (_rateLimitTimerLock)
            {
                return _rateLimitTimer != null;
            }
        }

        /// <summary>
        /// 1000 × 60 × 3 = 180000 ms, which is three minutes.
        /// </summary>
        const double RATE_LIMIT_ENDS_IN = (1000 * 60 * 3);
        object _rateLimitTimerLock = new object();

        /// <summary>
        /// Each warning restarts the full three-minute window. Stopping and restarting a running
        /// timer resets its countdown, so repeated warnings keep extending the limited state.
        /// </summary>
        public void RateLimitWarned()
        {
            lock (_rateLimitTimerLock)
            {
                RateLimitId++; //  this is only incremented here.

                if (null != _rateLimitTimer)
                {
                    _rateLimitTimer.Stop();
                    _rateLimitTimer.Interval = RATE_LIMIT_ENDS_IN;
                }
                else
                {
                    _rateLimitTimer = new Timer(RATE_LIMIT_ENDS_IN);
                    _rateLimitTimer.Elapsed += OnRateLimitComplete;
                }

                // AutoReset is false so Elapsed fires only once per window, and
                // OnRateLimitComplete then disposes the timer.
                _rateLimitTimer.AutoReset = false;
                _rateLimitTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// Returns the server-supplied value for key when _jwsReceivedValues has one, and defValue
        /// otherwise.
        /// </summary>
        public string LookupConfigWithDefault(string key, string defValue)
        {
            string retVal;
            if (_jwsReceivedValues.TryGetValue(key, out retVal))
            {
                return retVal;
            }

            return defValue;
        }

        #region folder handling
        /// <summary>
        /// These are read on every access, so a folder id received from the server replaces the
        /// default as soon as it is stored.
        /// </summary>
        public string INBOX_FOLDER { get { return this.LookupConfigWithDefault(INBOX_FOLDER_DESCRIPTOR, DEFAULT_INBOX_FOLDER); } }
        public string SENT_FOLDER { get { return this.LookupConfigWithDefault(SENT_FOLDER_DESCRIPTOR, DEFAULT_SENT_FOLDER); } }
        public string DRAFTS_FOLDER { get { return this.LookupConfigWithDefault(DRAFTS_FOLDER_DESCRIPTOR, DEFAULT_DRAFTS_FOLDER); } }
        public string TRASH_FOLDER { get { return this.LookupConfigWithDefault(TRASH_FOLDER_DESCRIPTOR, DEFAULT_TRASH_FOLDER); } }
        public string SPAM_FOLDER { get { return this.LookupConfigWithDefault(SPAM_FOLDER_DESCRIPTOR, DEFAULT_SPAM_FOLDER); } }
        HashSet<string> _specialFolderIds = new HashSet<string>();
        #endregion /folder handling

        #region JWS Ratelimited handling
        public static bool IsNewOld { get; set; }

        /// <summary>
        /// The preference is read once, with a default of 40, and cached. A cached value of 0
        /// counts as not loaded, so a preference of 0 is read again on every call.
        /// </summary>
        static public int MaxMessagesPerBatch(bool isRateLimited = false)
        {
            if (0 == _maxMessagesPerBatch)
            {
                _maxMessagesPerBatch = (int)PrefCache.Instance.GetPref("TestConfig.MailDownloadChunkSize", 40, false);
            }

            // Under rate limiting the batch is halved and capped at 10. With 40 this gives min(20,
            // 10) = 10, and with 12 it gives 6.
            if (isRateLimited)
            {
                // This returns <= 10.
                return Math.Min(_maxMessagesPerBatch / 2, 10);
            }

            return _maxMessagesPerBatch;
        }
        /// <summary>
        /// Read lazily from the preference, with a default of 540, and cached. As above, 0 means
        /// not yet read.
        /// </summary>
        static public long MinDbCacheSize
        {
            get
            {
                if (0 == _minDbCacheSize)
                {
                    _minDbCacheSize = (int)PrefCache.Instance.GetPref("TestConfig.FolderUncachedSize", 540, true);
                }

                return _minDbCacheSize;
            }
        }
        #endregion /JWS Ratelimited handling

        #region Message handling
        static public MailViewType CurrentMailViewType { get; set; }
        #endregion /Message handling

        #region Folder Handling
        /// <summary>
        /// Returns the shared dictionary itself, not a snapshot. GetAllJwsFolders returns a copy
        /// taken under the lock.
        /// </summary>
        public Dictionary<string, JwsFolder> Folders
        {
            get { return _jwsFolders; }
        }

        /// <summary>
        /// The New and Old views both carry INBOX_FOLDER as their id and differ only in their
        /// display name. Neither is added to the registry here.
        /// </summary>
        public JwsFolder CreateInboxNewFolder(MailFolderBase parent, string path)
        {
            return new JwsFolder()
            {
                name = Resources.NewMailFolder,
                Path = path,
                DisplayName = Resources.NewMailFolder,
                Id = INBOX_FOLDER,
                Parent = parent
            };
        }

        public JwsFolder CreateInboxOldFolder(MailFolderBase parent, string path)
        {
            return new JwsFolder()
            {
                name = Resources.OldMailFolder,
                Path = path,
                DisplayName = Resources.OldMailFolder,
                Id = INBOX_FOLDER,
                Parent = parent
            };
        }

        /// <summary>
        /// The dictionary is created outside the lock because the lock object must exist first.
        /// Both maps are then cleared under that same lock so they stay consistent.
        /// </summary>
        public void ResetJwsFolders()
        {
            if (null == _jwsFolders)
            {
                _jwsFolders = new Dictionary<string, JwsFolder>();
            }

            lock (_jwsFolders)
            {
                _jwsFolders.Clear();
                if (null == _jwsFolderIdsByName)
                {
                    _jwsFolderIdsByName = new Dictionary<string, string>();
                }
                else
                {
                    _jwsFolderIdsByName.Clear();
                }
            }
        }

        /// <summary>
        /// Requires a folder with a non-empty name and id. It returns true only when a non-inbox
        /// folder with that id was already registered; its old name is then dropped from the name
        /// index. For example, if id "7" holds "Work" and a folder "Projects" arrives with id "7",
        /// then "work" is removed, "projects" maps to "7", the object is replaced, and the result
        /// is true.
        /// </summary>
        public bool AddOrUpdateFolder(JwsFolder folder)
        {
            bool wasAFolderUpdated = false;

            if (!string.IsNullOrEmpty(folder?.name)
                && !string.IsNullOrEmpty(folder?.id))
            {
                lock (_jwsFolders)
                {
                    JwsFolder existing;

                    if (INBOX_FOLDER != folder.id
                        && _jwsFolders.TryGetValue(folder.id, out existing))
                    {
                        _jwsFolderIdsByName.Remove(existing.name.Trim().ToLower());
                        wasAFolderUpdated = true;
                    }

                    // Names are trimmed and lower-cased, so " Work " and "work" share one entry,
                    // and the most recent folder wins.
                    _jwsFolderIdsByName[folder.name.Trim().ToLower()] = folder.id;
                    // The first inbox folder registered is kept. Later folders with the inbox id
                    // only update the name index.
                    if (INBOX_FOLDER != folder.id
                        || !_jwsFolders.ContainsKey(folder.id))
                    {
                        _jwsFolders[folder.id] = folder;
                    }
                }
            }

            return wasAFolderUpdated;
        }

        /// <summary>
        /// The copy is made under the lock, so callers can enumerate it while other threads change
        /// folders.
        /// </summary>
        public List<JwsFolder> GetAllJwsFolders()
        {
            lock (_jwsFolders)
            {
                return _jwsFolders.Values.ToList();
            }
        }

        #endregion /Folder Handling

        #endregion /JWS Data handling

        #region JWS Support

        #region Properties
        public Dictionary<string, string> ConfigValues
        {
            get { return _jwsReceivedValues; }
        }

        public static JwsSupport Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new JwsSupport();
                }
                return _instance;
            }
        }

        public void Init() { } // used to start our static constructor.
        #endregion /Properties

        // JWS batch downloading support
        public WebRequestQueue RequestQueue { get; private set; } = 
            new WebRequestQueue(new Regex(@"select==q\?(q=[^%&]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled), 2, "q=modSeq","q=folderId");
        public JwsMessageCache MessageCache { get; private set; } = new JwsMessageCache();

        public SqlExecuteSupport SqlStoreMessages { get; private set; } = new SqlExecuteSupport("mailMessages", typeof(JwsMessageData), true);
        public SqlExecuteSupport SqlStoreMessageBody { get; private set; } = new SqlExecuteSupport("emailMessageBody", typeof(JwsMessageBody), true);

        public JwsUserMailInfo UserMailInfo { get; set; } = new JwsUserMailInfo();

        object LockMessageModSeq = new object();

        int _requestTaskDelayMs = 50;
        int _currentChunkSize = 99;
        int _currentChunkSizeIndex = 4;
        /// <summary>
        /// The steps run from largest to smallest. Index 4 points at 99, which matches the starting
        /// _currentChunkSize.
        /// </summary>
        int[] _chunkSizeSteps = new int[] { 999, 699, 399, 199, 99 };
        long highSpeedTicksOffset = -2000000;
        long ticksToRangeFactor = 15000000;

        #region Abstract JWS actions to the Cache
        ObservableUniqueCollection<IMailInfo> CurrentMailFolder
        {
            get
            {
                return MessageCache.ActiveFolder;
            }
        }

        ObservableCollectionWithAppend<IMailInfo> SearchMailFolder
        {
            get
            {
                return MessageCache.SearchFolder;
            }
        }
        #endregion /Abstract JWS actions to the Cache

        #region Folder handling
        /// <summary>
        /// Folder id for nbame
        /// </summary>
        public string GetFolderId(string folderName)
        {
            // Unknown names give "0". TryGetValue sets retVal to null on a miss, which is why the
            // value is reset afterwards. A null folderName throws at Trim.
            var retVal = "0";

            lock (_jwsFolders)
            {
                if (!_jwsFolderIdsByName.TryGetValue(folderName.Trim().ToLower(), out retVal))
                {
                    retVal = "0";
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns null for an unknown id. A null id throws from the dictionary lookup.
        /// </summary>
        public JwsFolder GetFolder(string folderId)
        {
            JwsFolder retVal;

            lock (_jwsFolders)
            {
                if (!_jwsFolders.TryGetValue(folderId, out retVal))
                {
                    retVal = null;
                }
            }

            return retVal;
        }
        /// <summary>
        /// The name entry is removed only while it still points at this id, because a later folder
        /// with the same name may have replaced the mapping. A whitespace or null id does nothing.
        /// </summary>
        public void RemoveFolder(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                lock (_jwsFolders)
                {
                    if (_jwsFolders.TryGetValue(id, out JwsFolder removed) && removed?.name != null)
                    {
                        var removedName = removed.name.Trim().ToLower();
                        if (_jwsFolderIdsByName.TryGetValue(removedName, out var mappedId) && mappedId == id)
                        {
                            _jwsFolderIdsByName.Remove(removedName);
                        }
                    }
                    _jwsFolders.Remove(id);
                }
            }
        }

        public void SetFolder(JwsFolder folder)
        {
            AddOrUpdateFolder(folder);
        }
        /// <summary>
        /// Applies a partial update. Missing counts are left unchanged, and a new name moves the
        /// name-index entry. An unknown id creates a folder with zero for any missing count. After
        /// the lock, an inbox update that carries an unread count refreshes the new-mail count and
        /// returns, which skips the spam check.
        /// </summary>
        public void SetFolder(JwsMinimalFolder minFolder)
        {
            if (string.IsNullOrEmpty(minFolder?.id)
                || string.IsNullOrEmpty(minFolder?.name))
            {
                return;
            }

            MailFolderBase existing = null;

            lock (_jwsFolders)
            {
                if (_jwsFolders.ContainsKey(minFolder.id))
                {
                    existing = _jwsFolders[minFolder.id];
                    if (!string.IsNullOrWhiteSpace(minFolder.name))     // Paranoid since required by JWS.
                    {
                        var oldName = _jwsFolders[minFolder.id].name?.Trim().ToLower();
                        if (oldName != null && _jwsFolderIdsByName.TryGetValue(oldName, out var oldId) && oldId == minFolder.id)
                        {
                            _jwsFolderIdsByName.Remove(oldName);
                        }
                        _jwsFolders[minFolder.id].name = minFolder.name;
                        _jwsFolderIdsByName[minFolder.name.Trim().ToLower()] = minFolder.id;
                    }

                    // Assign conditionally, in case of partial update.  But the fields match "updateFolder".
                    if (minFolder.total.HasValue)
                    {
                        existing.TotalMessageCount = minFolder.total.Value;
                    }

                    if (minFolder.unread.HasValue)
                    {
                        existing.UnreadMessageCount = minFolder.unread.Value;
                    }
                }
                else
                {
                    existing = new JwsFolder()
                    {
                        id = minFolder.id,
                        name = minFolder.name,
                        total = minFolder.total ?? 0,
                        unread = minFolder.unread ?? 0,
                    };
                    // Re-entering the lock on _jwsFolders through SetFolder/AddOrUpdateFolder
                    // works because Monitor locks are re-entrant on the same thread.
                    SetFolder((JwsFolder)existing);
                }
            }

            if (INBOX_FOLDER == minFolder.id)
            {
                if (minFolder.unread.HasValue)
                {
                    EmailModel.Instance.AdjustNewMailCount(existing);
                    return;
                }
            }

            if (existing?.Type == MailFolderType.Spam)
            {
                EmailModel.Instance.SpamCountChanged();
            }
        }

        /// <summary>
        /// Registers the folder, notifies EmailModel for inbox or spam, then copies the counts onto
        /// the first folder found by SelectManyNested over SubFolders whose Path matches. Returns
        /// AddOrUpdateFolder's result.
        /// </summary>
        public bool UpdateFolder(JwsFolder folder)
        {
            var existing = AddOrUpdateFolder(folder);

            if (folder?.Type == MailFolderType.Inbox)
            {
                // For inbox, folder unread refers to new mail (new messages)
                EmailModel.Instance.AdjustNewMailCount(folder);
            }
            else if (folder?.Type == MailFolderType.Spam)
            {
                EmailModel.Instance.SpamCountChanged();
            }

            // find subfolder matching folder path - update unread count
            if (folder != null)
            {
                MailFolderBase subFolder = EmailModel.Instance
                    .AllMailFolders
                        .SelectManyNested(f => f.SubFolders)
                        .FirstOrDefault(f => f.Path == folder.Path);

                if (subFolder != null)
                {
                    subFolder.UnreadMessageCount = folder.unread;
                    subFolder.TotalMessageCount = folder.total;
                }
            }

            return existing;
        }

        /// <summary>
        /// Returns whether the id was registered before this update. A null minFolder throws at
        /// minFolder.id.
        /// </summary>
        public bool UpdateFolder(JwsMinimalFolder minFolder)
        {
            bool retVal = false;

            // This is used for minimal folder updates
            lock (_jwsFolders)
            {
                retVal = _jwsFolders.ContainsKey(minFolder.id);
                SetFolder(minFolder);
            }

            return retVal;
        }
        #endregion /Folder handling

        #region Config values

        #region check if JWS enabled in PrefCache (default: enabled)
        public static bool JwsIsOnInUnitTest { get; set; }

        /// <summary>
        /// Without a WPF Application, as in unit tests, the test flag is returned and nothing is
        /// cached. Otherwise the preference is read once: -10 means unset and turns JWS on, 0 turns
        /// it off, and any other number turns it on.
        /// </summary>
        public static bool UseJwsApi()
        {
            if (Application.Current == null)
            {
                return JwsIsOnInUnitTest;
            }

            if (_jwsIsOn != null)
            {
                return _jwsIsOn.Value;
            }

            var jwsIsOn = PrefCache.Instance.GetPref("TestConfig.UseJwsApi", -10, true);
            if (jwsIsOn != -10)
            {
                _jwsIsOn = jwsIsOn != 0; // turn JWS on or off from the config value.
            }
            else
            {
                _jwsIsOn = true; // By default, turn JWS ON
            }
            return _jwsIsOn.Value;
        }

        #endregion
        #region  check if Alvavik API is enabled in PrefCache
        public static bool AlvavikIsOnInUnitTest { get; set; }
        /// <summary>
        /// Follows the same rules as UseJwsApi: test flag without an Application, a value cached
        /// after the first read, -10 meaning unset and defaulting to on, and 0 meaning off.
        /// </summary>
        public static bool UseAlvavikApi()
        {
            if (Application.Current == null)
            {
                return AlvavikIsOnInUnitTest;
            }

            if (_alvavikIsOn != null)
            {
                return _alvavikIsOn.Value;
            }

            var alvavikIsOn = PrefCache.Instance.GetPref("TestConfig.UseAlvavikApi", -10, true);
            if (alvavikIsOn != -10)
            {
                _alvavikIsOn = alvavikIsOn != 0; // turn Alvavik on or off from the config value
                return _alvavikIsOn.Value;
            }
            else
            {
                _alvavikIsOn = true; // set default only when we are sure there is no value
                return _alvavikIsOn.Value;
            }
        }

        #endregion /Alvavik

        #region MaxMessagesPerJwsAction
        /// <summary>
        /// Read from preferences on every access, with a default of 900, and never cached.
        /// </summary>
        private int MaxMessagesPerJwsAction
        {
            get
            {
                return (int)PrefCache.Instance.GetPref("Pref.MaxMessagesPerJwsAction", 900, true);
            }
        }
        #endregion /MaxMessagesPerJwsAction

        #endregion /Config values

        /// <summary>
        /// Private so that Instance is the only way to get an object. The folder maps are created
        /// here before anything else can reach them.
        /// </summary>
        private JwsSupport()
        {
            ResetJwsFolders();

            // Based upon the account signed on.
            UserAccount.ActiveUserChanged += OnUserStateChange;

            // CurrentXobnifiedState starts as unknown on every new instance.
            CurrentXobnifiedState = XobnifiedState.unknown;
        }

        /// <summary>
        /// Return config value from JWS else null
        /// </summary>
        public string GetJwsDataItem(string key)
        {
            // Behaves like LookupConfigWithDefault with a null default.
            string ret = null;
            if (!_jwsReceivedValues.TryGetValue(key, out ret))
            {
                ret = null;
            }

            return ret;
        }
        /// <summary>
        /// Set config value received from JWS
        /// </summary>
        public void SetJwsDataItem(string key, string value)
        {
            // Overwrites any existing value for key without checking.
            _jwsReceivedValues[key] = value;
        }

        /// <summary>
        /// Primary mailbox id for user
        /// </summary>
        public void LoadPrimaryMailboxId(JObject jsonData)
        {
            // An empty primary id removes both the primary and the current mailbox id. Otherwise
            // both keys are set to the same value, so the current mailbox falls back to the
            // primary one.
            var newPrimaryMailboxId = JwsReadData.JwsGetPrimaryMailboxId(jsonData);

            if (string.IsNullOrWhiteSpace(newPrimaryMailboxId))
            {
                _jwsReceivedValues.Remove(JwsSupport.PRIMARY_MAILBOX_ID);
                _jwsReceivedValues.Remove(JwsSupport.CURRENT_MAILBOX_ID);
            }
            else
            {
                _jwsReceivedValues[JwsSupport.CURRENT_MAILBOX_ID] = _jwsReceivedValues[JwsSupport.PRIMARY_MAILBOX_ID] = newPrimaryMailboxId;
            }
        }

        /// <summary>
        /// Each of the five values is either stored or removed, so a value missing from a newer
        /// response never leaves a stale one behind.
        /// </summary>
        public void SaveAccountId(JObject jsonData)
        {
            var newAccountId = JwsReadData.JwsGetAccountId(jsonData);
            var newAccountType = JwsReadData.JwsGetAccountType(jsonData);
            var newPrimarySendingName = JwsReadData.JwsGetPrimarySendingName(jsonData);
            var newPrimarySendingEmail = JwsReadData.JwsGetPrimarySendingEmail(jsonData);
            var newAllSendingEmails = JwsReadData.JwsGetAllSendingEmails(jsonData);

            if (string.IsNullOrWhiteSpace(newAccountId))
            {
                _jwsReceivedValues.Remove(JwsSupport.ACCOUNT_ID);
            }
            else
            {
                _jwsReceivedValues[JwsSupport.ACCOUNT_ID] = newAccountId;
            }

            if (string.IsNullOrWhiteSpace(newAccountType))
            {
                _jwsReceivedValues.Remove(JwsSupport.ACCOUNT_TYPE);
            }
            else
            {
                _jwsReceivedValues[JwsSupport.ACCOUNT_TYPE] = newAccountType;
            }

            if (string.IsNullOrWhiteSpace(newPrimarySendingName))
            {
                _jwsReceivedValues.Remove(JwsSupport.SENDING_NAME);
            }
            else
            {
                _jwsReceivedValues[JwsSupport.SENDING_NAME] = newPrimarySendingName;
            }

            if (string.IsNullOrWhiteSpace(newPrimarySendingEmail))
            {
                _jwsReceivedValues.Remove(JwsSupport.SENDING_EMAIL);
            }
            else
            {
                _jwsReceivedValues[JwsSupport.SENDING_EMAIL] = newPrimarySendingEmail;
            }

            if (string.IsNullOrWhiteSpace(newAllSendingEmails))
            {
                _jwsReceivedValues.Remove(JwsSupport.ALL_SENDING_EMAILS);
                UserSendingEmails = null;
            }
            else
            {
                _jwsReceivedValues[JwsSupport.ALL_SENDING_EMAILS] = newAllSendingEmails;
                UserSendingEmails = newAllSendingEmails.ToLower().Split('\n');
            }
        }

        /// <summary>
        /// Fills the mailbox id and account id only when they are not yet known. With doLogin, each
        /// known value is saved to a backup preference, and a missing value is restored from that
        /// backup when one exists. Returns true when both keys are present.
        /// </summary>
        bool SaveMboxInfo(JObject jsonObj, bool doLogin = false)
        {
            if (IsMailboxIdUnset())
            {
                LoadPrimaryMailboxId(jsonObj);
            }

            if (string.IsNullOrWhiteSpace(GetJwsDataItem(JwsSupport.ACCOUNT_ID)))
            {
                SaveAccountId(jsonObj);
            }

            if (doLogin)
            {
                if (_jwsReceivedValues.ContainsKey(CURRENT_MAILBOX_ID)
                    && !string.IsNullOrWhiteSpace(_jwsReceivedValues[CURRENT_MAILBOX_ID]))
                {
                    PrefCache.Instance.SetPref("backup.mailboxId", _jwsReceivedValues[CURRENT_MAILBOX_ID], false);
                }
                else
                {
                    var oldBackUp = PrefCache.Instance.GetPref("backup.mailboxId", "", false);
                    if (!string.IsNullOrWhiteSpace(oldBackUp))
                    {
                        _jwsReceivedValues[CURRENT_MAILBOX_ID] = oldBackUp;
                    }
                }

                // now accountId
                if (_jwsReceivedValues.ContainsKey(ACCOUNT_ID)
                    && !string.IsNullOrWhiteSpace(_jwsReceivedValues[ACCOUNT_ID]))
                {
                    PrefCache.Instance.SetPref("backup.accountId", _jwsReceivedValues[ACCOUNT_ID], false);
                }
                else
                {
                    var oldBackUp = PrefCache.Instance.GetPref("backup.accountId", "", false);
                    if (!string.IsNullOrWhiteSpace(oldBackUp))
                    {
                        _jwsReceivedValues[ACCOUNT_ID] = oldBackUp;
                    }
                }
            }

            return _jwsReceivedValues.ContainsKey(ACCOUNT_ID)
                && _jwsReceivedValues.ContainsKey(CURRENT_MAILBOX_ID);
        }

        private bool IsMailboxIdUnset()
        {
            // The current mailbox id is checked first and the primary id second, so either one
            // counts as set.
            string mbox = GetJwsDataItem(CURRENT_MAILBOX_ID) ?? GetJwsDataItem(PRIMARY_MAILBOX_ID) ?? "";
            return string.IsNullOrWhiteSpace(mbox);
        }
        #endregion /JWS Support
    }
}
