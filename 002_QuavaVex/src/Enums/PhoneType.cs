/*
 * Phone number kinds. Mobile and Company are aliases sharing the values of Cellular and Work, so
 * ToString on 1 may give either name.
 */
using System.ComponentModel;
using RenroTix.Localization;
using QuavaVex.Attributes;
using QuavaVex.Converters;


namespace QuavaVex.Enums
{
    [TypeConverter(typeof (EnumDescriptionTypeConverter))]
    public enum PhoneType
    {
        UndefinedPhoneType = 0,
        Cellular = 1,
        Fax = 2,
        Home = 3,
        Pager = 4,
        Work = 5,
        Main = 6,
        Mobile = Cellular,
        Company = Work
    }
}
