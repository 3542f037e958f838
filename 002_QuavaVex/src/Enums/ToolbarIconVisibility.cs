/*
 * Toolbar label display choices, numbered 0 to 2, each shown by the description converter through
 * its localized label.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Displays the icon on the toolbar to visiblity settings
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum ToolbarIconVisibility
    {
        /// <summary>
        /// AlwaysShowIconAndText is 0, so it is the value of an unset field.
        /// </summary>
        [ResourceString(ResourceKeys.ToolbarSettingsAlwaysShowIconAndText)]
        AlwaysShowIconAndText,

        [ResourceString(ResourceKeys.ToolbarSettingsAlwaysTextOnly)]
        AlwaysTextOnly,

        [ResourceString(ResourceKeys.ToolbarSettingsShowTextWhenAWindowIsMaximized)]
        ShowTextWhenAWindowIsMaximized
    }
}
