/*
 * Gates handing the signed-in user's encoded token to a caller. SetAllowApiCall changes a flag
 * only when ApiSecurity validates the supplied token, and GetAccessToken returns the token only
 * while that flag is set and an active user exists. Because the flag starts false, a caller must
 * first be enabled through SetAllowApiCall before any token comes back.
 */
using static QuavaVex.Controls.BrowserControl;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public class ChatAuthenticationApi
    {
        /// <summary>
        /// Shared gate read by GetAccessToken; a call with a token that fails validation leaves it
        /// as it is, so it can neither be turned on nor off that way.
        /// </summary>
        private bool _allowApiCall;

        /// <summary>
        ///     Sets whether or not to allow the API call to return an auth token.
        ///     the browser control should confirm it is at the AIM chat domain before calling this.
        /// </summary>
        /// <param name="input">true to allow call to GetAccessToken to receive a token</param>
        /// <param name="token">Token created in browser control that must be valiated here in this method</param>
        public void SetAllowApiCall(bool input, string token )
        {
            // The browser control is wide open and must be validated and assured that 
            // it was the cefshape window that touched this method.
            if ( ApiSecurity.Instance.ValidateToken( token ) ) {
                _allowApiCall = input;
            }
        }

        /// <summary>
        /// Returns true if the API is allowing calls to GetAccessToken()
        /// </summary>
        /// <returns>True if the API will give back an access token, false otherwise</returns>
        public bool GetAllowApiCall()
        {
            return _allowApiCall;
        }

        public ChatAuthenticationApi()
        {
            // Dont allow by default, let the browserControl prepare itself first
            _allowApiCall = false;
        }

        ~ChatAuthenticationApi()
        {
        }

        /// <summary>
        /// Returns string.Empty rather than null whenever no user is active or the flag is off.
        /// </summary>
        public string GetAccessToken()
        {
            if (UserAccount.Active != null && _allowApiCall)
            {
                return UserAccount.Active.EncodedToken;
            }
            return string.Empty;
        }
    }
}
