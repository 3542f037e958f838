/*
 * Wraps one embedded browser in a window and exposes it to the rest of the program through the
 * container, printing, zoom and find interfaces, each forwarding to browserControl. Page addresses
 * reach the view model by setting its HandleUrl property through reflection, so any DataContext
 * type with that property works. When no saved position exists, the opening size falls back to a
 * one-by-one default with a capped width.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Controls;
using QuavaVex.Controls.BrowserControlSupport;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using WinInterop = System.Windows.Interop;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for WelcomeWindow.xaml
    /// </summary>
    public partial class Welcome : WindowWithPosition, IBrowserControlContainer, IDevTools, ICloseHandler, IBrowserNavigator, Microsoft.Practices.Prism.Mvvm.IView, ICanPrint, IZoomHandler, IFindInterface
    {
        public Welcome()
        {
            InitializeComponent();
            Closed += (sender, e) => (DataContext as ViewModels.WelcomeViewModel)?.WindowClosing.Execute(null);
            browserControl.Focus();
        }

        public override bool LoadWindowPosition()
        {
            WindowPosition _defaultWelcomeOpeningPosition = new WindowPosition()
            {
                width = 1,
                height = 1,
            };
            
            // if we have remembered position, use it. otherwise, limit the opening width
            bool loaded = LoadWindowPosition(_defaultWelcomeOpeningPosition);
            if (!loaded)
            {
                // The base LoadWindowPosition has just set _openingPosition to the default, so it
                // is not null here. The cap applies only to a window without a saved position.
                _openingPosition.maxOpenWidth = 1028;
            }

            return loaded;
        }

        public void SetUrl(string url)
        {
            if (this.DataContext != null)
            {
                // Looked up by name at run time, so a DataContext without a public HandleUrl
                // property is skipped silently. One whose HandleUrl can't take a string makes
                // SetValue throw.
                PropertyInfo target = this.DataContext.GetType().GetProperty("HandleUrl");
                
                if (null != target)
                {
                    target.SetValue(this.DataContext, url);
                }
            }
        }

        public bool OnContentRequestsClose(string targetName)
        {
            return false;
        }

        public BrowserControl GetBrowserControl(int index)
        {
            return GetBrowserControl();
        }

        public void ShowDevTools()
        {
            browserControl.OpenDevTools();
        }

        public BrowserControl GetBrowserControl()
        {
            return browserControl;
        }

        public int NavigateTo(bool newTab, string inUrl, string target = null,
            CommandData.activateEnum activateTab = CommandData.activateEnum.Default)
        {
            // Only brings this window forward through WindowManager, and always returns -1
            // whatever the arguments.
            WindowManager.Instance.ActivateWindow(this);
            return -1;
        }

        public bool OnWindowClosing(bool force)
        {
            browserControl.RequestClose(force);
            return true;
        }

        #region Print Interface

        public void PrintWindow()
        {
            var frame = browserControl.GetMainFrame();
            if (frame != null)
            {
                // Runs the page's own print dialog from script. The returned task is not awaited,
                // so the call returns before printing finishes.
                frame.EvaluateScriptAsync("window.print();");
            }
        }

        public void PrintPreview()
        {
            // Both the control and its underlying browser must exist; otherwise no preview command
            // is sent.
            if (browserControl != null && browserControl.GetBrowser() != null)
            {
                CommandHandler.Instance.HandleCommand(new PrintPreviewCommand(new PrintPreviewParameters()
                {
                    BrowserHost = browserControl.Browser,
                    Type = PrintPreviewParameters.ContentType.Browser,
                    Title = browserControl.Title
                }));
            }
        }

        /// <summary>
        /// Always true, even though PrintPreview may send nothing when the browser isn't ready.
        /// </summary>
        public bool CanPreviewPrint
        {
            get { return true; }
        }
        #endregion

        #region Zoom
        public int GetZoom()
        {
            return browserControl.GetCurrentZoomPercentage();
        }
        public void ZoomIn()
        {
            browserControl.ZoomIn();
        }

        public void ZoomOut()
        {
            browserControl.ZoomOut();
        }

        public void SetZoom(int zoomPercent)
        {
            browserControl.SetZoomPercentage(zoomPercent);
        }

        public void ResetZoom()
        {
            browserControl.ResetZoom();
        }
        #endregion


        #region Find

        public void StartFind()
        {
            browserControl.StartFindAction();
        }

        public void FindNext()
        {
            browserControl.FindNextAction();
        }

        public void FindPrevious()
        {
            browserControl.FindPreviousAction();
        }

        public void CancelFind()
        {
            browserControl.StopFindAction();
        }
        #endregion
    }
}
