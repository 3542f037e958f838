/*
 * Holds the key names under which the restored window width and height percentages are stored.
 */
namespace QuavaVex.Models
{
	class PreferenceKeys
	{
		internal const string RestoreWidthPercentageKey = "RestoreWidthPercentage";
		internal const string RestoreHeightPercentageKey = "RestoreHeightPercentage";
	}
}
