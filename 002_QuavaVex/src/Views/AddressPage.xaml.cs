/*
 * Code-behind for an address page control with a WorkAddress dependency property, defaulting to
 * false, and a derived ShowWorkAddress flag.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Markup;
using QuavaVex.Models;

namespace QuavaVex.Views
{
    public partial class AddressPage
    {
        public AddressPage()
        {
            this.InitializeComponent();
        }

        public bool WorkAddress
        {
            get { return (bool)GetValue(WorkAddressProperty); }
            set { SetValue(WorkAddressProperty, value); }
        }

        /// <summary>
        /// True only when WorkAddress is set and EmailModel.Instance.AccountMigratedToOath is
        /// false; it is recomputed on every read.
        /// </summary>
        public bool ShowWorkAddress => (bool)GetValue(WorkAddressProperty) && !EmailModel.Instance.AccountMigratedToOath;

        public static readonly DependencyProperty WorkAddressProperty =
          DependencyProperty.Register("WorkAddress", typeof(bool), typeof(AddressPage), new PropertyMetadata(false));

    }
}
