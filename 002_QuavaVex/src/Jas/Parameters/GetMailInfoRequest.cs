/*
 * Defines the GetMailInfo request, which carries only its fixed action name, and the response it
 * is read into. The response holds storage figures, send addresses, identities and the common
 * success and error fields. IdentityInfo and SendAddressInfo are flat holders for one identity and
 * one send address.
 */
using QuavaVex.Jas;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters
{
    [DataContract]
    public class GetMailInfoRequest
    {
        /// <summary>
        /// Get-only and constant, so every serialized request names the same action.
        /// </summary>
        [DataMember(Name = "action", IsRequired = true)]
        public string Action { get { return "GetMailInfo"; } }
    }

    public class GetMailInfoResponse : IJasResponse
    {
        /// <summary>
        /// When true, StorageQuota may not describe a real limit; that reading is left to the
        /// caller.
        /// </summary>
        public bool HasUnlimitedStorage { get; set; }
        public long StorageQuota { get; set; }
        public string SignatureAimPresence { get; set; }
        public long StorageUsed { get; set; }

        // addresses are a 3 element object[]: [0]: string display, [1]: string address, [2]: bool isPrimary
        public System.Collections.Generic.IEnumerable<object[]> SendAddresses { get; set; }

        // identities are string[] of 5: [0] = displayForm, [1] = ??, [2] = emailAddress, [3] = ??, [4] = providerName
        public System.Collections.Generic.IEnumerable<string[]> Identities { get; set; }

        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string Error { get; set; }
    }

    public class IdentityInfo
    {
        public string IdentityName { get; set; }
        public string EmailAddress { get; set; }
        public string DisplayFromName { get; set; }
        public string ProviderName { get; set; }
    }

    public class SendAddressInfo
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public bool IsPrimary { get; set; }
    }
}
