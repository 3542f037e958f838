/*
 * Sound asset kinds; Invalid comes first, so it is the default value zero.
 */
namespace QuavaVex.Models
{
  public enum SoundAssetType
  {
    Invalid,
    Welcome,
    Goodbye,
    YouveGotMail,
    MoreMail
  }
}
