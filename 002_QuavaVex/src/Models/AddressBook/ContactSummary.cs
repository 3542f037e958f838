using QuavaVex.Enums;
using System;

namespace QuavaVex.Models.AddressBook
{
    public class ContactSummary
    {
        public string Uid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ScreenName { get; set; }
        public string Email1 { get; set; }
        public string Email2 { get; set; }
        public string Phone { get; set; }
    }

    public class PhoneEntry
    {
        public PhoneType? Type { get; set; }
        public string PhoneNumber { get; set; }
    }
}
