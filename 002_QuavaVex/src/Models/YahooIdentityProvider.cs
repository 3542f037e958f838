/*
 * Supplies one shared Yahoo sign-in provider, built on first access. The protected constructor
 * sets the OAuth2 request paths, scope and redirect values. It then reads the auth domain, secret
 * and client id from PrefCache, each falling back to a default picked by the QA feature flag.
 */
#region


#endregion

namespace QuavaVex.Models
{
	public class YahooIdentityProvider : IdentityProvider
	{
		private static YahooIdentityProvider _instance;

		public static YahooIdentityProvider Instance
		{
			get
			{
				// Built on first read; later reads return that same object.
				if (_instance == null)
				{
					_instance = new YahooIdentityProvider();
				}

				return _instance;
			}
		}

		protected YahooIdentityProvider()
		{
			RequestAuthorizationApi = "oauth2/request_auth";
			RequestTokenApi = "oauth2/get_token";
			GetUserDataApi = "";
			WebSessionApi = "";
			Scope = "sdpp-w";
			RedirectUri = "http://signin.example";
			WebSessionRedirectUri = "";

		   var qa = "YOUR_YAHOO_CLIENT_ID";

		var url = QuavaVex.Util.FeatureFlags.Instance.HasFeatureFlag("-QA-") ? "https://api.login.yahoo.com" : "https://api.login.yahoo.com";
			AuthDomain = PrefCache.Instance.GetPref("TestConfig.Idp.Yahoo.AuthDomain", url, true);

		var secret = QuavaVex.Util.FeatureFlags.Instance.HasFeatureFlag("-QA-") ? "YOUR_YAHOO_CLIENT_SECRET" : "YOUR_YAHOO_CLIENT_SECRET";

		AuthSecret = PrefCache.Instance.GetPref("TestConfig.Idp.Yahoo.AuthSecret", secret, true);

		var clientId = QuavaVex.Util.FeatureFlags.Instance.HasFeatureFlag("-QA-") ? qa : qa;
		ClientId = PrefCache.Instance.GetPref("TestConfig.Idp.Yahoo.ClientId", clientId, true);
		}
	}
}
