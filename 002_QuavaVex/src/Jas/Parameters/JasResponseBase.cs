using System.Linq;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Represents a response from a JAS action
    /// </summary>
    public class JasResponseBase : IJasResponse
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
        /// Gets or sets the error code of the response (optional)
        /// </summary>
        public string ErrCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the error message of the response (optional)
        /// </summary>
        public string Error
        {
            get;
            set;
        }
    }
}
