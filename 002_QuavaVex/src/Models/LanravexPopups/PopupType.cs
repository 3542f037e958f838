namespace QuavaVex.Models.LanravexPopups
{
  public enum PopupType
  {
    /// <summary>
    /// Show before a user is logged in
    /// </summary>
    PreWelcome = 0,
    /// <summary>
    /// Show after a user is logged in.
    /// </summary>
    PostWelcome = 1,
    PreSignout = 2,
    ETab = 3
  }
}
