/*
 * Generic base for one-per-type handlers that keep a WPF-bindable Assets collection and fetch JSON
 * through WebRequestor. A derived type passes itself as TAssetsHandler, and Instance creates and
 * caches one object per closed generic type. ProcessAsync turns WebRequestor's reply callback into
 * a Task<T>, deserializing the body with a lazily built serializer that subclasses may replace.
 */
using QuavaVex.ExtensionMethods;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Util
{
    public abstract class HostResourcesHandlerBase<TAssetsHandler, TItem> where TAssetsHandler : class, new()
    {
        #region Fields

        /// <summary>
        /// This object is registered as the lock for Assets, so code that changes Assets off the UI
        /// thread should hold it, because WPF bindings take the same lock while reading.
        /// </summary>
        protected readonly object _assetsSyncObject = new object();
        /// <summary>
        /// The field is static per closed generic type, so each TAssetsHandler/TItem pair holds its
        /// own instance.
        /// </summary>
        private static TAssetsHandler _instance;

        private JavaScriptSerializer _serializer;

        private NLog.Logger logger;

        #endregion Fields

        #region Ctor

        protected HostResourcesHandlerBase()
        {
            logger = NLog.LogManager.GetLogger(typeof(TAssetsHandler).ToString());

            this.Assets = new ObservableCollection<TItem>();
            BindingOperations.EnableCollectionSynchronization(this.Assets, _assetsSyncObject);
        }

        #endregion Ctor

        #region Properties

        /// <summary>
        /// MaxJsonLength is raised to Int32.MaxValue so that large responses are not rejected by
        /// the serializer's default size limit.
        /// </summary>
        protected virtual JavaScriptSerializer InitializeSerializer() { return new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }; }

        protected JavaScriptSerializer Serializer
        {
            get
            {
                // The serializer is built on first read, so an override of InitializeSerializer
                // runs once per instance.
                if (_serializer == null) _serializer = this.InitializeSerializer();
                return _serializer;
            }
        }

        public static TAssetsHandler Instance
        {
            get
            {
                // The instance is created with TAssetsHandler's parameterless constructor on first
                // read and is reused afterwards.
                if (HostResourcesHandlerBase<TAssetsHandler, TItem>._instance == null) HostResourcesHandlerBase<TAssetsHandler, TItem>._instance = new TAssetsHandler();
                return HostResourcesHandlerBase<TAssetsHandler, TItem>._instance;
            }
        }

        public ObservableCollection<TItem> Assets { get; private set; }

        #endregion Properties

        #region Methods
        protected Task<T> ProcessAsync<T>(string url, string payload = null, string httpMethod = "GET", string contentTypeOverride = "", Dictionary<string, string> additionalHeaders = null, bool excludeAuthToken = true) where T : new()
        {
            TaskCompletionSource<T> retVal = new TaskCompletionSource<T>();

            try
            {
                if(String.IsNullOrWhiteSpace(httpMethod))
                {
                    httpMethod = "GET";
                }

                var state = new WebRequestState(new WebRequestDataReader((message, requestState) =>
                {
                    // A reply that is not meant for the current user is acknowledged with true but
                    // leaves retVal unset, so this reply does not complete the returned task.
                    if(!requestState.IsIntendedForCurrentUser)
                    {
                        // Don't respond to the wrong UI, currently implemented by Login from SignUp and SignUp from Login
                        return true;
                    }

                    string responseAsString = message.GetString();
                    // Because TrySetResult lets only the first completion win, the blank-body log
                    // below runs after the result is already set.
                    retVal.TrySetResult(this.Serializer.SafeDeserializeOrNew<T>(responseAsString));

                    if(String.IsNullOrWhiteSpace(responseAsString))
                    {
                        logger.Error("Failed to parse data: serverResponse is not NULL but GetString returned blank.");
                    }

                    return true;
                }))
                {
                    // Because excludeAuthToken defaults to true, the authorization header is left
                    // off unless the caller passes false.
                    NeadsMainThread = false,
                    Method = httpMethod,
                    ExcludeAuthorizationHeader = excludeAuthToken
                };

                if(!String.IsNullOrWhiteSpace(contentTypeOverride))
                {
                    state.ContentType = contentTypeOverride;
                }

                if (additionalHeaders != null)
                {
                    foreach (var kvp in additionalHeaders)
                    {
                        state.RequestHeaders.Add(kvp.Key, kvp.Value);
                    }
                }
                
                WebRequestor.Instance.RequestAsynchronous(url, payload, state, null, true);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error processing Get request. URL: {0}", url);
                // Exceptions raised while setting up or starting the request fault the task
                // instead of escaping to the caller.
                retVal.TrySetException(e);
            }

            return retVal.Task;
        }
        #endregion Methods

    }
}
