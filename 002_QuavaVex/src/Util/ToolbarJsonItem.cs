/*
 * A plain data record for one toolbar entry, where string fields start empty and numeric fields
 * start at -1.
 */
using NuGet;

namespace QuavaVex.Util
{
    public class ToolbarJsonItem
    {
        public string toolbarId = string.Empty;
        public string category = string.Empty;
        public string locale = string.Empty;
        public long sortIndex = -1;
        public string icon = string.Empty;
        public string title = string.Empty;
        public string urlOrCommand = string.Empty;
        public long version = -1;
        public string qapUrl = string.Empty;
        public string minClientVersion = string.Empty;
        public string iconName = string.Empty;
        public string altHoverText = string.Empty;
        /// <summary>
        /// Stays null until assigned, while the minimum version is also kept as raw text in
        /// minClientVersion.
        /// </summary>
        public SemanticVersion MinSemanticVersion;
        public string iconPath = string.Empty;
    }
}
