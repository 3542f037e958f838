/*
 * Group id and name, with IdBinding and NameBinding as read-only mirrors of each.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupIdAndName
    {
        public string id { get; set; }

        public string name { get; set; }

        public string IdBinding { get { return id; } }

        public string NameBinding { get { return name; } }
    }
}
