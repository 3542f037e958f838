/*
 * Keeps the favorites font size as one shared, bindable settings object. The size is stored as
 * text in a DatabasePref, holding the integer value of a FontSize member. It is exposed both as
 * the enum and as a double for numeric controls. Both setters write the same pref and raise
 * notices for both forms so every binding updates, and Reset restores a category's prefs to their
 * defaults and announces the change.
 */
using QuavaVex.Enums;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuavaVex.Models
{
    public class FavoriteSettings : BindableBase
    {
        /// <summary>
        /// count equals the number of categories, 2, which matches the two lists in _favoritePrefs.
        /// </summary>
        public enum FavoritePrefCategory { general, fontAndText, count };

        #region Singleton

        private DatabasePref<string> _favoriteFontSize;
        private static FavoriteSettings _instance;
        public static FavoriteSettings Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new FavoriteSettings();

                return _instance;
            }
        }
        #endregion

        #region Fields

        // Keep a subscribable list of all DatabasePrefs
        // in order to reset them according to category
        List<ResetablePref>[] _favoritePrefs =
        {
            new List<ResetablePref>(), // general
            new List<ResetablePref>(), // font and text
        };
        #endregion


        #region Initialization

        private FavoriteSettings()
        {
            // The default is Medium's integer value as text; placing the pref in the font-and-text
            // list is what lets Reset(fontAndText) restore it.
            _favoriteFontSize = new DatabasePref<string>("FavoritePref.FavoriteFontSize", ((int)FontSize.Medium).ToString(), _favoritePrefs[(int)FavoritePrefCategory.fontAndText]);
        }
        #endregion


        #region Properties

        /*
         * Font and Text
         */

        public FontSize FavoriteFontSize
        {
            get
            {
                FontSize fontSize;
                // Enum.TryParse also accepts numeric text, so the stored integer string maps back
                // to its member; text that does not parse yields Medium.
                if (!Enum.TryParse(_favoriteFontSize.Get(), out fontSize))
                    fontSize = FontSize.Medium;

                return fontSize;
            }
            set
            {
                _favoriteFontSize.Set(((int)value).ToString());

                // Notifies under the pref's sub key and then under the double property, since both
                // forms read the same stored value.
                OnPropertyChanged(_favoriteFontSize.GetSubKey());
                OnPropertyChanged(() => FavoriteFontSizeAsDouble);
            }
        }
        public double FavoriteFontSizeAsDouble
        {
            get
            {
                return (int)FavoriteFontSize;
            }
            set
            {
                // The cast truncates, so 14.7 is saved as "14"; the getter then parses it back as
                // (FontSize)14 and returns 14.0.
                _favoriteFontSize.Set(((int)value).ToString());

                OnPropertyChanged(_favoriteFontSize.GetSubKey());
                OnPropertyChanged(() => FavoriteFontSizeAsDouble);
            }
        }

        #endregion

        /// <summary>
        /// Resets preferences in the category to their default values.
        /// </summary>
        public void Reset(FavoritePrefCategory category)
        {
            foreach (var pref in _favoritePrefs[(int)category])
            {
                pref.Reset();
                // Each reset pref is announced under its sub key; for font and text the enum and
                // double properties are then announced by name as well.
                OnPropertyChanged(pref.GetSubKey());
            }

            if (category == FavoritePrefCategory.fontAndText)
            {
                OnPropertyChanged(() => FavoriteFontSize);
                OnPropertyChanged(() => FavoriteFontSizeAsDouble);
            }
        }

        #region Logger
        private static Logger _logger = LogManager.GetLogger("FavoriteSettings");
        #endregion
    }
}
