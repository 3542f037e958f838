/*
 * Converts a sound catalogue between three shapes: a tab-separated sheet, a JSON dictionary from
 * category to CombinedSoundAsset lists, and a flat list of SoundAsset rows. SoundCsvToJson reads
 * sheet rows, splits rows that name several categories, and sorts the rows. It then merges rows
 * sharing a title into one combined asset with Welcome, Goodbye and YouveGotMail parts.
 * ConvertToList parses that JSON and flattens each combined asset into one SoundAsset per present
 * part, with featured copies gathered at the head of the list. The static UseSayMyName flag
 * decides whether the two Say My Name categories are flattened at all.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QuavaVex.Models
{
    public class SoundAsset : IAssetData
    {
        public bool Featured
        {
            get;
            set;
        }

        public string Category
        {
            get;
            set;
        } = String.Empty;

        public string Description => String.Empty;

        public string Title
        {
            get;
            set;
        } = String.Empty;

        public string RelPath
        {
            get;
            set;
        } = String.Empty;
        /// <summary>
        /// Shallow copies made by ShallowCopy share this same list instance.
        /// </summary>
        public List<string> KeywordsList { get; set; }
        public SoundAssetType Type { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields only, so the copy and the original share KeywordsList;
        /// AddSoundAssetToList relies on this to stamp out per-type rows from one template.
        /// </summary>
        public SoundAsset ShallowCopy()
        {
            return (SoundAsset)this.MemberwiseClone();
        }
        public SoundAsset()
        {
        }
    }


    [DataContract()]
    public class ActionSound
    {
        [DataMember(Name = "keywords", EmitDefaultValue = false)]
        public IEnumerable<string> Keywords {get;set;}
        [DataMember(Name = "relPath", EmitDefaultValue = false)]
        public string RelPath
        {
            get;
            set;
        }
        /// <summary>
        /// Read once when the type is initialised, so AssetPath keeps using that base even if the
        /// preference changes later.
        /// </summary>
        static readonly string baseUrl = QuavaVex.Util.PrefsHandler.SoundAssetsBaseUrl;

        public string AssetPath => baseUrl + RelPath;

        public ActionSound()
        {
        }
    }

    [DataContract()]
    public class CombinedSoundAsset
    {
        public const string SAYNAME_FEMALE = "Say My Name Female";
        public const string SAYNAME_MALE = "Say My Name Male";
        public const string ORDERED_SAYNAME_FEMALE = "ZZZ Say My Name Female";
        public const string ORDERED_SAYNAME_MALE = "ZZZ Say My Name Male";

        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title
        {
            get;
            set;
        }

        [DataMember(Name = "featured", EmitDefaultValue = false)]
        public bool Featured
        {
            get;
            set;
        }

        [DataMember(Name = "userSelectable", EmitDefaultValue = false)]
        public bool? UserSelectableRawFlag
        {
            get;
            set;
        }

        /// <summary>
        /// Only an explicit false hides an asset; a missing flag counts as selectable. Because
        /// EmitDefaultValue is false and null is the default for bool?, only rows set to false
        /// carry the key in JSON.
        /// </summary>
        public bool IsUserSelectable => true == UserSelectableRawFlag || null == UserSelectableRawFlag;

        [DataMember(Name = "welcome", EmitDefaultValue = false)]
        public ActionSound Welcome
        {
            get;
            set;
        }

        [DataMember(Name = "goodbye", EmitDefaultValue = false)]
        public ActionSound Goodbye
        {
            get;
            set;
        }

        [DataMember(Name = "youveGotMail", EmitDefaultValue = false)]
        public ActionSound YouveGotMail
        {
            get;
            set;
        }

        public CombinedSoundAsset()
        {
        }

        /// <summary>
        /// Copies references, so both objects share the same ActionSound instances. When given an
        /// ActionSoundAssetFullData, it keeps only the members declared on this class.
        /// </summary>
        public CombinedSoundAsset(CombinedSoundAsset other)
        {
            this.Title = other.Title;
            this.Featured = other.Featured;
            this.UserSelectableRawFlag = other.UserSelectableRawFlag;
            this.Welcome = other.Welcome;
            this.Goodbye = other.Goodbye;
            this.YouveGotMail = other.YouveGotMail;
        }

        static NLog.Logger _logger = NLog.LogManager.GetLogger("CommandHandler");

        /// <summary>
        /// The default value is false so that testing is possible without affecting the default
        /// Welcome/Goodbye/YGM audio for existing screennames.
        /// </summary>
        public static bool UseSayMyName { get; set; } = false;
        /// <summary>
        /// Appends one row per sound type and, for a featured asset, also inserts a copy under the
        /// featured category at featuredPos. Example: with list [A, B] and featuredPos 0, a
        /// featured C is appended to give [A, B, C], then its copy C' goes to index 0 to give [C',
        /// A, B, C], and featuredPos becomes 1. The next featured copy lands at index 1, so
        /// featured copies keep their encounter order.
        /// </summary>
        private void AddSoundAssetToList(List<SoundAsset> assetsFromTree, SoundAsset assetTemplate, ActionSound soundInfo, SoundAssetType type, ref int featuredPos)
        {
            // Add in the common title/type and category/type combos
            SoundAsset soundAsset = assetTemplate.ShallowCopy();
            soundAsset.RelPath = soundInfo.RelPath;
            soundAsset.Type = type;
            assetsFromTree.Add(soundAsset);

            if (soundAsset.Featured)
            {
                SoundAsset featuredItem = soundAsset.ShallowCopy();

                featuredItem.Category = Resources.AddIconFeatured;

                assetsFromTree.Insert(featuredPos++, featuredItem);
            }
        }

        /// <summary>
        /// The template carries this asset's title and featured flag plus the dictionary key as its
        /// category; each present part then yields its own row.
        /// </summary>
        private void AddSoundAssetsToList(List<SoundAsset> assetsFromTree, string category, bool onlyUserSelectable, ref int featuredPos)
        {
            SoundAsset bindableAsset = new SoundAsset { Featured = Featured, Category = category, Title = Title };


            // When onlyUserSelectable is false, assets flagged false are listed as well.
            if (!onlyUserSelectable || IsUserSelectable)
            {
                // Category matching here is case-insensitive, so "say my name male" is skipped
                // just like the constant.
                if (!UseSayMyName
                    && (String.Compare(bindableAsset.Category, SAYNAME_FEMALE, ignoreCase: true) == 0
                     || String.Compare(bindableAsset.Category, SAYNAME_MALE, ignoreCase: true) == 0))
                {
                    return;
                }

                if (Welcome != null)
                    AddSoundAssetToList(assetsFromTree, bindableAsset, Welcome, SoundAssetType.Welcome, ref featuredPos);

                if (Goodbye != null)
                    AddSoundAssetToList(assetsFromTree, bindableAsset, Goodbye, SoundAssetType.Goodbye, ref featuredPos);

                if (YouveGotMail != null)
                    AddSoundAssetToList(assetsFromTree, bindableAsset, YouveGotMail, SoundAssetType.YouveGotMail, ref featuredPos);
            }
        }

        public static List<SoundAsset> ConvertToList(Dictionary<string, IEnumerable<CombinedSoundAsset>> tree, bool onlyUserSelectable = true)
        {
            var list = new List<SoundAsset>();

            int featuredPos = 0;

            var orderedKeys = tree.Keys.ToList().OrderBy(
                key => String.Compare(key, SAYNAME_FEMALE, ignoreCase: true) == 0
                            ? ORDERED_SAYNAME_FEMALE
                            : String.Compare(key, SAYNAME_MALE, ignoreCase: true) == 0
                                // Intentionally put male after female in favor of some default order that already existed.
                                ? ORDERED_SAYNAME_MALE
                                : key);

            foreach (string key in orderedKeys)
            {
                foreach (CombinedSoundAsset item in tree[key])
                {
                    // featuredPos is shared across every key and item, so featured copies from all
                    // categories collect in one block at the front.
                    item.AddSoundAssetsToList(list, key, onlyUserSelectable, ref featuredPos);
                }
            }

            return list;
        }

        /// <summary>
        /// Deserialises with the simple dictionary format, meaning JSON object keys become the
        /// category names.
        /// </summary>
        public static List<SoundAsset> ConvertToList(Stream input, bool onlyUserSelectable = true)
        {
            object deserializeResults = null;

            try
            {
                var ser = new DataContractJsonSerializer(
                    typeof(Dictionary<string, IEnumerable<CombinedSoundAsset>>),
                    new DataContractJsonSerializerSettings
                    {
                        SerializeReadOnlyTypes = true,
                        UseSimpleDictionaryFormat = true
                    });

                deserializeResults = ser.ReadObject(input);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "While convertion the input stream to List<SoundAsset>.");
                // The exception is logged here and rethrown with its original stack, so callers
                // still see the failure.
                throw;
            }

            // ReadObject was given this dictionary type, and the as-cast passes its result on as
            // that type.
            return ConvertToList(deserializeResults as Dictionary<string, IEnumerable<CombinedSoundAsset>>, onlyUserSelectable);
        }

        public static List<SoundAsset> ConvertToList(string json, bool onlyUserSelectable = true)
        {
            try
            {
                // A null json becomes an empty string before parsing rather than failing on
                // GetBytes.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                {
                    return ConvertToList(stream, onlyUserSelectable);
                }
            }
            catch (Exception ex)
            {
                // Failures from parsing or flattening are logged again here and swallowed, so this
                // overload returns null instead of throwing.
                _logger.Error(ex, "While convertion the input JSON to List<SoundAsset>.");
            }

            return null;
        }

        /// <summary>
        /// Example: category "Say My Name Female", type "Welcome" and fileName "Hi_There.mp3" give
        /// "Base/Welcome_Female/Hi_There.mp3". Any other category returns relPath unchanged.
        /// </summary>
        static string AdjustRelPathForSayMyName(string category, string type, string fileName, string relPath)
        {
            if (String.Compare(SAYNAME_FEMALE, category, StringComparison.OrdinalIgnoreCase) == 0)
                relPath = String.Format("Base/{0}_Female/{1}", type, fileName);
            else if (String.Compare(SAYNAME_MALE, category, StringComparison.OrdinalIgnoreCase) == 0)
                relPath = String.Format("Base/{0}_Male/{1}", type, fileName);

            return relPath;
        }

        /// <summary>
        /// Trans sound asset csv file to combined json format.
        /// </summary>
        /// <param name="inCsvData"></param>
        public static string SoundCsvToJson(Stream inCsvData)
        {
            string jsonData;

            // Disposing the reader also closes the caller's inCsvData stream.
            using (StreamReader inCsvFileStream = new StreamReader(inCsvData, Encoding.UTF8))
            {
                bool firstLine = true;

                List<ActionSoundAssetFullData> sortableList = new List<ActionSoundAssetFullData>();

                string line;
                while ((line = inCsvFileStream.ReadLine()) != null)
                {
                    // The first line is treated as a header and skipped whatever it contains.
                    if (firstLine)
                    {
                        firstLine = false;
                        continue;
                    }

                    // Columns are tab-separated; rows with fewer than nine columns are dropped
                    // silently, and column 6 is not read.
                    var column = line.Split('\t');

                    if (column.Length < 9)
                        continue;

                    // Only a case-insensitive "yes" in column 0 marks a row featured. Keywords
                    // come from column 8 split on commas with empty pieces removed, or null when
                    // the column is blank.
                    ActionSoundAssetFullData data = new ActionSoundAssetFullData
                    {
                        Featured = Convert.ToBoolean(String.Compare(column[0], "yes", ignoreCase: true) == 0),
                        Locale = column[1],
                        Category = column[3].Trim(),
                        SoundName = column[4],
                        Title = column[5],
                        RelPath = column[7],
                        Keywords = String.IsNullOrWhiteSpace(column[8]) ? null : column[8].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    };

                    // Any value other than "yes" in column 2, including an empty one, marks the
                    // row not user-selectable. A "yes" leaves the flag null, which
                    // IsUserSelectable also treats as selectable.
                    if (String.Compare(column[2], "yes", ignoreCase: true) != 0)
                        data.UserSelectableRawFlag = false;

                    // Example: category "Fun, Pets" yields two rows, "Fun" and "Pets". "Fun,"
                    // yields just "Fun" because the empty piece is dropped.
                    var categories = data.Category.Split(',');

                    // Each split row is a shallow copy, so the copies share the same Keywords
                    // array.
                    if (categories.Length > 1)
                    {
                        foreach (var category in categories)
                        {
                            var catRow = data.ShallowCopy();

                            catRow.Category = category.Trim();

                            if (!String.IsNullOrWhiteSpace(catRow.Category))
                                sortableList.Add(catRow);
                        }
                    }
                    else if (!string.IsNullOrEmpty(data.Category))
                        sortableList.Add(data);

                }

                // The sort uses the same Say My Name ordering as ConvertToList, then title.
                // OrderBy is stable, so rows with the same category and title keep their file
                // order.
                var orderedList = sortableList.OrderBy(
                        a => String.Compare(a.Category, SAYNAME_FEMALE, ignoreCase: true) == 0
                            ? ORDERED_SAYNAME_FEMALE
                            : String.Compare(a.Category, SAYNAME_MALE, ignoreCase: true) == 0
                                // Intentionally put male after female in favor of some default order that already existed.
                                ? ORDERED_SAYNAME_MALE
                                : a.Category)
                    .ThenBy(b => b.Title);

                // The loop depends on the sort: a combined asset is closed whenever the title
                // changes, and a category's list is stored whenever the category changes. Rows
                // that share a category and title must therefore be adjacent.
                string
                    prevCategory = "",
                    prevSoundName = "";
                var subList = new List<CombinedSoundAsset>();
                CombinedSoundAsset prevAsset = null;
                var sortedDictionary = new Dictionary<string, IEnumerable<CombinedSoundAsset>>();

                foreach (var item in orderedList)
                {
                    // If we've changed categories...
                    if (prevCategory != item.Category)
                    {
                        // Deal with remaining prevAsset if present...
                        if (prevAsset != null)
                        {
                            // The open asset belongs to the previous category, so it must be added
                            // before that category's list is stored.
                            subList.Add(prevAsset);
                            prevAsset = null;
                        }

                        // Deal with remaining subList if present...
                        if (!String.IsNullOrEmpty(prevCategory) && 0 < subList.Count)
                        {
                            sortedDictionary[prevCategory] = subList;
                        }

                        // Reset category.
                        prevCategory = item.Category;

                        // Resetup array.
                        subList = new List<CombinedSoundAsset>();
                    }

                    // Switching to a new title closes the current combined asset. Later rows with
                    // the same title add parts to that asset until the title changes.
                    if (prevSoundName != item.Title)
                    {
                        if (prevAsset != null)
                        {
                            subList.Add(prevAsset);
                            prevAsset = null;
                        }

                        prevSoundName = item.Title;
                    }

                    if (prevAsset == null)
                        prevAsset = new CombinedSoundAsset(item);

                    // One featured row is enough to mark the whole combined asset featured.
                    prevAsset.Featured |= item.Featured;

                    // Example: RelPath "Hello There.mp3" becomes "Hello_There.mp3", giving
                    // "Base/Celebrity/Hello_There.mp3" unless a Say My Name category rewrites it.
                    var title = item.RelPath.Replace(" ", "_");

                    var actionAsset = new ActionSound()
                    {
                        RelPath = "Base/Celebrity/" + title,
                        Keywords = item.Keywords
                    };

                    // Spaces and apostrophes are stripped so that "You've Got Mail" matches
                    // "youvegotmail". A sound name matching none of the three adds no part, and a
                    // repeated type within a group overwrites the earlier part.
                    var type = item.SoundName.Replace(" ", "").Replace("'", "");

                    if (String.Compare("welcome", type, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        actionAsset.RelPath = AdjustRelPathForSayMyName(item.Category, "Welcome", title, actionAsset.RelPath);
                        prevAsset.Welcome = actionAsset;
                    }
                    else if (String.Compare("goodbye", type, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        actionAsset.RelPath = AdjustRelPathForSayMyName(item.Category, "Goodbye", title, actionAsset.RelPath);
                        prevAsset.Goodbye = actionAsset;
                    }
                    else if (String.Compare("youvegotmail", type, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        actionAsset.RelPath = AdjustRelPathForSayMyName(item.Category, "YGM", title, actionAsset.RelPath);
                        prevAsset.YouveGotMail = actionAsset;
                    }
                }

                // Deal with remaining prevAsset if present...
                if (prevAsset != null)
                {
                    // Groups are otherwise closed only when a later row differs, so the last asset
                    // and category are stored after the loop.
                    subList.Add(prevAsset);
                    prevAsset = null;
                }

                // Deal with remaining subList if present...
                if (!String.IsNullOrEmpty(prevCategory) && 0 < subList.Count)
                {
                    sortedDictionary[prevCategory] = subList;
                }

                // An empty or header-only sheet reaches here with an empty dictionary.
                jsonData = sortedDictionary.ToJson(false);
            }

            return jsonData;
        }

        /// <summary>
        /// Trans sound asset csv file to combined json format, and saved the data from memory to JSON file.
        /// </summary>
        /// <param name="inCsvData"></param>
        public static void SoundCsvToJsonStream(Stream inCsvData, Stream outJsonData)
        {
            string jsonData = SoundCsvToJson(inCsvData);

            // When the JSON is blank, nothing is written and outJsonData is left open; otherwise
            // the stream is closed after writing.
            if (!string.IsNullOrWhiteSpace(jsonData))
            {
                byte[] jsonByteData = Encoding.UTF8.GetBytes(jsonData);
                outJsonData.Write(jsonByteData, 0, jsonByteData.Length);
                outJsonData.Close();
            }
        }
    }
    /// <summary>
    /// Full data for ActionSoundAsset
    /// </summary>
    public class ActionSoundAssetFullData : CombinedSoundAsset
    {

        public string Category
        {
            get;
            set;
        }

        public string Locale
        {
            get;
            set;
        }
        public string SoundName
        {
            get;
            set;
        }

        public string RelPath
        {
            get;
            set;
        }

        public IEnumerable<string> Keywords { get; set; }

        public string OriginalCategory
        {
            get;
            set;
        }

        public string AssetPath
        {
            get;
            set;
        }

        /// <summary>
        /// Both copy methods clone memberwise, so copies share Keywords and the ActionSound
        /// references.
        /// </summary>
        public ActionSoundAssetFullData ShallowCopy()
        {
            return (ActionSoundAssetFullData)this.MemberwiseClone();
        }

        public ActionSoundAssetFullData FullDataShallowCopy()
        {
            return (ActionSoundAssetFullData)this.MemberwiseClone();
        }

        /// <summary>
        /// Falls back to Category when OriginalCategory is null, empty or whitespace.
        /// </summary>
        public string DisplayCategory => String.IsNullOrWhiteSpace(OriginalCategory) ? Category : OriginalCategory;

        public bool Searchable
        {
            get;
            internal set;
        }

        public ActionSoundAssetFullData() : base()
        {
        }
    }
}
