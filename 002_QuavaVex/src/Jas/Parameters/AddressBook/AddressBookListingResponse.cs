using QuavaVex.Models.AddressBook.Jas;
using System.Collections.Generic;

namespace QuavaVex.Jas.Parameters.AddressBook
{
    /// <summary>
    /// Represents the Address Book listing response.
    /// </summary>
    public class AddressBookListingResponse : IJasResponse
    {
        /// <summary>
        /// Wrapper object holding both contact and list information.
        /// </summary>
        public IEnumerable<AddressBookData> Data { get; set; }
        public IEnumerable<string> Categories { get; set; }
        public int StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string Error { get; set; }
    }
}
