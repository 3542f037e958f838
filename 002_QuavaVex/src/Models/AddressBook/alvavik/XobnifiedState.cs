namespace QuavaVex.Models.AddressBook.alvavik
{
  public enum XobnifiedState
  {
    no = 0,
    // this contact is in the process of being Xobnified
    processing,
    // this contact has been Xobnifed
    ready,
    // this contact state is unknown
    unknown = -1
  }
}
