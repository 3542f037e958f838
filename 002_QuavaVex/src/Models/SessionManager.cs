namespace QuavaVex.Models
{
    /// <summary>
    /// Gives the identity of the signed-on user to code that keys data by account.
    /// </summary>
    public class SessionManager
    {
        public static SessionManager Instance { get; } = new SessionManager();

        public SessionUser ActiveUser => new SessionUser(UserAccount.ActiveScreenname);

        public class SessionUser
        {
            public SessionUser(string identity)
            {
                Identity = identity;
            }

            public string Identity { get; private set; }
        }
    }
}
