using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace QuavaVex.Util
{
    /// <summary>
    /// Browser Context Menu List class
    /// </summary>
    public class BrowserContextMenuList : List<Tuple<string, ICommand, BrowserContextMenuList>>
    {
        #region Constants

        /// <summary>
        /// Separator
        /// </summary>
        public const string Separator = "-";

        /// <summary>
        /// Undo
        /// </summary>
        public const string Undo = "Undo";

        /// <summary>
        /// Redo
        /// </summary>
        public const string Redo = "Redo";

        /// <summary>
        /// Cut
        /// </summary>
        public const string Cut = "Cut";

        /// <summary>
        /// Copy
        /// </summary>
        public const string Copy = "Copy";

        /// <summary>
        /// Paste
        /// </summary>
        public const string Paste = "Paste";

        /// <summary>
        /// Delete
        /// </summary>
        public const string Delete = "Delete";

        /// <summary>
        /// Select All
        /// </summary>
        public const string SelectAll = "SelectAll";

        #endregion

        #region Other Methods

        public void Add(string Item1, ICommand Item2, BrowserContextMenuList subMenu = null)
        {
            this.Add(new Tuple<string, ICommand, BrowserContextMenuList>(Item1, Item2, subMenu));
        }
        #endregion
    }
}
