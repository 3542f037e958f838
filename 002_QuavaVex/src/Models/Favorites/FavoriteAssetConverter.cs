/*
 * Custom JavaScriptSerializer mapping for FavoriteAsset. Deserialize copies the known JSON keys
 * one at a time in a fixed order, converting each through the serializer, and logs instead of
 * throwing on bad data, so callers get an asset back that may be only partly filled. Serialize
 * writes the same seven keys back out; any other object gives an empty dictionary.
 */
using System;
using System.Web.Script.Serialization;
using QuavaVex.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using NLog;

namespace QuavaVex.Models.Favorites
{
    public class FavoriteAssetConverter : JavaScriptConverter
    {
        /// <summary>
        /// Strings and scalars become their ToString() text and null stays null. A non-empty
        /// non-string sequence collapses to its first element inside a JSON-array-like string, so a
        /// list holding a and b becomes the text ["a"], while an empty sequence falls through to
        /// ToString().
        /// </summary>
        private static string ConvertToString(object data, JavaScriptSerializer serializer)
        {
            if (!(data is string) && data is System.Collections.IEnumerable)
            {
                var arr = (data as System.Collections.IEnumerable).Cast<object>();
                if (arr.Any())
                {
                    return string.Format("[\"{0}\"]", arr.FirstOrDefault().ToString());
                }
            }

            if (data != null)
                return data.ToString();

            return null;
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // A null dictionary throws; every later error in this method is caught and logged.
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            // Any requested type other than FavoriteAsset returns null.
            if (type == typeof(FavoriteAsset))
            {
                FavoriteAsset result = new FavoriteAsset();
                object dirtyValue = null;
                // Records the key being read so the log names the field that failed.
                string currentKey = "UNKNOWN";

                try
                {
                    // It's possible that the same AppContext could be defined multiple times in the array
                    // and if the type coming back isn't the same, it will break so we get [ "rate", ["rate"] ]
                    // and need to fix it.
                    if (dictionary.TryGetValue("appContexts", out dirtyValue))
                    {
                        currentKey = "appContexts";
                        // This inner catch swaps a bad appContexts value for the single context
                        // legacyfav, so the remaining fields are still read.
                        try
                        {
                            result.AppContexts = serializer.ConvertToType<IEnumerable<string>>(dirtyValue);
                        }
                        catch (Exception ex)
                        {
                            string raw = "UNKNOWN";
                            if (dirtyValue != null)
                            {
                                raw = dirtyValue.ToString();
                            }
                            NLog.LogManager.GetLogger("FavAssetJSConverter").Error(ex, "Error de-serializing fav app context. Raw value: " + raw);
                            result.AppContexts = new[] { "legacyfav" };
                        }
                    }


                    if (dictionary.TryGetValue("children", out dirtyValue))
                    {
                        currentKey = "children";
                        // Nested items are converted by the same serializer that invoked this
                        // converter, so each child passes through Deserialize in turn.
                        result.Children = serializer.ConvertToType<ObservableCollection<FavoriteAsset>>(dirtyValue);
                    }

                    if (dictionary.TryGetValue("id", out dirtyValue))
                    {
                        currentKey = "id";
                        result.Id = serializer.ConvertToType<int?>(dirtyValue);
                    }

                    if (dictionary.TryGetValue("modTime", out dirtyValue))
                    {
                        currentKey = "modTime";
                        result.ModTime = serializer.ConvertToType<long?>(dirtyValue);
                    }

                    if (dictionary.TryGetValue("type", out dirtyValue))
                    {
                        currentKey = "type";
                        result.Type = serializer.ConvertToType<FavoriteAssetType>(dirtyValue);
                    }

                    if (dictionary.TryGetValue("url", out dirtyValue))
                    {
                        currentKey = "url";
                        // Url and Title go through ConvertToString instead of ConvertToType, so an
                        // array value is accepted and reduced to its first element.
                        result.Url = ConvertToString(dirtyValue, serializer);
                    }

                    if (dictionary.TryGetValue("title", out dirtyValue))
                    {
                        currentKey = "title";
                        result.Title = ConvertToString(dirtyValue, serializer);
                    }
                }
                catch (Exception ex)
                {
                    string raw = "UNKNOWN";
                    if (dirtyValue != null)
                    {
                        raw = dirtyValue.ToString();
                    }
                    NLog.LogManager.GetLogger("FavAssetJSConverter").Error(ex, "Error de-serializing favs JSON. Field name: " + currentKey + ", raw value: " + raw);
                }

                return result;
            }

            return null;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            FavoriteAsset model = obj as FavoriteAsset;
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (model != null)
            {
                result["appContexts"] = model.AppContexts;
                result["children"] = model.Children;
                result["id"] = model.Id;
                result["modTime"] = model.ModTime;
                result["title"] = model.Title;
                result["type"] = model.Type;
                result["url"] = model.Url;
            }

            return result;
        }

        /// <summary>
        /// Registers the converter for FavoriteAsset only.
        /// </summary>
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(FavoriteAsset) }; }
        }
    }
}
