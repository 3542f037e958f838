/*
 * Asset sort choices numbered from 1, so zero names none of them.
 */
namespace QuavaVex.Favorites.Enums
{
    public enum GetAssetsSort
    {
		AddDate=1,
		Title=2,
		DomainAndDate=3
    }
}
