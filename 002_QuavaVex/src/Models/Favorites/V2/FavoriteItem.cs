/*
 * Represents one bookmark or folder in a favorites tree as a bindable object. Name, Url, Type,
 * Children and the view-state flags raise change notifications. Folders hold children in an
 * ObservableCollection. A Folder-type item with a blank or "0" Id counts as the root, and changes
 * to expanded state are forwarded to FavoritesHandlerV2 for saving. Static helpers translate the
 * type enum to and from the wire strings that FavoriteItemConverter reads and writes.
 */
using QuavaVex.Models.Favorites.V2;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Linq;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using System.Web.Script.Serialization;
using QuavaVex.Util.Favorites.v2;

namespace QuavaVex.Models.Favorites.V2
{
	public class FavoriteItem : BindableBase, IFavoriteItem
	{
		/// <summary>
		/// Wire strings for Type. Parsing recognizes only FolderType; anything else reads as a
		/// bookmark.
		/// </summary>
		public const string BookmarkType = "item";
		public const string FolderType = "folder";

		string name;
		string url;
		bool isExpanded;
		bool isSelected;
		bool markedForDelete;
		ObservableCollection<IFavoriteItem> children = new ObservableCollection<IFavoriteItem>();
		FavoriteAssetType type = FavoriteAssetType.Bookmark;

        public bool CreatedByUser { get; set; } = true;

		public FavoriteItem() { }

		public FavoriteItem(string url, string name, FavoriteAssetType type)
		{
			Url = url;
			Name = name;
			Type = type;
		}

		public string Id { get; set; }
		public long? Updated_at { get; set; }

		public string Name
		{
			get { return this.name; }
			set { this.SetProperty(ref this.name, value); }
		}

		public string Url
		{
			get { return this.url; }
			set { this.SetProperty(ref this.url, value); }
		}

		public ObservableCollection<IFavoriteItem> Children
		{
			get { return this.children; }
			set { this.SetProperty(ref this.children, value); }
		}

		[ScriptIgnore]
		public bool IsExpanded
		{
			get
			{
				if (IsRootFolder)
				{
					// the root node is always expanded
					return true;
				}

				return isExpanded;
			}

			// Setting this on the root is ignored, and the handler is told only when SetProperty
			// reports an actual change.
			set
			{
				if (!IsRootFolder && this.SetProperty(ref this.isExpanded, value))
				{
					FavoritesHandlerV2.Instance.SaveExpandedState(this.Id, value);
				}
			}
		}

		[ScriptIgnore]
		public bool IsRootFolder
		{
			get
			{
				return this.Type == FavoriteAssetType.Folder && (string.IsNullOrWhiteSpace(this.Id) || this.Id == "0");
			}
		}

		[ScriptIgnore]
		public bool IsSelected
		{
			get { return this.isSelected; }
			set { this.SetProperty(ref this.isSelected, value); }
		}

		[ScriptIgnore]
		public bool MarkedForDelete
		{
			get { return this.markedForDelete; }
			set { this.SetProperty(ref this.markedForDelete, value); }
		}

		public FavoriteAssetType Type
		{
			get { return this.type; }
			set { this.SetProperty(ref this.type, value); }
		}

		public bool IsBookmarkWithBlankName
		{
			get
			{
				return type == FavoriteAssetType.Bookmark
						&& System.String.IsNullOrWhiteSpace(Name)
						&& !System.String.IsNullOrWhiteSpace(Url);
			}
		}

		public bool IsPopulatedFolderWithBlankName
		{
			get
			{
				return type == FavoriteAssetType.Folder
						&& System.String.IsNullOrWhiteSpace(Name)
						&& Children != null
						&& Children.Any();
			}
		}

		/// <summary>
		/// True when Name is blank and the item holds nothing else: a bookmark with a blank Url, or
		/// a folder with null or empty Children. A nameless folder with one child is still valid.
		/// </summary>
		public bool IsInvalid
		{
			get
			{
				return System.String.IsNullOrWhiteSpace(Name)
						&& ((Type == FavoriteAssetType.Bookmark && System.String.IsNullOrWhiteSpace(Url))
							|| (Type == FavoriteAssetType.Folder && (Children == null || Children.Count == 0)));
			}
		}

		public string IconUrl { get; set; }
		public override string ToString()
		{
			if (Name != null)
			{
				return Name;
			}
			else
			{
				return base.ToString();
			}
		}

		public static FavoriteAssetType ConvertTypeStringToEnum(string type)
		{
			if (FolderType.NormalizedEquals(type))
			{
				return FavoriteAssetType.Folder;
			}
			return FavoriteAssetType.Bookmark;
		}

		/// <summary>
		/// Any enum value other than Bookmark and Folder maps to an empty string.
		/// </summary>
		public static string ConvertTypeEnumToString(FavoriteAssetType type)
		{
			switch (type)
			{
				case FavoriteAssetType.Bookmark:
					return BookmarkType;
				case FavoriteAssetType.Folder:
					return FolderType;
				default:
					return string.Empty;
			}
		}

		#region Compare (for testing)
		/// <summary>
		/// Reference equality comes first, then a field-by-field comparison against any
		/// IFavoriteItem. Children compare as sets through Except, so order and duplicates are
		/// ignored and each child is matched by its own Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			var result = base.Equals(obj);
			if (!result)
			{
				var favItem = obj as IFavoriteItem;
				if (favItem != null)
				{
					result = Id == favItem.Id
									&& Updated_at == favItem.Updated_at
									&& Name == favItem.Name
									&& CreatedByUser == favItem.CreatedByUser
									&& IconUrl == favItem.IconUrl
									&& Type == favItem.Type
									&& Url == favItem.Url
									&& ((Children == null && favItem.Children == null) || (Children != null && favItem.Children != null
										&& !Children.Except(favItem.Children).Any()
										&& !favItem.Children.Except(Children).Any()));
				}
			}

			return result;
		}

		public override int GetHashCode()
		{
			// Uses the Id's hash, or the reference hash when Id is null.
			return this.Id?.GetHashCode() ?? base.GetHashCode();
		}
		#endregion

		/// <summary>
		/// Creates Children when it is null so the collection extension AddSubfolder always has a
		/// target, then returns that extension's result.
		/// </summary>
		public IFavoriteItem AddSubfolder(string subFolderPath, char delimiter = '\n', bool createdByUser = true)
		{
			if (Children == null)
			{
				Children = new ObservableCollection<IFavoriteItem>();
			}

			return Children.AddSubfolder(subFolderPath, delimiter, createdByUser);
		}
	}
}
