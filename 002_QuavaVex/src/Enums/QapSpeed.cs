/*
 * Quick Access Panel speed choices with localized labels. Each value is a plain number: Fast is
 * 500, Normal is 1500 and Slow is 3000.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Relative speed of the Quick Access Panel
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum QapSpeed
    {
        /// <summary>
        /// Normal is declared first but is not zero, so an uninitialized QapSpeed holds 0, which
        /// names no member.
        /// </summary>
        [ResourceString(ResourceKeys.ToolbarSettingsQapSpeedNormal)]
        Normal = 1500,

        [ResourceString(ResourceKeys.ToolbarSettingsQapSpeedSlow)]
        Slow = 3000,

        [ResourceString(ResourceKeys.ToolbarSettingsQapSpeedFast)]
        Fast = 500
    }
}
