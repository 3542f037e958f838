namespace QuavaVex.Controls
{
    /// <summary>
    /// Object bound into the certificate-error page's script context.
    /// </summary>
    public class CertAPIObject
    {
    }
}
