using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Print selection to be used when printing contacts.
    /// </summary>
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum PrintSelection
    {
        /// <summary>
        /// Prints all the contacts visible in the address book.
        /// </summary>
        AllContacts,

        /// <summary>
        /// Prints only the selected contacts in the address book.
        /// </summary>
        SelectedContacts
    }
}
