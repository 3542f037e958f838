/*
 * Flags choosing what to import. All is 0x0F, so it leaves out Contacts (0x10) and Favorites
 * (0x20). Mail, OnlyMail and OnlineImports are aliases of the single Email bit.
 */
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
    WebPasswords = 0x08,
    Contacts = 0x10,
    Favorites = 0x20,
    Mail = Email,
    OnlyScreenNames = ScreenNames,
    OnlyCarousels = ToolbarItems,
    OnlyMail = Email,
    OnlyWebPasswords = WebPasswords
  }
}
