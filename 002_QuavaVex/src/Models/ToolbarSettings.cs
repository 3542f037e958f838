/*
 * Lazily created singleton that holds toolbar appearance and behaviour preferences as bindable
 * properties over DatabasePref storage. Brushes are stored as XAML text written by XamlWriter and
 * parsed back by XamlReader. An empty, unparsable or non-brush value falls back to the matching
 * ToolbarTheme.Default brush. Enum-valued settings are stored as their names and read back with a
 * fixed default when parsing fails. The theme list is read once from the application's
 * ToolbarThemes resource, and SetToRandomThemeAsync picks from it. Changes to the auto-refresh
 * option and icon visibility are also published through GlobalEventHandler.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Models.Themes;
using QuavaVex.Util;
using NLog;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace QuavaVex.Models
{
    public class ToolbarSettings : BindableBase
    {
        /// <summary>
        /// Keys of _toolbarPrefs. Each pref is registered under one of them in the constructor.
        /// </summary>
        private enum Category
        {
            Color,
            Qap,
            General
        }

        private DatabasePref<string> urlBarBackgroundColorPref;
        private DatabasePref<string> textColorPref;
        private DatabasePref<string> backgroundColorPref;
        private DatabasePref<string> themeAutoRefreshOption;
        private DatabasePref<bool> qapEnabledPref;
        private DatabasePref<string> qapSpeedPref;
        private DatabasePref<string> toolbarIconVisibility;

        /// <summary>
        /// Created on the first read of Instance, without locking.
        /// </summary>
        private static ToolbarSettings _instance;
        private Logger logger = LogManager.GetLogger(nameof(ToolbarSettings));

        /// <summary>
        /// Each category list is filled by the DatabasePref constructors it is passed to.
        /// </summary>
        private readonly Dictionary<Category, List<ResetablePref>> _toolbarPrefs = new Dictionary<Category, List<ResetablePref>>()
        {
            { Category.Color, new List<ResetablePref>() },
            { Category.Qap, new List<ResetablePref>() },
            { Category.General, new List<ResetablePref>() }
        };

        private ToolbarSettings()
        {
            backgroundColorPref = new DatabasePref<string>("ToolbarPref.BackgroundColor", "", _toolbarPrefs[Category.Color]);
            textColorPref = new DatabasePref<string>("ToolbarPref.TextColor", "", _toolbarPrefs[Category.Color]);
            urlBarBackgroundColorPref = new DatabasePref<string>("ToolbarPref.UrlbarBackgroundColor", "", _toolbarPrefs[Category.Color]);
            // Stored under the RandomBackgroundColor key, with the default being the text of
            // ToolbarThemeRandomization.Never.
            themeAutoRefreshOption = new DatabasePref<string>("ToolbarPref.RandomBackgroundColor", ToolbarThemeRandomization.Never.ToString(), _toolbarPrefs[Category.Color]);
            // Null when there is no running application, or when the resource is missing or not a
            // ToolbarTheme sequence; the list then holds only the default theme. Copying into a
            // list fixes the set of themes at construction.
            var availableThemes = Application.Current?.Resources["ToolbarThemes"] as IEnumerable<ToolbarTheme>;
            var themeList = new List<ToolbarTheme>();
            if (availableThemes != null)
            {
                foreach (var theme in availableThemes)
                {
                    themeList.Add(theme);
                }
            }
            else
            {
                themeList.Add(ToolbarTheme.Default);
            }
            AvailableThemes = themeList;
            qapEnabledPref = new DatabasePref<bool>("ToolbarPref.QapEnabled", true, _toolbarPrefs[Category.Qap]);
            qapSpeedPref = new DatabasePref<string>("ToolbarPref.QapSpeed", QapSpeed.Normal.ToString(), _toolbarPrefs[Category.Qap]);
            toolbarIconVisibility = new DatabasePref<string>("ToolbarPref.IconVisibility", ToolbarIconVisibility.ShowTextWhenAWindowIsMaximized.ToString(), _toolbarPrefs[Category.General]);
        }

        /// <summary>
        /// Goes through the setters, so each default brush is stored as XAML and notified.
        /// </summary>
        public void ResetTheme()
        {
            Background = ToolbarTheme.Default.Background;
            TextColor = ToolbarTheme.Default.TextColor;
            UrlBarBackground = ToolbarTheme.Default.UrlBarBackground;
        }

        public static ToolbarSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ToolbarSettings();
                }

                return _instance;
            }
        }

        public Brush Background
        {
            get
            {
                Brush brushSetting = null;
                try
                {
                    string temp = backgroundColorPref.Get();
                    if (!string.IsNullOrWhiteSpace(temp))
                    {
                        // A parse result that is not a Brush gives null through as, and the getter
                        // returns the default. Parse exceptions are logged and also give the
                        // default.
                        brushSetting = XamlReader.Parse(temp) as Brush; 
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Toolbar Background Get Failed");
                }
                return brushSetting ?? ToolbarTheme.Default.Background;
            }

            set
            {
                // A null brush leaves the stored value unchanged but still raises a change
                // notification.
                if (value != null)
                {
                    try
                    {
                        // A brush that XamlWriter cannot save is logged, and the previous stored
                        // text is kept.
                        string temp = XamlWriter.Save(value);
                        backgroundColorPref.Set(temp);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Toolbar Background Set Failed");
                    }
                }
                OnPropertyChanged(() => Background);
            }
        }

        public Brush UrlBarBackground
        {
            get
            {
                Brush brushSetting = null;
                try
                {
                    string temp = urlBarBackgroundColorPref.Get();
                    if (!string.IsNullOrWhiteSpace(temp))
                    {
                        brushSetting = XamlReader.Parse(temp) as Brush;
                    }                     
                }
                catch (Exception e)
                {
                    logger.Error(e, "Url bar Background Get Failed");
                }
                return brushSetting ?? ToolbarTheme.Default.UrlBarBackground;
            }

            set
            {
                if (value != null)
                {
                    try
                    {
                        string temp = XamlWriter.Save(value);
                        urlBarBackgroundColorPref.Set(temp);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Url bar Background Set Failed");
                    }
                }
                OnPropertyChanged(() => UrlBarBackground);
            }
        }

        public ToolbarTheme CurrentTheme
        {
            get
            {
                // Builds a new object on every read from the three brush getters, so unset brushes
                // show up as their defaults.
                return new ToolbarTheme(Background, TextColor, UrlBarBackground);
            }
            private set
            {
                // A null theme is ignored, and a theme missing a brush gets the default brush for
                // that part.
                if (value != null)
                {
                    Background = value.Background ?? ToolbarTheme.Default.Background;
                    TextColor = value.TextColor ?? ToolbarTheme.Default.TextColor;
                    UrlBarBackground = value.UrlBarBackground ?? ToolbarTheme.Default.UrlBarBackground;
                }
            }
        }

        /// <summary>
        /// Seeds from the low bits of the tick count and draws up to 5 times, redrawing while the
        /// pick is equivalent to the current theme. Trace: retryCount goes 0 to 1 on the first
        /// check with no delay. Draws 2 to 5 each wait 200 ms, and the sixth check stops at 5 &lt;
        /// 5. If every draw matches the current theme, the last one is applied anyway.
        /// AvailableThemes must not be empty, since ElementAt on an empty list throws.
        /// </summary>
        public async Task<ToolbarTheme> SetToRandomThemeAsync()
        {
            Random rnd = new Random((int)DateTime.UtcNow.Ticks);
            var max = AvailableThemes.Count();
            ToolbarTheme result = null;
            int retryCount = 0;
            while ((null == result || ToolbarTheme.Equivalent(CurrentTheme, result)) && retryCount++ < 5)
            {
                if (retryCount > 1)
                {
                    await Task.Delay(200);
                }
                result = AvailableThemes.ElementAt(rnd.Next(max));
            }
            // The loop always draws at least once, so the default is used only if the drawn entry
            // itself is null.
            CurrentTheme = result ?? ToolbarTheme.Default;
            return CurrentTheme;
        }

        public Brush TextColor
        {
            get
            {
                Brush brushSetting = null;
                try
                {
                    string temp = textColorPref.Get();
                    if (!string.IsNullOrWhiteSpace(temp))
                    {
                        brushSetting = XamlReader.Parse(temp) as Brush;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Toolbar Text Color Get Failed");
                }
                return brushSetting ?? ToolbarTheme.Default.TextColor;
            }
            set
            {
                if (value != null)
                {
                    try
                    {
                        string temp = XamlWriter.Save(value);
                        textColorPref.Set(temp);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Toolbar Text Color Set Failed");
                    }
                }
                OnPropertyChanged(() => TextColor);
            }
        }


        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        public IEnumerable<ToolbarTheme> AvailableThemes { get; }

        public ToolbarThemeRandomization AutoRefreshThemeOption
        {
            get
            {
                // Missing or unknown stored text gives Never.
                ToolbarThemeRandomization result = ToolbarThemeRandomization.Never;
                try
                {
                    if (!Enum.TryParse(themeAutoRefreshOption.Get(), out result))
                    {
                        result = ToolbarThemeRandomization.Never;
                    }
                }
                catch
                {
                    result = ToolbarThemeRandomization.Never;
                }
                return result;
            }
            set
            {
                // Compares against the parsed current value, so assigning the same option writes
                // nothing, raises no notification and publishes no event.
                if (AutoRefreshThemeOption != value)
                {
                    themeAutoRefreshOption.Set(value.ToString());
                    OnPropertyChanged(() => AutoRefreshThemeOption);
                    // Published after storing, so subscribers reading AutoRefreshThemeOption see
                    // the new value.
                    GlobalEventHandler.Instance.GetEvent<ToolbarThemeRefreshSettingChanged>().Publish(value);
                }
            }
        }

        public bool QapEnabled
        {
            get
            {
                return qapEnabledPref.Get();
            }
            set
            {
                // Unchanged values are not written or notified.
                if (QapEnabled != value)
                {
                    qapEnabledPref.Set(value);
                    OnPropertyChanged(() => QapEnabled);
                }
            }
        }

        public QapSpeed QapSpeed
        {
            get
            {
                QapSpeed result = QapSpeed.Normal;
                try
                {
                    // Missing or unknown stored text gives Normal.
                    if (!Enum.TryParse(qapSpeedPref.Get(), out result))
                    {
                        result = QapSpeed.Normal;
                    }
                }
                catch
                {
                    result = QapSpeed.Normal;
                }
                return result;
            }
            set
            {
                if (QapSpeed != value)
                {
                    qapSpeedPref.Set(value.ToString());
                    OnPropertyChanged(() => QapSpeed);
                }
            }
        }

        public ToolbarIconVisibility IconVisibility
        {
            get
            {
                ToolbarIconVisibility result = ToolbarIconVisibility.ShowTextWhenAWindowIsMaximized;
                try
                {
                    // Missing or unknown stored text gives ShowTextWhenAWindowIsMaximized, the
                    // same as the stored default.
                    if (!Enum.TryParse(toolbarIconVisibility.Get(), out result))
                    {
                        result = ToolbarIconVisibility.ShowTextWhenAWindowIsMaximized;
                    }
                }
                catch
                {
                    result = ToolbarIconVisibility.ShowTextWhenAWindowIsMaximized;
                }
                return result;
            }
            set
            {
                // Only a real change is stored, notified and then published as
                // ToolbarIconVisibilityChanged.
                if (IconVisibility != value)
                {
                    toolbarIconVisibility.Set(value.ToString());
                    OnPropertyChanged(() => IconVisibility);
                    GlobalEventHandler.Instance.GetEvent<ToolbarIconVisibilityChanged>().Publish(value);
                }
            }
        }
    }
}
