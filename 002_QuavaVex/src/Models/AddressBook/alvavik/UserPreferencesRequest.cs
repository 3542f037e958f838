/*
 * Request body with two boolean flags: opt_out_elcaro_zippy and enable_pik.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class UserPreferencesRequest
    {
        public bool opt_out_elcaro_zippy;

        public bool enable_pik;
    }
}
