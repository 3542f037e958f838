// Test window that the testing.sampleyahoo preference opens instead of the sign-on window; it shows the given page.
namespace QuavaVex.Views
{
    public class YahooLoginTest : BrowserPopup
    {
    }
}
