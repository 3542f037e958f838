/*
 * Holds the three brushes of a toolbar theme: background, text and URL-bar background. A shared
 * Default theme is built on first use from the application's resources, and any brush that is
 * missing gets a built-in gradient or solid colour. WipeDefault clears that cached theme, so the
 * next read of Default builds it again. The brush constructor fills missing text and URL-bar
 * brushes from Default. Equivalent compares two themes brush by brush.
 */
using QuavaVex.ExtensionMethods;
using System.Windows;
using System.Windows.Media;

namespace QuavaVex.Models.Themes
{
    public class ToolbarTheme
    {
        private static ToolbarTheme defaultTheme;

        /// <summary>
        /// Only the cache is cleared, and objects that already copied brushes from Default keep the
        /// old ones.
        /// </summary>
        public static void WipeDefault()
        {
            defaultTheme = null;
        }

        public ToolbarTheme()
        {
        }

        /// <summary>
        /// The background is kept as given, even when null. Only TextColor and UrlBarBackground
        /// fall back, and that fallback reads Default and builds it if needed.
        /// </summary>
        public ToolbarTheme(Brush background, Brush textColor = null, Brush urlBarBrush = null)
        {
            Background = background;
            TextColor = textColor ?? Default.TextColor;
            UrlBarBackground = urlBarBrush ?? Default.UrlBarBackground;
        }

        public static ToolbarTheme Default
        {
            get
            {
                if (defaultTheme == null)
                {
                    defaultTheme = new ToolbarTheme();
                    // With no current Application, or a missing or non-brush resource, the value
                    // is null and the matching fallback below is used.
                    defaultTheme.Background = Application.Current?.Resources["DefaultToolbarBackground"] as Brush;
                    defaultTheme.TextColor = Application.Current?.Resources["DefaultToolbarTextColor"] as Brush;
                    defaultTheme.UrlBarBackground = Application.Current?.Resources["DefaultUrlBarBackground"] as Brush;
                    // The fallback background is a vertical gradient that starts white at the top,
                    // with its second stop at 88 percent of the height.
                    if (defaultTheme.Background==null) defaultTheme.Background = new LinearGradientBrush
                    {
                        StartPoint = new Point(0.5, 0),
                        EndPoint = new Point(0.5, 1.0),
                        MappingMode = BrushMappingMode.RelativeToBoundingBox,
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop(Colors.White, 0.0),
                            new GradientStop((Color)ColorConverter.ConvertFromString("#FFA1C8E1"),0.88)
                        },
                    };
                    if (defaultTheme.TextColor == null) defaultTheme.TextColor = new SolidColorBrush { Color = (Color)ColorConverter.ConvertFromString("#FF053b79") };
                    if (defaultTheme.UrlBarBackground == null) defaultTheme.UrlBarBackground = new LinearGradientBrush
                    {
                        StartPoint = new Point(0.5, 0),
                        EndPoint = new Point(0.5, 1.0),
                        MappingMode = BrushMappingMode.RelativeToBoundingBox,
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop((Color)ColorConverter.ConvertFromString("#FF6DA0C5"), 0.0),
                            new GradientStop((Color)ColorConverter.ConvertFromString("#FFABC7DA"), 1.0),
                        },
                    };
                }
                return defaultTheme;
            }
        }

        public Brush Background { get; set; }

        public Brush TextColor { get; set; }

        public Brush UrlBarBackground { get; set; }

        /// <summary>
        /// Returns false when either theme is null, including when both are null. Otherwise each
        /// pair of brushes must pass the Equivalent extension.
        /// </summary>
        public static bool Equivalent(ToolbarTheme themeA, ToolbarTheme themeB)
        {
            return themeA != null
                && themeB != null
                && themeA.Background.Equivalent(themeB.Background)
                && themeA.TextColor.Equivalent(themeB.TextColor)
                && themeA.UrlBarBackground.Equivalent(themeB.UrlBarBackground);
        }
    }
}
