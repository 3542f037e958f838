/*
 * Preview pane modes; only Popup carries a metric value, the string 4.
 */
using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    public enum PreviewPane
    {
        None = 0,

        [MetricParamValue("4")]
        Popup = 1
    }
}
