/*
 * Defines the toolbar item row stored in the toolbarItems table and the static operations that
 * read and write it. Each ToolbarItemModel method targets one of two stores: the user's database
 * by default, or the global default toolbar when defaultToolbar is true. It reaches that store
 * either by opening a context directly or through Database.Instance.WithContext. Reads give null,
 * zero or an empty list when nothing matches or a query throws, and log the exception. Writes
 * queue inserts or deletes on the LINQ to SQL table and then call Database.Instance.Submit, unless
 * StoreItem is told not to submit.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace QuavaVex.Models
{
    /// <summary>
    /// LINQ to SQL row for a toolbar entry, keyed by Uid, with Source holding an ItemSources value
    /// as an int.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name = "toolbarItems")]
    public class ToolbarItemData : BindableBase, IFavItem
    {
        #region - Enums -

        /// <summary>
        /// Values are stored as their int in the source column, so the numbers are what rows hold
        /// and what the queries compare against.
        /// </summary>
        public enum ItemSources
        {
            Unknown = 0,
            DefaultItem = 1,
            UserGenerated = 2,
            AB_Testing = 3,
            LegacyImport = 4,
            Published = 5,
            FromPublished = 6,
            Imported = 7,
            Custom = 8
        }
        #endregion


        /// <summary>
        /// Items made this way start as user generated with priority 10.
        /// </summary>
        public ToolbarItemData()
        {
            Priority = 10;
            Source = (int)ItemSources.UserGenerated;
        }

        /// <summary>
        /// Unlike the parameterless constructor, this leaves Priority at 0 and Description and xaml
        /// null. Source comes from the argument and is Unknown when it is omitted.
        /// </summary>
        public ToolbarItemData(int id, string targetURL, string icon, string label,string favIconUrl = "", string alternateIconUrl = "", bool trackUrl = false, ItemSources source = ItemSources.Unknown, string inputOptions = "", string publishedId = "")
        {
            Uid = id;
            TargetURL = targetURL;
            IconSource = icon;
            Label = label;
            FavIconUrl = favIconUrl;
            AlternateIconUrl = alternateIconUrl;
            TrackUrl = trackUrl;
            Source = (int)source;
            Options = inputOptions;
            PublishedId = publishedId;
        }

        private string iconSource;

        #region - Properties -

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "uid", IsPrimaryKey = true)]
        public int Uid { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "label")]
        public string Label { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "targetURL")]
        public string TargetURL { get; set; }

        /// <summary>
        /// Only IconSource raises property change notification; the other columns are plain
        /// auto-properties.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "IconURL")]
        public string IconSource
        {
            get
            {
                return iconSource;
            }
            set
            {
                SetProperty(ref iconSource, value);
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "favIconUrl")]
        public string FavIconUrl { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "alternateIconURL")]
        public string AlternateIconUrl { get; set; }
        /// <summary>
        /// Preset tooltip hint
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "description", CanBeNull = true)]
        public string Description { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "source")]
        public int Source { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "priority")]
        public int Priority { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "xaml", CanBeNull = true)]
        public string xaml { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "options", CanBeNull = true)]
        public string Options { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "trackUrl")]
        public bool TrackUrl { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "publishedId")]
        public string PublishedId { get; set; }

        #endregion

        /// <summary>
        /// Uses Description when present; otherwise derives a short text from TargetURL.
        /// </summary>
        public string Tooltip
        {
            get
            {
                string toolTipText;
                if (string.IsNullOrEmpty(Description))
                {
                    // Whitespace is removed before looking for a JSON command payload, so spacing
                    // inside the payload does not stop the match.
                    toolTipText = TargetURL.RemoveWhitespace();
                    if (toolTipText.Contains("{\"command\":\"", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // For a command target, the tooltip shows the command name parsed by
                        // CommandHandler instead of the raw payload.
                        var commandData = CommandHandler.Instance.StringToCommandData(toolTipText);
                        toolTipText = commandData.command;
                    }
                    // Replace is case-sensitive, so only lowercase scheme prefixes are stripped.
                    toolTipText = toolTipText.Replace("http://", "");
                    toolTipText = toolTipText.Replace("https://", "");
                    if (toolTipText.Length > 30)
                    {
                        toolTipText = toolTipText.Substring(0, 30);
                        Char ellipses = '…';
                        toolTipText += ellipses.ToString();
                    }
                }
                else
                {
                    toolTipText = Description;
                }
                return toolTipText;
            }
        }

    }

    public class ToolbarItemModel
    {
        /// <summary>
        /// Shared by every method here to log caught exceptions under the Toolbar name.
        /// </summary>
        static NLog.Logger _logger = LogManager.GetLogger("Toolbar");

        #region - Fetch Items -

        /// <summary>
        /// Counts rows in the default or user store. A null table gives 0, and so does an
        /// exception, which is logged.
        /// </summary>
        public static int GetEntryCount(bool defaultToolbar = false)
        {
            int result = 0;
            try
            {
                using (var globalDBContent = defaultToolbar ? QuavaVex.Models.Database.Instance.OpenGlobalContext() : QuavaVex.Models.Database.Instance.OpenUserContext(null, true))
                {
                    var tbitems = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(globalDBContent);
                    result = tbitems == null ? 0 : tbitems.Count();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"While getting count of toolbar items.");
            }
            return result;
        }


        /// <summary>
        /// Returns the first item whose label and target URL both match, or null. Any tests for a
        /// match and ToList()[0] then takes the first row returned; query errors are logged and
        /// leave null.
        /// </summary>
        public static ToolbarItemData GetItem(string label, string targetUrl, QuavaVex.Models.Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            ToolbarItemData retVal = null;
            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(tartgetDBContext);
                try
                {
                    var tbItems = from t in tbTable
                                  where t.Label == label && t.TargetURL == targetUrl
                                  select t;
                    if (tbItems.Any())
                    {
                        retVal = tbItems.ToList()[0];
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "While getting toolbar item");
                }
            }, null, defaultToolbar: defaultToolbar);
            return retVal;
        }

        /// <summary>
        /// Looks up by Uid, the primary key, so at most one row matches. Returns null when the
        /// table is missing, nothing matches or the query throws. Opening the context is outside
        /// the try, so a failure there reaches the caller.
        /// </summary>
        public static ToolbarItemData GetItem(int id, bool defaultToolbar = false)
        {
            ToolbarItemData toolbarItem = null;
            using (var globalDBContent = defaultToolbar ? QuavaVex.Models.Database.Instance.OpenGlobalContext() : QuavaVex.Models.Database.Instance.OpenUserContext(null, true))
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(globalDBContent);
                if (tbTable != null)
                {
                    try
                    {
                        var tbItems = from t in tbTable
                                      where t.Uid == id
                                      select t;
                        if (tbItems.Count() > 0)
                        {
                            toolbarItem = tbItems.ToList()[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"While toolbar item with id {id}.");
                    }
                }
            }
            return toolbarItem;
        }

        /// <summary>
        /// Same pattern keyed on PublishedId, which is not a key column. When several rows share
        /// it, the first row the query returns is used.
        /// </summary>
        public static ToolbarItemData GetItemByPublishedId(string id, bool defaultToolbar = false)
        {
            ToolbarItemData toolbarItem = null;
            using (var globalDBContent = defaultToolbar ? QuavaVex.Models.Database.Instance.OpenGlobalContext() : QuavaVex.Models.Database.Instance.OpenUserContext(null, true))
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(globalDBContent);
                if (tbTable != null)
                {
                    try
                    {
                        var tbItems = from t in tbTable
                                      where t.PublishedId == id
                                      select t;
                        if (tbItems.Count() > 0)
                        {
                            toolbarItem = tbItems.ToList()[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"While toolbar item with id {id}.");
                    }
                }
            }
            return toolbarItem;
        }

        #endregion

        /// <summary>
        /// Stores a menu item record
        /// </summary>
        public static void StoreItem(ToolbarItemData newCarouselItem, bool submit = true, QuavaVex.Models.Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            // Upserts by Uid. An existing row is updated in place; otherwise a new ToolbarItemData
            // is queued for insert and its fields are filled afterwards. This works because the
            // context tracks the object until submit. Description and xaml are not copied.
            Database.Instance.WithContext(targetDataContext =>
            {
                System.Data.Linq.Table<ToolbarItemData> tbitems = null;
                tbitems = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(targetDataContext);

                try
                {
                    ToolbarItemData tbItem = (from t in tbitems
                                              where t.Uid == newCarouselItem.Uid
                                              select t).SingleOrDefault();


                    if (null == tbItem)
                    {
                        tbItem = new ToolbarItemData();
                        tbitems.InsertOnSubmit(tbItem);
                    }

                    tbItem.Uid = newCarouselItem.Uid;
                    tbItem.TargetURL = newCarouselItem.TargetURL;
                    tbItem.IconSource = newCarouselItem.IconSource;
                    tbItem.Label = newCarouselItem.Label;
                    tbItem.Source = newCarouselItem.Source;
                    tbItem.FavIconUrl = newCarouselItem.FavIconUrl;
                    tbItem.AlternateIconUrl = newCarouselItem.AlternateIconUrl;
                    tbItem.TrackUrl = newCarouselItem.TrackUrl;
                    tbItem.Options = newCarouselItem.Options;
                    tbItem.Priority = newCarouselItem.Priority;
                    tbItem.PublishedId = newCarouselItem.PublishedId;

                    // A published item saved into the user's store is marked FromPublished, which
                    // leaves Published to rows of the default toolbar.
                    if (!defaultToolbar && tbItem.Source == (int)ToolbarItemData.ItemSources.Published)
                    {
                        tbItem.Source = (int)ToolbarItemData.ItemSources.FromPublished;
                    }

                    // With submit false, the insert or update stays pending in the context until
                    // it is submitted.
                    if (submit)
                    {
                        QuavaVex.Models.Database.Instance.Submit(targetDataContext, false, false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Exception while saving carousel item.");
                }
            }, dbContext, defaultToolbar: defaultToolbar);
        }


        /// <summary>
        /// Ids below ToolbarHandler.INITIAL_USER_ID are deleted only when allowSysItemDelete is
        /// set; otherwise the call does nothing.
        /// </summary>
        public static void DeleteItem(int id, bool allowSysItemDelete = false, bool defaultToolbar = false)
        {
            Database.Instance.WithContext(context =>
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(context);

                if (id >= ToolbarHandler.INITIAL_USER_ID || allowSysItemDelete)
                {
                    try
                    {
                        var listWithId = from t in tbTable
                                         where t.Uid == id
                                         select t;

                        foreach (ToolbarItemData item in listWithId)
                        {
                            tbTable.DeleteOnSubmit(item);
                        }
                        // Submits even when no row matched the id.
                        QuavaVex.Models.Database.Instance.Submit(context, false, false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Error deleting item.");
                    }
                }
            }, defaultToolbar: defaultToolbar);
        }

        /// <summary>
        /// Clears every toolbar row in the chosen store. ToList materializes the rows before
        /// DeleteAllOnSubmit queues them.
        /// </summary>
        public static void RemoveAllItems(bool defaultToolbar = false)
        {
            Database.Instance.WithContext(context =>
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(context);
                try
                {
                    var results = from p in tbTable select p;
                    tbTable.DeleteAllOnSubmit(results.ToList());
                    QuavaVex.Models.Database.Instance.Submit(context, false, false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting all items.");
                }
            }, defaultToolbar: defaultToolbar);
        }


        /// <summary>
        /// Reads the default toolbar store for Published rows whose Options equals "carousel" or
        /// "static", ordered by ascending Priority. Returns an empty list, never null, when none
        /// match or the query throws.
        /// </summary>
        public static List<ToolbarItemData> GetPublishedToolbarItems(bool carouselItems = true)
        {
            string type;
            List<ToolbarItemData> retVal = new List<ToolbarItemData>();

            if(carouselItems)
            {
                type = "carousel";
            }
            else
            {
                type = "static";
            }

            Database.Instance.WithContext(tartgetDBContext =>
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(tartgetDBContext);
                try
                {
                    var tbItems = from t in tbTable
                                  orderby t.Priority
                                  where t.Source == (int)ToolbarItemData.ItemSources.Published && t.Options == type
                                  select t;
                    if (tbItems.Any())
                    {
                        retVal = tbItems.ToList();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "While getting published toolbar items.");
                }
            }, defaultToolbar: true);

            return retVal;
        }

        /// <summary>
        /// Always runs on the default toolbar store, queuing deletion of each row the query returns
        /// and then submitting.
        /// </summary>
        public static void RemoveAllPublishedItems()
        {
            Database.Instance.WithContext(context =>
            {
                var tbTable = QuavaVex.Models.Database.Instance.GetTable<ToolbarItemData>(context);
                try
                {
                    var results = from p in tbTable select p;
                    tbTable.DeleteAllOnSubmit(results.ToList());
                    QuavaVex.Models.Database.Instance.Submit(context, false, false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting all items.");
                }
            }, defaultToolbar: true);
        }
    }
}
