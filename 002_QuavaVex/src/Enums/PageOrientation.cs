using System.ComponentModel;
using QuavaVex.Attributes;
using RenroTix.Localization;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Page orientation to be used for printing.
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum PageOrientation
    {
        Portrait = 0,
        Landscape
    }
}
