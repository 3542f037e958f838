namespace QuavaVex.Enums
{
    /// <summary>
    /// Specification for a search in AddressBook.
    /// </summary>
    public enum AddressBookSearchType
    {
        Name,
        Email,
        Phone,
        Any
    } 
}
