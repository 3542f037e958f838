using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuavaVex.Models.Email.JWS;
using QuavaVex.Util;

namespace QuavaVex.Jws
{
    /// <summary>
    /// The blocked-sender list read from a GetAllBlockedSenders response.
    /// </summary>
    public class BlockSenderInfo
    {
        public List<string> BlockedSendersList { get; set; } = new List<string>();

        public JwsSupport.JasRequestHandlerResult HandleGetBlockedSendersData(JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
        {
            if (jsonObj == null || true == cancellationTokenSource?.IsCancellationRequested)
                return JwsSupport.JasRequestHandlerResult.Bad;
            var result = jsonObj.SelectToken("$..result") as JContainer;
            if (result == null)
                return JwsSupport.JasRequestHandlerResult.Bad;
            // Senders come as strings, or as objects carrying the address, in the result's arrays.
            BlockedSendersList = result.DescendantsAndSelf().OfType<JArray>()
                .SelectMany(a => a.Children())
                .Select(t => t.Type == JTokenType.String ? (string)t : t is JObject o ? (string)(o["email"] ?? o["sender"] ?? o["value"]) : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();
            return JwsSupport.JasRequestHandlerResult.Success;
        }
    }

    /// <summary>
    /// The message filters read from a GetAllMessageFilters response.
    /// </summary>
    public class FiltersInfo
    {
        public List<MessageFilterFilter> FiltersList { get; set; } = new List<MessageFilterFilter>();

        public JwsSupport.JasRequestHandlerResult HandleGetFiltersData(JObject jsonObj, WebRequestState state, CancellationTokenSource cancellationTokenSource)
        {
            if (jsonObj == null || true == cancellationTokenSource?.IsCancellationRequested)
                return JwsSupport.JasRequestHandlerResult.Bad;
            var filters = jsonObj.SelectToken("$..result.value.filters");
            if (filters == null)
                return JwsSupport.JasRequestHandlerResult.Bad;
            FiltersList = filters.ToObject<List<MessageFilterFilter>>().OrderBy(f => f.index).ToList();
            return JwsSupport.JasRequestHandlerResult.Success;
        }
    }
}
