/*
 * Holds a list of toolbar items that can be reordered by category, then by sort index.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Util
{
    public class DownloadToolbarRoot
    {
        public List<ToolbarJsonItem> toolbar { get; private set; }

        public void SortToolbarItems()
        {
            // Builds a new sorted list and replaces the old one, so existing references keep the
            // old order.
            toolbar = toolbar.OrderBy(o => o.category).ThenBy(o => o.sortIndex).ToList<ToolbarJsonItem>();
        }
    }
}
