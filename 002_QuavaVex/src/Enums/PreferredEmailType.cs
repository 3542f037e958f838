/*
 * Preferred address choice; Undefined is 0, the default value.
 */
namespace QuavaVex.Enums
{
    public enum PreferredEmailType
    {
        Undefined = 0,
        ScreenName = 1,
        Email1 = 2,
        Email2 = 3
    }
}
