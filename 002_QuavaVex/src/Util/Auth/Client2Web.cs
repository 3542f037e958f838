/*
 * Starts a web session only when the active account has an online refresh token, asking the
 * identity provider for a session URL and passing it through WebSessionCallback to the optional
 * display callback.
 */
using QuavaVex.Models;

namespace QuavaVex.Util.Auth
{
    class Client2Web : IClient2Web
    {
        UrlDisplay _displayCallback;

        public Client2Web(UrlDisplay displayCallback = null) {
            _displayCallback = displayCallback;
        }

        /// <summary>
        /// Returns true as soon as the request is issued, not when a URL arrives.
        /// </summary>
        public bool Run() {
            var retVal = false;
            if (!string.IsNullOrEmpty(UserAccount.Active.OnLineRefreshToken)) {
                var provider = IdentityProviderFactory.GetIdentityProvider();
                provider.GetWebSessionUrl(new UrlDisplay(WebSessionCallback));
                retVal = true;
            }
            return retVal;
        }

        void WebSessionCallback(string url, string query) {
            if (_displayCallback != null) {
                _displayCallback(url, query);
            }
        }
    }
}
