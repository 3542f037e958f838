/*
 * Shows a browser control in place of an empty folder list. It points the browser at the AdUrl
 * page while the control is visible and at about:blank otherwise, so the page is not kept loaded
 * while hidden. AdUrl is a dependency property so that it can be bound.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Util;


namespace QuavaVex.Controls
{
    public partial class BlankFolder : UserControl, INotifyPropertyChanged
    {
        public string AdUrl
        {
            get { return GetValue(AdUrlProperty) as string; }
            set { SetValue(AdUrlProperty, value); }
        }

        // Using a DependencyProperty as the backing store for AdUrl.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AdUrlProperty =
            DependencyProperty.Register("AdUrl", typeof(string), typeof(BlankFolder));

        public event PropertyChangedEventHandler PropertyChanged;

        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CtrlBlankFolder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // AdUrl is read only when the control is shown, so a change to AdUrl while it is
            // already visible takes effect on the next show.
            if ((bool)e.NewValue)
                emptyListAd.Address = AdUrl;
            else
                emptyListAd.Address = "about:blank";
        }
    }
}
