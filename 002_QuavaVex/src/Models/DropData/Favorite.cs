/*
 * Holds the fields of a dragged bookmark and turns a set of them into an HTML fragment of links
 * for the clipboard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuavaVex.Models.DropData
{
    public class Favorite
    {
        public const string DropType = "Favorite";

        public string Url { get; set; }

        public string Title { get; set; }

        public string FavoriteIcon { get; set; }

        public string DragSource { get; set; }

        public bool? Folder { get; set; }

        public string FavIconUrl { get; set; }

        public string SourceId { get; set; }

        public bool DownloadFavIcon { get; set; }

        public bool IsAaf { get; set; }

        /// <summary>
        /// Wraps this single favorite as a sequence so it can be passed to ToClibpoardHtml.
        /// </summary>
        public IEnumerable<Favorite> ToEnumerable()
        {
            yield return this;
        }

        public static string ToClibpoardHtml(IEnumerable<Favorite> favorites)
        {
            var result = new StringBuilder("");
            // Null entries and entries with a blank Url are skipped, so an empty or all-blank
            // input gives an empty link list.
            foreach(var fav in favorites.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Url)))
            {
                result.Append("<br>");
                result.Append("<a href=\"");
                result.Append(Util.TextFilter.Instance.Entitize(fav.Url));
                result.Append("\">");
                // The link text falls back to the Url when Title is blank: a favorite with Url "u"
                // and no title gives <br><a href="u">u</a>, with both values entitized first.
                result.Append(Util.TextFilter.Instance.Entitize(string.IsNullOrWhiteSpace(fav.Title) ? fav.Url : fav.Title));
                result.Append("</a>");
            }
            return Util.TextFilter.Instance.WrapInClipboardHtmlFragment(result.ToString());
        }
    }
}
