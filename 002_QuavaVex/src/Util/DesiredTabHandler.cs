/*
 * Selects a tab in a TabControl from a string that is either one of the names given at
 * construction or a numeric index.
 */
using System;
using System.Windows.Controls;

namespace QuavaVex.Util
{
    /// <summary>
    /// common implementation for setting a tab ctrl to a specified tab from the LANRAVEX Access layer
    /// </summary>
    public class DesiredTabHandler
    {
        protected string[] tabNames;
        protected TabControl tabCtrl;

        public DesiredTabHandler(TabControl tabs, params string[] names)
        {
            tabNames = names;
            tabCtrl = tabs;
        }

        public void DesiredTabChanged(string newValue)
        {
            if (!string.IsNullOrWhiteSpace(newValue))
            {
                // A name maps to its position among the constructor arguments; with names
                // ("a","b"), "b" selects index 1, with no check against the control's item count.
                var index = Array.IndexOf(tabNames, newValue);
                if (0 <= index)
                {
                    tabCtrl.SelectedIndex = index;
                }
                else
                {
                    // Otherwise the text is tried as an index: "2" selects the third tab only when
                    // at least three exist, and unparsable text is ignored.
                    try
                    {
                        index = int.Parse(newValue);
                        if ((0 <= index) && (index < tabCtrl.Items.Count))
                        {
                            tabCtrl.SelectedIndex = index;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public string GetTabName(int index)
        {
            // Out-of-range indexes fall back to the number itself, so with two names GetTabName(5)
            // returns "5".
            return (0 <= index && tabNames.Length > index) ? tabNames[index] : index.ToString();
        }

    }
}
