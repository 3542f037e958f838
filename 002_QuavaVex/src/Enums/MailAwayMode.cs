namespace QuavaVex.Enums
{
    public enum MailAwayMode
    {
        /// <summary>
        /// No mail away is set
        /// </summary>
        None = 0,

        /// <summary>
        /// A simple mail away is set
        /// </summary>
        Simple,

        /// <summary>
        /// An expiring mail away is set
        /// </summary>
        Expiring,

        /// <summary>
        /// A custom mail away with an existing forward set is in use
        /// </summary>
        Custom
    }
}
