/*
 * Sort order whose JasType strings give the lowercase names ascending and descending.
 */
using QuavaVex.Attributes;

namespace QuavaVex.Jas.Enums
{
    public enum SortDirection
    {
        [JasType("ascending")]
        Ascending,
        [JasType("descending")]
        Descending
    }
}
