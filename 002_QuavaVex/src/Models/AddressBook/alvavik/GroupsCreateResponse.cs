/*
 * Response wrapper holding the GroupInfo of a newly created group.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupsCreateResponse
    {
        public GroupInfo created_group;
    }
}
