using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuavaVex.Ext;
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using QuavaVex.Util.Auth;
using QuavaVex.Properties;

namespace QuavaVex.Models
{
    /// <summary>
    /// Class <c>IdentityProvider</c> tracks Identity API authentication information and performs sign on/off
    /// </summary>
    public abstract class IdentityProvider
    {
        #region Inital Load

        /// <summary>
        /// Domain used for Identity API operation
        /// </summary>
        public string AuthDomain { get; protected set; }
        /// <summary>
        /// Secret token used for Identity API operation
        /// </summary>
        public string AuthSecret { get; protected set; }
        /// <summary>
        /// Client ID used to differentiate Mail from other clients that use Identity API
        /// </summary>
        public string ClientId { get; protected set; }
        /// <summary>
        /// URL to use for requesting user authorization
        /// </summary>
        public string RequestAuthorizationApi { get; protected set; }
        /// <summary>
        /// URL to use for requesting access token
        /// </summary>
        public string RequestTokenApi { get; protected set; }
        /// <summary>
        /// URL to use for requesting user data
        /// </summary>
        public string GetUserDataApi { get; protected set; }
        /// <summary>
        /// URL to use for requesting web session data
        /// </summary>
        public string WebSessionApi { get; protected set; }
        /// <summary>
        /// URL to use for signing out
        /// </summary>
        public string SignoutApi { get; protected set; }
        /// <summary>
        /// OAuth data scopes to request
        /// </summary>
        public string Scope { get; protected set; }
        /// <summary>
        /// Client redirect URL for auth pages post processing
        /// </summary>
        public string RedirectUri { get; protected set; }
        /// <summary>
        /// Client redirect URL for web session pages post processing
        /// </summary>
        public string WebSessionRedirectUri { get; protected set; }

        /// <summary>
        /// Generates the sign-on URL used for Identity API authentication
        /// </summary>
        /// <param name="screenname">ScreenName to preserve in AUTH UI, can be empty</param>
        /// <param name="rememberPassword">Set to false to sign-out on browser close</param>
        /// <returns>the URL for auth page</returns>
        public virtual string GetSignOnUrl(string screenname, bool rememberPassword)
        {
            // The redirect handler later compares the state that comes back against
            // StateHash.Instance.CheckStateHash, so the value embedded here ties the browser round
            // trip to this request.
            string state = StateHash.Instance.GenerateStateHash();
            // When rememberPassword is false, "/?nosave=true" is appended unescaped after the
            // escaped RedirectUri, so it becomes part of the redirect_uri value.
            // ProcessIdpRedirect later detects it in the returned query and repeats the same
            // suffix in the code exchange, because OAuth requires that redirect_uri match. The
            // language parameter takes the UI culture name, for example "en-US".
            return
                $"{AuthDomain}/{RequestAuthorizationApi}?response_type=code&client_id={ClientId}&state={state}&redirect_uri={RedirectUri.SafeEscapeDataString()}{(rememberPassword ? "" : "/?nosave=true")}&scope={Scope.SafeEscapeDataString()}&language={Thread.CurrentThread.CurrentUICulture.Name}";
        }

        /// <summary>
        /// Gets the URL used to initialize a legacy web session
        /// </summary>
        /// <param name="urlCallback">Called to perform UI navigation to web session URL as authentication flow epects an attached browser control</param>
        public virtual void GetWebSessionUrl(UrlDisplay urlCallback)
        {
        }

        /// <summary>
        /// Handles special legacy Sendlist cases during OAUTH 2.0 migration
        /// </summary>
        /// <param name="u">Context of sendlist success</param>
        /// <returns>true if handled as special case or false otherwise</returns>
        protected virtual bool HandledAuthorizationMigrationEvent(Uri u)
        {
            // The base version returns false, so ProcessIdpRedirect goes on to its normal state
            // and code processing; overrides return true to consume the redirect themselves.
            return false;
        }

        /// <summary>
        /// Handles special legacy Sendlist cases during OAUTH 2.0 migration
        /// </summary>
        /// <param name="userData">Context of authentication</param>
        /// <param name="authType">Context/type of authentication</param>
        /// <returns>true if handled as special case or false otherwise</returns>
        protected virtual bool HandledTokenMigrationEvent(string userData, AuthenticationType authType)
        {
            // The base version returns false, so AuthTokenRefreshReturnHandler always opens the
            // sign-on view with the password re-entry message.
            return false;
        }

        /// <summary>
        /// Internal structural representation of JWT payload used to parse data
        /// </summary>
        [DataContract]
        internal class IdTokenPayload
        {
            /// <summary>
            /// The audience claim must equal ClientId exactly, or ProcessIdToken rejects the token.
            /// </summary>
            [DataMember(Name = "aud")]
            public string ClientId { get; set; }

            /// <summary>
            /// The issuer claim must equal AuthDomain character for character, so a difference such
            /// as a trailing slash rejects the token.
            /// </summary>
            [DataMember(Name = "iss")]
            public string IssuerDomain { get; set; }

            /// <summary>
            /// Expiry is in seconds since the Unix epoch, read into an int.
            /// </summary>
            [DataMember(Name = "exp")]
            public int IdTokenExpiration { get; set; }

            [DataMember(Name = "session_exp")]
            public int SessionExpiration { get; set; }

            [DataMember(Name = "nonce")]
            public string Nonce { get; set; }

            /// <summary>
            /// This claim replaces the active screen name when validation passes.
            /// </summary>
            [DataMember(Name = "alias")]
            public string Username { get; set; }

            /// <summary>
            /// This claim replaces the guid from the token response only when it is non-empty.
            /// </summary>
            [DataMember(Name = "sub")]
            public string Guid { get; set; }
        }

        /// <summary>
        /// Returns true without any checks unless Scope contains "openid". The id_token is
        /// validated only for authorization-code grants, which are detected from the retry query
        /// string. For refresh grants, the current active screen name and the guid field of the
        /// response go straight to internalUserHandler. fullSignon is true for FullSignonRemember
        /// and FullSignonForget.
        /// </summary>
        protected virtual bool ProcessIdToken(string requestBody, WebRequestState context, AuthenticationType authType)
        {
            // Starting at true lets non-code grants skip validation and reach internalUserHandler;
            // the code-grant branch resets it to false so that only a fully validated token sets
            // it back.
            bool success = true;
            string loginFailReason = "";
            if (Scope.IndexOf("openid") != -1)
            {
                string screenname = UserAccount.ActiveScreenname;
                // The guid comes from the token response body; an empty string means none was
                // sent.
                string guid = FindJsonString("xoauth_yahoo_guid", requestBody, "");
                if (context != null && context.RetryQueryString.IndexOf("grant_type=authorization_code") != -1)
                {
                    success = false;
                    string idToken = FindJsonString("id_token", requestBody, "");
                    if (!string.IsNullOrEmpty(idToken))
                    {
                        // A JWT has the form header.payload.signature. Only the middle part is
                        // used; any other part count leaves the payload empty and records the
                        // count as the failure reason.
                        var idTokenParts = idToken.Split('.');
                        string rawIdTokenPayload = idTokenParts.Length == 3 ? idTokenParts[1] : "";
                        string rawIdTokenPayloadDecoded = "";
                        if (!string.IsNullOrEmpty(rawIdTokenPayload))
                        {
                            try
                            {
                                // JWT parts use base64url encoding. A decode failure leaves the
                                // decoded text empty, so no payload is parsed and success stays
                                // false.
                                rawIdTokenPayloadDecoded = rawIdTokenPayload.DecodeBase64Url();
                            }
                            catch (Exception)
                            {
                                loginFailReason = "error base64url decoding payload";
                            }
                        } else
                        {
                            loginFailReason = $"unexpected id token format, length={idTokenParts.Length}";
                        }
                        IdTokenPayload payload = null;
                        if (!string.IsNullOrEmpty(rawIdTokenPayloadDecoded))
                        {
                            try
                            {
                                var settings = new DataContractJsonSerializerSettings();
                                settings.UseSimpleDictionaryFormat = true;
                                var serializer = new DataContractJsonSerializer(typeof(IdTokenPayload), settings);
                                using (Stream stream = rawIdTokenPayloadDecoded.ToStream())
                                {
                                    // The "as" cast yields null rather than throwing if the result
                                    // is not an IdTokenPayload; a null payload skips every claim
                                    // check.
                                    payload = serializer.ReadObject(stream) as IdTokenPayload;
                                }
                            }
                            catch (SerializationException e)
                            {
                                payload = null;
                                _logger.Error(e, "Could not validate IDP IDToken - format issue");
                                loginFailReason = "unexpected id token payload format";
                            }
                        }
                        if (payload != null)
                        {
                            // Checks run in order: audience, issuer, expiry, nonce, then username.
                            // Each failure records its own reason and leaves success false.
                            if (payload.ClientId == ClientId)
                            {
                                if (payload.IssuerDomain == AuthDomain)
                                {
                                    // Current time in whole seconds since 1970-01-01 UTC, on the
                                    // same scale as the exp and session_exp claims.
                                    long secondsSinceEpoch = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                                    long idTokenExpireDiff = payload.IdTokenExpiration - secondsSinceEpoch;
                                    // Example: an exp 90 seconds in the past gives a diff of -90.
                                    // That is only reported as a non-fatal diagnostic, and
                                    // validation continues to the nonce check.
                                    if (idTokenExpireDiff < 0)
                                    {
                                        loginFailReason = $"expiry diff={idTokenExpireDiff}, session expiry" +
                                            $" diff={payload.SessionExpiration - secondsSinceEpoch}";
                                        Metrics.Instance.TrackDiagnostic("ProcessIdTokenError_nonFatal", new Dictionary<string, string>()
                                        { ["c_str1"] = loginFailReason });
                                        _logger.Warn("ProcessIdTokenError_nonFatal {0}", loginFailReason);
                                    }
                                    // The nonce must be accepted by StateHash, which generated the
                                    // values for the sign-on request.
                                    if (StateHash.Instance.CheckAndResetNonce(payload.Nonce))
                                    {
                                        if (!string.IsNullOrEmpty(payload.Username))
                                        {
                                            success = true;
                                            // A missing alias fails validation even when every
                                            // other check passed.
                                            screenname = payload.Username;
                                            if (!string.IsNullOrEmpty(payload.Guid))
                                            {
                                                guid = payload.Guid;
                                            }
                                        }
                                        else
                                        {
                                            loginFailReason = "missing username";
                                        }
                                    }
                                    else
                                    {
                                        loginFailReason = $"unexpected nonce={payload.Nonce}";
                                    }
                                }
                                else
                                {
                                    loginFailReason = $"unexpected authDomain={payload.IssuerDomain}";
                                }
                            }
                            else
                            {
                                loginFailReason = $"unexpected clientID={payload.ClientId}";
                            }
                        }
                    }
                    else
                    {
                        loginFailReason = "missing id token";
                    }
                }
                if (success)
                {
                    // AutoRefresh compares greater than FullSignon, so refreshes pass fullSignon
                    // false and save the account only when it had to be swapped.
                    success = internalUserHandler(screenname, guid, context,
                        authType <= AuthenticationType.FullSignon);
                }
                else
                {
                    // The reason is reported as an event, and false is returned. The caller then
                    // also reports a login failure through AuthReturnHandler.
                    Metrics.Instance.TrackEvent("ProcessIdTokenError", new Dictionary<string, string>()
                    { ["c_str1"] = loginFailReason });
                }
            }
            return success;
        }
        #endregion

        #region Sign Off
        /// <summary>
        /// Signs out the current user
        /// </summary>
        /// <param name="callback">Called after process of signing-out has completed</param>
        public virtual void Signout(WebRequestDataReader callback=null, bool preserveWebSession=false)
        {
        }
        #endregion

        /// <summary>
        /// Context of the active authentication process
        /// </summary>
        protected enum AuthenticationType
        {
            /// <summary>
            /// FullSignon is an alias for FullSignonForget, so the values run 0, 1, 1, 2, and
            /// "authType &lt;= FullSignon" is true for both full sign-on kinds.
            /// </summary>
            FullSignonRemember, FullSignonForget, FullSignon = FullSignonForget, AutoRefresh
        }

        /// <summary>
        /// With needsFullSignin, the chain uses the remember token handler and userDataHandler,
        /// which saves the account; otherwise it uses the auto-refresh pair. The optional retry
        /// request runs after the user data step, or directly after the token step when
        /// GetUserDataApi is empty. IsAwaitingToken is set first and is cleared again by
        /// tokenRefreshHandler.
        /// </summary>
        public void RefreshToken(string refToken, bool needsFullSignin, WebRequestState retry = null)
        {
            var tokenHandler = needsFullSignin ? new WebRequestDataReader(FullSignonRememberTokenHandler) : new WebRequestDataReader(AutoRefreshTokenHandler);
            var userDataHandler = needsFullSignin ? new WebRequestDataReader(IdentityProvider.userDataHandler) : new WebRequestDataReader(IdentityProvider.userRefreshHandler);
            _logger.Warn("switch sn flow - awaiting token");
            UserAccount.Active.IsAwaitingToken = true;
            // The refresh token, client id and client secret are each escaped into a form-encoded
            // POST body for the token endpoint.
            var exchangeRefreshToken = new WebRequestChain(new WebRequestSetup(WebRequestor.Instance.PostAuthAsynchronous),
                tokenHandler, $"{AuthDomain}/{RequestTokenApi}",
                $"grant_type=refresh_token&refresh_token={refToken.SafeEscapeDataString()}&client_id={ClientId.SafeEscapeDataString()}" +
                $"&client_secret={AuthSecret.SafeEscapeDataString()}", null,
                string.IsNullOrEmpty(GetUserDataApi) ? ((retry==null) ? null : new WebRequestChain(retry)) :
                new WebRequestChain(new WebRequestSetup(WebRequestor.Instance.PostAuthAsynchronous),
                userDataHandler, $"{AuthDomain}/{GetUserDataApi}", "oauth_version=2.0", null, ((retry==null) ? null : new WebRequestChain(retry))));
            exchangeRefreshToken.run();
        }
        /// <summary>
        /// Shared tail of every handler. An errored request reports a login failure without reading
        /// the body; otherwise the handler's result decides, and false also reports a login
        /// failure.
        /// </summary>
        private static bool AuthReturnHandler(StreamOrString userData, WebRequestState context, AuthHandler handler)
        {
            if (context.IsErrored())
            {
                UserAccount.LoginFailure(context);
                return false;
            }
            string requestBody = userData.GetString();
            bool isValid = handler(requestBody, context);
            if (!isValid) UserAccount.LoginFailure(context);
            return isValid;
        }

        /// <summary>
        /// Only protocol errors, such as an HTTP error status, or bodies containing an "error" key
        /// lead to the re-enter-password prompt and false. Other errored requests, such as network
        /// failures, fall through to AuthReturnHandler, which reports a login failure without
        /// prompting.
        /// </summary>
        protected bool AuthTokenRefreshReturnHandler(StreamOrString userData, WebRequestState context,
            AuthenticationType authType, AuthHandler handler)
        {
            string requestBody = userData.GetString();
            if (context.IsErrored() &&
                (WebExceptionStatus.ProtocolError == context.ExceptionStatus || requestBody.Contains("\"error\"")))
            {
                if (!HandledTokenMigrationEvent(requestBody, authType))
                {
                    // Unless a migration override handled the error, the sign-on view opens with
                    // the password re-entry message.
                    CommandData cmd = new CommandData("QuavaVex.Views.SignOn",
                        QuavaVex.Properties.Resources.AuthPasswordReenter)
                    {
                        forceNewWindow = false,
                        mustExist = false
                    };
                    CommandHandler.Instance.HandleCommand(cmd, null);
                }
                return false;
            }
            return AuthReturnHandler(userData, context, handler);
        }

        /// <summary>
        /// One static logger is shared by all providers and subclasses.
        /// </summary>
        protected static NLog.Logger _logger = NLog.LogManager.GetLogger("IdentityProvider");

        /// <summary>
        /// Returns true only for a non-empty screen name. An empty name from an unmatched user data
        /// response therefore becomes a login failure in AuthReturnHandler.
        /// </summary>
        private static bool internalUserHandler(string screenName, string guid, object context, bool fullSignon)
        {
            // A false result from UpdateActiveScreenName makes this method move the session onto
            // the account for screenName.
            bool swapUserData = !UserAccount.UpdateActiveScreenName(screenName);
            if (swapUserData || fullSignon)
            {
                if (swapUserData)
                {
                    // Token fields are copied to the requested account before it becomes active;
                    // only then is the previous account emptied, so the session is never left
                    // without tokens.
                    UserAccount currentAccount = UserAccount.Active;
                    UserAccount reqAccount = UserAccount.GetAccount(screenName);
                    reqAccount.OnLineRefreshToken = currentAccount.OnLineRefreshToken;
                    reqAccount.RefreshToken = currentAccount.RefreshToken;
                    reqAccount.EncodedToken = currentAccount.EncodedToken;
                    reqAccount.TokenExpiration = currentAccount.TokenExpiration;
                    reqAccount.Idp = currentAccount.Idp;
                    reqAccount.IsAwaitingToken = currentAccount.IsAwaitingToken;
                    UserAccount.Active = reqAccount;
                    currentAccount.RefreshToken = null;
                    currentAccount.OnLineRefreshToken = null;
                    currentAccount.IsAwaitingToken = false;
                    currentAccount.ResetIdp();
                    currentAccount.ClearToken();
                }
                WindowManager.ThreadClose("QuavaVex.MailTest");
                if (!string.IsNullOrEmpty(screenName))
                {
                    // A received guid only fills an empty Guid and never overwrites an existing
                    // one.
                    if (!string.IsNullOrEmpty(guid) & string.IsNullOrEmpty(UserAccount.Active.Guid))
                    {
                        // User Guid was missing, assigning Guid received in xoauth_guid above.
                        UserAccount.Active.Guid = guid;
                    }
                    // same Screen Name but is missing SessionInfo or new token was issued, save UserAccounts
                    UserAccount.Active.Save();
                }
            }
            // The result depends only on the screen name, whether or not a swap or save happened.
            return !string.IsNullOrEmpty(screenName);
        }

        /// <summary>
        /// Pulls userData_loginId from a form-encoded body; the regex takes everything up to the
        /// next "&amp;". For example, "a=1&amp;userData_loginId=jo%20x" gives "jo x". fullSignon is
        /// true, so the active account is saved even when no swap occurs.
        /// </summary>
        public static bool userDataHandler(StreamOrString userData, WebRequestState context)
        {
            return AuthReturnHandler(userData, context, (requestBody, ctx) =>
            {
                var re = new Regex(".*?userData_loginId=([^&]*)");
                var m = re.Match(requestBody);
                return internalUserHandler((m.Success) ? m.Groups[1].Value.SafeUnescapeDataString() : "",
                    "", context, true);
            });
        }

        /// <summary>
        /// Same parsing as userDataHandler, but with fullSignon false the account is saved only
        /// when the screen name forces a swap.
        /// </summary>
        public static bool userRefreshHandler(StreamOrString userData, WebRequestState context)
        {
            return AuthReturnHandler(userData, context, (requestBody, ctx) =>
            {
                var re = new Regex(".*?userData_loginId=([^&]*)");
                var m = re.Match(requestBody);
                return internalUserHandler(m.Success ? m.Groups[1].Value.SafeUnescapeDataString() : "",
                    "", context, false);
            });
        }

        /// <summary>
        /// Stores the access token, expiry and refresh token on UserAccount.Active before
        /// ProcessIdToken runs. Succeeds only if the ID token check passes and an access token is
        /// present.
        /// </summary>
        private bool tokenRefreshHandler(StreamOrString userData, WebRequestState context, AuthenticationType authType)
        {
            bool tokenHandlerReturn = AuthTokenRefreshReturnHandler(userData, context, authType, (requestBody, ctx) =>
            {
                string accessToken = FindJsonString("access_token", requestBody, "");

                // Behind a feature flag, logs the previous token when the server issued a
                // different one.
                if (FeatureFlags.Instance.HasFeatureFlag("-OLDTOKEN-") &&
                    !string.IsNullOrWhiteSpace(UserAccount.Active.EncodedToken) &&
                    !string.IsNullOrWhiteSpace(accessToken) &&
                    UserAccount.Active.EncodedToken != accessToken)
                {
                    // breaking change between versions. Remember to set the current token in the save to the old for 
                    // a future build or the token may have to expire and be refreshed again
                    _logger.Error("Old OAuth2 Token: {0}", UserAccount.Active.EncodedToken);
                }

                int expiresIn;
                // FindJsonString returns the unquoted text, so "expires_in": 7200 gives 7200
                // seconds. A missing or non-numeric value defaults to 3600 seconds (one hour).
                if (!Int32.TryParse(FindJsonString("expires_in", requestBody, ""), out expiresIn))
                    expiresIn = 3600;
                UserAccount.Active.TokenExpiration = DateTime.UtcNow.Add(TimeSpan.FromSeconds(expiresIn));
                _logger.Warn("switch sn flow - access token received");
                UserAccount.Active.EncodedToken = accessToken;
                // Falls back to the current persisted refresh token when the response omits one,
                // so that token is kept.
                string updatedRefreshToken = FindJsonString("refresh_token", requestBody,
                    UserAccount.Active.RefreshToken);
                if (!string.IsNullOrEmpty(updatedRefreshToken))
                {
                    // Update local token
                    UserAccount.Active.OnLineRefreshToken = updatedRefreshToken;

                    // Remember persists the refresh token. Forget blanks the persisted copy, so
                    // only OnLineRefreshToken keeps it for this session. AutoRefresh replaces a
                    // persisted token only when one exists and the server rotated it, then saves
                    // locally.
                    switch (authType)
                    {
                        case AuthenticationType.FullSignonRemember:
                            UserAccount.Active.RefreshToken =
                                updatedRefreshToken; // persist local token only during full session
                            break;
                        case AuthenticationType.FullSignonForget:
                            UserAccount.Active.RefreshToken =
                                ""; // clear local token to persist only during full session
                            break;
                        case AuthenticationType.AutoRefresh:
                            // persist rotating refresh token of persisted session
                            if (!string.IsNullOrEmpty(UserAccount.Active.RefreshToken) &&
                                UserAccount.Active.RefreshToken != updatedRefreshToken)
                            {
                                UserAccount.Active.RefreshToken = updatedRefreshToken;
                                UserAccount.Active.Save(false); // local store only, keep current SessionInfo
                            }
                            break;
                    }
                }

                // ProcessIdToken runs after the tokens are stored, so its account swap in
                // internalUserHandler carries the new tokens across.
                return ProcessIdToken(requestBody, ctx, authType) && !string.IsNullOrEmpty(UserAccount.Active.EncodedToken);
            });
            // Cleared after the handler chain returns, whether the result was true or false.
            UserAccount.Active.IsAwaitingToken = false;
            return tokenHandlerReturn;
        }
        /// <summary>
        /// Binds one authentication type into the WebRequestDataReader signature, for use as the
        /// first link of a request chain.
        /// </summary>
        public bool FullSignonForgetTokenHandler(StreamOrString userData, WebRequestState context)
        {
            return tokenRefreshHandler(userData, context, AuthenticationType.FullSignonForget);
        }
        public bool FullSignonRememberTokenHandler(StreamOrString userData, WebRequestState context)
        {
            return tokenRefreshHandler(userData, context, AuthenticationType.FullSignonRemember);
        }
        public bool AutoRefreshTokenHandler(StreamOrString userData, WebRequestState context)
        {
            return tokenRefreshHandler(userData, context, AuthenticationType.AutoRefresh);
        }
        /// <summary>
        /// An extra redirect prefix that IsIdpRedirect also accepts.
        /// </summary>
        protected static string _dummyRedirectUri = "https://loki.example";
        /// <summary>
        /// Recognises the sign-on, web-session and extra redirect prefixes; the web-session prefix
        /// counts only when it is configured.
        /// </summary>
        public bool IsIdpRedirect(string url)
        {
            return (url.StartsWith(RedirectUri) ||
                ((!string.IsNullOrEmpty(WebSessionRedirectUri) && url.StartsWith(WebSessionRedirectUri))) ||
                (url.StartsWith(_dummyRedirectUri)));
        }

        /// <summary>
        /// Validates that a Redirect is expected from known IDPs
        /// </summary>
        /// <param name="url">Address of Redirect</param>
        /// <param name="headers">Header of WebRequest that issued redirect</param>
        /// <returns>Throws InvalidOperationException if invalid</returns>
        public virtual void ValidateIdpRedirect(string url, NameValueCollection headers) { }

        /// <summary>
        /// Runs the redirect processing on a thread-pool task. The sign-on redirect is matched
        /// case-insensitively, while the web-session redirect uses the default comparison.
        /// </summary>
        public bool ProcessIdpRedirect(Uri u)
        {
            var handled = false;

            Task.Run(() =>
            {
                if (u.OriginalString.StartsWith(RedirectUri, StringComparison.OrdinalIgnoreCase))
                {
                    if (HandledAuthorizationMigrationEvent(u))
                    {
                        // Special case for migration
                        return;
                    }

                    // The query includes its leading "?", so the state can follow "?", "&" or
                    // "&amp;", and its value runs up to the next "&".
                    Regex re = new Regex(@"(?:\?|&|&amp;)state=([^&]*)", RegexOptions.IgnoreCase);
                    Match m = re.Match(u.Query);

                    // A redirect without any state parameter is treated as the OAuthCSRF error.
                    AuthErrorCode error = AuthErrorCode.OAuthCSRF;

                    if (m.Success)
                    {
                        error = StateHash.Instance.CheckStateHash(m.Groups[1].Value);
                    }

                    if (error == AuthErrorCode.Success)
                    {
                        re = new Regex(@"(?:\?|&|&amp;)code=([^&]*)", RegexOptions.IgnoreCase);
                        m = re.Match(u.Query);
                        if (m.Success)
                        {
                            _logger.Warn("switch sn flow - awaiting token");
                            UserAccount.Active.IsAwaitingToken = true;
                            var code = m.Groups[1].Value;
                            var tokenHandler = new WebRequestDataReader(FullSignonRememberTokenHandler);
                            // For example, "?code=x&nosave=true" matches, but "?nosave=trueX" does
                            // not, because the value must end at "&" or the end of the query.
                            var tokenHandlerRx =
                                new Regex(@"[\?&]nosave=true(&|$)"); // handles both ? or & conditions
                            m = tokenHandlerRx.Match(u.Query);
                            bool remember = !m.Success;
                            if (!remember)
                            {
                                tokenHandler = new WebRequestDataReader(FullSignonForgetTokenHandler);
                            }

                            // The code is inserted as received. The redirect_uri carries the same
                            // nosave suffix as the sign-on URL, so it matches the authorization
                            // request. The user data step uses userDataHandler and has no retry.
                            var exchangeCodeForTokens = new WebRequestChain(new WebRequestSetup(WebRequestor.Instance.PostAuthAsynchronous),
                                tokenHandler, $"{AuthDomain}/{RequestTokenApi}",
                                $"client_id={ClientId}&client_secret={AuthSecret}&code={code}&" +
                                $"grant_type=authorization_code&redirect_uri={RedirectUri.SafeEscapeDataString()}" +
                                $"{(remember ? "" : "/?nosave=true")}&oauth_version=2.0" +
                                $"&language={Thread.CurrentThread.CurrentUICulture.Name}", null,
                                string.IsNullOrEmpty(GetUserDataApi) ? null :
                                new WebRequestChain(new WebRequestSetup(WebRequestor.Instance.PostAuthAsynchronous),
                                userDataHandler, $"{AuthDomain}/{GetUserDataApi}",
                                "oauth_version=2.0", null, null));
                            exchangeCodeForTokens.run();
                        }
                        else
                        {
                            // A valid state with no code clears the stored token, and handled
                            // becomes false.
                            UserAccount.Active.ClearToken();
                        }
                        handled = m.Success;
                    }
                    else
                    {
                        // Failed to process web auth
                        MessageId msgId = error.GetEnumAttribute<MessageId>();
                        // The error code's MessageId attribute selects the resource text; without
                        // that attribute the message is empty.
                        string msg = (msgId != null) ? Resources.ResourceManager.GetString(msgId.Value) : "";
                        CommandData cmd = new CommandData("QuavaVex.Views.SignOn", msg)
                        {
                            forceNewWindow = false,
                            mustExist = false
                        };
                        // This runs on a task, so the UI command is marshalled to the WPF
                        // dispatcher thread.
                        Application.Current.Dispatcher.Invoke(()=>CommandHandler.Instance.HandleCommand(cmd, null));
                    }
                }
                else if (!string.IsNullOrEmpty(WebSessionRedirectUri) &&
                u.OriginalString.StartsWith(WebSessionRedirectUri))
                {
                    // A web-session redirect only marks the account as web-ready; no token work
                    // happens here.
                    UserAccount.Active.IsWebReady = true;
                }
            });

            return handled;
        }

        /// <summary>
        /// Pattern-based lookup rather than a JSON parser; the first occurrence of the name wins.
        /// After "name": an optional quote is skipped, and the value runs to the next quote, comma
        /// or "}". For example, {"expires_in":3600} gives "3600" and {"a":"b c"} gives "b c". Null
        /// data is treated as empty and returns defValue.
        /// </summary>
        public static string FindJsonString(string jsonName, string jsonData, string defValue = "")
        {
            if (jsonData == null) jsonData = "";
            // jsonName goes into the pattern unescaped, and the doubled braces produce a single
            // "}" in the character class.
            Regex re = new Regex($@"""{jsonName}""\s*:\s*""?([^"",}}]*)");
            Match m = re.Match(jsonData);
            if (!m.Success) return defValue;
            return m.Groups[1].Value;
        }
    }
}
