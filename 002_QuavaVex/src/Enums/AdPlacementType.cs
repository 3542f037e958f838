/*
 * Ad placement choices: None is 0, then BannerAdOnly 1, TowerAdOnly 2 and Both 3.
 */
namespace QuavaVex.Enums
{
    public enum AdPlacementType
    {
        None = 0,
        BannerAdOnly = 1,
        TowerAdOnly,
        Both
    }

}
