/*
 * Lists business metric areas, each tagged with a metric parameter string and a resource id suffix
 * that are read through those attributes. Every suffix is an underscore followed by the member
 * name. BuddyList carries the value "Settings", while Settings and Popup carry empty values.
 */
using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    public enum BusinessMetricType
    {
        [MetricParamValue("Mail")]
        [RelatedResourceIdSuffix("_Mail")]
        Mail,

        [MetricParamValue("Address Book")]
        [RelatedResourceIdSuffix("_AddressBook")]
        AddressBook,

        [MetricParamValue("Settings")]
        [RelatedResourceIdSuffix("_BuddyList")]
        BuddyList,

        [MetricParamValue("FDO Chat")]
        [RelatedResourceIdSuffix("_Chat")]
        Chat,

        [MetricParamValue("")]
        [RelatedResourceIdSuffix("_Settings")]
        Settings,

        [MetricParamValue("")]
        [RelatedResourceIdSuffix("_Popup")]
        Popup,

        [MetricParamValue("Download Manager")]
        [RelatedResourceIdSuffix("_DownloadManager")]
        DownloadManager,

        [MetricParamValue("Add Favorite")]
        [RelatedResourceIdSuffix("_AddFavorite")]
        AddFavorite
    }

}
