/*
 * Search scope options with explicit, non-sequential values (11, 10, 0, 2, -1), so code must not
 * rely on declaration order.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Converters;

namespace QuavaVex.Enums
{
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum EmailSearchFilter
    {
        EmailAddressAndSubject = 11,

        EmailAddressOnly = 10,

        SubjectOnly = 0,

        EmailAll = 2,

        None = -1,
    }
}
