/*
 * Contact data returned for one contact, plus IJasResponse's success and error fields.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    public class GetContactResponse : ContactDataContainer, IJasResponse
    {
        public bool IsSuccess { get; set; }

        public string ErrCode { get; set; }

        public string Error { get; set; }
    }
}
