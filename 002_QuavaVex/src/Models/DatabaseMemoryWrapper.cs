/*
 * Switches the shared Database singleton to an in-memory test database with an active user account
 * for the lifetime of one object, and restores the previous common file name when disposed. The
 * constructor closes existing connections before switching, optionally signs the user on, opens a
 * user context and runs an optional setup callback against it.
 */
using static QuavaVex.Models.Database;
using System;
using System.Data.Linq;

namespace QuavaVex.Models
{
    public class DatabaseMemoryWrapper : IDisposable
    {
        string _oldCommonFileName;

        public UserDbContext UserContext { get; set; }
        public string UserName { get; private set; }

        public DatabaseMemoryWrapper(string userName, bool unitTestSignOn = true, Action<DataContext> dbsetup = null, string replacementCommonName = null)
        {
            // The current common file name is saved first so Dispose can put it back after the
            // test database replaces it.
            _oldCommonFileName = Database.Instance.CommonFileName;
            Database.Instance.CloseDatabase();
            Database.Instance.ForceCloseAllConnections();
            Database.SetTestMemoryDatabase();
            if (!String.IsNullOrWhiteSpace(replacementCommonName))
            {
                Database.Instance.CommonFileName = replacementCommonName;
            }

            // userName must not be null; the lower-cased name becomes both the active screen name
            // and UserName.
            string normalizedUserName = userName.ToLower();
            UserAccount.ActiveScreenname = normalizedUserName;
            UserName = normalizedUserName;
            // With unitTestSignOn set, the active account gets token values with an expiry of
            // DateTime.MaxValue, and EmailModel's sign-out cancellation is reset.
            if (unitTestSignOn)
            {
                UserAccount.Active.EncodedToken = "x";
                UserAccount.Active.OnLineRefreshToken = "x";
                UserAccount.Active.TokenExpiration = DateTime.MaxValue;
                EmailModel.Instance.ResetSignOutCancellation();
            }
            UserContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true);

            // dbsetup runs inside WithUserContext on the context just opened.
            if (null != dbsetup)
                Database.Instance.WithUserContext((dc) => dbsetup(dc), UserContext);
        }

        /// <summary>
        /// Only the disposing path restores state; the finalizer passes false and changes nothing,
        /// so Dispose must be called to undo the switch.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                UserAccount.ActiveScreenname = null;
                UserAccount.Active.EncodedToken = null;
                UserContext?.Dispose();
                Database.Instance.CloseDatabase();
                Database.ClearTestMemoryDatabase();
                Database.Instance.CommonFileName = _oldCommonFileName;

            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DatabaseMemoryWrapper()
        {
            Dispose(false);
        }
    }
}
