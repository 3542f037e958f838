/*
 * Font size choices, each shown through its localized ResourceString label. The value is the size
 * itself, e.g. (int)FontSize.Large is 16.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Relative size of font with in the application
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum FontSize
    {

        /// <summary>
        /// No member is 0, so a default FontSize value matches none of these.
        /// </summary>
        [ResourceString(ResourceKeys.MailSettingFontSizeSmall)]
        Small = 12,

        [ResourceString(ResourceKeys.MailSettingFontSizeMedium)]
        Medium = 14,

        [ResourceString(ResourceKeys.MailSettingFontSizeLarge)]
        Large = 16,

        [ResourceString(ResourceKeys.MailSettingFontSizeExtraLarge)]
        ExtraLarge = 20,
    }
}
