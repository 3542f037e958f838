/*
 * Holds the print settings an address-book print dialog binds to: which contacts to print
 * (Selection) and the layout (Format). Both are raised as change notifications through
 * SetProperty. OK and Cancel receive the window to close as their command parameter. OK and a
 * confirmed options dialog each record a metric holding the current Format; neither path prints
 * anything here.
 */
using QuavaVex.Enums;
using QuavaVex.Models;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Input;
using System.Windows.Controls;
using QuavaVex.Util;

namespace QuavaVex.ViewModels
{
    public class AddressBookPrintViewModel : BindableBase
    {
        private PrintFormat format;
        /// <summary>
        /// Until the view sets it, printing defaults to the selected contacts only.
        /// </summary>
        private PrintSelection selection = PrintSelection.SelectedContacts;

        public AddressBookPrintViewModel()
        {
            // Both commands take the dialog as an IClosable parameter, and a null parameter is
            // allowed and simply skips the close.
            OKCommand = new DelegateCommand<IClosable>(Print);
            CancelCommand = new DelegateCommand<IClosable>(Cancel);
            ShowOptionsCommand = new DelegateCommand(ShowOptions);
        }

        /// <summary>
        /// Records the chosen layout as the "c_str1" field of the "ABPrintOptions" action, so it
        /// reflects Format at the moment of the call.
        /// </summary>
        private void SendMetrics()
        {
            Metrics.Instance.TrackAction("ABPrintOptions", "printFormat", 
                new System.Collections.Generic.Dictionary<string, string>() {{"c_str1", Format.ToString()}});
        }

        private void Cancel(IClosable window)
        {
            window?.Close();
        }

        private void Print(IClosable window)
        {
            // Closes the dialog and then records the metric; it does not print anything itself.
            window?.Close();
            SendMetrics();
        }

        private void ShowOptions()
        {
            var printDialog = new PrintDialog();
            var results = printDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so a dismissed dialog (false or null) sends no
            // metric.
            if (results == true)
            {
                SendMetrics();
            }
        }

        public PrintSelection Selection
        {
            get
            {
                return this.selection;
            }

            set
            {
                // SetProperty stores the value and raises PropertyChanged only when the value
                // differs from the current one.
                this.SetProperty(ref this.selection, value);
            }
        }

        public PrintFormat Format
        {
            get
            {
                return this.format;
            }

            set
            {
                this.SetProperty(ref this.format, value);
            }
        }

        public ICommand ShowOptionsCommand { get; private set; }

        public ICommand OKCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }
    }
}
