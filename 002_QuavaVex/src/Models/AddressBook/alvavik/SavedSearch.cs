/*
 * Models saved searches exchanged as data contracts, each with decorations and a raw query string.
 * ParseRawQuery reads the raw query into the from, to, cc, bcc, subject and body fields.
 * GetFormattedFindString turns those fields into display text with localized labels, and
 * RemakeRawQuery writes them back into the raw query. FindQuery caches the display text.
 * ConvertFromMailFilter fills the same fields from a MessageFilterFilter, and PopulateFolderInfo
 * resolves a folder decoration through JwsSupport.
 */
using QuavaVex.Jws;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace QuavaVex.Models.AddressBook.alvavik
{
    /// <summary>
    /// An id and type pair. PopulateFolderInfo reads only the first one, and only when its type is
    /// FOLDER.
    /// </summary>
    [DataContract]
    public class Decoration
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string type { get; set; }
    }

    /// <summary>
    /// Only DataMember members are serialized. The folder fields, OldFilterIndex, OldStyleFilter,
    /// FindQuery and the six query fields are rebuilt from rawQuery, decorations or a converted
    /// filter.
    /// </summary>
    [DataContract]
    public class SavedSearch
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string name { get; set; }

        /// <summary>
        /// Serialized as query. It holds text such as from:\"sales team\" subject:report, which
        /// ParseRawQuery reads and RemakeRawQuery rewrites.
        /// </summary>
        [DataMember(Name = "query")]
        public string rawQuery { get; set; }

        [DataMember]
        public List<string> types { get; set; }

        [DataMember]
        public long priority { get; set; }

        [DataMember]
        public long applyPriority { get; set; }

        [DataMember]
        public List<Decoration> decorations { get; set; }

        [DataMember]
        public List<string> userQueries { get; set; }

        [DataMember]
        public List<string> accountIds { get; set; }

        [DataMember]
        public List<string> folderIds { get; set; }

        public string DestinationFolderName { get; set; }

        public string DestinationFolderId { get; set; }

        public long OldFilterIndex { get; set; }

        public bool OldStyleFilter;

        /// <summary>
        /// Cached display text. The getter computes it while it is empty, so a search with no
        /// fields set reparses on every read. Once it is non-empty, it is returned as is.
        /// </summary>
        private string _findQuery = string.Empty;
        public string FindQuery
        {
            get
            {
                if (string.IsNullOrEmpty(_findQuery))
                {
                    _findQuery = GetFormattedFindString();
                }

                return _findQuery;
            }

            private set { _findQuery = value; }
        }

        /// <summary>
        /// Query fields filled by ParseRawQuery or ConvertFromMailFilter, and read by
        /// GetFormattedFindString, RemakeRawQuery and Equals.
        /// </summary>
        public string from;
        public string to;
        public string cc;
        public string bcc;
        public string subject;
        public string body;

        /// <summary>
        /// Sets from, to, cc, bcc, subject or body for each matching key, compared without case.
        /// Other keys and empty values are ignored, a later pair overwrites an earlier one for the
        /// same key, and fields with no pair keep their value. rawQuery must not be null, because
        /// Regex.Matches throws on null.
        /// </summary>
        public void ParseRawQuery()
        {
            // Group 1 is the key. The value is either quoted text, with an optional backslash
            // before each quote, captured lazily in group 2, or an unquoted run without spaces or
            // quotes in group 3. For example, from:\"sales team\" subject:report gives (from,
            // sales team) and (subject, report).
            MatchCollection setsOfQueries = Regex.Matches(rawQuery, @"(\w+):\s*(?:\\?""([^""]*?)\\?""|([^\s""]+))");

            foreach (Match possibleQuery in setsOfQueries)
            {
                string[] parse = { possibleQuery.Groups[1].Value, possibleQuery.Groups[2].Success ? possibleQuery.Groups[2].Value : possibleQuery.Groups[3].Value };
                // Empty values, such as to:"", are skipped, so they never clear a field that is
                // already set.
                if (parse.Length == 2 && parse[1].Length > 0)
                {
                    //assign
                    if (string.Equals(parse[0], "from", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        from = parse[1];
                    }
                    else if (string.Equals(parse[0], "to", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        to = parse[1];
                    }
                    else if (string.Equals(parse[0], "cc", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        cc = parse[1];
                    }
                    else if (string.Equals(parse[0], "bcc", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        bcc = parse[1];
                    }
                    else if (string.Equals(parse[0], "subject", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        subject = parse[1];
                    }
                    else if (string.Equals(parse[0], "body", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        body = parse[1];
                    }
                }
            }
        }

        /// <summary>
        /// Parses rawQuery first. It then appends each non-empty field as its localized label, a
        /// space, the value and a space, in the fixed order from, to, cc, bcc, subject, body. The
        /// result ends with a space, and it is empty when no field is set.
        /// </summary>
        public string GetFormattedFindString()
        {
            // Pairs found in rawQuery overwrite any values set earlier, so rawQuery must be
            // non-null here.
            ParseRawQuery();

            string findString = string.Empty;

            if (!string.IsNullOrEmpty(from))
            {
                findString += QuavaVex.Properties.Resources.MailHeaderFromField;
                findString += " ";
                findString += from;
                findString += " ";
            }

            if (!string.IsNullOrEmpty(to))
            {
                findString += QuavaVex.Properties.Resources.MailHeaderToField;
                findString += " ";
                findString += to;
                findString += " ";
            }

            if (!string.IsNullOrEmpty(cc))
            {
                findString += QuavaVex.Properties.Resources.MailHeaderCcField;
                findString += " ";
                findString += cc;
                findString += " ";
            }

            if (!string.IsNullOrEmpty(bcc))
            {
                findString += QuavaVex.Properties.Resources.MailHeaderBccField;
                findString += " ";
                findString += bcc;
                findString += " ";
            }

            if (!string.IsNullOrEmpty(subject))
            {
                findString += QuavaVex.Properties.Resources.MailHeaderSubjectField;
                findString += " ";
                findString += subject;
                findString += " ";
            }

            if (!string.IsNullOrEmpty(body))
            {
                findString += QuavaVex.Properties.Resources.MessageBodyContainsLeadin;
                findString += " ";
                findString += body;
                findString += " ";
            }

            return findString;
        }

        /// <summary>
        /// Writes each non-empty field as key:\"value\" plus a space, in the order from, to, cc,
        /// bcc, body, subject. With no fields set, rawQuery becomes empty. The output matches the
        /// quoted branch of the ParseRawQuery pattern, e.g. from:\"sales team\" followed by a
        /// space.
        /// </summary>
        public void RemakeRawQuery()
        {
            string findString = string.Empty;

            if (!string.IsNullOrEmpty(from))
            {
                findString += "from:";
                findString += "\\\"";
                findString += from;
                findString += "\\\" ";
            }

            if (!string.IsNullOrEmpty(to))
            {
                findString += "to:";
                findString += "\\\"";
                findString += to;
                findString += "\\\" ";
            }

            if (!string.IsNullOrEmpty(cc))
            {
                findString += "cc:";
                findString += "\\\"";
                findString += cc;
                findString += "\\\" ";
            }

            if (!string.IsNullOrEmpty(bcc))
            {
                findString += "bcc:";
                findString += "\\\"";
                findString += bcc;
                findString += "\\\" ";
            }

            if (!string.IsNullOrEmpty(body))
            {
                findString += "body:";
                findString += "\\\"";
                findString += body;
                findString += "\\\" ";
            }

            if (!string.IsNullOrEmpty(subject))
            {
                findString += "subject:";
                findString += "\\\"";
                findString += subject;
                findString += "\\\" ";
            }

            rawQuery = findString;
        }

        //Parse the decoration list that if there's a folder. Parse the folder 
        public void PopulateFolderInfo()
        {
            //The first decoration is the one that is the folder.
            if (decorations?.FirstOrDefault()?.type == "FOLDER")
            {
                // Reached only when decorations is non-empty and the first entry's type is exactly
                // FOLDER, case-sensitive; otherwise both folder fields keep their values.
                long folderIdLong;
                // Strips every F before parsing, e.g. F1234 gives 1234. An id that still fails to
                // parse leaves both folder fields untouched, and a null id throws.
                if (long.TryParse(decorations[0].id.Replace("F", ""), out folderIdLong))
                {
                    // The round trip through long normalizes the id, e.g. F007 becomes 7.
                    DestinationFolderId = folderIdLong.ToString();
                    var destinationFolderName = JwsSupport.Instance.GetFolder(DestinationFolderId)?.DisplayName;
                    // A folder that is not found, or one with an empty display name, falls back to
                    // the StatusUnknown resource.
                    if (string.IsNullOrEmpty(destinationFolderName))
                    {
                        DestinationFolderName = Properties.Resources.StatusUnknown;
                    }
                    else
                    {
                        DestinationFolderName = destinationFolderName;
                    }
                }

            }
        }

        /// <summary>
        /// The filter index gives id and OldFilterIndex, and priority is the index plus 1500, so
        /// index 3 gives 1503. The first MOVETOFOLDER action supplies the folder name, and each
        /// criterion maps by field onto one query field. rawQuery and decorations stay unset.
        /// actions and criterions must not be null.
        /// </summary>
        public static SavedSearch ConvertFromMailFilter(QuavaVex.Models.Email.JWS.MessageFilterFilter inputFilter)
        {
            var newSearch = new SavedSearch();

            //Custom things that don't exist in the Alvavik savedsearch model.
            newSearch.OldStyleFilter = true;
            newSearch.id = inputFilter.index.ToString();
            newSearch.priority = inputFilter.index + 1500;

            newSearch.name = inputFilter.name;
            newSearch.OldFilterIndex = inputFilter.index;
            //action
            for (int index = 0; index < inputFilter.actions.Count; index++)
            {
                //only care about the move to folder at this moment.
                if (inputFilter.actions[index].type == "MOVETOFOLDER")
                {
                    // Only the first MOVETOFOLDER action counts, and its nested value, bean and
                    // folder must be non-null.
                    newSearch.DestinationFolderName = inputFilter.actions[index].value.folderActionValueBean.folder.name;
                    break;
                }
            }

            // The id is looked up by folder name, so the lookup is skipped when no move action
            // supplied a name.
            if (!string.IsNullOrEmpty(newSearch.DestinationFolderName))
            {
                newSearch.DestinationFolderId = JwsSupport.Instance.GetFolderId(newSearch.DestinationFolderName);
            }

            foreach (QuavaVex.Models.Email.JWS.MessageFilterCriterion criterion in inputFilter.criterions)
            {
                // Strips escaped quotes first and then any remaining backslashes, e.g. \"sales\"
                // becomes sales. A null value stays null.
                string value = criterion.value?.Replace("\\\"", "").Replace("\\", "");

                // Field names compare exactly and case-sensitively. A repeated field overwrites
                // the earlier one, and unlisted fields are dropped.
                switch (criterion.field)
                {
                    case "SENDER":
                        newSearch.from = value;
                        break;

                    case "TO":
                        newSearch.to = value;
                        break;

                    case "CC":
                        newSearch.cc = value;
                        break;

                    case "BCC":
                        newSearch.bcc = value;
                        break;

                    case "SUBJECT":
                        newSearch.subject = value;
                        break;

                    case "BODY":
                        newSearch.body = value;
                        break;
                }
            }

            return newSearch;
        }

        /// <summary>
        /// Compares name, the six query fields and DestinationFolderId with ordinal string
        /// equality; id, priority, rawQuery and the lists are not compared. It is an overload, not
        /// an override of object.Equals, so it applies only to SavedSearch-typed arguments.
        /// </summary>
        public bool Equals(SavedSearch obj)
        {
            return (obj != null && obj.name == this.name &&
                                   obj.from == this.from &&
                                   obj.to == this.to &&
                                   obj.cc == this.cc &&
                                   obj.bcc == this.bcc &&
                                   obj.subject == this.subject &&
                                   obj.body == this.body &&
                                   obj.DestinationFolderId == this.DestinationFolderId);
        }
    }

    /// <summary>
    /// Wrapper serialized with a single member named SavedSearches.
    /// </summary>
    [DataContract]
    public class SavedSearches
    {
        [DataMember(Name = "SavedSearches")]
        public List<SavedSearch> SavedSearchesList { get; set; }
    }

    /// <summary>
    /// This is a save search query with no index and no destination folder. Used for a find quickly while filter
    /// settings are being edited.
    /// </summary>
    public class SavedSearchQuery
    {
        /// <summary>
        /// The same six query fields as SavedSearch, as plain properties with no parsing or
        /// formatting.
        /// </summary>
        public string from { get; set; }
        public string to { get; set; }
        public string cc { get; set; }
        public string bcc { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
    }
}
