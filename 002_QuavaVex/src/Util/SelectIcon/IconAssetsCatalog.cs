/*
 * Holds the icon list read from the icon catalog document.
 */
using System.Collections.Generic;
using QuavaVex.Models.SelectIcon;

namespace QuavaVex.Util.SelectIcon
{
    public class IconAssetsCatalog
    {
        public IEnumerable<IconAsset> Icons { get; set; }
    }
}
