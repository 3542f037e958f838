/*
 * Maps favorite items to and from the dictionaries JavaScriptSerializer works with. Deserialize
 * reflects over the requested type's public properties, looks each one up by its camel-cased name
 * and writes it onto a new FavoriteItem, treating the type field as an enum. Serialize builds the
 * reverse dictionary and leaves out absent values. SupportedTypes routes both FavoriteItem and
 * IFavoriteItem to this converter.
 */
using System.Web.Script.Serialization;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;

namespace QuavaVex.Models.Favorites
{
	public class FavoriteItemConverter : JavaScriptConverter
	{
		public override object Deserialize(System.Collections.Generic.IDictionary<string, object> dictionary, System.Type type, JavaScriptSerializer serializer)
		{
			if (dictionary == null)
			{
				throw new System.ArgumentNullException(nameof(dictionary));
			}

			// Any other requested type falls through and yields null.
			if (type == typeof(IFavoriteItem) || type == typeof(FavoriteItem))
			{
				FavoriteItem result = new FavoriteItem();
				object value;

				string currentFieldName = "UNKNOWN";
				foreach (var mappedProperty in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
				{
					// Only the first letter is lowered, so Updated_at looks up "updated_at" and
					// CreatedByUser looks up "createdByUser"; a key missing from the dictionary
					// leaves the property at its default.
					string fieldName = char.ToLowerInvariant(mappedProperty.Name[0]) + mappedProperty.Name.Substring(1);
					currentFieldName = fieldName;
					if (dictionary.TryGetValue(fieldName, out value))
					{
						try
						{
							var prop = type.GetProperty(mappedProperty.Name);
							if (prop != null)
							{
								// The name match ignores case. A null value becomes Bookmark; any
								// other value goes through ConvertTypeStringToEnum, where only a
								// match for "folder" gives Folder.
								if(string.Compare(mappedProperty.Name, "type", true) == 0)
								{
                                    // custom handling because it should be an enum
                                    if (value != null)
                                    {
                                        prop.SetValue(result, FavoriteItem.ConvertTypeStringToEnum(value.ToString()));
                                    }
                                    else
                                    {
                                        prop.SetValue(result, QuavaVex.Enums.FavoriteAssetType.Bookmark);
                                    }
								}
								else
								{
									prop.SetValue(result, serializer.ConvertToType(value, prop.PropertyType));
								}
							}
						}
						catch (System.Exception ex)
						{
							// A failing field is logged with its name and raw value and then
							// skipped, so the remaining fields still load.
							string dictValue = "UNKNOWN";
							if (value != null)
							{
								dictValue = value.ToString();
							}
							NLog.LogManager.GetLogger("FavItemJSConverter").Error(ex, "Error de-serializing favs JSON. Field name: " + currentFieldName + ", raw value: " + dictValue);
						}
					}
				}

				return result;
			}

			return null;
		}

		public override System.Collections.Generic.IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			var favoriteItem = obj as FavoriteItem;
			var result = new System.Collections.Generic.Dictionary<string, object>();

			// Anything that is not a FavoriteItem yields an empty dictionary.
			if (favoriteItem != null)
			{
				// Children, name, url and updated_at are written only when non-null, and id only
				// when not blank, while type and createdByUser are always written.
				if (favoriteItem.Children != null)
				{
					result["children"] = favoriteItem.Children;
				}

				if (!string.IsNullOrWhiteSpace(favoriteItem.Id))
				{
					result["id"] = favoriteItem.Id;
				}

				if (favoriteItem.Name != null)
				{
					result["name"] = favoriteItem.Name;
				}

				result["type"] = FavoriteItem.ConvertTypeEnumToString(favoriteItem.Type);

				if (favoriteItem.Url != null)
				{
					result["url"] = favoriteItem.Url;
				}

				if (favoriteItem.Updated_at != null)
				{
					result["updated_at"] = favoriteItem.Updated_at;
				}

                result["createdByUser"] = favoriteItem.CreatedByUser;
			}

			return result;
		}

		public override System.Collections.Generic.IEnumerable<System.Type> SupportedTypes
		{
			get
			{
				return new System.Type[] { typeof(FavoriteItem), typeof(IFavoriteItem) };
			}
		}
	}
}
