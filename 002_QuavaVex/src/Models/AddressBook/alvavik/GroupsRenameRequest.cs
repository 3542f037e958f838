/*
 * Wrapper that holds one GroupInfo in its renamed_group field.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupsRenameRequest
    {
        public GroupInfo renamed_group;
    }
}
