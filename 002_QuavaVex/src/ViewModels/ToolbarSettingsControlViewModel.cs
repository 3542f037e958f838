/*
 * Binds the toolbar settings view to the shared ToolbarSettings singleton. Each property reads and
 * writes that singleton directly and raises a change notification only when the value differs.
 * Button clicks forward their string parameter to CommandHandler, and the reset command asks
 * ToolbarHandler to reset the carousel.
 */
using QuavaVex.Enums;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class ToolbarSettingsControlViewModel : BindableBase
    {
        private static Logger _logger = LogManager.GetLogger("ToolbarSettingsControlViewModel");
        public ToolbarSettingsControlViewModel()
        {
            this.OnButtonCommand = new DelegateCommand<string>((string commandParam) =>
            {
                CommandHandler.Instance.HandleCommand(commandParam, null);
            });
            this.OnButtonResetCommand = new DelegateCommand(OnButtonReset);
        }

        public ICommand OnButtonCommand { get; private set; }
        public ICommand OnButtonResetCommand { get; private set; }

        /// <summary>
        /// How the menu icon is shown on the carousel.
        /// </summary>
        public ToolbarIconVisibility ToolbarIconVisibility
        {
            get
            {
                return ToolbarSettings.Instance.IconVisibility;
            }
            set
            {
                if (ToolbarSettings.Instance.IconVisibility != value)
                {
                    ToolbarSettings.Instance.IconVisibility = value;
                    OnPropertyChanged(() => ToolbarIconVisibility);
                }
            }
        }

        private void OnButtonReset()
        {
            // Logged at error level, so the reset appears wherever error-level messages are
            // recorded.
            _logger.Error("User Resetting carousel.");
            // ResetCarousel is passed true; what that flag selects is decided in ToolbarHandler.
            ToolbarHandler.Instance.ResetCarousel(true);
        }

        public bool IsQapEnabled
        {
            get { return ToolbarSettings.Instance.QapEnabled; }
            set
            {
                if (ToolbarSettings.Instance.QapEnabled != value)
                {
                    ToolbarSettings.Instance.QapEnabled = value;
                    OnPropertyChanged(() => IsQapEnabled);
                }
            }
        }

        public QapSpeed QapSpeed
        {
            get { return ToolbarSettings.Instance.QapSpeed; }
            set
            {
                if (ToolbarSettings.Instance.QapSpeed != value)
                {
                    ToolbarSettings.Instance.QapSpeed = value;
                    OnPropertyChanged(() => QapSpeed);
                }
            }
        }
    }
}
