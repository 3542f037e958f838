/*
 * Drives the confirmation screen shown after mail is sent, centred on a rotating advertisement.
 * The constructor picks the ad URL and refresh interval, possibly from an A/B test, and tags the
 * URL with a business metric. It then starts an AdRefresher whose RefreshAd event assigns a fresh
 * cache-busted URL to the bound SentAdUrl. Window activation is forwarded to the refresher, and
 * Dispose releases it, after which activation changes are ignored.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using AdRefresher = QuavaVex.Models.AdRefresher;
using QuavaVex.Properties;

namespace QuavaVex.ViewModels
{
    public class MailSentViewModel : BindableBase, IDisposable
    {
        private bool disposed = false;
        private string _adUrlBase = String.Empty;
        private string _sentAdUrl;
        private AdRefresher _adRefresher;

        public MailSentViewModel()
        {
            Settings = MailSettings.Instance;
            this.GeneralCommand = new DelegateCommand<string>((param) => { CommandHandler.Instance.HandleCommand(param, null); });

            string adUrl = new AdUrlBuilder(Resources.AD_SentMail_Params).ToString();
            var refreshInterval = AdRefresher.DefaultMinMsecsForAutoRefresh; //default is 30 seconds
            // The A/B test applies only when an alternate ad parameter set exists; otherwise the
            // default interval and primary URL are used.
            if (!string.IsNullOrWhiteSpace(Resources.AD_SentMail_Params_Alt))
            {
                refreshInterval = int.Parse(AbTest.Get20SecondAdAbTest().GetValue());
                // The alternate URL is used only while the test has not expired and the chosen
                // interval differs from the test's default primary value; int.Parse throws if the
                // test value is not an integer.
                if (DateTime.UtcNow <= AbTest.Get20SecondAdAbTest().Expiration && refreshInterval.ToString() != AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)
                {
                    adUrl = new AdUrlBuilder(Resources.AD_SentMail_Params_Alt).ToString();
                }
                Metrics.Instance.TrackEvent("MailSentAdRefreshTime", new Dictionary<string, string>
                {
                    {"c_str1", refreshInterval.ToString()}
                });
            }

            _adUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(adUrl, BusinessMetricType.Mail);
            // The initial URL gets a cache buster too; each refresh reapplies one to the untouched
            // base, so busters do not accumulate.
            this._sentAdUrl = _adUrlBase.ApplyCacheBuster();
            this._adRefresher = new AdRefresher("sentMailAd", refreshInterval);
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;

            BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, "Sent Mail Confirmation{0}", "cmps_cnfrm", "", "", PageType.Utility, PreviewPane.None);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // Protected implementation of Dispose pattern.
        protected void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (_adRefresher != null)
                    _adRefresher.Dispose();

                _adRefresher = null;
            }

            disposed = true;
        }

        public MailSettings Settings { get; private set; }

        public string SentAdUrl
        {
            get { return _sentAdUrl; }
            set { SetProperty<string>(ref _sentAdUrl, value);  }
        }

        public ICommand GeneralCommand { get; private set; }

        public void OnActivatedChanged(bool activated)
        {
            if (_adRefresher != null)
                _adRefresher.FocusTrigger(activated);
        }

        private void _adRefresher_RefreshAd(object sender, string e)
        {
            // When ShowSentAd is off, refreshes leave the current URL in place.
            if (this.Settings.ShowSentAd)
            {
                this.SentAdUrl = _adUrlBase.ApplyCacheBuster();
            }
        }
    }
}
