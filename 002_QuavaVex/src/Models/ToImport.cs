using System;

namespace QuavaVex.Models
{
  [Flags]
  public enum ToImport 
  {
    None = 0x00,
    All = ScreenNames | ToolbarItems | Email | WebPasswords,
    OfflineImports = ScreenNames | ToolbarItems,
    OnlineImports = Email,
    ScreenNames = 0x01,
    ToolbarItems = 0x02,
    Email = 0x04,
    WebPasswords = 0x08
  }
}
