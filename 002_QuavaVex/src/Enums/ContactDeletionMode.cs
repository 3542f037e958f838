namespace QuavaVex.Enums
{
    /// <summary>
    /// Specifies how a contact should be removed
    /// </summary>
    public enum ContactDeletionMode
    {
        Category,
        Group,
        AddressBook
    }
}
