/*
 * Loads the icon catalog index.json from the configured icon assets base URL once per session, or
 * again when forced. It keeps only the user-selectable icons in the base class's shared Assets
 * list, replacing them under its lock. Each caller gets a new list copied from Assets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NuGet;
using QuavaVex.Models.SelectIcon;

namespace QuavaVex.Util.SelectIcon
{
    public class IconAssetsHandler : HostResourcesHandlerBase<IconAssetsHandler, IconAsset>
    {
        private readonly string iconAssetsUrl = PrefsHandler.IconAssetsBaseUrl + "index.json";

        public async Task<IEnumerable<IconAsset>> GetAssets(bool forceReload = false)
        {
            // Fetch icons once for the session or if forced
            if ((forceReload) || (Assets.IsEmpty()))
            {
                var catalog = await this.ProcessAsync<IconAssetsCatalog>(iconAssetsUrl);
                // A null catalog or icon list leaves the icons cached earlier untouched.
                if (catalog != null && catalog.Icons != null)
                {
                    var icons = catalog.Icons;
                    lock (_assetsSyncObject)
                    {
                        Assets.Clear();
                        Assets.AddRange(icons.Where(f => f.UserSelectable));
                    }
                }
            }

            // Return a copy of the Assets collection
            return new List<IconAsset>(Assets);
        }
    }
}
