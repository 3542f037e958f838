/*
 * Fetches server-chosen popups at sign-in, after sign-in, at sign-out and for the ETab, and turns
 * each reply into events. Active-user changes decide which request runs. Each TimedPopupRequest
 * pairs one endpoint with a one-shot timer. The reply or the timeout, whichever comes first, is
 * handled and the other is dropped. Replies are parsed as JSON in HandlePopupResponse, which
 * raises UserDataReceived, LanravexPopupRequested or ETabRequested. For the pre-welcome and
 * pre-sign-out requests, a timeout or a reply that shows nothing issues the continue command
 * instead.
 */
using QuavaVex.Ext;
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Cache;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;

namespace QuavaVex.Models.LanravexPopups
{
	public class LanravexPopupsImpl : ILanravexPopups
	{
		/// <summary>
		/// Used when Create gets no provider; it sends a GET through WebRequestor and passes the
		/// reply body as text to the response delegate.
		/// </summary>
		private class DefaultBrowseProvider : IBrowseProvider
		{
			public void Browse(string url, Dictionary<string, string> headers, BrowseResponseDelegate browseResponseDelegate)
			{
				// The callback turns the message into a string for the delegate and returns true.
				// A null delegate means the reply is ignored.
				WebRequestState webRequestState = WebRequestor.Instance.AdjustRequestStateForData(ref url, "", delegate(StreamOrString message, WebRequestState request)
				{
					if (browseResponseDelegate != null)
					{
						browseResponseDelegate(message.GetString());
					}
					return true;
				}, "GET");
				// Caller headers are added one by one, so a null or empty dictionary adds nothing.
				if (headers != null && headers.Count > 0)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						webRequestState.RequestHeaders.Add(header.Key, header.Value);
					}
				}
				// Requests whose URL starts with the CDN prefix are sent without the authorization
				// header.
				if (url.StartsWith("https://cdn.app.example"))
				{
					webRequestState.ExcludeAuthorizationHeader = true;
				}
				WebRequestor.Instance.RequestAsynchronous(url, webRequestState, true);
			}

			public void Ping(string url)
			{
			}
		}

		/// <summary>
		/// Wraps one endpoint with a timeout. Send starts both the request and the timer, and
		/// either PopupResponse or the timer's Elapsed handler acts first and stops the other path.
		/// </summary>
		private class TimedPopupRequest
		{
			/// <summary>
			/// A new wrapper is made per Send, so Cancel can detach PopupResponse from it. A reply
			/// that arrives later for an older send then reaches a wrapper with no listeners and is
			/// dropped.
			/// </summary>
			private class BrowseResponseDelegateWrapper
			{
				public BrowseResponseDelegate listeners;

				public void Response(string s)
				{
					if (listeners != null)
					{
						listeners(s);
					}
				}
			}

			public Action OnElapsedDelegate;

			public Action<string> OnResponseDelegate;

			public PopupType _popType;

			/// <summary>
			/// Built once for all instances and sent with every request.
			/// </summary>
			private static readonly Dictionary<string, string> s_headers;

			private TimedPopupRequest.BrowseResponseDelegateWrapper _browseResponseDelegateWrapper;

			private System.Timers.Timer _waitTimer;

			private bool _handledPopup;

			private string _api;

			private DateTime _requestStart;

			public IBrowseProvider BrowseProvider
			{
				get;
				set;
			}

			/// <summary>
			/// The cobrand falls back to the UI culture name when UpdateHandler has none. For
			/// example, culture "en-US" gives header value "en-us". The version header is always
			/// added.
			/// </summary>
			static TimedPopupRequest()
			{
				s_headers = new Dictionary<string, string>();
				string cobrand = UpdateHandler.Cobrand;
				if (string.IsNullOrEmpty(cobrand))
				{
					cobrand = Thread.CurrentThread.CurrentUICulture.Name;
				}
				if (!string.IsNullOrEmpty(cobrand))
				{
					s_headers.Add("x-quavavex-cobrand", cobrand.ToLowerInvariant());
				}
				s_headers.Add("x-quavavex-version", UpdateHandler.CurrentVersion);
			}

			public TimedPopupRequest(PopupType popType, string api, double timeoutMS)
			{
				_popType = popType;
				_api = api;
				// AutoReset false makes the timer fire at most once per Send. A preference can
				// override the timeout passed in by the caller.
				_waitTimer = new System.Timers.Timer
				{
					AutoReset = false,
					Interval = PrefCache.Instance.GetPref("TestConfig.LanravexPopups.Timeout", timeoutMS, true)
				};
				_waitTimer.Elapsed += _waitTimer_Elapsed;
			}

			/// <summary>
			/// Restarts the request. Any earlier attempt is cancelled first, so its reply and timer
			/// cannot act on the new one.
			/// </summary>
			public void Send()
			{
				Cancel();
				_requestStart = DateTime.Now;
				Metrics.Instance.TrackEvent("PopupRequestSent", new Dictionary<string, string>
				{
					{
						"c_str1",
						_popType.ToString()
					}
				});
				// The flag is cleared before the timer starts, so a timeout queued earlier cannot
				// see a stale true.
				_handledPopup = false;
				_waitTimer.Start();
				_browseResponseDelegateWrapper = new TimedPopupRequest.BrowseResponseDelegateWrapper();
				_browseResponseDelegateWrapper.listeners += PopupResponse;
				BrowseProvider.Browse(_api, s_headers, _browseResponseDelegateWrapper.Response);
			}

			public void Cancel()
			{
				_waitTimer.Stop();
				if (_browseResponseDelegateWrapper != null)
				{
					_browseResponseDelegateWrapper.listeners -= PopupResponse;
					_browseResponseDelegateWrapper = null;
				}
			}

			/// <summary>
			/// Timers fire on a pool thread; the handling is moved to the WPF dispatcher thread.
			/// </summary>
			private void _waitTimer_Elapsed(object sender, ElapsedEventArgs e)
			{
				Application.Current.Dispatcher.BeginInvoke((Action)delegate
				{
					// A reply may be handled after the timer fired but before this queued work
					// runs. The flag stops the timeout path from acting as well.
					if (!_handledPopup)
					{
						// c_int1 is the timeout in whole milliseconds; a 10000.0 interval is sent
						// as "10000".
						Metrics.Instance.TrackEvent("PopupRequestTimeout", new Dictionary<string, string>
						{
							{
								"c_str1",
								_popType.ToString()
							},
							{
								"c_int1",
								((int)_waitTimer.Interval).ToString()
							}
						});
						if (OnElapsedDelegate != null)
						{
							OnElapsedDelegate();
						}
						// The cancel comes after the elapsed delegate, so a reply that arrives
						// afterwards is ignored.
						Cancel();
						_logger.Warn("Dispatcher {0} request timed out", _popType.ToString());
					}
				});
			}

			/// <summary>
			/// A stopped timer means the request already timed out or was cancelled. Such replies
			/// are ignored, so each Send leads to at most one outcome.
			/// </summary>
			private void PopupResponse(string s)
			{
				if (!_waitTimer.Enabled)
				{
					return;
				}
				_waitTimer.Stop();
				_handledPopup = true;
				// Measured from the time Send started. For example, a reply 1500 ms later is
				// reported as "1500".
				int elapsedMs = (int)(DateTime.Now - _requestStart).TotalMilliseconds;
				Metrics.Instance.TrackEvent("PopupResponseReceived", new Dictionary<string, string>
				{
					{
						"c_str1",
						_popType.ToString()
					},
					{
						"c_int1",
						elapsedMs.ToString()
					}
				});
				if (OnResponseDelegate != null)
				{
					OnResponseDelegate(s);
				}
			}
		}

		public event EventHandler<LanravexPopupRequestedEventArgs> LanravexPopupRequested;

		public event EventHandler<ETabRequestedEventArgs> ETabRequested;

		public event EventHandler<UserDataReceivedEventArgs> UserDataReceived;

		private static LanravexPopupsImpl _instance = null;

		private static NLog.Logger _logger = NLog.LogManager.GetLogger("LanravexPopups");

		private string _preWelcomeApi;

		private string _postWelcomeApi;

		private string _preSignOutApi;

		private string _eTabApi;

		private IBrowseProvider _browseProvider;

		private TimedPopupRequest _preWelcomeRequest;

		private TimedPopupRequest _postWelcomeRequest;

		private TimedPopupRequest _preSignOutRequest;

		private TimedPopupRequest _eTabRequest;

		public static LanravexPopupsImpl Instance => _instance;

		/// <summary>
		/// Only the first call builds the instance. Later calls ignore browseProvider and return
		/// the existing object until Destroy clears it.
		/// </summary>
		public static LanravexPopupsImpl Create(IBrowseProvider browseProvider = null)
		{
			if (_instance == null)
			{
				_instance = new LanravexPopupsImpl(browseProvider);
			}
			return _instance;
		}

		/// <summary>
		/// Unhooks the user-change handler before dropping the singleton, so the old instance stops
		/// reacting to sign-in events.
		/// </summary>
		public static void Destroy()
		{
			if (_instance != null)
			{
				_instance.Cleanup();
				_instance = null;
			}
		}

		private LanravexPopupsImpl(IBrowseProvider browseProvider = null)
		{
			if (browseProvider == null)
			{
				browseProvider = new DefaultBrowseProvider();
			}
			_browseProvider = browseProvider;
			UserAccount.ActiveUserChanged += OnUserStateChange;
			UserAccount.EnablePreSignonCompleteActions = true;
			// The base URL is the QA endpoint when the QA feature flag is set. A preference can
			// override it in either case. Each endpoint is that base with a fixed suffix.
			string noticeApiBase = "https://notices.example/notice/client/";
			if (FeatureFlags.Instance.HasFeatureFlag("-QA-"))
			{
				noticeApiBase = "https://qa.notices.example/notice/client/";
			}
			noticeApiBase = PrefCache.Instance.GetPref("TestConfig.LanravexPopups.ApiOverride", noticeApiBase, true);
			_preWelcomeApi = noticeApiBase + "prewelcome";
			_postWelcomeApi = noticeApiBase + "welcome";
			_preSignOutApi = noticeApiBase + "presignout";
			_eTabApi = noticeApiBase + "etab";
			// Pre-welcome waits 10 s. A timeout, or a reply that shows no popup, issues the
			// continue command so the pending auth operation is not left waiting.
			_preWelcomeRequest = new TimedPopupRequest(PopupType.PreWelcome, _preWelcomeApi, 10000.0)
			{
				OnElapsedDelegate = delegate
				{
					CommandHandler.Instance.HandleCommand("continuePendingAuthOperation", null);
				},
				OnResponseDelegate = delegate(string s)
				{
					if (!HandlePopupResponse(PopupType.PreWelcome, s))
					{
						CommandHandler.Instance.HandleCommand("continuePendingAuthOperation", null);
					}
				},
				BrowseProvider = _browseProvider
			};
			// Post-welcome waits 10 s. It has no timeout action and ignores whether a popup was
			// shown.
			_postWelcomeRequest = new TimedPopupRequest(PopupType.PostWelcome, _postWelcomeApi, 10000.0)
			{
				OnResponseDelegate = delegate(string s)
				{
					HandlePopupResponse(PopupType.PostWelcome, s);
				},
				BrowseProvider = _browseProvider
			};
			// Pre-sign-out uses a shorter 5 s wait and the same continue-on-timeout-or-no-popup
			// rule as pre-welcome.
			_preSignOutRequest = new TimedPopupRequest(PopupType.PreSignout, _preSignOutApi, 5000.0)
			{
				OnElapsedDelegate = delegate
				{
					CommandHandler.Instance.HandleCommand("continuePendingAuthOperation", null);
				},
				OnResponseDelegate = delegate(string s)
				{
					if (!HandlePopupResponse(PopupType.PreSignout, s))
					{
						CommandHandler.Instance.HandleCommand("continuePendingAuthOperation", null);
					}
				},
				BrowseProvider = _browseProvider
			};
			// ETab waits 15 s. It is started and stopped only by TriggerETab and CancelETab.
			_eTabRequest = new TimedPopupRequest(PopupType.ETab, _eTabApi, 15000.0)
			{
				OnResponseDelegate = delegate(string s)
				{
					HandlePopupResponse(PopupType.ETab, s);
				},
				BrowseProvider = _browseProvider
			};
		}

		protected void Cleanup()
		{
			UserAccount.ActiveUserChanged -= OnUserStateChange;
		}

		private void OnUserStateChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
		{
			// Signed-in stages, other than a token change, cancel the three sign-in and sign-out
			// requests. The ETab request is left running.
			if (UserAccount.IsUpThroughSignedInComplete(e.Change) && e.Change != UserAccount.UserChange.awaitingTokenChanged)
			{
				_preWelcomeRequest.Cancel();
				_postWelcomeRequest.Cancel();
				_preSignOutRequest.Cancel();
			}
			// Post-welcome needs both sign-on complete and web ready. Whichever of the two events
			// arrives second sends it.
			if ((e.Change == UserAccount.UserChange.signedInComplete && UserAccount.Active.IsWebReady) || (e.Change == UserAccount.UserChange.webReady && UserAccount.Active.IsSignonComplete))
			{
				_postWelcomeRequest.Send();
			}
			else if (e.Change == UserAccount.UserChange.signedInHasToken && !UserAccount.Active.PreSignonCompleteActionsDone)
			{
				// Pre-welcome is sent only once a token exists and the pre-sign-on actions are not
				// yet done.
				_preWelcomeRequest.Send();
			}
			else if (e.Change == UserAccount.UserChange.preSignedOut)
			{
				// Queues a last-priority sign-out action. Only app exit or user-initiated sign-out
				// sends the pre-sign-out request; other reasons remove the pending action without
				// a request.
				UserAccount.Active.AddPendingSignoutAction(UserAccount.PendingActionPriority.Last, delegate(UserAccount.SignOutReason reason)
				{
					if (reason == UserAccount.SignOutReason.AppExit || reason == UserAccount.SignOutReason.UserInitiated)
					{
						_preSignOutRequest.Send();
					}
					else
					{
						UserAccount.Active.RemovePendingSignoutAction();
					}
				});
			}
		}

		public void TriggerETab()
		{
			_eTabRequest.Send();
		}

		public void CancelETab()
		{
			_eTabRequest.Cancel();
		}

		/// <summary>
		/// Returns true when it raised a popup or ETab event. The pre-welcome and pre-sign-out
		/// callers issue the continue command on false.
		/// </summary>
		private bool HandlePopupResponse(PopupType popType, string s)
		{
			bool result = false;
			// A per-type override, for example the key for PreWelcome, beats the general one. The
			// general one is its default. Any non-empty value replaces the server reply.
			string pref = PrefCache.Instance.GetPref("TestConfig.LanravexPopups.ResponseOverride", "", true);
			pref = PrefCache.Instance.GetPref("TestConfig.LanravexPopups." + popType.ToString() + ".ResponseOverride", pref, true);
			if (!string.IsNullOrEmpty(pref))
			{
				s = pref;
			}
			LanravexPopupResponse lanravexPopupResponse = null;
			try
			{
				// The simple dictionary format reads JSON objects such as ETab headers straight
				// into dictionaries.
				DataContractJsonSerializerSettings dataContractJsonSerializerSettings = new DataContractJsonSerializerSettings();
				dataContractJsonSerializerSettings.UseSimpleDictionaryFormat = true;
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(LanravexPopupResponse), dataContractJsonSerializerSettings);
				using (Stream stream = s.ToStream())
				{
					lanravexPopupResponse = (LanravexPopupResponse)dataContractJsonSerializer.ReadObject(stream);
				}
			}
			catch (SerializationException ex)
			{
				// Only serialization errors are caught. The response stays null, so nothing is
				// raised and the method returns false.
				lanravexPopupResponse = null;
				_logger.Error(ex, "Could not process dispatcher response");
				Metrics.Instance.TrackEvent("PopupResponseError", new Dictionary<string, string>
				{
					{
						"c_str1",
						popType.ToString()
					},
					{
						"c_str2",
						"Bad response format"
					}
				});
			}
			if (lanravexPopupResponse != null)
			{
				// Zero or negative status counts as success for user data. Popups and ETab need a
				// status of exactly zero.
				if (lanravexPopupResponse.Status <= 0)
				{
					// User data is passed on only for pre-welcome replies.
					if (lanravexPopupResponse.UserData != null && UserDataReceived != null && popType == PopupType.PreWelcome)
					{
						UserDataReceived(this, new UserDataReceivedEventArgs(lanravexPopupResponse.UserData));
					}
					if (lanravexPopupResponse.Status == 0 && lanravexPopupResponse.Config != null && LanravexPopupRequested != null)
					{
						string popupUrlPath = "";
						try
						{
							// The metric records only scheme, host and path, without query or
							// fragment. A relative or unparsable URL leaves it empty.
							if (Uri.TryCreate(lanravexPopupResponse?.Config?.Url, UriKind.Absolute, out Uri popupUri))
							{
								popupUrlPath = popupUri.GetLeftPart(UriPartial.Path);
							}
						}
						catch (Exception exception)
						{
							_logger.Error(exception, "Failed to parse URL for PopupShown metric.");
						}
						Metrics.Instance.TrackEvent("PopupShown", new Dictionary<string, string>
						{
							{
								"c_str1",
								popType.ToString()
							},
							{
								"c_str2",
								popupUrlPath
							}
						});
						result = true;
						// Only pre-welcome popups are marked for deferred display.
						lanravexPopupResponse.Config.DeferBrowserPopup = (popType == PopupType.PreWelcome);
						LanravexPopupRequested(this, new LanravexPopupRequestedEventArgs(lanravexPopupResponse.Config));
					}
					// An ETab can be raised in addition to a popup from the same reply; either one
					// sets result to true.
					if (lanravexPopupResponse.Status == 0 && lanravexPopupResponse.ETab != null && ETabRequested != null)
					{
						string contentUrlPath = "";
						string ncid = "";
						// The path and the ncid query value are sent with the metric. ncid is
						// empty when the URL is missing or has no ncid.
						if (lanravexPopupResponse.ETab.Content?.Url != null)
						{
							try
							{
								if (Uri.TryCreate(lanravexPopupResponse.ETab.Content.Url, UriKind.Absolute, out Uri contentUri))
								{
									contentUrlPath = contentUri.GetLeftPart(UriPartial.Path);
									ncid = System.Web.HttpUtility.ParseQueryString(contentUri.Query).Get("ncid");
								}
							}
							catch (Exception exception)
							{
								_logger.Error(exception, "Failed to parse URL for PopupShown metrics.");
							}
						}
						// c_int1 carries the teaser text, not a number. It is empty when there is
						// no teaser.
						Metrics.Instance.TrackEvent("PopupShown", new Dictionary<string, string>
						{
							{
								"c_str1",
								popType.ToString()
							},
							{
								"c_str2",
								contentUrlPath
							},
							{
								"c_str3",
								ncid ?? ""
							},
							{
								"c_int1",
								lanravexPopupResponse.ETab.Teaser?.Text ?? ""
							}
						});
						result = true;
						if (lanravexPopupResponse.ETab.Content?.Url != null)
						{
							// The "{screenname}" placeholder in the content URL is filled in
							// before the event is raised. With no active screen name it becomes
							// empty.
							lanravexPopupResponse.ETab.Content.Url = lanravexPopupResponse.ETab.Content.Url.Replace("{screenname}", UserAccount.ActiveScreenname ?? "");
						}
						ETabRequested(this, new ETabRequestedEventArgs(lanravexPopupResponse.ETab));
					}
				}
				else if (lanravexPopupResponse.Status > 0)
				{
					// A positive status is logged and counted as an error. Nothing is raised, so
					// the result stays false.
					_logger.Error<int, string>("Error returned from Dispatcher, status: {0}, message: {1}", lanravexPopupResponse.Status, lanravexPopupResponse.Message ?? "");
					Metrics.Instance.TrackEvent("PopupResponseError", new Dictionary<string, string>
					{
						{
							"c_str1",
							popType.ToString()
						},
						{
							"c_int1",
							lanravexPopupResponse.Status.ToString()
						},
						{
							"c_str2",
							lanravexPopupResponse.Message ?? ""
						}
					});
				}
			}
			return result;
		}
	}
}
