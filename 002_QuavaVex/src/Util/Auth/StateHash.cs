using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using NLog;
using QuavaVex.Models;

namespace QuavaVex.Util.Auth {
    public class StateHash {
        private static Logger _logger = LogManager.GetLogger("StateHash");
        private static StateHash _instance;

        private string _hash;
        private DateTime _authStartTime;
        private string _nonce;

        public static StateHash Instance {
            get {
                if (_instance == null) {
                    _instance = new StateHash();
                }
                return _instance;
            }
        }

        private string ComputeHash(byte[] checkState) {
            byte[] hash;
            using (var crypto = new HMACSHA256()) {
                hash = crypto.ComputeHash(checkState);
            }
            string retVal = Convert.ToBase64String(hash);
            return retVal;
        }

        /// <summary>
        /// Check the current time against the auth start time and check that the returned state hash, minus the
        /// url query parameters starting with the ? character, matches the hash we generated and stored for this
        /// auth request.
        /// </summary>
        /// <param name="base64"></param>
        /// <returns>AuthErrorCode.OK if all tests succeed otherwise the error code representing the test that failed</returns>
        public AuthErrorCode CheckStateHash(string base64) {
            AuthErrorCode retVal = AuthErrorCode.OK;
            long timeoutSec = PrefCache.Instance.GetPref("TestConfig.AuthRequestTimeout", 600L, true);
            // Don't hold this open forever.  Force a new login after 10 minutes
            if (_authStartTime + new TimeSpan(0,0,(int)timeoutSec) < DateTime.Now) {
                retVal = AuthErrorCode.PasswordTimeout;
                _logger.Error("Timed out - the auth callback took more than {0} seconds.", timeoutSec);
            }

            string decoded = HttpUtility.UrlDecode(base64);
            if (decoded != _hash) {
                retVal = AuthErrorCode.OAuthCSRF;
                _logger.Fatal("OAuth2 CSRF test failure.  Saved base64: {0}  Base64 from waol-app protocol: {1}", _hash, HttpUtility.UrlDecode(base64));
            }

            return retVal;
        }

        /// <summary>
        /// Generates the hash we'll use to test the hash returned from the waol-app protocol.
        /// Also, copies the current time in for the auth start time.
        /// </summary>
        /// <returns>The encoded hash we'll store for later comparison</returns>
        public string GenerateStateHash() {

            byte[] _checkState = new byte[256];
            using (var rnd = new RNGCryptoServiceProvider()) {
                rnd.GetBytes(_checkState);
            }

            // Keep track of when the auth request was sent out
            _authStartTime = DateTime.Now;

            _hash = ComputeHash(_checkState);
            return HttpUtility.UrlEncode(_hash);
        }

        public void BackupTimeStamp(int seconds) {
            _authStartTime -= new TimeSpan(0, 0, seconds);
        }

        public string GenerateNonce() {
            var bytes = new byte[128];
            using (var cspRandom = new RNGCryptoServiceProvider()) {
                cspRandom.GetBytes(bytes);
            }
            _nonce = ComputeHash(bytes);
            return _nonce;
        }

        public bool CheckAndResetNonce(string urlDecoded) {
            var retVal = true;

            if (urlDecoded != _nonce) {
                retVal = false;
                _logger.Fatal("OpenId failed to validate IdToken nonce");
            }

            _nonce = null;
            return retVal;
        }
    }
}
