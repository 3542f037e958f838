/*
 * Backs a toolbar theme picker by reading and writing the shared ToolbarSettings instance. On
 * construction it selects the stored current theme, then creates the reset command. Setting
 * SelectedTheme copies its three colours into the settings and publishes ToolbarThemeChanged.
 * RandomizationSetting starts from the stored auto-refresh option and writes any change back.
 * Reset restores the settings' theme, selects it again and sets randomization to Never.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.Models.Themes;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace QuavaVex.ViewModels.Themes
{
    public class ToolbarColorPickerViewModel : BindableBase
    {
        // Backing fields.
        private ToolbarTheme _selectedTheme;

        /// <summary>
        /// Read once when the object is created. Afterwards only this class's setter changes it, so
        /// changes made to the setting elsewhere do not show here.
        /// </summary>
        private ToolbarThemeRandomization _randomizationSetting = Models.ToolbarSettings.Instance.AutoRefreshThemeOption;

        public ToolbarColorPickerViewModel()
        {
            SelectCurrentTheme();
            ResetCommand = new DelegateCommand(Reset);
        }

        private void SelectCurrentTheme()
        {
            // Matching uses ToolbarTheme.Equivalent rather than reference identity, so the
            // selected object is the instance from AvailableThemes whenever one is equivalent. If
            // none is, the current theme object itself is used.
            var theme = Models.ToolbarSettings.Instance.AvailableThemes.FirstOrDefault(t => ToolbarTheme.Equivalent(t, Models.ToolbarSettings.Instance.CurrentTheme));

            SelectedTheme = theme ?? Models.ToolbarSettings.Instance.CurrentTheme;
        }

        private void Reset()
        {
            // ResetTheme must run first so that SelectCurrentTheme reads the restored current
            // theme.
            Models.ToolbarSettings.Instance.ResetTheme();
            SelectCurrentTheme();

            RandomizationSetting = ToolbarThemeRandomization.Never;
        }

        public IEnumerable<ToolbarTheme> AvailableThemes
        {
            get { return Models.ToolbarSettings.Instance.AvailableThemes; }
        }

        public ToolbarThemeRandomization RandomizationSetting
        {
            get 
            {
                return _randomizationSetting; 
            }
            set
            {
                if (SetProperty(ref _randomizationSetting, value))
                {
                    Models.ToolbarSettings.Instance.AutoRefreshThemeOption = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the currently selected theme.
        /// </summary>
        public ToolbarTheme SelectedTheme
        {
            get
            {
                return _selectedTheme;
            }

            set
            {
                // Null is replaced with ToolbarTheme.Default, so the colour reads below use the
                // default theme instead of null.
                if (value == null)
                {
                    value = ToolbarTheme.Default;
                }

                // Settings are written and the event is published only when SetProperty reports a
                // change. Assigning an equal theme again does nothing further.
                if (SetProperty(ref _selectedTheme, value))
                {
                    // Update the toolbar settings.
                    Models.ToolbarSettings.Instance.Background = value.Background;
                    Models.ToolbarSettings.Instance.TextColor = value.TextColor;
                    Models.ToolbarSettings.Instance.UrlBarBackground = value.UrlBarBackground;

                    // Notify subscribers that the theme has changed.
                    GlobalEventHandler.Instance.GetEvent<ToolbarThemeChanged>().Publish(value);
                }
            }
        }

        /// <summary>
        /// Gets the command which resets the theme.
        /// </summary>
        public ICommand ResetCommand { get; private set; }
    }
}
