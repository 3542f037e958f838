/*
 * Holder for upload progress: a percentage, bytes sent and total bytes.
 */
namespace QuavaVex.Util
{
    public class UploadProgress
    {
        public int Percentage { get; set; }
        public long BytesSent { get; set; }
        public long TotalBytes { get; set; }
    }
}
