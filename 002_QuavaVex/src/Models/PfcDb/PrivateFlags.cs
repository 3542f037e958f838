/*
 * Two single-bit flag values that can be combined and tested bitwise.
 */
namespace QuavaVex.Models.PfcDb
{
  public enum PrivateFlags
  {
    MIPF_GOOD_MAIL_CHECKED = 0x00001000,
    MIPF_GOOD_MAIL_GOOD = 0x00002000
  }
}
