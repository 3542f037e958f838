/*
 * Theme randomization intervals with localized labels for the description converter; the values
 * are explicit, 0 to 3.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;
namespace QuavaVex.Enums
{
    /// <summary>
    /// Options for randomizing the background theme.  Lifted from DesktopBackgroundRandomization.
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum ToolbarThemeRandomization
    {
        /// <summary>
        /// These use the same resource keys as DesktopBackgroundRandomization, but the numbers
        /// differ: Never is 0 here while none is 1 there, and EveryHour is 3 while hour is 6.
        /// Convert between the two by name, not by value.
        /// </summary>
        [ResourceString(ResourceKeys.ToolbarThemeSettingsNever)]
        Never = 0,
        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryLaunch)]
        EveryLaunch = 1,
        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryThirtyMinutes)]
        EveryThirtyMinute = 2,
        [ResourceString(ResourceKeys.ToolbarThemeSettingsEveryHour)]
        EveryHour = 3,
    }
}
