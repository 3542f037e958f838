namespace QuavaVex.Models.AddressBook.alvavik
{
    /// <summary>
    /// data returned by create family group api
    /// </summary>
    public class GroupInfo
    {
        public string id;
        public string name;
    }
}
