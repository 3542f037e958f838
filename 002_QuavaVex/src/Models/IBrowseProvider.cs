/*
 * Browse fetches a URL with headers and passes the response string to a callback; Ping takes a URL
 * and returns nothing.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public interface IBrowseProvider
    {
        void Browse(string url, Dictionary<string, string> headers, BrowseResponseDelegate browseResponseDelegate);
        void Ping(string url);
    }

    public delegate void BrowseResponseDelegate(string response);
}
