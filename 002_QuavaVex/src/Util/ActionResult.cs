/*
 * Pairs a success flag with a message about an operation's outcome.
 */
namespace QuavaVex.Util
{
    public class ActionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
