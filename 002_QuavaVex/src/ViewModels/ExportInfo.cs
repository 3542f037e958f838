namespace QuavaVex.ViewModels
{
    /// <summary>
    /// This is the readonly info to use when passing along mail to export to the ExportMessageControl
    /// </summary>
    class ExportInfo
    {
        public ExportInfo(string inFileName, string inPassword, bool inIsExport = true)
        {
            FileName = inFileName;
            Password = inPassword;
            IsExport = inIsExport;
        }

        /// <summary>
        /// The filename for the file to export
        /// </summary>
        public string FileName { get; private set; }
        /// <summary>
        /// The password specified for html export
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Whether the action is exporting or not.
        /// </summary>
        public bool IsExport { get; private set; }
    }
}
