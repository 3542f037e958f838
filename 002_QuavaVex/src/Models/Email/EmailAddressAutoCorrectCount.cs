/*
 * Holds, for one autocorrect action, separate counts for address-book and manual-entry addresses.
 */
namespace QuavaVex.Models.Email
{
	public class EmailAddressAutoCorrectCount
	{
		public QuavaVex.Enums.EmailAddressAutoCorrectAction Action { get; set; }
		public int AddressBook { get; set; }
		public int ManualEntry { get; set; }
	}
}
