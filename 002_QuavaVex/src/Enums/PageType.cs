using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Specifies the type of page
    /// </summary>
    public enum PageType
    {
        /// <summary>
        /// This page is the homepage of the application
        /// </summary>
        [MetricParamValue("home")]
        Home,

        /// <summary>
        /// This page is a minihome
        /// </summary>
        [MetricParamValue("minihome")]
        MiniHome,

        /// <summary>
        /// This page is a utility
        /// </summary>
        [MetricParamValue("utility")]
        Utility,
  
        /// <summary>
        /// This page is a web page that is part of an offer added to the toolbar
        /// </summary>
        [MetricParamValue("content")]
        Content
    }
}
