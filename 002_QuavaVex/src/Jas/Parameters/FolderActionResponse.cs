using System;
using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Represents a response from folder actions
    /// </summary>
    public class FolderActionResponse : IJasResponse
    {
        /// <summary>
        /// Gets or sets whether or not the operation was successful
        /// </summary>
        public bool IsSuccess
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the iName for folder info (optional)
        /// </summary>
        public string iName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the response UIDs (optional)
        /// </summary>
        public object ResponseUIDs
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the count for folder info response
        /// </summary>
        public int Count
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size for folder info response
        /// </summary>
        public Int64 Size
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the error message (optional)
        /// </summary>
        public string Error
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the error code (optional)
        /// </summary>
        public string ErrCode
        {
            get;
            set;
        }
    }
}
