/*
 * Ad-free subscription states; NotEligible is zero, so it is the enum's default value.
 */
namespace QuavaVex.Models.LanravexPopups
{
  public enum AdFreeSubscription
  {
    NotEligible = 0,
    Activated = 1,
    Eligible = 2,
  }
}
