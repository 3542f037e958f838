using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Jws.JsonPathDataReaders;
using Xunit;

namespace QuavaVex.Tests
{
    // JwsSupport's request templates, as its calls hand them to JwsRequestor. The calls themselves cannot run under Mono:
    // JwsSupport.Instance builds a JwsMessageCache (ObservableCollectionManager holds WPF types) and subscribes to UserAccount,
    // and JwsRequestor.BuildStringAndUrl and WebRequestor.Instance read PrefCache, whose Database reads WPF's Application.
    // So the placeholders are filled here the way ReplaceJwsSubstitutionParameters fills a call's parameters.
    public class JwsRequestTests
    {
        static IJwsRequest Template(string title) => JwsSupport.JwsApiCalls.Single(c => c.Title == title).JwsRequest;

        static string Fill(string text, Dictionary<string, string> parameters)
        {
            foreach (var p in parameters)
            {
                if (p.Value.StartsWith("{"))
                {
                    text = text.Replace('"' + p.Key + '"', p.Value);
                }
                text = text.Replace(p.Key, p.Value);
            }
            text = JwsRequestor.JediApiPlaceholders.Replace(text, m => m.Value.StartsWith("[~") ? "" : m.Value);
            Assert.False(JwsRequestor.JediApiPlaceholders.IsMatch(text), text);
            return text;
        }

        // Moving messages to Spam sends the message ids as the query and the target folder with the spam flag;
        // a plain move leaves the optional flag out and stays valid JSON.
        [Fact]
        public void MoveMessages_FillsQueryFolderAndSpamFlag()
        {
            var move = Template("Move messages");
            var parameters = new Dictionary<string, string>
            {
                ["[mailboxId]"] = "mb1", ["[query]"] = "folderId%3A1+id%3Am1+", ["[destFolderId]"] = "6",
                ["[~spamChange]"] = ", \"flags\": {\"spam\": true }"
            };
            Assert.Equal("/ws/v3/mailboxes/@.id==mb1/messages/@.select==q?q=folderId%3A1+id%3Am1+", Fill(move.GetBaseUrl(), parameters));
            Assert.Equal(JwsRequestMethods.POST, move.HttpMethod());
            var payload = JObject.Parse(Fill(move.GetSerializedJsonPayload(), parameters));
            Assert.Equal(("6", true), ((string)payload["message"]["folder"]["id"], (bool)payload["message"]["flags"]["spam"]));

            parameters.Remove("[~spamChange]");
            Assert.Null(JObject.Parse(Fill(move.GetSerializedJsonPayload(), parameters))["message"]["flags"]);
        }

        // Renaming a folder goes in a batch whose request id is the one the response reader looks up.
        [Fact]
        public void RenameFolder_BatchCarriesTheIdItsReaderLooksUp()
        {
            var rename = Template("Rename folder");
            Assert.Equal(("/ws/v3/batch", JwsRequestMethods.POST), (rename.GetBaseUrl(), rename.HttpMethod()));
            var parameters = new Dictionary<string, string> { ["[mailboxId]"] = "mb1", ["[folderId]"] = "7", ["[folderName]"] = "Work" };
            var sent = (JObject)JObject.Parse(Fill(rename.GetSerializedJsonPayload(), parameters))["requests"].Single();
            Assert.Equal(("/ws/v3/mailboxes/@.id==mb1/folders/@.id==7", "PUT", "Work"), ((string)sent["uri"], (string)sent["method"], (string)sent["payload"]["folder"]["name"]));

            var refused = JObject.Parse(@"{""result"":{""responses"":[{""id"":""" + rename.GetId() + @""",""httpCode"":409,""response"":{""error"":{""code"":""EC-4010""}}}]}}");
            Assert.False(JwsReadData.JwsHttpCodeSucceeded(refused, "RenameFolder"));
        }

        // A message sent with attachments goes as parts (the message, then each file); the template keeps its
        // message payload, so the next send, without attachments, still carries the message.
        [Fact]
        public void SaveMessage_AttachmentsGoInPartsAndLeaveTheTemplateWhole()
        {
            var save = Template("Save message");
            var parameters = new Dictionary<string, string> { ["[mailboxId]"] = "mb1", ["[saveMessage]"] = "{\"message\":{\"csid\":\"c1\"}}" };
            var attachment = new Models.LocalAttachment { Name = "a.txt", MimeType = "text/plain" };
            var parts = JObject.Parse(Fill(save.GetSerializedJsonPayload(new List<Models.LocalAttachment> { attachment }), parameters))["requests"][0]["payloadParts"];
            Assert.Equal(("c1", "a.txt"), ((string)parts[0]["payload"]["message"]["csid"], (string)parts[1]["filename"]));

            var plain = JObject.Parse(Fill(save.GetSerializedJsonPayload(), parameters))["requests"][0];
            Assert.Equal(("/ws/v3/mailboxes/@.id==mb1/messages", "c1"), ((string)plain["uri"], (string)plain["payload"]["message"]["csid"]));
            Assert.Null(plain["payloadParts"]);
        }

        // A draft saved with no new file keeps the inline images its html still shows and drops the others.
        [Fact]
        public void SaveMessage_KeepsShownInlineImagesWithoutNewUploads()
        {
            var save = new JwsSaveMessage(null, "<p>Hi<img id=\"ii_1\" src=\"cid:ii_1\"></p>");
            var shown = new JwsAttachment { disposition = "inline", contentId = "ii_1" };
            save.simpleBody.attachments = new List<JwsAttachment> { shown, new JwsAttachment { disposition = "inline", contentId = "ii_2" } };
            save.UpdateJwsInlineImages(new List<Models.LocalAttachment>());
            Assert.Equal(new[] { shown }, save.simpleBody.attachments);
        }

        // The contact card and a group's members are fetched by the ids FetchAddress and FetchGroup fill in,
        // from the address-book service's paths (which carry "alvavik", so JwsRequestor adds the service's namespace header).
        [Fact]
        public void ContactAndGroupFetches_FillTheIdsTheirCallersSet()
        {
            var contact = Template("Fetch contact");
            var group = Template("Fetch group");
            Assert.Equal("/alvavik/v1/contacts/c1", Fill(contact.GetBaseUrl(), new Dictionary<string, string> { ["[contactId]"] = "c1" }));
            Assert.Equal("/alvavik/v1/groups/g1", Fill(group.GetBaseUrl(), new Dictionary<string, string> { ["[groupId]"] = "g1" }));
            Assert.Equal((JwsRequestMethods.GET, JwsRequestMethods.GET), (contact.HttpMethod(), group.HttpMethod()));
            Assert.Null(contact.GetSerializedJsonPayload());
        }

        // The status factory builds what EmailModel.GetMessageStatus sends: the GetMessageStatus action with the folder and its uids.
        // (Read through the request's data member names; Mono's DataContractJsonSerializer, behind ToJson, refuses get-only members.)
        [Fact]
        public void MessageStatusFactory_BuildsAStatusRequestForTheFolderAndUids()
        {
            var sent = JObject.FromObject(Jas.Parameters.GetMessageStatusRequest.CreateStatusRequest("INBOX", "5", "7"));
            Assert.Equal(("GetMessageStatus", "INBOX"), ((string)sent["action"], (string)sent["folder"]));
            Assert.Equal(new[] { "5", "7" }, sent["uids"].Select(u => (string)u));
        }
    }
}
