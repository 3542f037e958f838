// Stand-in for the CefSharp browser engine, which renders nothing here.
using System.Collections.Generic;
using System.Linq;

namespace CefSharp
{
    // The engine's cookie jar, held in memory.
    internal class CookieStore : ICookieManager
    {
        private readonly List<Cookie> cookies = new List<Cookie>();

        public bool IsDisposed => false;

        public bool SetCookie(string url, Cookie cookie, ISetCookieCallback callback = null)
        {
            lock (cookies)
            {
                cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                cookies.Add(cookie);
            }
            callback?.OnComplete(true);
            return true;
        }

        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            List<Cookie> all;
            lock (cookies) all = cookies.ToList();
            for (int i = 0; i < all.Count; i++)
            {
                bool delete = false;
                bool go = visitor.Visit(all[i], i, all.Count, ref delete);
                if (delete) lock (cookies) cookies.Remove(all[i]);
                if (!go) break;
            }
            visitor.Dispose();
            return true;
        }
    }

    internal class RequestContext : IRequestContext
    {
        public bool SetPreference(string name, object value, out string error)
        {
            error = null;
            return true;
        }

        public void Dispose() { }
    }
}
