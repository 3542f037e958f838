// The search windoid: a browser popup of the fixed size that the WindoidWidth/WindoidHeight resources give.
using System.Globalization;
using System.Windows;

namespace QuavaVex.Views
{
    public class FixedBrowserDisplay : BrowserPopup
    {
        public FixedBrowserDisplay()
        {
            ResizeMode = ResizeMode.NoResize;
            if (double.TryParse(Properties.Resources.WindoidWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out double width))
            {
                Width = width;
            }
            if (double.TryParse(Properties.Resources.WindoidHeight, NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
            {
                Height = height;
            }
        }
    }
}
