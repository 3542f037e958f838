/*
 * Static helpers that pull values out of parsed JSON responses with JSONPath. Most paths begin
 * with recursive descent ($..), so they match the field at any depth, for example inside a batch
 * response's responses array. Several helpers try a second path or return a default (empty string,
 * 0, 200 or false) when a value is missing. Single-token lookups use SelectToken, which in
 * Newtonsoft.Json throws when a path matches more than one token. JwsGetError, JwsGetSavedDate and
 * JwsGetSavedMessageHtml catch exceptions and return an empty string.
 */
using QuavaVex.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuavaVex.Jws.JsonPathDataReaders
{
    public class JwsReadData
    {
        // "result" is the common job for most resquests' return objects, we can dig into further if necessary
        public static JToken JwsResult(JObject jsonData) => jsonData.SelectToken("$..result");

        /// <summary>
        /// Adds up the child counts of every result token. For example, a result array of 3 items
        /// plus a result object with 2 properties gives 5. Null input or no match gives 0.
        /// </summary>
        public static long JwsResultsCount(JObject jsonData)
        {
            long returnVal = 0;
            var res = jsonData?.SelectTokens("$..result");
            if (true == res?.Any())
            {
                foreach (JToken t in res)
                {
                    returnVal += t?.Children().LongCount() ?? 0;
                }
            }
            return returnVal;
        }

        public static JToken JwsGetMailboxIds(JObject jsonData) => jsonData?.SelectToken("$..result.mailboxes");
        public static JToken JwsGetPrimaryMailbox(JObject jsonData) => jsonData?.SelectToken("$..result.mailboxes[?(@.isPrimary)]");
        public static string JwsGetPrimaryMailboxId(JObject jsonData) => (string)jsonData?.SelectToken("$..result.mailboxes[?(@.isPrimary)].id");
        /// <summary>
        /// A missing task id or null input yields an empty string, which CheckOnTask treats as
        /// nothing to poll.
        /// </summary>
        public static string JwsTaskId(JObject jsonData) => (string)jsonData?.SelectToken("$..result.task.id") ?? "";
        public static string JwsSentCsid(JObject jsonData) => (string)jsonData?.SelectToken("$..result.message.csid") ?? "";
        public static string JwsSentId(JObject jsonData) => (string)jsonData?.SelectToken("$..result.message.id") ?? "";
        /// <summary>
        /// A missing expiryTime becomes 0 through the implicit JToken conversion of the literal.
        /// </summary>
        public static long JwsTaskExpirationTime(JObject jsonData) => (long)(jsonData?.SelectToken("$..result.task.expiryTime") ?? 0);
        /// <summary>
        /// Any status other than exactly PENDING counts as done, including a missing status.
        /// Success is judged separately by JwsTaskSucceeded, which accepts only COMPLETED.
        /// </summary>
        public static bool JwsTaskIsDone(JObject jsonData) => ("PENDING" != ((string)jsonData?.SelectToken("$..result.task.status")) ? true : false);
        public static bool JwsTaskSucceeded(JObject jsonData) => ("COMPLETED" == ((string)jsonData?.SelectToken("$..result.task.status")) ? true : false);
        /// <summary>
        /// True only when the named value under response.result.value is JSON true. A missing
        /// attribute or null input gives false.
        /// </summary>
        public static bool JwsGetAttribute(JObject jsonData, string attribute) => (true == (bool?)jsonData?.SelectToken($"$..response.result.value['{attribute}']") ? true : false);
        public static string JwsGetMessageSimpleBody(JObject jsonData) => (string)jsonData?.SelectToken("$..simpleBody.html");
        /// <summary>
        /// Uses the token's ToString, so an object or array comes back as its JSON text; the result
        /// is null when absent.
        /// </summary>
        public static string JwsGetMessageSimpleBodyAnnotations(JObject jsonData) => (string)jsonData?.SelectToken("$..simpleBody.htmlAnnotations")?.ToString();
        public static string JwsGetMessageSimpleBodyId(JObject jsonData) => (string)jsonData?.SelectToken("$..message.id");
        /// <summary>
        /// Prefers the id of the account flagged isPrimary == true and falls back to result.id when
        /// that is null or empty. The type, sending-name and email readers below use the same
        /// fallback.
        /// </summary>
        public static string JwsGetAccountId(JObject jsonData)
        {
            var id = (string)jsonData.SelectToken("$..accounts[?(@.isPrimary==true)].id");
            if (string.IsNullOrEmpty(id))
            {
                id = (string)jsonData?.SelectToken("$..result.id");
            }
            return id;
        }

        public static string JwsGetAccountType(JObject jsonData)
        {
            var type = (string)jsonData?.SelectToken("$..accounts[?(@.isPrimary==true)].type");
            if (string.IsNullOrEmpty(type))
            {
                type = (string)jsonData?.SelectToken("$..result.type");
            }
            return type;
        }

        public static string JwsGetPrimarySendingName(JObject jsonData)
        {
            var name = (string)jsonData?.SelectToken("$..accounts[?(@.isPrimary==true)].sendingName");
            if (string.IsNullOrEmpty(name))
            {
                name = (string)jsonData?.SelectToken("$..result.sendingName");
            }
            return name;
        }
        public static string JwsGetPrimarySendingEmail(JObject jsonData)
        {
            var email = (string)jsonData?.SelectToken("$..accounts[?(@.isPrimary==true)].email");
            if (string.IsNullOrEmpty(email))
            {
                email = (string)jsonData?.SelectToken("$..result.email");
            }
            return email;
        }
        /// <summary>
        /// Joins every account's email with a newline between entries. For example, two accounts
        /// give the two addresses separated by one newline. With no account emails it uses
        /// result.email alone, and if that is missing the result is empty.
        /// </summary>
        public static string JwsGetAllSendingEmails(JObject jsonData)
        {
            var returnVal = new StringBuilder();
            var emails = jsonData?.SelectTokens("$..accounts[*].email");
            if (true != emails?.Any())
            {
                returnVal.Append((string)(jsonData?.SelectToken("$..result.email")));
            }
            else 
            {
                foreach (JToken email in emails) 
                {
                    if (0 < returnVal.Length)
                    {
                        returnVal.Append("\n");
                    }
                    returnVal.Append(email?.ToString());
                }
            }
            return returnVal.ToString();
        }
        /// <summary>
        /// Looks up the httpCode of the batch response whose id equals requestId. When no such
        /// entry exists the code defaults to 200, so absence counts as success.
        /// </summary>
        public static int JwsHttpCode(JObject jsonData, string requestId) // searches for the HTTP code for the accompanying request response
        {
            int returnVal = ((int?)jsonData?.SelectToken("$..result.responses[?(@.id== '" + requestId + "')].httpCode")) ?? 200;

            return returnVal;
        }
        /// <summary>
        /// True for any code from 200 to 299 inclusive; for example, 204 passes and 429 fails.
        /// </summary>
        public static bool JwsHttpCodeSucceeded(JObject jsonData, string requestId)
        {
            var returnVal = false;
            int httpCode = JwsHttpCode(jsonData, requestId);
            if (200 <= httpCode && httpCode <= 299)
            {
                returnVal = true;
            }
            return returnVal;
        }
        /// <summary>
        /// Checks the error of the response whose id matches actionName first, then the first error
        /// token anywhere. A string error is returned as is, and an object error yields its code.
        /// Returns an empty string when nothing is found or a lookup throws.
        /// </summary>
        public static string JwsGetError(JObject jsonData, string actionName)
        {
            try
            {
                var error = jsonData?.SelectToken("$..result.responses[?(@.id== '" + actionName + "')].response.error");
                if (null != error && JTokenType.String == error.Type)
                {
                    return (string)error;
                }
                if (null != error && JTokenType.Object == error.Type)
                {
                    return (string)error.SelectToken("$..code");
                }
                error = jsonData?.SelectTokens("$..error")?.FirstOrDefault();
                if (null != error && JTokenType.String == error.Type)
                {
                    return (string)error;
                }
                if (null != error && JTokenType.Object == error.Type)
                {
                    return (string)error.SelectToken("$..code");
                }
            }
            catch { } // possible that these don't exist, avoid exception and return "empty"
            return string.Empty;
        }
        /// <summary>
        /// Prefers result.totalMatches, then the first message's folder.total, then 0.
        /// </summary>
        public static int JwsMailFolderCountFromMessageData(JObject jsonData)
        {
            int? returnval = null;
            var tok = jsonData?.SelectToken("$..result.totalMatches");
            if (tok != null)
            {
                returnval = (int?)tok;
            }
            if (returnval == null)
            {
                returnval = (int?)jsonData?.SelectToken("$..messages[0].folder.total");
            }
            return returnval ?? 0;
        }
        /// <summary>
        /// Returns null for null input or when there are no folders. Otherwise it returns a lazily
        /// evaluated sequence of folders whose types array shares no entry with ignoreAttributes.
        /// With no ignoreAttributes every folder passes; ignoring a type T drops each folder whose
        /// types include T.
        /// </summary>
        public static IEnumerable<JToken> JwsGetFolders(JObject jsonData, params string[] ignoreAttributes)
        {
            if (null == jsonData)
            {
                return null;
            }

            JToken folders;
            folders = jsonData.SelectToken("$..result.folders");

            if (null == folders)
            {
                return null;
            }

            return ((IEnumerable<JToken>)folders)?.Where(val => false == val["types"].ToObject<string[]>().Intersect(ignoreAttributes).Any());
        }

        /// <summary>
        /// First folder whose types array contains the given type, or null when none does or the
        /// input is null.
        /// </summary>
        public static JToken JwsGetFolderByType(IEnumerable<JToken> folders, string type)
        {
            if (null == folders)
            {
                return null;
            }

            return folders?.Where(val => (val["types"].ToObject<string[]>().Contains(type)))?.FirstOrDefault();
        }

        public static JToken JwsGetAllFolders(JObject jsonData) => jsonData?.SelectToken("$..result.folders");

        public static JToken JwsGetMessages(JObject jsonData) => jsonData?.SelectToken("$..result.messages");
        public static JToken JwsGetSavedMessage(JObject jsonData) => jsonData?.SelectToken("$..result.message");
        public static JToken JwsGetSavedBody(JObject jsonData) => jsonData?.SelectToken("$..result.simpleBody");
        /// <summary>
        /// Uses headers.date and falls back to headers.internalDate when that is null or empty. An
        /// exception gives an empty string, but if both headers are absent the result is null.
        /// </summary>
        public static string JwsGetSavedDate(JObject jsonData) {
            string returnVal = string.Empty;
            try
            {
                returnVal = (string)jsonData?.SelectToken("$..result.message.headers.date");
                if (String.IsNullOrEmpty(returnVal))
                {
                    returnVal = (string)jsonData?.SelectToken("$..result.message.headers.internalDate");
                }
            }
            catch (Exception)
            {
                returnVal = string.Empty;
            }
            return returnVal;
        }
        /// <summary>
        /// Returns an empty string when the HTML is missing or the lookup throws.
        /// </summary>
        public static string JwsGetSavedMessageHtml(JObject jsonData) {
            string returnVal = string.Empty;
            try
            {
                returnVal = (string)jsonData?.SelectToken("$..result.simpleBody.html") ?? string.Empty;
            }
            catch (Exception)
            {
                returnVal = string.Empty;
            }
            return returnVal;
        }

        public static JToken JwsGetBatchSentMessage(JObject jsonData) => jsonData?.SelectToken("$..responses[0].response.result.message");

        /// <summary>
        /// Counts failed batch requests with HTTP 429 (too many requests); null input gives 0.
        /// </summary>
        public static int JwsGetBatchRateLimitWarningCount(JObject jsonData) => jsonData?.SelectTokens("$..status.failedRequests[?(@.httpCode == 429)]")?.Count() ?? 0;

    }
}
