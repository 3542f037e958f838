using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using QuavaVex.Jws;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using Xunit;

namespace QuavaVex.Tests
{
    // The web services' response and request handling, run the way JwsSupport, EmailModel and FavoritesHandlerV2 join it.
    public class ServiceResponseTests
    {
        // JwsSupport.LoadIndexedFoldersJson reads the folder list, hides INVISIBLE/CHATS and finds the special folders.
        [Fact]
        public void FolderListResponse_SkipsHiddenFoldersAndFindsSpecialOnes()
        {
            var json = JObject.Parse(@"{""result"":{""folders"":[
                {""id"":""1"",""name"":""Inbox"",""types"":[""INBOX""],""unread"":3,""total"":10},
                {""id"":""2"",""name"":""Hidden"",""types"":[""INVISIBLE""],""unread"":0,""total"":1},
                {""id"":""5"",""name"":""Spam"",""types"":[""BULK""],""unread"":1,""total"":2}]}}");
            var folders = JwsReadData.JwsGetFolders(json, "INVISIBLE", "CHATS").ToList();
            Assert.Equal(new[] { "1", "5" }, folders.Select(f => (string)f["id"]));
            Assert.Equal("5", (string)JwsReadData.JwsGetFolderByType(folders, "BULK")["id"]);
            Assert.Null(JwsReadData.JwsGetFolderByType(folders, "TRASH"));
            Assert.Null(JwsReadData.JwsGetFolders(JObject.Parse(@"{""result"":{}}"), "INVISIBLE"));
        }

        // JwsSupport.HandleMessageUpdates turns result.messages into JwsMessageData grouped by folder.
        [Fact]
        public void MessageUpdates_GiveFolderFlagsSenderAndDate()
        {
            var json = JObject.Parse(@"{""result"":{""messages"":[
                {""id"":""m1"",""folder"":{""id"":""1"",""total"":7},""flags"":{""read"":true},
                 ""headers"":{""subject"":""Hi"",""from"":[{""email"":""a@example.org"",""name"":""A""}],""internalDate"":""1575924000""}}]}}");
            var messages = JwsReadData.JwsGetMessages(json).ToObject<List<JwsMessageData>>();
            var m = Assert.Single(messages);
            Assert.Equal(("1", true, "Hi", "a@example.org"), (m.folderId, m.isRead, m.subject, m.fromEmail));
            Assert.Equal(1575924000000L, m.JavaDate);
            Assert.Equal(7, JwsReadData.JwsMailFolderCountFromMessageData(json));
        }

        // Rename folder and other batch responses: a failed sub-request is found by id and its error code read, a missing one counts as 200.
        [Fact]
        public void Jws_BatchResponse_ErrorsAndHttpCodesPerRequest()
        {
            var json = JObject.Parse(@"{""result"":{""responses"":[
                {""id"":""RenameFolder"",""httpCode"":409,""response"":{""error"":{""code"":""EC-4010"",""message"":""exists""}}},
                {""id"":""Move"",""httpCode"":500,""response"":{""error"":""busy""}}]}}");
            Assert.False(JwsReadData.JwsHttpCodeSucceeded(json, "RenameFolder"));
            Assert.True(JwsReadData.JwsHttpCodeSucceeded(json, "Other"));
            Assert.Equal("EC-4010", JwsReadData.JwsGetError(json, "RenameFolder"));
            Assert.Equal("busy", JwsReadData.JwsGetError(json, "Move"));
            Assert.Equal("", JwsReadData.JwsGetError(JObject.Parse(@"{""result"":{}}"), "Move"));
        }

        // EmailModel loads Alvavik's contacts-by-rank response; only user-curated contacts enter the address book.
        [Fact]
        public void ContactsByRankResponse_KeepsCuratedContactsWithTheirEndpoints()
        {
            var response = JObject.Parse(@"{""total-ranked-contacts-count"":2,""contacts-with-ranks"":[
                {""id"":""c1"",""is_user_curated"":true,""name"":{""name"":""Ann Lee"",""first_name"":""Ann"",""last_name"":""Lee""},
                 ""endpoints"":[{""ep"":""smtp:ann@example.org"",""type"":""work""},{""ep"":""smtp:ann2@example.org"",""type"":""primary""},
                                {""ep"":""tel:555-1234"",""type"":""mobile""}],
                 ""attributes"":[{""key"":""nickname"",""value"":""annie""},{""key"":""lanravex_tag"",""value"":""""}]},
                {""id"":""c2"",""is_user_curated"":false,""endpoints"":[{""ep"":""smtp:x@example.org""}]},
                {""id"":""c3"",""is_user_curated"":true,""endpoints"":[{""ep"":""smtp:bob@example.org""}]}]}").ToObject<ContactsByRankResponse>();
            var book = response.ConvertToAddressBookData();
            Assert.Equal(new[] { "c1", "c3" }, book.Select(b => b.Id));
            var ann = book[0];
            Assert.Equal(("Ann Lee", "annie", Properties.Resources.Uncategorized), (ann.Name.FullName, ann.Nickname, ann.Category));
            Assert.Equal("ann2@example.org", ann.Emails.Single(e => e.Primary).Value);
            Assert.Equal("555-1234", Assert.Single(ann.PhoneList.Values).PhoneNumber);
            Assert.Equal("", book[1].Name.FullName);
            Assert.True(Assert.Single(book[1].Emails).Primary);
        }

        // A contact has one primary email: the one typed primary, else the best-scored one.
        [Fact]
        public void ContactEmails_OnePrimaryTheTypedOneElseTheBestScored()
        {
            var curated = new Contact { id = "c1", endpoints = new List<EndpointWithType> {
                new EndpointWithType { ep = "smtp:work@example.org", type = "work" }, new EndpointWithType { ep = "smtp:home@example.org", type = "primary" } } }.ConvertToAddressBookData();
            Assert.Equal("home@example.org", Assert.Single(curated.Emails, e => e.Primary).Value);

            var ranked = JObject.Parse(@"{""id"":""c2"",""endpoints"":[{""ep"":""smtp:old@example.org"",""score"":0.1},{""ep"":""smtp:new@example.org"",""score"":0.9}]}")
                .ToObject<ContactTransfer>().ConvertToAddressBookData();
            Assert.Equal("new@example.org", ranked.PrimaryEmail);
        }

        // JwsSupport loads the user's accounts into UserMailInfo; a mailbox with an alias has two accounts.
        [Fact]
        public void UserMailInfo_TwoAccounts_LoadsNamePrimaryEmailAndAliases()
        {
            var info = new JwsUserMailInfo();
            info.Load(JObject.Parse(@"{""result"":{""accounts"":[
                {""email"":""ann@example.org"",""isPrimary"":true,""sendingName"":""Ann Lee""},
                {""email"":""Ann.Alias@example.org"",""isPrimary"":false,""sendingName"":""Ann""}]}}"));
            Assert.Equal(("Ann Lee", "ann@example.org"), (info.sendingName, info.primaryEmail));
            Assert.True(info.IsKnownEmailAlias("ann.alias@example.org"));
        }

        // Mail filters: the filter list and the edit dialog get each field's whole quoted value back from the saved query.
        [Fact]
        public void SavedSearch_RawQuery_KeepsEveryWordOfAQuotedValue()
        {
            var search = new SavedSearch { rawQuery = @"from:""ann@example.org"" subject:""quarterly sales report""" };
            search.ParseRawQuery();
            Assert.Equal(("ann@example.org", "quarterly sales report"), (search.from, search.subject));
        }

        // FavoritesHandlerV2 finds a saved folder path in the favorites tree; a missing middle folder gives no match
        // and its parent as the ancestor to add under, not a like-named folder one level up.
        [Fact]
        public void FindFolder_StopsAtAMissingMiddleFolder()
        {
            var news = new FavoriteItem(null, "News", FavoriteAssetType.Folder) { Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem>() };
            news.Children.Add(new FavoriteItem(null, "Sport", FavoriteAssetType.Folder));
            var root = new FavoriteItem(null, "Favorites", FavoriteAssetType.Folder) { Children = new System.Collections.ObjectModel.ObservableCollection<IFavoriteItem> { news } };
            Assert.Null(root.FindFolder("Favorites\nNews\nWorld\nSport", out var ancestor, out var ancestorPath));
            Assert.Equal((news, "Favorites\nNews"), (ancestor, ancestorPath));
        }

        // FavoritesHandlerV2's JavaScriptSerializer with its FavoriteItemConverter; reached by reflection since the tests
        // do not reference System.Web.Extensions (ExtensionMethods.SafeDeserializeOrNew, which wraps it, does not load under Mono).
        static object FavoritesSerializer()
        {
            var type = Type.GetType("System.Web.Script.Serialization.JavaScriptSerializer, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            var serializer = Activator.CreateInstance(type);
            var converters = Array.CreateInstance(typeof(FavoriteItemConverter).BaseType, 1);
            converters.SetValue(Activator.CreateInstance(typeof(FavoriteItemConverter)), 0);
            type.GetMethod("RegisterConverters").Invoke(serializer, new object[] { converters });
            return serializer;
        }

        static T Deserialize<T>(object serializer, string json) =>
            (T)serializer.GetType().GetMethods().Single(m => m.Name == "Deserialize" && m.IsGenericMethod).MakeGenericMethod(typeof(T)).Invoke(serializer, new object[] { json });

        // FavoritesHandlerV2.Get reads the favorites tree; success follows the HTTP status.
        [Fact]
        public void GetFavoritesResponse_ReadsTreeAndStatus()
        {
            var serializer = FavoritesSerializer();
            var response = Deserialize<GetFavoritesResponse>(serializer, @"{""data"":[
                {""id"":""f"",""name"":""News"",""type"":""folder"",""children"":[{""id"":""b"",""name"":""Ex"",""type"":""item"",""url"":""http://example.org/""}]},
                {""id"":""t"",""name"":""Top"",""type"":null,""url"":""http://example.com/""}]}");
            var items = response.Data.ToList();
            Assert.Equal(new[] { "Folder", "Bookmark" }, items.Select(i => i.Type.ToString()));
            Assert.False(response.Success);
            response.ResponseStatusCode = HttpStatusCode.NotModified;
            Assert.True(response.Success);
        }

        // FavoritesHandlerV2.Add posts the new favorite with the service's field names and type strings.
        [Fact]
        public void AddFavoriteRequest_SerializesServiceFields()
        {
            var request = new AddFavoriteRequest<string, string, string, string>(FavoriteItem.ConvertTypeEnumToString(FavoriteAssetType.Folder), "News", null, "p1");
            var serializer = FavoritesSerializer();
            var sent = JObject.Parse((string)serializer.GetType().GetMethod("Serialize", new[] { typeof(object) }).Invoke(serializer, new object[] { request }));
            Assert.Equal(("folder", "News", "p1"), ((string)sent["type"], (string)sent["name"], (string)sent["parent_id"]));
            Assert.Equal(JTokenType.Null, sent["url"].Type);
        }
    }
}
