/*
 * Describes one entry offered in the add-icon window: title, description, category, icon image,
 * command link, keywords and minimum version. FromJson turns JSON text into a list of these
 * through one shared JavaScriptSerializer. CustomIconLink rewrites a leading-slash path into a
 * resource URI, and MinVersion supplies a default when none is set.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json;
using NLog;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace QuavaVex.Models
{
    public class AddIconData : IAssetData
    {
        bool _featured;
        string _category;
        string _customIconLink;
        string _title;
        string _description;
        string _urlCommand;
        List<string> _keywordsList;
        string _minVersion;
        string _qapUrl;

        static JavaScriptSerializer _converter;

        #region public properties

        public bool Featured { get => _featured; set => _featured = value; }
        public string Category { get => _category; set => _category = value; }
        public string CustomIconLink
        {
            get => _customIconLink;
            set
            {
                if (value.StartsWith("/"))
                {
                    _customIconLink = "pack://application:,,,/QuavaVex;component" + value;
                }
                else
                {
                    _customIconLink = value;
                }
            }
        }
        public string Title { get => _title; set => _title = value; }
        public string Description { get => _description; set => _description = value; }
        public string UrlCommand { get => _urlCommand; set => _urlCommand = value; }
        /// <summary>
        /// A null, empty or blank version reads back as "0.0.0".
        /// </summary>
        public string MinVersion { get => !string.IsNullOrWhiteSpace(_minVersion) ? _minVersion : "0.0.0"; set => _minVersion = value; }
        public string QapUrl { get => _qapUrl; set => _qapUrl = value; }
        public List<string> KeywordsList { get => _keywordsList; set => _keywordsList = value; }
        #endregion

        public static List<AddIconData> FromJson(string json)
        {
            // The serializer is created on the first call and reused on later calls.
            if (_converter == null)
            {
                _converter = new JavaScriptSerializer();
            }
            return _converter.SafeDeserializeList<AddIconData>(json);
        }

    }
}
