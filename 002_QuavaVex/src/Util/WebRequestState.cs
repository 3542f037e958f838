using QuavaVex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.ApplicationInsights;
using NLog;
using Microsoft.ApplicationInsights.DataContracts;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using System.Text;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;

namespace QuavaVex.Util
{
	public class WebRequestState
	{
		// Logging hokum for diagnostics and testing only.
		// used to enable using stock platform messages for testing;
		//  a quote to be found in the captured log would be spread across lines or otherwise differently formatted than the source.
		public delegate bool LogIntercept(string toLog);
		public static TestingPostCallback testingPostCallbackHook { get; set; }
		public delegate void TestingPostCallback(WebRequestState state);
		public static LogIntercept LogHook { get; set; }

		// (for uploading attachments)
		public Action<UploadProgress> AttachmentsUploadProgressChanged { get; set; }

		/// <summary>
		/// Collaborants
		/// </summary>

		public HttpWebRequest Request { get; set; } = null;  // used to make a request, if applicable

		/// <summary>
		/// Diagnostics, testing
		/// </summary>
		public long RequestStarted { get; set; }
		public long RequestFinished { get; set; }
		public WebExceptionStatus ExceptionStatus { get; set; } = WebExceptionStatus.Success;
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.BadRequest;
		public int JwsErrorNum { get; set; } = 0;
		public int DelayDelayOnThrottle { get; set; }
		private static NLog.Logger _logger = NLog.LogManager.GetLogger("WebRequestState");
		public string StatusDescription { get; private set; } = null;

		/// <summary>
		/// ResponseHandler callbacks related to the request, if any.
		/// it may be necessary to fine-tune this, 
		///  e.g. the WebRequestState used to get a new certificate may no longer be needed as long as the app is running;
		///  it may not contain the resulting request data, so there's a memory leak there.
		///  But actually it might be possible to make the way these values are cleared fairly generic, 
		///   when the parent state is cleaned up or cleared for a retry, for example.
		///   The benefit of clearing these and other members is that it may release blocks of memory.
		///   Caution is warranted however as other classes may hold simultaneous references to parts of these structures.
		/// </summary>
		public void AddResponseHandler(WebRequestDataReader handler) {
			if (_responseStreamHandler == null) {
				_responseStreamHandler = handler;
			} else {
				_responseStreamHandler += handler;
			}
		}
		public void WebRequestJsonReader(WebRequestJsonReader handler) {
			if (_responseJsonHandler == null) {
				_responseJsonHandler = handler;
			} else {
				_responseJsonHandler += handler;
			}
		}
		public void AddResponseErrorHandler(WebRequestDataReader handler) {
			if (_responseErrorHandler == null) {
				_responseErrorHandler = handler;
			} else {
				_responseErrorHandler += handler;
			}
		}
		private WebRequestDataReader _responseErrorHandler = null;
		private WebRequestDataReader _responseStreamHandler = null;
		private WebRequestJsonReader _responseJsonHandler = null;
		public WebRequestDataReader RetryPrepHandler { get; set; } = null; // function to do any prep by way of cookies, tokens, or both that need to be done before retrying the request.  
		public object Context { get; set; }
		public List<string> ContinuationList { get; set; } = null;
		public string Method { get; set; } = "POST";  // "POST" or "GET".  GET is
		// for ajaxified forms, which have no body, it seems.

		public byte[] PostBytes { get; set; } = null;
		public bool NeadsMainThread { get; set; } = true;  // callback handlers with UI-related code will need this.
		public string FormFieldName { get; set; } = "requests";  // use "mfiles" for attachments when posting to the message API
		public string FormContentType { get; set; }
		public List<LocalAttachment> AttachmentItems { get; set; }

		public string ContentType { get; set; } = "application/x-www-form-urlencoded; charset=UTF8";

		// used if retrying; takes precedence over other url data
		public bool Retrying { get; set; } = false;
		public bool Retried { get; set; } = false;
		public string RetryUrl { get; set; } = null;
		public string RetryQueryString { get; set; } = null;
		public bool IsTest { get; set; } = false;
		public string UserName { get; set; } = null;

		// or if null, this request is considered directly tied to the active user, so that if the active user
		//   changes, this request is to be abandoned instead of retried.  This distinction is being added due to issues 
		//   with requests extend a sequence of requests when the user switches.

		// refers to the queue this represents properties and subsequent actions if any; needed for request queueing. Null for no managing queue
		public WebRequestQueue ManagingQueue { get; set; } = null;
		public int ManagingQueueFlags { get; set; } = 0;

		public bool ExcludeAuthorizationHeader { get; set; } = false;

		public bool IsIntendedForCurrentUser { get { return !string.IsNullOrWhiteSpace(UserAccount.ActiveScreenname) && UserAccount.ActiveScreenname == UserName; } }
		public bool IsIntendedForUser(string inUserName) { return !string.IsNullOrWhiteSpace(inUserName) && inUserName == UserName; }
		public bool SuppressGenericMailErrorMessage { get; set; }

		public WebHeaderCollection ResponseHeader { get; set; }
		private WebHeaderCollection requestHeader = new WebHeaderCollection();
		public WebHeaderCollection RequestHeaders {
			get { return requestHeader; }
		}

		public JObject ParsedJsonObject { get; set; } = null;

        private static bool isFirstCall = true;
		private static bool isDebugMenuLevelIsOn = false;
		public bool IsAutomaticRequest {
			get {
				bool isAutomatic = false;
				if (!string.IsNullOrEmpty(RetryQueryString)) {
					isAutomatic = RetryQueryString.Contains("automatic=true");
				}
				if (!isAutomatic && !string.IsNullOrEmpty(RetryUrl)) {
					isAutomatic = RetryUrl.Contains("automatic=true");
				}
				return isAutomatic;
			}
		}

		public string ApiName { get; set; }
		public bool SkipErrorMessage { get; set; }

		private static Microsoft.Practices.Prism.PubSubEvents.SubscriptionToken toggleFeatrueToken;
		
		private static async System.Threading.Tasks.Task UpdateLoggingLevel(){
			await System.Threading.Tasks.Task.Delay(50);
            isDebugMenuLevelIsOn = PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true);
        }

		private void initValues() {
			if (isFirstCall){
				isFirstCall = false;
				isDebugMenuLevelIsOn = PrefCache.Instance.GetPref("TestConfig.ShowDebugMenu", false, true);
				toggleFeatrueToken = GlobalEventHandler.Instance.GetEvent<ToggleFeatureEvent>().Subscribe((feature) => {
					if (feature == QuavaVex.Events.ToggaleableFeatrues.Id.DebugMenu){
                        UpdateLoggingLevel();
                    }
				}, true);
            }
            ManagingQueueFlags = 0;
			IsTest = false;
			ExceptionStatus = WebExceptionStatus.Success;
			StatusCode = HttpStatusCode.BadRequest;
			StatusDescription = null;
			Method = "POST";
			FormFieldName = "requests";
			ContentType = "application/x-www-form-urlencoded; charset=UTF8";
			Retrying = false;
			AttachmentItems = new List<LocalAttachment>();
		}

		/// The WebRequest state is constructed with as many or few parameters as
		///  relevant to the particualrt usage, so there are several constructors.
		public WebRequestState(HttpWebRequest inRequest, WebRequestDataReader inResponseHandler, byte[] inPostBytes = null) :
			this() {
			Request = inRequest;
			_responseStreamHandler = inResponseHandler;
			PostBytes = inPostBytes;
		}
		public WebRequestState(WebRequestDataReader inResponseHandler, object inContext, bool inNeedsMainThread = true) :
			this() {
			_responseStreamHandler = inResponseHandler;
			Context = inContext;
			NeadsMainThread = inNeedsMainThread;
		}
		public WebRequestState(WebRequestDataReader inResponseHandler) :
			this() {
			_responseStreamHandler = inResponseHandler;
		}

		public WebRequestState(WebRequestJsonReader inResponseHandler) :
			this() {
			_responseJsonHandler = inResponseHandler;
		}

		public WebRequestState(object dataReader) :
			this() {
			if (dataReader is WebRequestJsonReader) {
				_responseJsonHandler = dataReader as WebRequestJsonReader;
			} else if(dataReader is WebRequestDataReader) {
				_responseStreamHandler = dataReader as WebRequestDataReader;
			}
			
		}

		

		public WebRequestState() {
			initValues();
			NeadsMainThread = true;
		}

		public bool IsErrored() {
			return ExceptionStatus != WebExceptionStatus.Success ||
				StatusCode < HttpStatusCode.OK || HttpStatusCode.Ambiguous <= StatusCode ||
				HasJwsError();
		}
		public bool IsTimedOut() {
			return ExceptionStatus == WebExceptionStatus.Timeout ||
				StatusCode == HttpStatusCode.GatewayTimeout ||
				StatusCode == HttpStatusCode.RequestTimeout;
		}
		public bool HasSevereError() {
			return HttpStatusCode.BadRequest < StatusCode
				&& !IsTimedOut();
		}

		public bool HasJwsError() {
			return JwsErrorNum != 0
				&& (JwsErrorNum < 2000 || 3999 < JwsErrorNum);
		}

		public void IgnoreResponse() {
			_responseErrorHandler = null;
			_responseStreamHandler = null;
			_responseJsonHandler = null;
		}


		private void logInfo(string toLog, bool debugMenuLevelLogging = false, params object[] formatParams) {
			bool proceedToLog = true;
			if (LogHook != null) {
				proceedToLog = formatParams != null && formatParams.Length > 0 ? LogHook.Invoke(string.Format(toLog, formatParams)) : LogHook.Invoke(toLog);
			}
			if (proceedToLog && (!debugMenuLevelLogging || isDebugMenuLevelIsOn)) {
				_logger.Info(toLog, formatParams);
			}
		}

		/// This is the beginning of hokum for multi-part/mixed posts that supports 
		/// sending attachments.  It's necessary when attachments are present,
		/// as acceptable image dimensions change as a result, so need to be
		/// determined 'on the fly'.  But it's also necessary as far as I know
		/// as of Nov 2018 because they encode the image then send it in the
		/// multi-mixed form-data style which they call multi-part.  They
		/// then use the content-id which is from standard email file attachments
		/// i.e. it's in the email header and then matches up the image by id.
		/// It wouldn't work without using the hokum just below.
		/// If access is granted to coordinate the order of attachments with their data,
		/// the hokum can be avoided.  Listing possible attachments in advance would
		/// minmize extra processing but is not enforced, so it essentially becomes 
		/// required.  It then becomes necessary to pass along a list of attachments
		/// for the thumbnails along with attachments to upload.  The attachment
		/// object can be changed to reference data stored on disk when the profile
		/// save error is handled and the data in question will be known.

		// Processing the LocalAttachment objects is less than ideal.  It could use new
		//  revision or derivation used strictly for posting.
		public System.IO.Stream MakePostData(ref int id, LocalAttachment attachment, System.IO.Stream currentStream = null, Action<IAttachmentInfo, UploadProgress> progressChanged = null) {
			currentStream = currentStream ?? new MemoryStream();
			try {
				var idInField = attachment.IsInline ? JwsSupport.UseJwsApi() ? attachment.ContentIdIdOverride : attachment.ContentId : string.IsNullOrWhiteSpace(attachment.ContentIdIdOverride) ? $"file{id++}" : attachment.ContentIdIdOverride;
				using (var fileStream = attachment.OpenDataStream()) {

					if (fileStream != null) {
						var s =
$"--{WebRequestor.PostBoundary}\r\nContent-Disposition: form-data; name=\"{idInField}\"; filename=\"{attachment.Name}\"\r\nContent-Type: {attachment.MimeType}\r\n\r\n";
						logInfo(s);
						var b = System.Text.ASCIIEncoding.UTF8.GetBytes(s);
						currentStream.Write(b, 0, b.Length);
						if (progressChanged == null)
							fileStream.CopyTo(currentStream);
						else
							fileStream.CopyToWithProgress(currentStream, progress => progressChanged(attachment, progress));
						logInfo("[data]\n");
						b = System.Text.ASCIIEncoding.UTF8.GetBytes("\r\n");
						currentStream.Write(b, 0, b.Length);
					} else
						logInfo($"MakePostData - the stream failed to open for {attachment.Name}; no multi-part section made for this data.");
				}
			} catch (Exception e) {
				_logger.Error(e, "Failed to convert file to post data.");
				throw;
			}
			return currentStream;
		}

		public System.IO.Stream MakePostData(string name, byte[] value, System.IO.Stream currentStream = null, string contentType = null) {
			contentType = contentType ?? string.Empty;
			currentStream = currentStream ?? new MemoryStream();
			var s =
$"--{WebRequestor.PostBoundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n{contentType}\r\n";
			logInfo(s);
			var b = System.Text.ASCIIEncoding.UTF8.GetBytes(s);
			currentStream.Write(b, 0, b.Length);
			currentStream.Write(value, 0, value.Length);
			logInfo(ASCIIEncoding.UTF8.GetString(value) + "\r\n");
			b = System.Text.ASCIIEncoding.UTF8.GetBytes("\r\n");
			currentStream.Write(b, 0, b.Length);
			return currentStream;
		}
		public System.IO.Stream EndPostData(System.IO.Stream currentStream) {
			var s = $"--{WebRequestor.PostBoundary}--\r\n";
			var b = ASCIIEncoding.UTF8.GetBytes(s);
			currentStream.Write(b, 0, b.Length);
			logInfo(s);
			return currentStream;
		}

		public void StreamRequest(System.IO.Stream toServer) {
			try {
				if (AttachmentItems != null && AttachmentItems.Count() > 0) {
					int fileId = 0;
					Dictionary<IAttachmentInfo, long> bytesSentByFile = new Dictionary<IAttachmentInfo, long>();
					Dictionary<IAttachmentInfo, long> totalBytesByFile = AttachmentItems.ToDictionary(a => (IAttachmentInfo)a, a => a.Size);
					var sending = "requests" == FormFieldName;
					if (!sending && PostBytes != null && FormFieldName != null) {
						MakePostData(FormFieldName, PostBytes, toServer, FormContentType);
					}
					// Make sure totalBytes is at least 1 to prevent divide by zero inside of callback below. Realistically, the minimum attachment size is sharply above 100 bytes and all the requested payload is above, though, so this should only ever matter in the hard-to-catch case where the file is in the process of being downloaded and has size 0 at the moment.
					long totalBytes = Math.Max(1, totalBytesByFile.Values.Sum());
					IAttachmentInfo lastAttachment = null;
					var overallProgress = new UploadProgress();
					AttachmentItems.ForEach(localAttachment => {
						MakePostData(ref fileId, localAttachment, toServer, (attachment, progress) => {
							if (AttachmentsUploadProgressChanged != null) {
								bytesSentByFile[attachment] = progress.BytesSent;
								if (lastAttachment != attachment && 0 < progress.TotalBytes) {
									totalBytesByFile[attachment] = progress.TotalBytes;
									totalBytes = Math.Max(1, totalBytesByFile.Values.Sum());
									lastAttachment = attachment;
								}
								overallProgress.Percentage = (int)(bytesSentByFile.Values.Sum() * 100f / totalBytes);
								AttachmentsUploadProgressChanged(overallProgress);
							}
						});
					});
					if (sending && PostBytes != null && FormFieldName != null) {
						MakePostData(FormFieldName, PostBytes, toServer, FormContentType);
					}
					EndPostData(toServer);
				} else if (PostBytes != null) {
					toServer.Write(PostBytes, 0, PostBytes.Length);
				}
				toServer.Close();
				PostBytes = null;
			} catch (Exception ex) {
				_logger.Error(ex, "Error while trying to make the stream of data to send in a web request.");
				Metrics.Instance.TrackDiagnostic("WebRequest_send_stream_error", new Dictionary<string, string> { { "c_str1", ex.Message }, { "c_str2", ex.Source } });
				// Outcome Analysis
				var webEx = ex as WebException;
				if (webEx != null) {
					if (webEx.Status == WebExceptionStatus.Success) {
						// Change so there will be good feedback about the error
						ExceptionStatus = WebExceptionStatus.UnknownError;
					} else if (webEx.Status == WebExceptionStatus.ProtocolError) {
						var httpResponse = webEx.Response as HttpWebResponse;
						if (httpResponse != null) {
							StatusCode = httpResponse.StatusCode;
						}
					}
				}
				CallHandlerAndCleanup(new StreamOrString(""));
			}
		}
		public void reqCallback(IAsyncResult asynchronousResult) {
			try {
				using (System.IO.Stream toServer = Request.EndGetRequestStream(asynchronousResult)) {
					StreamRequest(toServer);
				}
				if (Request != null) {
					BeginGetResponseWithTimeoutIfNeeded();
				}
			} catch (WebException webEx) {
				if ((RetryUrl != null) && (RetryUrl.Contains("phishlock.sentrybay.com"))) {
					Metrics.Instance.TrackDiagnostic("PhishlockCallFailed", new Dictionary<string, string> { { "c_str1", webEx.Status.ToString() } });
				}
				_logger.Error(webEx, "Web exception handling the asynchronous data stream to the server.");
				if (Request != null) {
					ExceptionStatus = webEx.Status == WebExceptionStatus.Success ? WebExceptionStatus.UnknownError : webEx.Status;
					CallHandlerAndCleanup(new StreamOrString(""));
				}
			} catch (Exception ex) {
				if ((RetryUrl != null) && (RetryUrl.Contains("phishlock.sentrybay.com"))) {
					Metrics.Instance.TrackDiagnostic("PhishlockCallFailed", new Dictionary<string, string> { { "c_str1", "unknown" } });
				}
				_logger.Error(ex, "Error handling the asynchronous data stream to the server.");
				if (Request != null) {
					ExceptionStatus = WebExceptionStatus.UnknownError;
					CallHandlerAndCleanup(new StreamOrString(""));
				}
			}
		}

		public void StreamRequestSynchronous() {
			if (!string.IsNullOrEmpty(ContentType) &&
				((AttachmentItems?.Any() ?? false) ||
				(PostBytes?.Any() ?? false))) {

				Request.ContentType = ContentType;
				using (System.IO.Stream toServer = Request.GetRequestStream()) {
					StreamRequest(toServer);
				}
			}
		}

		public void BeginGetResponseWithTimeoutIfNeeded() {
			var async = Request.BeginGetResponse(new AsyncCallback(WebRequestor.respCallback), this);

			if (ManagingQueue != null) {
				ManagingQueue.SetTimeout(async.AsyncWaitHandle, Request);
			}
		}

		private void LogAndRetryError(Exception ex) {
			if (!Retrying) {
				Metrics.Instance.TrackDiagnostic("WebRequest_retrying", new Dictionary<string, string> { { "c_str1", ex.Message }, { "c_str2", ex.Source } });
				Retrying = true;
				WebRequestChain webRequestChain = new WebRequestChain(this, null);
				webRequestChain.run();
			}
			else {
				Metrics.Instance.TrackDiagnostic("WebRequest_retry_failed", new Dictionary<string, string> { { "c_str1", ex.Message }, { "c_str2", ex.Source } });
			}
		}

        private void _internalCallHandlerAndCleanup(StreamOrString responseStreamReader)
        {
            bool retried = Retrying;
            responseStreamReader = responseStreamReader ?? new StreamOrString("");
            RequestFinished = DateTime.Now.Ticks;
            var proceedToHandleResponse = true;
            try {
                ParsedJsonObject = null;
                if (_responseErrorHandler != null) {
                    proceedToHandleResponse = _responseErrorHandler(responseStreamReader, this);
                }
            }
            catch (Exception ex) {
                _logger.Error(ex, "During call to the callback _responseErrorHandler.");
            }

            try {
                if (proceedToHandleResponse) {
                    if (_responseJsonHandler != null) {
                        _responseJsonHandler(ParsedJsonObject, this);
                    }
                    if (_responseStreamHandler != null) {
                        _responseStreamHandler(responseStreamReader, this);
                    }
                }
            }
            catch (System.Data.SQLite.SQLiteException ex) {
                LogAndRetryError(ex);
            }
            catch (IndexOutOfRangeException ex) {
                LogAndRetryError(ex);
            }
            catch (Exception e) {
                _logger.Error(e, "Error trying to handle the response data.");
            }
            finally {
                ParsedJsonObject = null;
                TestWebServer.CountDownOnDataHandled(RetryUrl);

                if (retried == Retrying) {
                    // only if we are not replacing this state witht the retry will we activate the next queue item
                    if (ManagingQueue != null) {
                        ManagingQueue.Next(this);
                    }
                }
            }
            // only if we are not replacing this state witht the retry will we clear this state
            if (retried == Retrying) {
                Request = null;
                _responseErrorHandler = null;
                _responseStreamHandler = null;
                Context = null;
                PostBytes = null;
            }
        }

		public void CallHandlerAndCleanup(StreamOrString responseStreamReader) {
			try {
				if (NeadsMainThread && Application.Current != null) {
					logInfo("respCallback-> CallHandlerAndCleanup using Application.Current.Dispatcher.Invoke to dispatch to the UI thread. {0}",
						debugMenuLevelLogging: true, formatParams: 
						responseStreamReader != null ? "[response stream is valid]" : "[response stream unavailable]");
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        _internalCallHandlerAndCleanup(responseStreamReader);
                        logInfo("respCallback-> CallHandlerAndCleanup complete.", debugMenuLevelLogging: true);
                    }));
                } else {
                    _internalCallHandlerAndCleanup(responseStreamReader);
                }
            } catch(System.Threading.Tasks.TaskCanceledException tcex) {
                // Sometimes the app is shutting down when we get here, which is normal, so just log this as a warning.
                if (Application.Current == null || Application.Current.Dispatcher == null) {
                    _logger.Warn(tcex, "Task canceled exception during shutdown while doing CallHandlerAndCleanup.");
                } else {
                    _logger.Error(tcex, "Task canceled exception while doing CallHandlerAndCleanup.");
                }
            }
            catch (Exception ex) {
                _logger.Fatal(ex);
            }
		}

		public void respCallback(IAsyncResult asynchronousResult) {
			StreamOrString responseStreamReader = null;
			WebResponse currentResponse = null;
			try {
				// Use End to collect the response, passing out param for this request's 'State object'.
				HttpWebResponse response = (HttpWebResponse)Request.EndGetResponse(asynchronousResult);

                // Outcome Analysis
                this.StatusCode = response.StatusCode;
				this.ExceptionStatus = WebExceptionStatus.Success;
				this.StatusDescription = response.StatusDescription;
				this.ResponseHeader = response.Headers;

				System.IO.Stream strm = response.GetResponseStream();

				currentResponse = response;
				responseStreamReader = new StreamOrString(strm);
			} catch (AggregateException aggEx)
			{
				_logger.Error(aggEx, "respCallback An AggregateException with inner exceptions. Request URL: {0}", RetryUrl ?? "");
				foreach (var innerException in aggEx.InnerExceptions)
				{
					_logger.Error(innerException, "respCallback An inner exception.");
				}
				ExceptionStatus = WebExceptionStatus.UnknownError;
			}
			catch (WebException webEx) {
				try {
					_logger.Warn(webEx, "respCallback A WebException. Request URL: {0}", RetryUrl ?? "");
					this.ExceptionStatus = webEx.Status;

					if (webEx.Status == WebExceptionStatus.Success) {
						// Change so there will be good feedback about the error
						this.ExceptionStatus = WebExceptionStatus.UnknownError;
					} else if (webEx.Status == WebExceptionStatus.ProtocolError) {
						var httpResponse = webEx.Response as HttpWebResponse;
						if (httpResponse != null) {
							this.StatusCode = httpResponse.StatusCode;
						}
					}

					if (webEx.Response != null) {
						var stream = webEx.Response.GetResponseStream();
						if (stream != null) {
							currentResponse = webEx.Response;
							responseStreamReader = new StreamOrString(stream);
						}
					}
				}
				catch (System.Exception) {
					// Just leave the default outcomes
				}
			} catch (Exception ex) {
				_logger.Error(ex, "respCallback A non-WebException. Request URL: {0}", RetryUrl ?? "");
				// Change so there will be good feedback about the error
				this.ExceptionStatus = WebExceptionStatus.UnknownError;
			} finally {
                this.CallHandlerAndCleanup(responseStreamReader);
				if (currentResponse != null) {
					currentResponse.Close();
					currentResponse = null;
				}
				if (!Retrying || Retried) {
					// If we're not retrying, or this is already the second try, it's time to clean up
					// Clear the attachments so they don't use any memory while waiting a few seconds
					// for the handlers to be run.
					if (AttachmentItems != null) {
						AttachmentItems.Clear();
					}
				}
			}
		}

	}
}
