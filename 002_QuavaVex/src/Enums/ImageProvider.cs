/*
 * Background image sources with localized labels for the description converter, numbered 0 to 3.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Options for providers of background images.
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum ImageProvider
    {
        /// <summary>
        /// None is 0 and has no ResourceString, so it has no localized label, unlike the other
        /// three members.
        /// </summary>
        None,

        [ResourceString(ResourceKeys.BackgroundImagesFromFlickr)]
        Flickr,

        [ResourceString(ResourceKeys.BackgroundImagesFromPixabay)]
        Pixabay,

        [ResourceString(ResourceKeys.BackgroundImagesFromPc)]
        FromMyPc
    }
}
