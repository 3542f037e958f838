/*
 * Paid desktop subscription states; NotEligible is zero, the enum's default value.
 */
namespace QuavaVex.Models.LanravexPopups
{
  public enum PaidDesktopSubscription
  {
    NotEligible = 0,
    Activated = 1,
  }
}
