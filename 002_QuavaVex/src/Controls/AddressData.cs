/*
 * Holds one recipient entry. Every assignment to TargetAddress cleans the text through TextFilter,
 * records the correction made and recomputes IsValid. Turning EditMode on copies the address into
 * EditedAddress. Committing EditedAddress rewrites the address and the display text, then either
 * leaves edit mode or publishes an AddressRemoveRequest when the result is blank. CompareTo orders
 * entries by display name, which lets Comparer<AddressData>.Default and AddSorted keep lists
 * sorted.
 */
using System;
using System.Windows.Input;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models.AddressBook;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using TextFilter = QuavaVex.Util.TextFilter;

namespace QuavaVex.Controls
{
    public class AddressData :BindableBase, AddressControl.IMultiSelctTextBoxData, IComparable
    {
        /// <summary>
        /// Filled as the out value of RemoveEmailGunk on each TargetAddress assignment and exposed
        /// read-only through CorrectionPerformed.
        /// </summary>
        private QuavaVex.Enums.EmailAddressAutoCorrectAction _correctionPerformed;

        // this is a unique substitute for a name that people ACTUALLY MIGHT WANT to use
        public static readonly string AddressSubstituteGuid = "{BCA25DFE-849A-4665-AACB-27AB2288BE77}";
        private string _name = "";
        private string _targetAddress = "";
        private bool _isValid = true;
        private static Logger _logger = NLog.LogManager.GetLogger("AddressData");
        private string _editedAddress;
        private bool _isGroup;
        private bool _editMode;

        public string DisplayText
        {
            get { return _name; }
            set
            {
                SetProperty(ref _name, value);
            }
        }
        public string TargetAddress
        {
            get { return _targetAddress; }
            set
            {
                // Validity is judged on the cleaned text, not on the raw input.
                _targetAddress = TextFilter.Instance.RemoveEmailGunk(value, out _correctionPerformed);
                IsValid = _targetAddress.IsValidEmailAddress();
            }
        }
        public Enums.EmailAddressAutoCorrectAction CorrectionPerformed
        {
            get { return _correctionPerformed; }
        }
        public string EditedAddress
        {
            get { return _editedAddress; }
            set
            {
                // Only a changed value re-cleans the address, and the display text is then
                // overwritten with the cleaned address, so a contact name shown before the edit is
                // replaced by the address.
                if (SetProperty(ref _editedAddress, value))
                {
                    TargetAddress = value;
                    DisplayText = TargetAddress;
                }

                // This runs even when the value is unchanged. If the cleaned address is null,
                // empty or whitespace, subscribers are asked to remove this entry and EditMode
                // stays on. Otherwise editing ends.
                if (String.IsNullOrWhiteSpace(TargetAddress))
                {
                    GlobalEventHandler.Instance.GetEvent<AddressRemoveRequest>().Publish(this);
                }
                else
                {
                    EditMode = false;
                }
            }
        }
        public bool IsGroup
        {
            get { return _isGroup; }
            set { _isGroup = value; }
        }
        public bool IsValid
        {
            get { return _isValid; }
            set { SetProperty(ref _isValid, value); }
        }

        public bool EditMode
        {
            get { return _editMode; }
            set
            {
                // Only the switch into edit mode seeds the edited text; leaving edit mode or
                // re-setting the same value does nothing more.
                if (SetProperty(ref _editMode, value) && value)
                {
                    InitEditedAddress();
                }
            }
        }
        private void InitEditedAddress()
        {
            // The field is written directly rather than through the setter, so entering edit mode
            // neither re-cleans the address, nor publishes a removal, nor turns edit mode back
            // off; the explicit notification refreshes the editor.
            _editedAddress = TargetAddress;
            OnPropertyChanged(() => EditedAddress);
        }

        private void SetDisplayText(string rawDisplayName, string address)
        {
            try
            {
                DisplayText = rawDisplayName.Replace(AddressSubstituteGuid, address);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SetDisplayText for format: {0} and address: {1}", rawDisplayName, address);
            }
        }

        public IAddressBookEntry ContactDetails { get; set; }
        public string ContactID { get; set; }

        /// <summary>
        /// Creates an address without a contact
        /// </summary>
        /// <param name="address">
        /// The address for the object to be initialized with
        /// </param>
        public AddressData(string address)
        {
            ContactID = "";
            TargetAddress = address;
            DisplayText = TargetAddress;
            IsGroup = false;
        }

        public AddressData(string contact_Id, string address)
        {
            ContactID = contact_Id;
            TargetAddress = address;
            DisplayText = TargetAddress;
            IsGroup = false;
        }

        public AddressData(string name, string contact_Id, string address)
        {
            ContactID = contact_Id;
            // The address is assigned first so that the display text is built from the cleaned
            // address.
            TargetAddress = address;
            SetDisplayText(name, TargetAddress);
            IsGroup = false;
        }

        public AddressData(string name, string contact_Id, string address, bool isGroup)
        {
            ContactID = contact_Id;
            TargetAddress = address;
            SetDisplayText(name, TargetAddress);
            IsGroup = isGroup;
        }

        public int CompareTo(object obj)
        {
            var data = obj as AddressData;
            // Comparison is case-insensitive on the display name. A null argument, or one that is
            // not an AddressData, leaves data null, and reading its name then throws a
            // NullReferenceException.
            return String.Compare(_name, data._name, true);
        }

        public ICommand RemoveCommand { get; set; }

        public bool IsInAddressBook
        {
            // Both the single-address constructor and the one that takes a blank contact id leave
            // this false.
            get { return !String.IsNullOrWhiteSpace(ContactID); }
        }
    }
}
