/*
 * Partial folder update: null counts or an empty name mean unchanged.
 */
namespace QuavaVex.Jws
{
    public class JwsMinimalFolder
    {
        public string id { get; set; }
        public string name { get; set; }
        public int? unread { get; set; }
        public int? total { get; set; }
    }
}
