namespace QuavaVex.Enums
{
    /// <summary>
    /// Format option to be used when printing.
    /// </summary>
    public enum PrintFormat
    {
        /// <summary>
        /// Prints all the information for each selected contact.
        /// </summary>
        Complete,

        /// <summary>
        /// Prints a summary of the information for each selected contact.
        /// </summary>
        Summary,

        /// <summary>
        /// Prints just the name and address of each selected contact.
        /// </summary>
        MailingLabels
    }
}
