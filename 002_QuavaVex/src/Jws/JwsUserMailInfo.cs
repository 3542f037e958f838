/*
 * Reads the user's sending name, primary email and all email aliases from an accounts response,
 * and answers whether an address is one of the user's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using QuavaVex.Jws.JsonPathDataReaders;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;

namespace QuavaVex.Jws
{
    public class JwsUserMailInfo
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("JwsUserMailInfo");

        public string sendingName { get; set; }
        public string primaryEmail { get; set; }
        public HashSet<string> emailAliases { get; set; }
        /// <summary>
        /// Cache key that embeds the account id currently stored in JwsSupport, so the key changes
        /// when that id does.
        /// </summary>
        public string MessageFiltersSsid => $"USER_MESSAGE_FILTERS_CACHE_[accountId]_{JwsSupport.Instance.GetJwsDataItem(JwsSupport.ACCOUNT_ID)}";

        /// <summary>
        /// Fields are cleared first, so a parse failure, which is logged and swallowed, leaves them
        /// null. Aliases are stored lower-cased and trimmed, and a non-blank guid is stored in
        /// JwsSupport under [userGuid].
        /// </summary>
        public void Load(JObject jsonObj)
        {
            this.sendingName = null;
            this.primaryEmail = null;
            this.emailAliases = null;
            try
            {
                sendingName = (string)jsonObj.SelectTokens("$..result.accounts[*].sendingName").FirstOrDefault();
                primaryEmail = (string)jsonObj.SelectToken("$..result.accounts[?(@.isPrimary == true)].email");
                emailAliases = new HashSet<string>();
                var allEmails = jsonObj.SelectTokens("$..result.accounts[*].email");
                if (allEmails != null)
                {
                    foreach (JToken e in allEmails)
                    {
                        var alias = ((string)e)?.ToLower().Trim();
                        if (alias != null)
                        {
                            emailAliases.Add(alias);
                        }
                    }
                }

                string guid = (string)jsonObj.SelectToken("$..response.result.guid");
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    JwsSupport.Instance.SetJwsDataItem("[userGuid]", guid);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        
        public bool IsKnownEmailAlias(string email)
        {
            return (true == emailAliases?.Contains(email?.ToLower()?.Trim()));
        }
    }
}
