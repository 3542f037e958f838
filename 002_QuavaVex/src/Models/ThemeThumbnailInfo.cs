/*
 * Describes one theme image choice: the image to show, its thumbnail, whether it must be
 * downloaded first, and attribution details for external photos, from which MakeDerivedName builds
 * a short name.
 */
using System;

namespace QuavaVex.Models
{
    public class ThemeThumbnailInfo
    {
        public string DisplayImage { get; set; }
        public string ThumbnailImage { get; set; }
        public bool MustDownload { get; set; }
        public string SearchAgainTerm { get; set; }

        // external-specific properties
        public string DerivedName { get; set; }
        public string ExternalImageAttributionUrl { get; set; }
        public string ExternalImageCreator { get; set; }
        public string ExternalPhotoId { get; set; }

        public void MakeDerivedName(string url = null)
        {
            var s = url ?? ExternalImageAttributionUrl;
            // Splits on "/" dropping empty parts and takes the last segment, but steps back one
            // when that segment holds "?" and is not the only one: "a/photos/sunset" gives
            // "sunset", "a/photos/sunset?x=1" gives "photos". A null or all-slash input gives
            // "unknown".
            var parts = s?.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts != null && parts.Length > 0)
            {
                var i = parts.Length - 1;
                if (0 < i && parts[i].Contains("?"))
                {
                    i--;
                }
                DerivedName = parts[i];
            }
            else
            {
                DerivedName = "unknown";
            }
        }
    }
}
