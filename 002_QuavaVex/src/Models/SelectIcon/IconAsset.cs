/*
 * Describes one selectable icon for the IAssetData lists. It is never featured and has no
 * category. The keyword list is parsed lazily from the comma-separated Keywords text. AssetPath is
 * rebuilt from the configured base URL whenever RelPath changes.
 */
using QuavaVex.ExtensionMethods;
using System;
using System.Collections.Generic;

namespace QuavaVex.Models.SelectIcon
{
    public class IconAsset : IAssetData
    {
        public bool Featured => false;

        public string Category => string.Empty;

        public string Title { get; set; }

        public string Description { get; set; }

        private List<string> keywordsList;
        /// <summary>
        /// Built on first read from Keywords with SplitAndTrim on commas, dropping empty entries,
        /// and cached after that. Later changes to Keywords do not refresh the list unless it is
        /// set to null.
        /// </summary>
        public List<string> KeywordsList
        {
            get
            {
                if (keywordsList == null)
                {
                    keywordsList = new List<string>(Keywords.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, ","));
                }
                return keywordsList;
            }
            set { keywordsList = value; }
        }

        public string AssetPath { get; set; }

        /// <summary>
        /// Read once when the type is initialized, so later preference changes do not affect new
        /// paths.
        /// </summary>
        static readonly string baseUrl = Util.PrefsHandler.IconAssetsBaseUrl;

        private string relPath;
        public string RelPath
        {
            get
            {
                return relPath;
            }

            set
            {
                // AssetPath is rebuilt as baseUrl plus the new value only on a change, so a direct
                // AssetPath assignment lasts until RelPath changes again.
                if (value != relPath)
                {
                    relPath = value;
                    AssetPath = baseUrl + value;
                }
            }
        }

        public string Keywords { get; set; }

        public bool UserSelectable { get; set; }

    }
}
