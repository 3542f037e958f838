/*
 * Represents one download row. A private constructor takes the file name from the path, and two
 * public constructors mark the item either as a web download, with the URL as its source, or as an
 * email attachment, with a source string built from the header's date, sender and subject. IsMatch
 * searches the name plus, depending on the kind, the URL or the subject and sender.
 */
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.IO;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// this is a view model for an individual download in the Download Manager.
    /// </summary>
    public class DownloadItemViewModel : BindableBase
    {
        #region Constructor

        private DownloadItemViewModel(string fullPath)
        {
            // A blank path leaves Name null, which makes FileExtension empty and rules out name
            // matching.
            if (!string.IsNullOrWhiteSpace(fullPath))
            {
                this.Name = Path.GetFileName(fullPath);
            }

            this.FullPath = fullPath;
        }

        /// <summary>
        /// constructor for web downloads
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="url"></param>
        public DownloadItemViewModel(string fullPath, string url)
            : this(fullPath)
        {
            this.FileSource = url;
            this.WebDownload = true;
        }

        /// <summary>
        /// constructor for emails.
        /// </summary>
        public DownloadItemViewModel(string fullPath, EmailRow emailHeader)
            : this(fullPath)
        {
            // With a null header, FileSource, Subject and Sender stay null, so IsMatch can match
            // only on Name.
            if (emailHeader != null)
            {
                this.FileSource = string.Format(Resources.DownloadManagerEmailHeaderFormat, emailHeader.emailTimestamp.ToShortDateString(), emailHeader.senderEmail, emailHeader.subject);
                this.Subject = emailHeader.subject;
                this.Sender = emailHeader.senderEmail;
            }

            this.WebDownload = false;
        }

        #endregion Constructor

        #region Public Properties

        public bool WebDownload { get; private set; }
        public string Subject { get; private set; }
        public string Sender { get; private set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime Date { get; set; }
        public string FullPath { get; set; }

        public string FileExtension
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(this.Name))
                {
                    // The name goes through TextFilter.Instance.CorrectFileName before the
                    // extension is taken; Path.GetExtension keeps the dot, so report.pdf gives
                    // .pdf and a name without a dot gives an empty string.
                    return Path.GetExtension(TextFilter.Instance.CorrectFileName(this.Name));
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// getter this is either the raw url or a string formatted with email header information
        /// </summary>
        public string FileSource { get; private set; }

        #endregion Public Properties

        #region Public Functions

        /// <summary>
        /// search the url of filesource for the inputed filter.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public bool IsMatch(string filter)
        {
            // Both sides are lowercased, making the search case-insensitive; a null filter throws
            // here, and an empty filter matches any item with a non-blank Name because every
            // string contains the empty string.
            filter = filter.ToLower();
            if (!string.IsNullOrWhiteSpace(Name) && Name.ToLower().Contains(filter))
            {
                return true;
            }

            if (WebDownload && !string.IsNullOrWhiteSpace(FileSource) && FileSource.ToLower().Contains(filter))
            {
                return true;
            }

            // Email fields are searched only for non-web items, just as the URL is searched only
            // for web items.
            if (!WebDownload && ((!string.IsNullOrWhiteSpace(Subject) && Subject.ToLower().Contains(filter)) || (!string.IsNullOrWhiteSpace(Sender) && Sender.ToLower().Contains(filter))))
            {
                return true;
            }

            return false;
        }

        #endregion Public Functions
    }
}
