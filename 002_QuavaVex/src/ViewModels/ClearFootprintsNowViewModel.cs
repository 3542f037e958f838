/*
 * Runs the footprint-clearing choices held in the shared LANRAVEXBrowserSettings. Each enabled
 * flag triggers its own step: a history-clearing command, cookie deletion through CefHandler, or
 * clearing the download list. The view is then closed through CloseAction, which the owner must
 * assign for closing to take effect.
 */
namespace QuavaVex.ViewModels
{
    using System;
    using System.Windows.Input;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Mvvm;
    using QuavaVex.Models;
    using GongSolutions.Wpf.DragDrop;
    using QuavaVex.Util;

    internal class ClearFootprintsNowViewModel : BindableBase
    {
        public ClearFootprintsNowViewModel()
        {
            ClearFootprintsCommand = new DelegateCommand(OnClearFootprints);
            Settings = LANRAVEXBrowserSettings.Instance;
        }

        public LANRAVEXBrowserSettings Settings { get; private set; }

        public Action CloseAction { get; set; }

        public ICommand ClearFootprintsCommand { get; set; }

        private void OnClearFootprints()
        {
            if (Settings.ClearBrowsingHistory)
            {
                CommandHandler.Instance.HandleCommand("clearHistory");
            }

            if (Settings.ClearCookies)
            {
                CefHandler.Instance.DeleteCookies(true);
            }

            if (Settings.ClearDownloadHistory)
            {
                DownloadModel.Instance.ClearAll();
            }

            // The view closes whether or not any flag was set; a null CloseAction is skipped and
            // the view stays open.
            CloseView();
        } // OnClearFootprints

        private void CloseView()
        {
            if (CloseAction != null)
            {
                CloseAction();
            }
        } // CloseView
    } // ClearFootprintsNowViewModel
} // namespace QuavaVex.ViewModels
