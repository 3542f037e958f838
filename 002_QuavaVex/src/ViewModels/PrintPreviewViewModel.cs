/*
 * Renders a print preview by having Chromium print a source page to a temporary PDF and then
 * showing that PDF in a preview browser. SetContext stores the parameters and calls
 * GenerataPreview, which picks the source by content type; changing paper size, orientation,
 * margins or the header/footer flag reruns it. For HTML content the markup is first loaded into
 * the preview host, and a one-shot FrameLoadEnd handler renders it once loading finishes. For
 * browser content the existing page is rendered at once. Print then asks the preview page itself
 * to print.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using CefSharp;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace QuavaVex.ViewModels
{
    public class PrintPreviewViewModel : BindableBase, IObjectContextContainer
    {
        /// <summary>
        /// PaperSize reports width and height in hundredths of an inch, while Chromium PDF settings
        /// take microns; one hundredth of an inch is 254 microns, so Letter's 850 becomes 215900
        /// microns (215.9 mm).
        /// </summary>
        public const int HUNDREDTHS_INCH_TO_MICRONS = 254;

        static Logger logger = LogManager.GetLogger("PrintPreviewVM");
        /// <summary>
        /// Shared by all instances and exposed through PaperSizes.
        /// </summary>
        static IEnumerable<PaperSize> paperSizes = null;

        PageOrientation orientation;
        bool shoHheadersAndFooters = true;
        PrintMarginSize marginSize;
        PaperSize paperSize;

        public PrintPreviewViewModel()
        {
            // The instance field is still null at this point, so the shared list is rebuilt from a
            // fresh PrinterSettings each time a view model is constructed.
            if (paperSize == null)
            {
                var printerSettings = new PrinterSettings();
                paperSizes = printerSettings.PaperSizes.Cast<PaperSize>();
            }

            // Builds a PrinterSettings for each installed printer name and keeps the one flagged
            // as default, if any.
            var defaultPrinter =
                PrinterSettings.InstalledPrinters.Cast<string>().Select(
                    printerName => new PrinterSettings() { PrinterName = printerName }).FirstOrDefault(
                        ps => ps.IsDefaultPrinter);
            if (defaultPrinter != null)
            {
                // Matches by dimensions rather than by name. Setting the property here already
                // calls GenerataPreview, which has no parameters yet and so only clears the title
                // and footer.
                PaperSize = paperSizes.FirstOrDefault(
                    ps => ps.Height == defaultPrinter.DefaultPageSettings.PaperSize.Height &&
                          ps.Width == defaultPrinter.DefaultPageSettings.PaperSize.Width);
            }

            // Falls back to Letter when there is no default printer or none of its sizes matched.
            // This can still leave the size null, and LoadPreviewDocument then leaves the page
            // size to Chromium.
            if (PaperSize == null)
            {
                PaperSize = paperSizes.FirstOrDefault(p => p.PaperName == "Letter");
            }

            PrintCommand = new DelegateCommand(Print);
        }

        public ICommand PrintCommand { get; private set; }

        public IEnumerable<PaperSize> PaperSizes
        {
            get { return paperSizes; }
        }

        public PaperSize PaperSize
        {
            get
            {
                return paperSize;
            }
            set
            {
                if (SetProperty(ref paperSize, value))
                {
                    GenerataPreview();
                }
            }
        }

        public BrowserControl PreviewHost { get; set; }

        public PageOrientation Orientation
        {
            get
            {
                return orientation;
            }
            set
            {
                if (SetProperty(ref orientation, value))
                {
                    GenerataPreview();
                }
            }
        }

        public PrintMarginSize MarginSize
        {
            get
            {
                return marginSize;
            }
            set
            {
                if (SetProperty(ref marginSize, value))
                {
                    GenerataPreview();
                }
            }
        }

        public bool ShowHeadersAndFooters
        {
            get
            {
                return shoHheadersAndFooters;
            }
            set
            {
                if (SetProperty(ref shoHheadersAndFooters, value))
                {
                    GenerataPreview();
                }
            }
        }

        PrintPreviewParameters PreviewParameter { get; set; }

        string PrintPreviewFooter { get; set; }

        string PrintPreviewTitle { get; set; }

        public bool IgnoreFrameLoadEnd { get; set; }

        void Print()
        {

            // Only logs when the underlying browser has not been created yet; the print call is
            // fire-and-forget and its result is not observed.
            if (PreviewHost.GetBrowser() != null)
            {
                PreviewHost.EvaluateScriptAsync("window.print();");
            }
            else
            {
                logger.Error("Print failed because browser is not ready.");
            }
        }

        /// <summary>
        /// Runs once per subscription: it unsubscribes itself after the first frame load whatever
        /// the status. Only a 200 load that is not flagged as ignorable leads to rendering of the
        /// preview host's own page.
        /// </summary>
        void OnBrowserContentLoaded(object sender, FrameLoadEndEventArgs e)
        {
            if (e.HttpStatusCode == 200)
            {
                if (!IgnoreFrameLoadEnd)
                {
                    LoadPreviewDocument(PreviewHost.Browser);
                }
            }

            PreviewHost.Browser.FrameLoadEnd -= OnBrowserContentLoaded;
        }

        void LoadPreviewDocument(IWebBrowser previewGenerator)
        {
            if (previewGenerator == null)
            {
                return;
            }

            // Posted to the UI dispatcher and not awaited, so callers return before the PDF
            // exists. The lambda reads the current settings when it runs, not when it was queued.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(
                    async () =>
                        {
                            // Fixed file name shared with CleanPreviewFile, so each render
                            // overwrites the previous preview.
                            var filePath = Path.Combine(Path.GetTempPath(), "Preview.pdf");
                            // MarginType is a plain numeric cast, so PrintMarginSize values must
                            // line up in order with CefPdfPrintMarginType.
                            PdfPrintSettings settings = new PdfPrintSettings()
                                {
                                    Landscape = Orientation == PageOrientation.Landscape,
                                    HeaderFooterEnabled = ShowHeadersAndFooters,
                                    HeaderFooterTitle = PrintPreviewTitle,
                                    HeaderFooterUrl = PrintPreviewFooter,
                                    MarginType = (CefPdfPrintMarginType)MarginSize
                                };
                            if (PaperSize != null)
                            {
                                settings.PageWidth = PaperSize.Width * HUNDREDTHS_INCH_TO_MICRONS;
                                settings.PageHeight = PaperSize.Height * HUNDREDTHS_INCH_TO_MICRONS;
                            }
                            await previewGenerator.PrintToPdfAsync(filePath, settings);
                            // On the HTML path the FrameLoadEnd handler has already removed itself
                            // synchronously before this queued work runs, so loading the PDF does
                            // not start another render.
                            PreviewHost.Load("file:///" + filePath);
                        }));
        }

        void GenerataPreview()
        {
            // Reset first so that only the browser-content case ends with the flag set.
            this.IgnoreFrameLoadEnd = false;
            if (PreviewParameter != null)
            {
                PrintPreviewTitle = PreviewParameter.Title;

                switch (PreviewParameter.Type)
                {
                    // Renders the caller's own browser directly; the footer falls back to that
                    // browser's current address when no footer text was given.
                    case PrintPreviewParameters.ContentType.Browser:
                        {
                            var host = PreviewParameter.BrowserHost;
                            if (null != host)
                            {
                                PrintPreviewFooter = string.IsNullOrWhiteSpace(PreviewParameter.Footer) ? host.Address : PreviewParameter.Footer;
                                LoadPreviewDocument(host);
                            }

                            this.IgnoreFrameLoadEnd = true; // Note by workaround inside browser it will be genereate primt html and reload. we have to ignor 1st load.
                            break;
                        }
                    // The markup goes into the preview host with the mail host as its base URL,
                    // and rendering waits for OnBrowserContentLoaded. The footer is read only when
                    // that rendering runs, so setting it after SetHtml is early enough.
                    case PrintPreviewParameters.ContentType.HTML:
                        {
                            if (PreviewParameter.Html != null)
                            {
                                PreviewHost.SetHtml(PreviewParameter.Html.ToString(), "https://" + WebRequestor.Instance.MailHost);
                                PreviewHost.Browser.FrameLoadEnd += OnBrowserContentLoaded;

                                PrintPreviewFooter = PreviewParameter.Footer;
                            }

                            break;
                        }
                    // The file or URL is shown as it is, so paper, orientation, margin and header
                    // settings have no effect on this path.
                    case PrintPreviewParameters.ContentType.PDF:
                        {
                            if (!string.IsNullOrWhiteSpace(PreviewParameter.Pdf))
                            {
                                PreviewHost.Load(PreviewParameter.Pdf);
                            }

                            break;
                        }
                }
            }
            else
            {
                // Without parameters nothing is loaded; only the header and footer texts are
                // cleared.
                PrintPreviewTitle = string.Empty;
                PrintPreviewFooter = string.Empty;
            }
        }

        /// <summary>
        /// Static, so the temp preview can be removed without an instance. Delete failures are
        /// logged and swallowed.
        /// </summary>
        public static void CleanPreviewFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "Preview.pdf");
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    logger.Error(e, "exception while cleaning print preview file.");
                }
            }
        }

        public void SetContext(object context)
        {
            // Any other context type becomes null, which clears the title and footer instead of
            // throwing.
            PreviewParameter = context as PrintPreviewParameters;
            GenerataPreview();
        }
    }
}
