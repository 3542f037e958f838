/*
 * Exposes the active account's ad-free subscription state to a settings view as two flags, and
 * offers a command that hands the learn-more URL resource to the shared command handler.
 */
using QuavaVex.Models;
using QuavaVex.Models.LanravexPopups;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Input;
using QuavaVex.Properties;
using QuavaVex.Util;

namespace QuavaVex.ViewModels
{
    public class AdFreeSettingsControlViewModel : BindableBase
    {
        public AdFreeSettingsControlViewModel()
        {
            LaunchLearnMoreLinkCommand = new DelegateCommand(LaunchLearnMoreLink);
        }

        private void LaunchLearnMoreLink()
        {
            CommandHandler.Instance.HandleCommand(Resources.AdFreeSettingLearnMoreUrl, null);
        }

        /// <summary>
        /// Read from UserAccount.Active on every access, so Eligible and Activated always reflect
        /// the current account; this class raises no change notification for them.
        /// </summary>
        public AdFreeSubscription AdFreeSubscription => UserAccount.Active.AdFreeSubscription;

        public bool Eligible => AdFreeSubscription == AdFreeSubscription.Eligible;

        public bool Activated => AdFreeSubscription == AdFreeSubscription.Activated;

        public ICommand LaunchLearnMoreLinkCommand { get; private set; }
    }
}
