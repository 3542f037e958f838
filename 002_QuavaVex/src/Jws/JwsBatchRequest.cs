/*
 * Builds the JSON body for a batch web-service call. Each JwsBatchRequestElement is one
 * sub-request with its own uri, method, payload, filters and nested follow-up requests, and
 * JwsBatchRequest wraps a list of them and posts to a fixed batch endpoint. Before sending,
 * GetOptomizedRequest can swap the whole batch for the first element flagged PrimaryRequest, found
 * depth-first, unless IsMissingParameters reports it lacks parameters; MakeStandaloneRequest then
 * clones that element and rewrites the placeholders in its uri. When attachments are given,
 * GetSerializedJsonPayload turns the first element into a multipart request, working on copies so
 * the batch it was called on keeps its original payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.Concurrent;

using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Util;
using QuavaVex.Views;
using System.Windows.Documents;
using System.Security;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Jws
{
    public class JwsBatchRequestElement : IJwsRequest
    {
        public string id { get; set; }
        public string uri { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public JwsRequestMethods requestMethodValue { get; set; }
        /// <summary>
        /// Serialized as the enum name of requestMethodValue, for example POST gives "POST".
        /// </summary>
        public string method { get { return requestMethodValue.ToString(); } }
        [Newtonsoft.Json.JsonIgnore]
        public JwsPayloadTypes payloadTypeValue { get; set; } = JwsPayloadTypes.unset;
        /// <summary>
        /// Yields null while payloadTypeValue is still unset, so an element that never picks a
        /// payload type does not serialize the text "unset".
        /// </summary>
        public string payloadType { get { return JwsPayloadTypes.unset == payloadTypeValue ? null : payloadTypeValue.ToString(); } }
        public List<JwsPayloadPartElement> payloadParts { get; set; }
        public object payload { get; set; }
        public string payloadFromExport { get; set; }
        public JwsFiltersElement filters { get; set; }
        public bool? suppressResponse { get; set; }
        public Dictionary<string, string> filterResponsePayload { get; set; }
        public List<JwsBatchRequestElement> requests { get; set; }
        public JwsBatchRequest onEmpty { get; set; }
        public JwsBatchRequest onFailure { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool PrimaryRequest { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<string> RequiredParameters { get; set; }
        public string applyFilterOn { get; set; }

        /// <summary>
        /// The list is copied, so later changes to the caller's list do not reach this element; a
        /// null argument leaves requests null.
        /// </summary>
        public JwsBatchRequestElement(List<JwsBatchRequestElement> inRequests = null)
        {
            if (inRequests != null)
            {
                requests = new List<JwsBatchRequestElement>(inRequests);
            }
        }

        private void InitWithRequiredParameters(string inId, string inUri, JwsRequestMethods inMethod, IEnumerable<string> inRequiredParams)
        {
            id = inId;
            uri = inUri;
            requestMethodValue = inMethod;

            // The comparison with true folds a null sequence and an empty one together, so both
            // leave RequiredParameters null rather than an empty list.
            if (true == inRequiredParams?.Any())
            {
                RequiredParameters = new List<string>(inRequiredParams);
            }
        }

        public JwsBatchRequestElement(string inId, string inUri, JwsRequestMethods inMethod, IEnumerable<string> inRequiredParamsList)
        {
            InitWithRequiredParameters(inId, inUri, inMethod, inRequiredParamsList);
        }

        /// <summary>
        /// Called with no extra arguments, the params array is empty, so RequiredParameters stays
        /// null.
        /// </summary>
        public JwsBatchRequestElement(string inId, string inUri, JwsRequestMethods inMethod, params string[] inRequiredParams)
        {
            InitWithRequiredParameters(inId, inUri, inMethod, inRequiredParams);
        }

        private void InitWithFilterAndBatchRequestElements(string inId, string inUri, JwsFiltersElement inFilter, IEnumerable<JwsBatchRequestElement> elementsList)
        {
            id = inId;
            uri = inUri;
            filters = inFilter;

            // As with required parameters, a null or empty element list leaves requests null.
            if (true == elementsList?.Any())
            {
                requests = new List<JwsBatchRequestElement>(elementsList);
            }
        }

        public JwsBatchRequestElement(string inId, string inUri, JwsFiltersElement inFilter, IEnumerable<JwsBatchRequestElement> elementsList)
        {
            InitWithFilterAndBatchRequestElements(inId, inUri, inFilter, elementsList);
        }

        public JwsBatchRequestElement(string inId, string inUri, JwsFiltersElement inFilter, params JwsBatchRequestElement[] elements)
        {
            InitWithFilterAndBatchRequestElements(inId, inUri, inFilter, elements);
        }

        public string GetBaseUrl()
        {
            return uri;
        }

        public string GetId()
        {
            return id;
        }

        /// <summary>
        /// A single element is already standalone, so the parameters are ignored and the element
        /// itself is returned.
        /// </summary>
        public IJwsRequest GetOptomizedRequest(Dictionary<string, string> requestParams = null, bool overrideMailboxId = false)
        {
            return this;
        }

        public string GetSerializedJsonPayload(List<LocalAttachment> mailAttachments = null)
        {
            // A string payload is passed through unchanged, so it is not encoded a second time
            // into a quoted JSON string; other objects go through JsonNetSerialize, and a null
            // payload gives null.
            return (payload is string ? (string)payload : payload?.JsonNetSerialize());
        }

        public JwsRequestMethods HttpMethod()
        {
            return requestMethodValue;
        }

        public JwsBatchRequestElement MakeStandaloneRequest()
        {
            // MemberwiseClone is shallow: the clone shares payload, filters, nested requests and
            // lists with this element, so only uri is reassigned, which leaves this element's uri
            // intact.
            var result = (JwsBatchRequestElement)MemberwiseClone();

            // Each match of the pattern becomes its first captured group wrapped in square
            // brackets.
            result.uri = JwsRequestor.JediSubQueryPlaceholders.Replace(result.uri, "[$1]");

            return result;
        }
    }

    /// <summary>
    /// Top-level batch body; of its properties only responseType and requests are serialized.
    /// </summary>
    public class JwsBatchRequest : IJwsRequest
    {
        [Newtonsoft.Json.JsonIgnore]
        public JwsResponseTypes responseTypeValue { get; set; }
        public string responseType { get { return responseTypeValue.ToString(); } }
        public List<JwsBatchRequestElement> requests { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<string> RequiredParameters { get; set; }

        public JwsBatchRequest(List<JwsBatchRequestElement> inRequests = null)
        {
            if (inRequests != null)
            {
                requests = new List<JwsBatchRequestElement>(inRequests);
            }
        }

        public JwsBatchRequest(params JwsBatchRequestElement[] inRequests)
        {
            if (inRequests != null)
            {
                requests = new List<JwsBatchRequestElement>(inRequests);
            }
        }

        public string GetBaseUrl()
        {
            return "/ws/v3/batch";
        }

        /// <summary>
        /// Follows the last element at each level down to the deepest last child; for requests [A,
        /// B with children C, D] it returns D's id. An empty list, or a final element without an
        /// id, gives the placeholder text.
        /// </summary>
        public string GetId()
        {
            JwsBatchRequestElement lastRequest = null;

            if (0 < requests.Count)
            {
                lastRequest = requests[requests.Count - 1];

                // The lifted comparison is false for a null child list, which ends the walk.
                while (0 < lastRequest.requests?.Count)
                {
                    lastRequest = lastRequest.requests[lastRequest.requests.Count - 1];
                }
            }

            return lastRequest?.id ?? "--no id--";
        }

        /// <summary>
        /// Pre-order search: a flagged element wins over its own children, and the first flagged
        /// one in list order is returned; null means none is flagged.
        /// </summary>
        private JwsBatchRequestElement GetPrimaryRequest(List<JwsBatchRequestElement> requests)
        {
            foreach (var request in requests)
            {
                if (true == request.PrimaryRequest)
                {
                    return request;
                }

                if (0 < request.requests?.Count)
                {
                    var primaryRequest = GetPrimaryRequest(request.requests);

                    if (null != primaryRequest)
                    {
                        return primaryRequest;
                    }
                }
            }

            return null;
        }

        public IJwsRequest GetOptomizedRequest(Dictionary<string, string> requestParams = null, bool overrideMailboxId = false)
        {
            var primaryRequest = GetPrimaryRequest(this.requests);

            if (null != primaryRequest)
            {
                if (true == primaryRequest.IsMissingParameters(requestParams, overrideMailboxId))
                {
                    // With parameters missing, the primary element cannot run alone, so the full
                    // batch is sent instead.
                    primaryRequest = null;
                }
                else
                {
                    primaryRequest = primaryRequest.MakeStandaloneRequest();
                }
            }

            // The cast gives both sides of ?? the same type; with no usable primary element the
            // batch itself is returned.
            return (IJwsRequest)primaryRequest ?? this;
        }

        public string GetSerializedJsonPayload(List<LocalAttachment> mailAttachments = null)
        {
            // Without attachments the batch itself is serialized unchanged.
            var result = this;

            // Check for attachments, if so make multipart, otherwise just make json body
            if (true == mailAttachments?.Any())
            {
                result = new JwsBatchRequest();
                result.ShallowCopyProperties(this, null);

                // a copy of the message request, so the template keeps its payload for the next send
                var batchSendRequest = new JwsBatchRequestElement();
                batchSendRequest.ShallowCopyProperties(requests[0], null);
                // The index initializer copies the list and then replaces slot 0 with the copy, so
                // this batch's own requests list is not altered.
                result.requests = new List<JwsBatchRequestElement>(requests) { [0] = batchSendRequest };

                batchSendRequest.payloadTypeValue = JwsPayloadTypes.multipart;
                batchSendRequest.payloadParts = new List<JwsPayloadPartElement>();

                // The original JSON payload, filters and nested requests move into the part named
                // jsonString.
                batchSendRequest.payloadParts.Add(new JwsPayloadPartElement() { partName = "jsonString", contentType = "application/json", payload = batchSendRequest.payload, filters = batchSendRequest.filters, requests = batchSendRequest.requests });

                // Cleared only on the copy; the element in this batch still holds them.
                batchSendRequest.payload = null;
                batchSendRequest.filters = null;
                batchSendRequest.requests = null;

                int counter = 0;
                foreach (LocalAttachment attachment in mailAttachments)
                {
                    batchSendRequest.payloadParts.Add(new JwsPayloadPartElement()
                    {
                        partName = $"file{counter}",
                        contentType = attachment.MimeType,
                        payloadReference = $"multipart://file{counter++}",
                        filename = attachment.Name
                    });
                }
            }

            return result.JsonNetSerialize();
        }

        /// <summary>
        /// The batch as a whole is always posted, whatever methods its elements carry.
        /// </summary>
        public JwsRequestMethods HttpMethod()
        {
            return JwsRequestMethods.POST;
        }
    }
}
