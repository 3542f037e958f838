/*
 * Runs a tag search against a Flickr-style REST endpoint on a thread-pool task, turns each JSON
 * photo entry into a FlickrNet Photo and passes a FlickrResult to the caller's callback. The
 * endpoint and API key come from PrefCache, and any failure while downloading or parsing is logged
 * and stored in the result's Error instead of being thrown.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using NLog;
using System.Web.Script.Serialization;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using FlickrNet;

namespace QuavaVex.Util
{
    public class FlickrHandler
    {
        private static Logger _logger = LogManager.GetLogger("FlickrHandler");
        public static FlickrHandler Instance { get; } = new FlickrHandler();

        /// <summary>
        /// Searches photos by tags through the Flickr REST API (flickr.photos.search) at the
        /// "Settings.FlickrApiUrl" pref, and hands the photos found to the callback.
        /// </summary>
        public void SearchFlickrAsync(string tags, Action<FlickrResult<PhotoCollection>> callback)
        {
            // The callback runs on this pool thread, not on the UI thread, so a caller that
            // updates WPF objects has to marshal back itself.
            Task.Run(() =>
            {
                var result = new FlickrResult<PhotoCollection>();
                try
                {
                    // Tags are URL-escaped and null becomes an empty string; tag_mode=all asks for
                    // photos carrying every tag, and the extras request the owner name, the URLs,
                    // the fave count and the original dimensions read below.
                    string url = PrefCache.Instance.GetPref("Settings.FlickrApiUrl", "https://api.flickr.example/services/rest/", false)
                        + "?method=flickr.photos.search&format=json&nojsoncallback=1&tag_mode=all&extras=owner_name,url_o,url_z,count_faves,o_dims"
                        + "&api_key=" + Uri.EscapeDataString(PrefCache.Instance.GetPref("Settings.FlickrApiKey", "", false)) + "&tags=" + Uri.EscapeDataString(tags ?? "");
                    string json;
                    using (var client = new WebClient()) { json = client.DownloadString(url); }
                    var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
                    var photos = new PhotoCollection();
                    // JavaScriptSerializer yields JSON objects as Dictionary<string, object> and
                    // arrays as object[]; a reply without photos.photo makes this cast or lookup
                    // throw, which ends up in Error.
                    foreach (Dictionary<string, object> p in (object[])((Dictionary<string, object>)root["photos"])["photo"])
                    {
                        string Get(string k) { return p.TryGetValue(k, out object v) && v != null ? v.ToString() : null; }
                        // A missing or non-numeric field leaves the count or size at 0.
                        int.TryParse(Get("count_faves"), out int faves);
                        int.TryParse(Get("width_o"), out int width);
                        int.TryParse(Get("height_o"), out int height);
                        photos.Add(new Photo
                        {
                            PhotoId = Get("id"), OwnerName = Get("ownername"), OriginalUrl = Get("url_o"), Medium640Url = Get("url_z"),
                            WebUrl = "https://www.flickr.com/photos/" + Get("owner") + "/" + Get("id"),
                            CountFaves = faves, OriginalWidth = width, OriginalHeight = height
                        });
                    }
                    result.Result = photos;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Flickr search failed");
                    result.Error = ex;
                }
                callback?.Invoke(result);
            });
        }
    }
}
