/*
 * Attachment preview pane of the mail list: shows the attachment it is given as its content.
 */
using System.Windows.Controls;

namespace QuavaVex.Controls
{
    public class FilePreview : ContentControl
    {
    }
}
