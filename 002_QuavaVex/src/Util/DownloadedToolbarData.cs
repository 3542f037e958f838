/*
 * A plain data holder for one downloaded set of toolbar items, tagged by category, locale and
 * minimum client version.
 */
using NuGet;

namespace QuavaVex.Util
{
    public class DownloadedToolbarData
    {
        public SemanticVersion minClientSemanticVersion = new SemanticVersion("0.0.0.0");
        public string category;
        public string locale;
        public ToolbarJsonItem[] toolbarItems;
    }
}
