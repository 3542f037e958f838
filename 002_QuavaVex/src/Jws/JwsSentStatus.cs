/*
 * Pairs a status code string with an integer count.
 */
namespace QuavaVex.Jws
{
    public class JwsSentStatus
    {
        public string code { get; set; }
        public int count { get; set; }
    }
}
