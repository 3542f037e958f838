/*
 * A pair of integer fields used inside the light search result records.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class FilterResultLight
    {
        //start
        public int s;
        //length
        public int l;
    }
}
