/*
 * Pairs an untyped Data payload with a Type tag saying whether it is a category (0) or a group
 * (1).
 */
using QuavaVex.Models.AddressBook;

namespace QuavaVex.ViewModels
{
    public class ManageGroupParameters
    {
        public enum DataType
        {
            Category = 0,
            Group
        }

        public DataType Type { get; set; }
        public object Data { get; set; }
    }
}
