/*
 * Backs the premium security settings view by exposing the shared PremiumSecuritySettings and
 * EntryProtectManager singletons for binding, along with three commands. Button clicks forward
 * their string parameter to CommandHandler. The install and uninstall commands call
 * EntryProtectManager directly and bypass the handler.
 */
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class PremiumSecuritySettingsControlViewModel : BindableBase
    {
        public PremiumSecuritySettingsControlViewModel()
        {
            Settings = PremiumSecuritySettings.Instance;
            Manager = EntryProtectManager.Instance;
            this.OnButtonCommand = new DelegateCommand<string>((string commandParam) => 
            {
                CommandHandler.Instance.HandleCommand(commandParam, null); });
            this.OnUninstallCommand = new DelegateCommand(()=> {
                    // Uninstall is called with true and the install command passes false. What
                    // each flag selects is decided inside EntryProtectManager.
                    EntryProtectManager.Instance.Uninstall(true); } );
            this.OnInstallCommand = new DelegateCommand(() => {
                    EntryProtectManager.Instance.EnsureEntryProtectIsInstalled(false); });
        }
        public PremiumSecuritySettings Settings { get; private set; }
        public EntryProtectManager Manager { get; private set; }
        public ICommand OnButtonCommand { get; private set; }
        public ICommand OnUninstallCommand { get; private set; }
        public ICommand OnInstallCommand { get; private set; }
    }
}
