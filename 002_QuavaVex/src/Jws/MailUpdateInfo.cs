/*
 * Holds a message's HTML and date strings, each null when omitted.
 */
namespace QuavaVex.Jws
{
    public class MailUpdateInfo
    {
        public string html { get; set; }
        public string date { get; set; }

        public MailUpdateInfo(string inHtml = null, string inDate = null)
        {
            this.html = inHtml;
            this.date = inDate;
        }
    }
}
