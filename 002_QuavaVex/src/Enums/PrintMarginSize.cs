using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Printer margin size to be used when printing.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum PrintMarginSize
    {
        [ResourceString(ResourceKeys.Normal)]
        Normal,

        Minimum = 2,
        None = 1
    }
}
