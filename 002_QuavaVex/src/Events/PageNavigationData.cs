/*
 * Turns browser navigation callbacks into PageNavigationData snapshots for PageNavigationEvent,
 * and carries the current page address in PageCurrentUrlInfo for PageCurrentUrlEvent.
 * BeforeNavigationData holds the pending navigation: OnPageUrlOrTitleChanged records the browser
 * id and returns a snapshot for the new url and title. OnPageLoaded returns a snapshot only when
 * the loaded id matches the pending one, and otherwise may log the mismatch to the BrowserHistory
 * logger. Snapshots are matched by Id with ShouldReplace, compared field by field with
 * IsDifferent, and updated in place with CopyFrom.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;

namespace QuavaVex.Events
{
    public class PageNavigationData
    {

        /// <summary>
        /// The default instance is inactive and has Id -1. The full constructor below always sets
        /// IsActive to true instead.
        /// </summary>
        public PageNavigationData()
        {
            _url = null;
            _id = -1;
            IsRedirect = false;
            IsActive = false;
            Title = null;
            IsLoading = false;
            IsSecure = false;
            RedirectedFrom = null;
        }

        /// <summary>
        /// IsActive is always true here and RedirectedFrom starts null; callers assign
        /// RedirectedFrom afterwards when it is known.
        /// </summary>
        public PageNavigationData(string inUrl, long inId, bool inIsRedirect, string inTitle = null, bool isLoading = false, bool isSecure= false)
        {
            _url = inUrl;
            _id = inId;
            IsRedirect = inIsRedirect;
            IsActive = true;
            Title = inTitle;
            IsLoading = isLoading;
            IsSecure = isSecure;
            RedirectedFrom = null;
        }

        public string Url
        {
            get
            {
                return _url;
            }
            private set
            {
                _url = value;
            }
        }

        public string RedirectedFrom
        {
            get;
            set;
        }

        public long Id
        {
            get
            {
                return _id;
            }
            private set
            {
                _id = value;
            }
        }

        public string Title
        {
            get;
            private set;
        }

        public bool IsRedirect { get; set; }

        public bool IsActive { get; set; }
        public bool IsLoading { get; set; }

        public bool IsSecure { get; set; }
        /// <summary>
        /// Matching uses Id alone, so two snapshots with the same Id match even when their Url or
        /// Title differ. A null argument never matches.
        /// </summary>
        public bool ShouldReplace(PageNavigationData other)
        {
            return (other != null && Id == other.Id);
        }

        /// <summary>
        /// Copies all eight fields, including the privately settable Url, Id and Title. A null
        /// argument leaves this instance unchanged.
        /// </summary>
        public void CopyFrom(PageNavigationData other)
        {
            if (other != null)
            {
                Url = other.Url;
                RedirectedFrom = other.RedirectedFrom;
                Id = other.Id;
                Title = other.Title;
                IsRedirect = other.IsRedirect;
                IsActive = other.IsActive;
                IsLoading = other.IsLoading;
                IsSecure = other.IsSecure;
            }
        }

        /// <summary>
        /// Returns true for a null argument or for any single differing field. Strings are compared
        /// by value, so a null Title counts as different from an empty one.
        /// </summary>
        public bool IsDifferent(PageNavigationData other)
        {
            return other == null
                  || Url != other.Url
                  || RedirectedFrom != other.RedirectedFrom
                  || Id != other.Id
                  || Title != other.Title
                  || IsRedirect != other.IsRedirect
                  || IsActive != other.IsActive
                  || IsLoading != other.IsLoading
                  || IsSecure != other.IsSecure;
        }

        private string _url;
        private long _id;
    }

    public class BeforeNavigationData
    {
        /// <summary>
        /// Backing flag for IsRedirect. Only OnPageLoaded writes the field directly, which is the
        /// only way it becomes true.
        /// </summary>
        bool _isRedirectLock;
        private static Logger _logger = LogManager.GetLogger("BrowserHistory");

        public string Url { get; set; }
        public long Id { get; set; }
        public bool IsRedirect {
            get { return _isRedirectLock; }
            set
            {
                // This setter can only clear the flag. While the flag is false, assigning true
                // leaves it false; once OnPageLoaded has set it to true, assigning false clears
                // it.
                _isRedirectLock &= value;
            }
        }

        public bool IsEmpty()
        {
            // A null or empty Url counts as empty, and OnPageLoaded builds no snapshot until Url
            // is set.
            return string.IsNullOrEmpty(Url);
        }

        public void Empty()
        {
            Url = null;
            Id = -1;
            IsRedirect = false;
        }

        public PageNavigationData OnPageUrlOrTitleChanged(long currentId, string url, string title, bool browserIsLoading, bool isSecure, string redirectedFrom = "")
        {
            // Storing the browser id here lets a later OnPageLoaded call with the same id pass its
            // id check.
            Id = currentId;

            PageNavigationData navData = null;
            // The snapshot's IsRedirect is true exactly when redirectedFrom is non-empty, and
            // IsLoading is passed as true here.
            navData = new PageNavigationData(url, currentId, !string.IsNullOrEmpty(redirectedFrom), title, true, isSecure);
            if (!string.IsNullOrEmpty(redirectedFrom))
                navData.RedirectedFrom = redirectedFrom;

            // Url and title are shortened to 20 and 15 characters only for the log line. The
            // returned snapshot keeps both in full.
            string urlSubstr = (url.Length > 20) ? url.Substring(0, 20) : url;
            string titleSubstr = (title.Length > 15) ? title.Substring(0, 15) : title;
            _logger.Info("PageNavigationData - Url: {0, 20}  Title: {1, 15}  IsRedirect: {2}  IsLoading: {3}  Id: {4}  RedirectedFrom: {5}", 
                urlSubstr, titleSubstr, navData.IsRedirect, browserIsLoading, navData.Id, navData.RedirectedFrom ?? "");
        
            return navData;
        }

        public PageNavigationData OnPageLoaded(string finalUrl, long finalId, string title = null, bool isLoading = false, bool isSecure = false, bool canNavigate = false)
        {
            PageNavigationData navData = null;
           
            // Three conditions must all hold: a pending Url, a non-empty finalUrl, and an id equal
            // to the pending one. A missing title falls back to the pending Url, not to finalUrl.
            if (!IsEmpty() && !string.IsNullOrEmpty(finalUrl) && Id == finalId)
            {
                if (string.IsNullOrEmpty(title))
                    title = Url;
                navData = new PageNavigationData(finalUrl, finalId, IsRedirect, title, isLoading, isSecure);
                // The snapshot already took the flag's earlier value. Setting the field to true
                // lets the IsRedirect setter clear it again on the next assignment of false.
                _isRedirectLock = true;
            }
            else if (Id != finalId && Id > 0)
            {
                // Reached when the ids differ and the pending id is positive, for example pending
                // 5 and loaded 7. No snapshot is built, the flag is cleared, and the mismatch is
                // logged only when canNavigate is true. With a pending id of 0 or -1 and no match,
                // nothing is logged and null is returned.
                _isRedirectLock = false;
                if (canNavigate)
                {
                     _logger.Error<long, long>("Different browsers from OnBeforeBrowse URL {0} to PageLoaded {1}.", Id, finalId);
                }
            }
            // Null tells the caller there is nothing to publish.
            return navData;
        }
    }

    public class PageNavigationEvent : PubSubEvent<PageNavigationData>
    {

    }

    public class PageCurrentUrlInfo
    {
        /// <summary>
        /// title and favicon default to empty strings rather than null.
        /// </summary>
        public PageCurrentUrlInfo(string inUrl, bool inIsSecure, string title = "", string favicon = "")
        {
            Url = inUrl;
            IsSecure = inIsSecure;
            Title = title;
            FavIcon = favicon;
        }
        public string Url { get; private set; }
        public string Title { get; private set; }
        public bool IsSecure { get; private set; }
        public string FavIcon { get; private set; }

        /// <summary>
        /// Created once when the type initializes and shared by every caller. Its setter is
        /// private, so code outside the class cannot replace it.
        /// </summary>
        public static PageCurrentUrlInfo NotAPage { get; private set; } = new PageCurrentUrlInfo("", false);
    }

    public class PageCurrentUrlEvent : PubSubEvent<PageCurrentUrlInfo> { }
}
