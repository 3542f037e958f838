/*
 * Distinguishes a single contact from a distribution list entry.
 */
namespace QuavaVex.Enums
{
    public enum ContactType
    {
        Contact,
        DistributionList
    }
}
