/*
 * Loads a catalogue of suggested sites and acts on the one the view marks as selected. The
 * constructor asks for the feed at a configured URL. When that URL has the local test prefix, it
 * first starts a test server that serves the built-in sample JSON. The response callback drops
 * entries that need a newer app version, moves the first default-category entry to the front and
 * puts copies of the featured entries ahead of everything. It then replaces the contents of the
 * shared IconData collection. The commands and the drag source all read SelectedIconData: they
 * save it to a folder, open the folder editor for it, add it to the carousel or to an email, or
 * package it for dragging, and most of them record a metrics action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.DropData;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Util.Favorites.v2;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NuGet;

namespace QuavaVex.ViewModels
{
    public class AddIconControlViewModel : BindableBase, IDragDataSource
    {
        private string _filterText;
        private string _sampleAddIconJson;

        public ICommand SaveToFavoriteFolderCommand { get; private set; }

        public ICommand CreateFavoriteFolderCommand { get; private set; }

        public ICommand OpenUrl { get; private set; }

        public ICommand FavoriteToCarouselCommand { get; private set; }

        public ICommand FavoriteToMail { get; private set; }

        private AddIconData _selectedIconData;

        /// <summary>
        /// Set from the view. Every command body and GetDragData does nothing when it is null.
        /// </summary>
        public AddIconData SelectedIconData
        {
            get { return _selectedIconData; }
            set { SetProperty(ref _selectedIconData, value); }
        }

        public string FilterText
        {
            get { return _filterText;}
            set
            {
                // The default view is refreshed only on a real change, so any filter attached to
                // that view is run again. No PropertyChanged is raised for FilterText.
                if(_filterText != value)
                {
                    _filterText = value;
                    CollectionViewSource.GetDefaultView(IconData).Refresh();
                }
            }
        }

        public ObservableCollectionWithAppend<AddIconData> IconData
        {
            // The collection is held by ObservableCollectionManager rather than by this instance,
            // so each new instance's load replaces the items that every other binder sees.
            get { return ObservableCollectionManager.IconData; }
        }

        public string OpenGroup
        {
            // After the ordering done in the load callback, the first item is a featured copy when
            // any entry is featured, and otherwise the moved default-category entry.
            get { return IconData == null || IconData.Count == 0 ? null : IconData[0].Category; }
        }

        /// <summary>
        /// Positions 0 and -1 (FindIndex found nothing) leave the list unchanged. For example, [A,
        /// B, C] with position 2 becomes [C, A, B].
        /// </summary>
        private void MoveToHead(List<AddIconData> icons, int position)
        {
            if (position > 0)
            {
                var move = icons[position];
                icons.RemoveAt(position);
                icons.Insert(0, move);
            }
        }

        /// <summary>
        /// The JSON that the test server sends when the feed URL points at it.
        /// </summary>
        public string SampleAddIconJson
        {
            get { return _sampleAddIconJson;}
        }

        public AddIconControlViewModel()
        {
            SaveToFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(SaveToFolder);
            CreateFavoriteFolderCommand = new DelegateCommand<IFavoriteItem>(CreateFolder);

            OpenUrl = new DelegateCommand<string>(value =>
            {
                CommandHandler.Instance.HandleCommand(value);
            });

            // The icon is first made locally from CustomIconLink and awaited. Only then is the
            // entry added to the carousel as user-generated.
            FavoriteToCarouselCommand = new DelegateCommand(async () =>
            {
                var selected = SelectedIconData;
                if (null != selected)
                {
                    var iconLocalSource = await FavIconHandler.Instance.MakeToolbarIconFromUrlAsync(selected.CustomIconLink);
                    ToolbarHandler.Instance.AddItemToCarousel(selected.UrlCommand, iconLocalSource, selected.Title, true, ToolbarItemData.ItemSources.UserGenerated);
                    Metrics.Instance.TrackAction("AddFavoriteWindow", "addToCarousel", new Dictionary<string, string>() {{ "c_str1", selected.Title } });
                }
            });

            FavoriteToMail = new DelegateCommand(() =>
            {
                if (null != SelectedIconData)
                {
                    this.AddUrlToMail(SelectedIconData.UrlCommand, SelectedIconData.Title);
                    Metrics.Instance.TrackAction("AddFavoriteWindow", "addToEmail", new Dictionary<string, string>() { { "c_str1", SelectedIconData.Title } });
                }
            });

            // A JSON array using every field the feed can carry: featured, category, title,
            // description, urlCommand, customIconLink, keywordsList and minVersion. Some entries
            // leave fields out, and two entries share a title but have different minVersion
            // values, which exercises the version filter.
            _sampleAddIconJson =
@"[{""featured"": true,""category"": ""Part 2"",""title"": ""Nodejs main page"",""description"": ""Nodejs.org - Information and download for Node"",""urlCommand"": ""https://nodejs.org/"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=nodejs.org""
},
{""category"": ""Default"",""title"": ""Free Scan"",""description"": ""Clean and speed your PC"",""urlCommand"": ""http://get.portal.example/free-scan/?ncid=clt_tlb_fsn"", ""customIconLink"": ""/ToolbarResources/CarouselIcon00.png""
},
{""category"": ""Default"",""title"": ""Games"",""description"": ""need a break? Play games or download games here"",""urlCommand"": ""http://www.portal.example/games/?icid=aolclient_toolbar_games"", ""customIconLink"": ""/ToolbarResources/GameController.png""
},
{""category"": ""Part 2"",""title"": ""JetBrains"",""description"": ""JetBrains.com .NET development tools."",""urlCommand"": ""https://www.jetbrains.com/"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=www.jetbrains.com""
},
{""category"": ""Default"",""title"": ""Secure PC"",""description"": ""Keep your PC up to date and free from viruses and malware"",""urlCommand"": ""https://productcentral.portal.example/products/super-anti-spyware-protection?ncid=mbr_rusacqtlb00000002"", ""customIconLink"": ""/ToolbarResources/SaS_TB_icon_gear.png""
},
{""category"": ""Other"",""title"": ""Size Test"",""description"": ""12345678901234567890123456789012345678901234567890 12345678901234567890123456789012345678901234567890 12345678901234567890123456789012345678901234567890 12345678901234567890123456789012345678901234567890 "",
""urlCommand"": ""https://www.portal.example""
},
{""category"": ""Other"",""title"": ""Text Wrapping Test"",""description"": ""1) Just some junk here to see the text wrap for testing.  This text is just a place holder to see how the text wraps as it fills up it area.  We need enough text here to make 3 or more lines happen.  We need even more text if we want to overflow the 3 line limit."",
""minVersion"": ""11.0.1""
},
{""category"": ""Other"",""title"": ""Text Wrapping Test 2"",""description"": ""2) Just some junk here to see the text wrap for testing.  This text is just a place holder to see how the text wraps as it fills up it area.  We need enough text here to make 3 or more lines happen.  We need even more text if we want to overflow the 3 line limit.""
},
{""category"": ""Other"",""title"": ""Text Wrapping Test 3"",""description"": ""3) Just some junk here to see the text wrap for testing.  This text is just a place holder to see how the text wraps as it fills up it area."",""urlCommand"": ""https://www.portal.example/""
},
{""category"": ""Other"",""description"": ""4) Just some junk here to see the text wrap for testing.  This text is just a place holder to see how the text wraps as it fills up it area."",""urlCommand"": ""https://www.portal.example/""
},
{""featured"": true,""category"": ""Common"",""title"": ""LANRAVEX"",""description"": ""Portal.example main page"",""urlCommand"": ""https://www.portal.example"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=www.portal.example"",
""keywordsList"": [""foo"", ""bar""]},
{""featured"": true,""category"": ""Common"",""title"": ""GOOGLE Search"",""description"": ""Google.com general search"",""urlCommand"": ""https://www.google.com"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=www.google.com""
},
{""featured"": true,""category"": ""Common"",""title"": ""Facebook"",""description"": ""Facebook.com main page"",""urlCommand"": ""https://www.facebook.com"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=www.facebook.com""
},
{""featured"": true,""category"": ""Common"",""title"": ""LANRAVEX"",""description"": ""Future Portal.example main page"",""urlCommand"": ""https://www.portal.example"",""customIconLink"": ""https://www.google.com/s2/favicons?domain=www.portal.example"",
""keywordsList"": [""foo"", ""bar""],""minVersion"": ""11.1.0""}
]";

            var url = PrefsHandler.AddAFavoriteUrl;

            // Serve up from the test server if the URL is configured to do so.
            if (url.StartsWith(TestWebServer.TestPrefixes[0]))
            {
                TestWebServer.Instance.ServeData(new ServerRequestData(_sampleAddIconJson));
                TestWebServer.Instance.Run();
            }

            // The callback returns true when the text parses into a list and false when FromJson
            // gives null, and in the false case IconData is left as it was.
            WebRequestState state = WebRequestor.Instance.GetAsynchronous(url, "", (json, _) =>
            {
                var jsonString = json.GetString();
                var jsonData = AddIconData.FromJson(jsonString);

                if (jsonData != null)
                {
                    var appVer = new SemanticVersion(UpdateHandler.CurrentVersion);
                    // An entry is kept only when the app version is at least its minVersion. For
                    // example, with the app at 11.0.5, a minVersion of 11.0.1 is kept and 11.1.0
                    // is dropped.
                    jsonData = jsonData.Where(item => appVer.CompareTo(new SemanticVersion(item.MinVersion)) >= 0).ToList();

                    // Only the first entry in the default category is moved. When none exists,
                    // FindIndex returns -1 and MoveToHead ignores it.
                    var index = jsonData.FindIndex(iconData => iconData.Category == Resources.AddIconDefault);
                    MoveToHead(jsonData, index);

                    // Featured entries are collected after the move, so their copies follow the
                    // list's order at that point.
                    var featured = jsonData.Where(item => item.Featured).ToList();
                    int i = 0;

                    // Insert a copy of featured items at the head of the list.
                    foreach (var iconData in featured)
                    {
                        // The copies take the featured category while the originals stay in their
                        // own categories, so each featured entry is listed twice. Inserting at i++
                        // keeps their order: F1 and F2 become [F1', F2', ...rest].
                        var copy = new AddIconData();
                        copy.ShallowCopyProperties(iconData);
                        copy.Category = Resources.AddIconFeatured;
                        jsonData.Insert(i++, copy);
                    }

                    // The old items are cleared, as ClearIfNeeded decides, and the filtered list
                    // is added in a single Append call.
                    IconData.ClearIfNeeded();
                    IconData.Append(jsonData);

                    // Stop the server if it was started.
                    if (url.StartsWith(TestWebServer.TestPrefixes[0]))
                    {
                        // The server is stopped here, once the new data has been appended.
                        TestWebServer.Instance.Stop();
                    }
                    return true;
                }
                else
                {
                    if (url.StartsWith(TestWebServer.TestPrefixes[0]))
                    {
                        TestWebServer.Instance.Stop();
                    }
                    return false;
                }
            });
            
            // The locale header is added to the request object that GetAsynchronous returns. It is
            // the cobrand value, or "en-US" when that value is blank.
            if(state != null && state.Request != null && state.Request.Headers != null)
            {
                var cobrand = UpdateHandler.Cobrand;
                if (string.IsNullOrWhiteSpace(cobrand))
                {
                    cobrand = "en-US";
                }

                state.Request.Headers["locale"] = cobrand;
            }
        }
        
        /// <summary>
        /// This dialog stays open here: the editor command is dispatched and the action is tracked
        /// with no extra metrics data.
        /// </summary>
        private void CreateFolder(IFavoriteItem parent)
        {
            if (null != SelectedIconData)
            {
                var url = SelectedIconData.UrlCommand;
                var title = SelectedIconData.Title;

                var cmdData = new CommandData("showFavoriteEditor")
                {
                    ContextObject = new FavoriteEditorCommandParameters(true, parent, null, true,
                        new FavoriteItem()
                        {
                            Url = url,
                            Name = title
                        })
                };

                CommandHandler.Instance.HandleCommand(cmdData, null);

                Metrics.Instance.TrackAction("AddFavoriteWindow", "createAFavoriteFolder", new Dictionary<string, string>() { });
            }
        }

        private void SaveToFolder(IFavoriteItem parent)
        {
            if (null != SelectedIconData)
            {
                // The same rule as the other dialog: "0" is used when there is no parent folder or
                // its Id is blank.
                var parentId = "0";
                if (null != parent)
                {
                    var lastFavoriteItem = parent.Children.LastOrDefault();
                    if (!string.IsNullOrWhiteSpace(parent.Id))
                    {
                        parentId = parent.Id;
                    }
                }
                else
                {
                    var lastFavoriteItem = FavoritesHandlerV2.Instance.Favorites.LastOrDefault();
                }

                FavoritesHandlerV2.Instance.Add(parentId, Enums.FavoriteAssetType.Bookmark, SelectedIconData.Title, SelectedIconData.UrlCommand);

                Metrics.Instance.TrackAction("AddFavoriteWindow", "addToFavorites", new Dictionary<string, string>() { { "c_str1", SelectedIconData.Title } });
            }
        }

        /// <summary>
        /// Builds one Favorite from the selection under the custom "Favorite" format, plus an HTML
        /// version for other drop targets. It returns null when nothing is selected, so no drag
        /// data is offered.
        /// </summary>
        DataObject IDragDataSource.GetDragData(string Id)
        {
            DataObject data = null;

            if (null != SelectedIconData)
            {
                // DownloadFavIcon is set so that the favicon is downloaded from CustomIconLink,
                // and the source fields name this window and the entry's title.
                IEnumerable<Favorite> items = new Favorite()
                {
                    Url = SelectedIconData.UrlCommand,
                    Title = SelectedIconData.Title,
                    FavoriteIcon = SelectedIconData.CustomIconLink,
                    DownloadFavIcon = true,
                    DragSource = "AddFavoriteWindow",
                    SourceId = SelectedIconData.Title,
                    IsAaf = true
                }.ToEnumerable();

                data = new DataObject("Favorite", items);
                // Passing true lets WPF's DataObject also offer the HTML under formats it can
                // convert to.
                data.SetData(DataFormats.Html, Favorite.ToClibpoardHtml(items), true);
            }

            return data;
        }
    }
}
