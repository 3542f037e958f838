using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Options for randomizing the desktop background picture.
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum DesktopBackgroundRandomization
    {
        /// <summary>
        /// This is an error if we see it, but needs to exist regardless.
        /// </summary>
        invalid,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsNever)]
        none,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryLaunch)]
        signOn,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryTwoSec)]
        twoSec,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryTenSec)]
        tenSec,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryThirtyMinutes)]
        halfHour,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryHour)]
        hour,

        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryWeek)]
        week
    }
}
