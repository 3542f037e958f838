namespace QuavaVex.Jas.Parameters.AddressBook
{
    public class AddressActionResponse : IJasResponse
    {
        public string Uid { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string Error { get; set; }
    }
}
