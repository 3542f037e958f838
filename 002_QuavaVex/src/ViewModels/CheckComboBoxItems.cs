/*
 * Item for a check combo box, holding a display label, an id and a checked flag. Each property
 * raises PropertyChanged on every set, even when the value is unchanged.
 */
using System.ComponentModel;

namespace QuavaVex.ViewModels
{
    public class CheckComboBoxItems : INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _item;
        private string _itemId;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyPropertyChanged("IsChecked");
            }
        }

        public string Item
        {
            get { return _item; }
            set
            {
                _item = value;
                NotifyPropertyChanged("Item");
            }
        }

        public string ItemId
        {
            get { return _itemId; }
            set
            {
                _itemId = value;
                NotifyPropertyChanged("ItemId");
            }
        }

        /// <summary>
        /// With no subscribers the null check skips raising, so a set only stores the value.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
