/*
 * Address book grouping modes; only ShowAll carries business metric parameter values.
 */
using QuavaVex.Attributes;

namespace QuavaVex.ViewModels
{
  public enum GroupingType
  {
    [BusinessMetricParamValues("Address Book{0} - All Contacts (main)", "contact_list", "")]
    ShowAll,
    ByCategory,
    ByDistributionList
  }
}
