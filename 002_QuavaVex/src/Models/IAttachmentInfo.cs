/*
 * Attachment contract combining file data (name, size, path, MIME type), an inline content id and
 * embed URL, a JWS disposition and message reference, and a WPF Visibility for list display.
 */
using System.Windows;
using QuavaVex.Jws;

namespace QuavaVex.Models
{
    public interface IAttachmentInfo
    {
        string Name { get; set; }
        long Size { get; set; }
        bool IsRemote { get; }
        string Id { get; set; }
        Visibility ShowsInList { get; }
        string Path { get; set; }
        string GetAdjustedPath();
        string ContentId { get; set; }
        string ImageEmbedUrl { get; }
        string MimeType { get; set; }
        string JwsDisposition { get; set; }
        JwsMessageReference MessageReference { get; set; }
    }
}
