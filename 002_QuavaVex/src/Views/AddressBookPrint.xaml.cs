/*
 * Code-behind for the print options dialog. The view model holds the chosen selection and format,
 * which the caller reads through Selection and Format after OK sets DialogResult to true.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Markup;
using QuavaVex.Enums;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    public partial class AddressBookPrint : WindowWithPosition, IView, IClosable
    {
        public AddressBookPrint()
        {
            this.InitializeComponent();
        }

        object IView.DataContext
        {
            get
            {
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        private AddressBookPrintViewModel Model { get { return this.DataContext as AddressBookPrintViewModel; } }

        /// <summary>
        /// Selection and Format use Model without a check, so they throw if DataContext is not an
        /// AddressBookPrintViewModel.
        /// </summary>
        public PrintSelection Selection
        {
            get
            {
                return Model.Selection;
            }
        }

        public PrintFormat Format
        {
            get
            {
                return Model.Format;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // For a window shown with ShowDialog, setting this closes it and makes ShowDialog
            // return true.
            this.DialogResult = true;
        }

        /// <summary>
        /// Lets code holding only an IClosable close this window.
        /// </summary>
        void IClosable.Close()
        {
            this.Close();
        }
    }
}
