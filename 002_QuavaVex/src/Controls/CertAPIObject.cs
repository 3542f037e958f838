using QuavaVex.Util;

namespace QuavaVex.Controls
{
    /// <summary>
    /// Object bound into the certificate-error page's script context.
    /// </summary>
    public class CertAPIObject
    {
        /// <summary>
        /// The user chose to proceed: the next certificate error for this page's guid and url is continued
        /// (BrowserControl.OnCertificateError).
        /// </summary>
        public void addCertException(string certErrorGuid, string url)
        {
            if (!string.IsNullOrEmpty(certErrorGuid) && !string.IsNullOrEmpty(url))
            {
                CefHandler.CertExceptions[certErrorGuid] = url;
            }
        }
    }
}
