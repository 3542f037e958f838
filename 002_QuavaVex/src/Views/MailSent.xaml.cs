/*
 * Sent-mail window whose width depends on whether the sent ad is shown, using two widths read from
 * resource strings. When it becomes the active child it grows so the display grid is at least 250
 * high. It forwards every activation change to its view model, which counts as active only when
 * both the app and this child are active.
 */
using System.Collections.Generic;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MailSent.xaml
    /// </summary>
    public partial class MailSent : WindowWithAds, IView
    {
		public MailSent()
		{
			this.InitializeComponent();

            ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // int.Parse throws if either resource is not a whole number.
            var sizeWithAd = int.Parse(Properties.Resources.MailSentWidthWithAd);
            var sizeNoAd = int.Parse(Properties.Resources.MailSentWidthNoAd);
            this.Width = MailSettings.Instance.ShowSentAd
                    ? sizeWithAd : sizeNoAd;
		}

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        MailSentViewModel Model
        {
            get
            {
                return this.DataContext as MailSentViewModel;
            }
        }

        public override void OnActiveChildChanged(bool isActive)
        {
            if (isActive)
            {
                var minHeight = 250;
                // A grid 200 high gives a margin of 50, so the window grows by 50; a grid already
                // 250 or taller leaves the height alone.
                var margin = minHeight - DisplayGrid.ActualHeight;
                if (0 < margin)
                {
                    this.Height = this.ActualHeight + margin;
                }
            }
            Model.OnActivatedChanged(isActive);
        }

        public override void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
           Model.OnActivatedChanged(isAppActive && isChildActive);
        }

        public override IEnumerable<BrowserControl> AdHosts { get { yield return Ad; } }
    }
}
