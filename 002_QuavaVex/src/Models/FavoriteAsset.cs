/*
 * Models a bookmark or folder node in a favorites tree. It is serialized under the DataContract
 * member names and raises change notification for Title, Url, Children and IsSelected. Folders
 * hold their child assets in an observable collection. FindFolder walks that tree by a delimited
 * path of titles, and AddSubfolder builds a path beneath this node through a collection extension.
 * Equality compares the scalar fields and treats AppContexts and Children as sets, while hashing
 * uses only Id. CalculateDelta compares this node with an updated copy and returns a partial asset
 * holding only a changed Title or Url.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;

namespace QuavaVex.Models
{
    [DataContract]
    public class FavoriteAsset : IEqualityComparer<FavoriteAsset>, IEquatable<FavoriteAsset>, INotifyPropertyChanged
    {
        /// <summary>
        /// Type keeps its default enum value.
        /// </summary>
        public FavoriteAsset()
        {
            this.Id = null;
            this.ModTime = null;
            this.Title = null;
            this.Url = null;
        }

        /// <summary>
        /// Assets built from a url alone are always bookmarks, with no Id or ModTime until the
        /// server assigns them.
        /// </summary>
        public FavoriteAsset(string url, string title = null)
        {
            this.Id = null;
            this.ModTime = null;
            this.Title = title;
            this.Url = url;
            this.Type = FavoriteAssetType.Bookmark;
        }

        public FavoriteAsset(Models.DropData.Favorite favoriteDrop)
        {
            this.Id = null;
            this.ModTime = null;
            this.Title = favoriteDrop.Title;
            this.Url = favoriteDrop.Url;
            this.Type = FavoriteAssetType.Bookmark;
        }

        /// <summary>
        /// Splits the path and drops empty segments. The first segment must match this node's title
        /// (normalized), and this node must be a folder. A single-segment path returns this node
        /// with a null ancestor. Otherwise the search descends through child folders, and the out
        /// values track the parent of the final match. For example, from "Root", the path
        /// "Root\nA\nB" returns B with ancestorFolder A and ancestorPath "Root\nA". On a miss it
        /// returns null, and the out values keep whatever point was reached.
        /// </summary>
        public FavoriteAsset FindFolder(string fullPath, out FavoriteAsset ancestorFolder, out string ancestorPath, char pathDelimiter = '\n')
        {
            ancestorFolder = null;
            ancestorPath = String.Empty;

            ancestorFolder = this;
            var parts = fullPath.Split(new[] { pathDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (ancestorFolder.Title.NormalizedEquals(parts[0]) && ancestorFolder.Type == FavoriteAssetType.Folder)
            {
                if (parts.Length == 1)
                {
                    ancestorFolder = null;
                    return this;
                }

                //start at index 1 to be able to track the relative parent of a folder that will be found - why we need ancestery.
                FavoriteAsset folder = null;
                ancestorPath = this.Title;
                for (int i = 1; i < parts.Length; i++)
                {
                    if (ancestorFolder.Children != null)
                    {
                        folder = ancestorFolder.Children.FirstOrDefault(f => f.Type == FavoriteAssetType.Folder && f.Title.NormalizedEquals(parts[i]));
                        if (folder != null)
                        {
                            if (i != parts.Length - 1)
                            {
                                ancestorFolder = folder;
                                ancestorPath += pathDelimiter + folder.Title;
                            }
                            else if (i == parts.Length - 1)
                            {
                                return folder;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            return null;
        }


        string title;
        ObservableCollection<FavoriteAsset> children;
        string url;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares with Object.Equals. Only when the value differs does it assign the field and
        /// raise PropertyChanged under the calling member's name. It returns whether the value
        /// changed.
        /// </summary>
        bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string memberName = "")
        {
            bool valueChanged = false;
            if (!Object.Equals(field, newValue))
            {
                valueChanged = true;
                field = newValue;
                if (!String.IsNullOrWhiteSpace(memberName))
                {
                    var handler = PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs(memberName));
                }
            }
            return valueChanged;
        }

        /// <summary>
        /// Assigns the other asset's Children and AppContexts references without cloning them.
        /// Title, Url and Children go through their setters and may raise notifications.
        /// </summary>
        public void CopyFrom(FavoriteAsset other)
        {
            this.AppContexts = other.AppContexts;
            this.Children = other.Children;
            this.Id = other.Id;
            this.ModTime = other.ModTime;
            this.Title = other.Title;
            this.Type = other.Type;
            this.Url = other.Url;
        }

        /// <summary>
        /// Null-safe. AppContexts and Children are compared as sets via Except in both directions,
        /// so order and duplicates are ignored; for example ["a","a","b"] equals ["b","a"]. Child
        /// comparison reuses this equality recursively.
        /// </summary>
        public bool Equals(FavoriteAsset x, FavoriteAsset y)
        {
            if (x == null && y == null)
                return true;
            else if (x == null || y == null)
                return false;
            else if (x.Id == y.Id &&
                 x.ModTime == y.ModTime &&
                 x.Title == y.Title &&
                 x.Type == y.Type &&
                 x.Url == y.Url &&
                 ((x.AppContexts == null && y.AppContexts == null) || (x.AppContexts != null && y.AppContexts != null &&
                    x.AppContexts.Except(y.AppContexts).Count() == 0 && y.AppContexts.Except(x.AppContexts).Count() == 0)) &&
                 ((x.Children == null && y.Children == null) || (x.Children != null && y.Children != null && x.Children.Except(y.Children).Count() == 0 && y.Children.Except(x.Children).Count() == 0)))
                return true;
            else
                return false;
        }

        public int GetHashCode(FavoriteAsset obj)
        {
            // Only Id is hashed, which stays consistent because equal assets share an Id. A null
            // Id hashes to 0.
            return obj.Id.GetHashCode();
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FavoriteAsset);
        }

        public bool Equals(FavoriteAsset other)
        {
            return Equals(this, other);
        }

        /// <summary>
        /// Determine difference between update and this, and return as a favorite with properties that differ in
        /// update.  Note, currently Title and Url are the differences we are handling in the implementation.
        /// Note, title differences are always included (because no other way to track removal of title)
        /// </summary>
        /// <param name="update"></param>
        /// <returns>null when no difference found, Favorite asset with different properties otherwise</returns>
        public FavoriteAsset CalculateDelta(FavoriteAsset update)
        {
            // The delta always carries this asset's Type and Id. A changed Url is included only
            // for bookmarks. A differing Title is included even when the new title is null. If
            // update is null or nothing differs, the result is null. For example, comparing a
            // bookmark ("A", "u") with ("A", "v") gives a delta with Url "v" and Title null.
            bool deltaFound = false;
            if (update != null)
            {
                FavoriteAsset delta = new FavoriteAsset();
                delta.Type = this.Type;
                delta.Id = this.Id;

                //Only bookmarks/favorites to pick up new url - set on delta favorite object
                if (this.Type == FavoriteAssetType.Bookmark && String.Compare(update.Url, this.Url) != 0)
                {
                    delta.Url = update.Url;
                    deltaFound = true;
                }

                //Always include title to see lack of title here as well, and delta, but don't make modtime so a delta
                if (String.Compare(update.Title, this.Title) != 0)
                {
                    delta.Title = update.Title;
                    deltaFound = true;
                }

                if (deltaFound)
                    return delta;

            }
            return null;
        }

        public FavoriteAsset AddSubfolder(string subFolderPath, char delimiter = '\n' )
        {
            // Creates the collection on first use, so a bookmark or an empty folder can receive
            // subfolders.
            if (this.Children == null)
            {
                this.Children = new ObservableCollection<FavoriteAsset>();
            }
            return Children.AddSubfolder(subFolderPath, delimiter);
        }

        public override string ToString()
        {
            return this.Title;
        }

        /// <summary>
        /// UI selection state only; it is not serialized.
        /// </summary>
        bool isSelected;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                SetProperty(ref isSelected, value);
            }
        }

        /// <summary>
        /// Id and ModTime do not raise notifications. Null values are omitted when serializing.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "modTime", EmitDefaultValue = false)]
        public long? ModTime { get; set; }

        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                SetProperty(ref title, value);
            }
        }

        [DataMember(Name = "appContexts", EmitDefaultValue = false)]
        public IEnumerable<string> AppContexts { get; set; }

        /// <summary>
        /// Always serialized, even when it holds the default value.
        /// </summary>
        [DataMember(Name = "type")]
        public FavoriteAssetType Type { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                SetProperty(ref url, value);
            }
        }

        [DataMember(Name = "children", EmitDefaultValue = false)]
        public ObservableCollection<FavoriteAsset> Children
        {
            get
            {
                return children;
            }
            set
            {
                SetProperty(ref children, value);
            }
        }

        public bool IsRootFolder
        {
            get
            {
                // The root is identified as the folder whose Id is 0.
                return Id == 0 && Type == FavoriteAssetType.Folder;
            }
        }
    }
}
