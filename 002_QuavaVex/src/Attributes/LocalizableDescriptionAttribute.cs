/*
 * Supplies an attribute description read from the application's resources by key, so the text
 * shown for a member can be localized.
 */
using System.ComponentModel;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Attributes
{
  public class LocalizableDescriptionAttribute : DescriptionAttribute
  {
    private string _resourceKey;

    public LocalizableDescriptionAttribute(string resourceKey)
    {
      _resourceKey = resourceKey;
    }

    public override string Description
    {
      get
      {  
        string d= Properties.Resources.ResourceManager.GetString(_resourceKey);

        // A missing or blank resource gives the key in brackets: key "Foo" yields "[Foo]".
        return string.IsNullOrWhiteSpace(d) ? string.Format("[{0}]", _resourceKey) : d;
      }
    }
  }
}
