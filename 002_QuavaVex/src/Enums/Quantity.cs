/*
 * Amounts as None, Single or Multiple, numbered 0 to 2.
 */
namespace QuavaVex.Enums
{
    public enum Quantity
    {
        None,
        Single,
        Multiple
    }
}
