/*
 * Decides whether typed input is a keyword and resolves it, first locally and then, for signed-in
 * users, through a keyword web service. Input containing a dot or colon is never treated as a
 * keyword. The service's JSON reply either names a command, which is dispatched on the UI thread,
 * or returns to HandleKeyword with server querying turned off; anything still unhandled becomes a
 * keyword search.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

namespace QuavaVex.Util
{
    public class KeywordHandler
    {

        #region Private members

        private static readonly string[] changeplanKeywords = { "freeservice", "freeplan", "aolfree", "aolfreePlan", "changeplan" };
        private static readonly string[] cancelKeywords = { "cancel", "cancels", "cancellation", "cancellations", "cancelation", "cancelations" };
        private static readonly string[] billKeywords = { "bill", "billing", "customerservice" };
        private static readonly string[] namesKeywords = { "names", "screennames" };
        private static readonly string[] marketingKeywords = { "marketingpreferences" }; /* HFP */
        private static readonly string[] legalKeywords = { "tos", "termsofservice", "privacypolicy", "privacy", "copyright", "trademark" };
        private static readonly string[] parentalKeywords = { "parentalcontrols" };
        private static readonly string[] settingsKeywords = { "settings" };
        private static readonly string[] welcomeKeywords = { "welcome" };
        private static readonly string[] mailListKeywords = { "mailbox" };
        private static readonly string[] favoritesKeywords = { "favoriteplaces" };

        #endregion Private members

        #region Initialization

        private static Logger _logger = LogManager.GetLogger("KeywordHandler");

        #endregion Initialization

        #region Public methods

        public static string GetCommandStrForKeyword(string input)
        {
            string output = "";
            NormalizeStringForKeyword(input);
            return output;
        }

        public static bool CouldBeKeyword(string input)
        {
            bool couldBeKeyword = true;
            NormalizeStringForKeyword(input);

            if (input.Contains(".") || input.Contains(":"))
            {
                couldBeKeyword = false;
            }

            return couldBeKeyword;
        }

        private static string NormalizeStringForKeyword(string input)
        {
            // Lower-cases with the current culture and removes spaces, so Parental Controls
            // becomes parentalcontrols.
            return input.ToLower().Replace(" ", "");
        }

        #endregion Public methods

        #region Keyword Communication
        /// <summary>
        /// Returns true when a command was dispatched or a server lookup started; a started lookup
        /// finishes asynchronously. queryServer false lets the response handler re-enter without
        /// sending another request.
        /// </summary>
        public static bool HandleKeyword(string input, KeywordWebServiceSources source = KeywordWebServiceSources.other, bool queryServer = true)
        {
            bool handledKeyword = false;

            if (!CouldBeKeyword(input))
            {
                return handledKeyword;
            }

            string commandStr = "";

            commandStr = GetCommandStrForKeyword(input);

            if (!String.IsNullOrEmpty(commandStr))
            {
                Application.Current.Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        CommandHandler.Instance.HandleCommand(commandStr);
                    }));
                handledKeyword = true;
            }

            // The server is asked only when no local command matched and the user is signed in.
            if (UserAccount.Active.IsSignedIn && !handledKeyword && queryServer)
            {
                GetKeywordFromServer(input, source);
                handledKeyword = true;
            }

			// Recorded for every input that passed CouldBeKeyword, whether or not it was handled.
			Metrics.Instance.TrackDiagnostic(Metrics.DlBeaconEvents.LegacyLANRAVEXProtocolKeyword.ToString(), 
                new Dictionary<string, string> { { "c_str2", input } });

            return handledKeyword;
        }

        public static string GetKeywordServerURL()
        {
            // The preference overrides the built-in endpoint.
            return PrefCache.Instance.GetPref("Pref.KeywordServerURL",
                "https://keywords.desktop.example/desktop-keywords/getKeyword", true);
        }

        public static void GetKeywordFromServer(string keyword, KeywordWebServiceSources source = KeywordWebServiceSources.other )
        {
            KeywordWebServicePostObject keywordPostObject = new KeywordWebServicePostObject();
            string currentUICulture = Thread.CurrentThread.CurrentUICulture.Name;
            // A culture name shorter than the cobrand string is replaced by it; the invariant
            // culture's empty name, for example, becomes the cobrand whenever that is non-empty.
            if (currentUICulture.Length < UpdateHandler.Cobrand.Length)
            {
                currentUICulture = UpdateHandler.Cobrand;
            }
            keywordPostObject.locale = currentUICulture;
            keywordPostObject.searchWord = keyword;
            keywordPostObject.source = source.ToString();
            JavaScriptSerializer ser = new JavaScriptSerializer();
            try
            {
                string json = ser.Serialize(keywordPostObject);
                WebRequestState state = new WebRequestState(ProcessKeywordResponse);
                state.ContentType = "application/json";
                // The reply arrives later in ProcessKeywordResponse; only failures to serialize or
                // start the request are caught here.
                WebRequestor.Instance.RequestAsynchronous(GetKeywordServerURL(), json, state);
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Exception while Getting keyword data from server.");
            }
        }

        static bool ProcessKeywordResponse(StreamOrString responseJson, object context)
        {
            bool handled = false;
            JavaScriptSerializer ser = new JavaScriptSerializer();

            try
            {
                KeywordWebServiceResponseObject keywordResponseObject = null;
                string strResponse = responseJson.GetString();
                keywordResponseObject = ser.SafeDeserialize<KeywordWebServiceResponseObject>(strResponse);

                if (keywordResponseObject != null)
                {
                    string target = keywordResponseObject.command;
                    // A non-empty command that contains a dot or colon is run directly on the UI
                    // thread.
                    if (!String.IsNullOrEmpty(target) && !CouldBeKeyword(target))
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            (Action)(() =>
                            {
                                CommandHandler.Instance.HandleCommand(target);
                            }));
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(target))
                        {
                            // With no command, the service's searchWord is tried instead. If both
                            // are empty, HandleKeyword receives null, throws, and the exception is
                            // logged by the general catch.
                            target = keywordResponseObject.searchWord;
                        }

                        if (!KeywordHandler.HandleKeyword(target, KeywordWebServiceSources.other, false))
                        {
                            // Whatever HandleKeyword cannot resolve locally becomes a keyword
                            // search.
                            CommandHandler.SearchForTerm(target, SearchHandler.SearchInvocationType.Keyword);
                        }
                    }
                }
            }
            catch (AggregateException exc)
            {
                _logger.Error(exc, "An AggregateException while processing keyword data from server.");
                // Each inner exception is logged separately so that none is lost.
                foreach (Exception ie in exc.InnerExceptions)
                {
                    _logger.Error(ie, "An inner exception while processing keyword data from server.");
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Exception while processing keyword data from server.");
            }

            return handled;
        }
        #endregion Keyword Communication
    }

    #region KeywordWebService Externals
    /// <summary>
    /// Serialized by JavaScriptSerializer, which uses these lower-case property names as the JSON
    /// field names of the request.
    /// </summary>
    public class KeywordWebServicePostObject
    {
        public string locale
        {
            get;
            set;
        }
        public string searchWord
        {
            get;
            set;
        }
        public string source
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Filled by SafeDeserialize from the service reply; only command and searchWord are read.
    /// </summary>
    public class KeywordWebServiceResponseObject
    {
        public string command
        {
            get;
            set;
        }
        public string locale
        {
            get;
            set;
        }
        public string searchWord
        {
            get;
            set;
        }
        public string source
        {
            get;
            set;
        }
    }
    #endregion KeywordWebService Externals
}
