using System;
using System.Collections;
using System.Text;
using System.Net;
using NLog;
using QuavaVex.Models;
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;

namespace QuavaVex.Util
{	
	public static class SearchHandler
	{
		private static NLog.Logger _logger = NLog.LogManager.GetLogger("SearchHandler");

		/// <summary>
		/// Flags to include additional search parameters in a built search URL
		/// </summary>
		[Flags]
		public enum AdditionSearchFlags
		{
			/// <summary>Default behavior</summary>
			None = 0,
			/// <summary>Set autocomplete parameter</summary>
			Autocomplete = 1,
			/// <summary>Search video instead of web pages</summary>
			Video = 2,
			/// <summary>Search dictionary instead of web pages</summary>
			Dictionary = 4,
		}

        /// <summary>
        /// Values that can be passed as parameters for doing analysis to where search function was triggered from.
        /// </summary>
        public enum SearchInvocationType
        {
            /// <summary>Default behavior</summary>
            Default,
            /// <summary>Search was initiated from search field on toolbar</summary>
            ToolbarSearchField,
            /// <summary>Search was initiated from a context menu on toolbar</summary>
            ToolbarContextMenu,
            /// <summary>Search was initiated from search field on Inbox folder</summary>
            InboxSearchField,
            /// <summary>Search was initiated as redirecting on clicking 404 error hyperlink on browser.</summary>
            RedirectOnMistype,
            /// <summary>Search was initiated from the browser context menu</summary>
            BrowserContextMenu,
            /// <summary>Search was initiated by typing the search directly into the address bar</summary>
            AddressBarSearch,
            /// <summary>Search was initiated by typing a search in Mail</summary>
            MailContextMenu,
            /// <summary>Misc other search type</summary>
            MiscContextMenu,
            /// <summary>The search was invoked in the Search Assist Windoid</summary>
            Windoid,
            /// <summary>The search was invoked from the main menu</summary>
            MainMenu,
            /// <summary>The search was invoked from typing a keyword that maps to a search string</summary>
            Keyword,
            /// <summary>The search was invoked from the browser error page</summary>
            BrowserError,
            /// <summary>The search was invoked from the context menu on the download manager item</summary>
            DownloadManagerItem,
            /// <summary>The search was invoked from right click sound list on the sound customization text box</summary>
            SoundCustomizerItem,
            /// <summary>No invocation type parameter is added to the search</summary>
            None
        }

		/// <summary>
		/// Build a search that may be issued in a browser
		/// </summary>
		/// <param name="searchTerm">The term or phrase to search for</param>
		/// <param name="flags">Optional extra search parameters</param>
		/// <returns>The search formed as a string </returns>
		public static string BuildSearchURL(string searchTerm, SearchInvocationType invType = SearchInvocationType.Default, AdditionSearchFlags flags = AdditionSearchFlags.None)
		{
			StringBuilder requestURLStr = new StringBuilder();

			if ((flags & AdditionSearchFlags.Video) == AdditionSearchFlags.Video)
				requestURLStr.Append(Properties.Resources.Search_BaseVideoURL);
			else if ((flags & AdditionSearchFlags.Dictionary) == AdditionSearchFlags.Dictionary)
				requestURLStr.Append(Properties.Resources.Search_BaseDictionaryURL);
			else
				requestURLStr.Append(Properties.Resources.Search_BaseURL);

			requestURLStr.Append(TextFilter.Instance.EncodeUriComponent(searchTerm));

			if (invType != SearchInvocationType.None)
			{
				requestURLStr.Append("&");
				requestURLStr.Append(Properties.Resources.Search_InvocationTypeParamLeadIn);
				requestURLStr.Append(GetInvocationTypeSting(invType));
			}

			if ((flags & AdditionSearchFlags.Autocomplete) == AdditionSearchFlags.Autocomplete)
			{
				requestURLStr.Append("&");
				requestURLStr.Append(Properties.Resources.Search_ExtraParam_Autocomplete);
			}

			return requestURLStr.ToString();
		}

        /// <summary>
        /// Convert the invocation type to the correct search string for logging purpose
        /// </summary>
        /// <param name="invType"></param>
        /// <returns>Returns a search string pertaining to the invocation type.</returns>
        private static string GetInvocationTypeSting(SearchInvocationType invType)
        {
            if (invType == SearchInvocationType.ToolbarSearchField)
                return Properties.Resources.Search_InvocationType_ToolbarSearchField;
            if (invType == SearchInvocationType.ToolbarContextMenu)
                return Properties.Resources.Search_InvocationType_ToolbarContextMenu;
            if (invType == SearchInvocationType.InboxSearchField)
                return Properties.Resources.Search_InvocationType_InboxSearchField;
            if (invType == SearchInvocationType.RedirectOnMistype)
                return Properties.Resources.Search_InvocationType_RedirectOnMistype;
            if (invType == SearchInvocationType.BrowserContextMenu)
                return Properties.Resources.Search_InvocationType_BrowserContextMenu;
            if (invType == SearchInvocationType.AddressBarSearch)
                return Properties.Resources.Search_InvocationType_AddressBarSearch;
            if (invType == SearchInvocationType.MailContextMenu)
                return Properties.Resources.Search_InvocationType_MailContextMenu;
            if (invType == SearchInvocationType.MiscContextMenu)
                return Properties.Resources.Search_InvocationType_MiscContextMenu;
            if (invType == SearchInvocationType.Windoid)
                return Properties.Resources.Search_InvocationType_Windoid;
            if (invType == SearchInvocationType.Keyword)
                return Properties.Resources.Search_InvocationType_Keyword;
            if (invType == SearchInvocationType.BrowserError)
                return Properties.Resources.Search_InvocationType_BrowserError;
            if (invType == SearchInvocationType.DownloadManagerItem)
                return Properties.Resources.Search_InvocationType_DownloadManagerItem;
            if (invType == SearchInvocationType.SoundCustomizerItem)
                return Properties.Resources.Search_InvocationType_SoundList;
            return Properties.Resources.Search_InvocationType_MiscContextMenu;
        }
		
		/// <summary>
		/// Generate the search URL that should be used as as webhome.
		/// </summary>
        public static string BuildSearchWebhome(SearchInvocationType invType)
        {
            StringBuilder requestURLStr = new StringBuilder(Properties.Resources.Search_WebHomeRootURL);
            
            switch (invType)
            {
                case (SearchInvocationType.MainMenu):
                    requestURLStr.Append("?");
                    requestURLStr.Append(Properties.Resources.Search_icid_Menu);
                    requestURLStr.Append("&");
                    requestURLStr.Append(Properties.Resources.Search_InvocationType_MainMenu);
                    break;
                case (SearchInvocationType.ToolbarSearchField):
                    requestURLStr.Append("?");
                    requestURLStr.Append(Properties.Resources.Search_ncid_Toolbar);
                    requestURLStr.Append("&");
                    requestURLStr.Append(Properties.Resources.Search_icid_Toolbar);
                    break;
                default:
                    break;
            }
            
			return requestURLStr.ToString();
        }


	    public static string GetSuggestionURL(SearchInvocationType invType = SearchInvocationType.Default)
	    {
		    var baseURL = Resources.Search_AutoSuggestURL;
			
			var suggValue = PrefCache.Instance.GetPref("Pref.SearchSuggestionsMaxResults", 10L, true);
            return string.Format(baseURL, DateUtil.EpochTimeNow(), suggValue);
	    }		

		public static void GetSearchSuggestionsFromServer(string queryString, WebRequestDataReader responseHandler, SearchInvocationType invType = SearchInvocationType.Default)
		{
			try
			{
				string url = GetSuggestionURL(invType) + TextFilter.Instance.EncodeUriComponent(queryString);
				
				var State = new WebRequestState(responseHandler);
				if (responseHandler != null)
				{
					// call the web requestor get
					WebRequestor.Instance.GetAsynchronous(url, "", responseHandler, true);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Exception while Getting search suggestions from server.");
			}			
		}
		
		public static ArrayList GetSearchSuggestionsFromServerSync(string queryString, SearchInvocationType invType = SearchInvocationType.Default)
		{
			ArrayList searchSuggestions = new ArrayList();
            try
            {
                
                string url = GetSuggestionURL() + queryString;          
                string downloadString;
                using (WebClient client = new WebClient())
                {
                    downloadString = client.DownloadString(url);
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                if (!String.IsNullOrWhiteSpace(downloadString))
                {
                    var suggestionsData = serializer.SafeDeserialize<SearchSuggestionsGossipWrapper>(downloadString);
                    // if it's not null process the values
                    if (suggestionsData != null)
                    {
                        foreach (var searchResult in suggestionsData.gossip.results)
                        {
                            searchSuggestions.Add(searchResult.key);
                        }                    
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while getting search suggestions data from server.");
            }

            return searchSuggestions;
		}

		public static void ClearSearchHistory()
		{
			string clearSearchQuery = Resources.ClearSearchURL;
			InternalBrowseProvider.Instance.Browse(clearSearchQuery, null, null);
		}

	}


	public class SearchSuggestionsGossipWrapper
	{
		public SearchSuggestionsGossipFields gossip;
	}

	public class SearchSuggestionsGossipFields
	{
		public string qry;
		public string gprid;
		public SearchSuggestionsResultItem[] results;
	}

	public class SearchSuggestionsResultItem
	{
		public string key;
		public string mrk;
	}
}
