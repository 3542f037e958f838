using System;
using System.Web;
using System.Web.Script.Serialization;
using QuavaVex.Attributes;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using QuavaVex.Views;
using QuavaVex.Enums;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Globalization;
using System.Windows.Markup;
using System.Data.Linq;
using System.Windows.Automation;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using HtmlAgilityPack;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuavaVex.Jws.JsonPathDataReaders;
using NLog;
using System.IO.Compression;

namespace QuavaVex.ExtensionMethods
{
    public static class ExtensionMethods
    {
        //This is used to initialize empty arrays for collection properties which need to be settable.
        private static IEnumerable<string> _emptyStringArray = new string[0];
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ExtensionMethods");
        private static Regex protocolMatch = new Regex(@"\w*://+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex _findDomain = new Regex(@"://([^\/\?]+)", RegexOptions.Compiled);
        private static Regex _findMidAndPid = new Regex(@"messages/@.id==([^/]*)[\s\S]*?parts\/@.id==([^/]*)", RegexOptions.Compiled);
        private static JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };

        private static JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        private static JsonSerializerSettings overrideJsonSettings = null;

        private static Regex domainApprovedForAuthToken = new Regex(@"^https://[-.a-z0-9]+\.(lanravex|oath|yahoo)\.com(:|/|\?|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Credit: https://stackoverflow.com/questions/1047218/enum-with-string-values-in-c-sharp
        /// Retrieve the value of an enum attribute, specified by type.
        /// </summary>
        /// <typeparam name="T">The attribute type.</typeparam>
        /// <param name="enumVal">The enum value to find the attribute on.</param>
        /// <returns>The value of the attribute.</returns>
        public static T GetEnumAttribute<T>(this Enum enumVal) where T : Attribute
        {
            return enumVal.GetEnumAttributes<T>().FirstOrDefault();
        }

        /// <summary>
        /// Credit: https://stackoverflow.com/questions/1047218/enum-with-string-values-in-c-sharp
        /// Retrieve a collection of attributes, specified by type.
        /// </summary>
        /// <typeparam name="T">The attribute type.</typeparam>
        /// <param name="enumVal">The enum value to find the attribute on.</param>
        /// <returns>An IEnumerable of attribute values.</returns>
        public static IEnumerable<T> GetEnumAttributes<T>(this Enum enumVal) where T : Attribute
        {
            var memInfo = enumVal.GetType().GetMember(enumVal.ToString());

            return memInfo != null && memInfo.Length > 0 ? memInfo[0].GetCustomAttributes(typeof(T), false).Cast<T>() : Enumerable.Empty<T>();
        }

        /// <summary>
        /// Returns true if the object has the specified attribute.
        /// </summary>
        /// <typeparam name="T">The attribute type.</typeparam>
        /// <param name="obj">The object to find the attribute in.</param>
        /// <returns><c>True</c> or <c>False</c>.</returns>
        public static bool HasAttribute<T>(this object obj) where T : Attribute
        {
            return obj != null ? Attribute.GetCustomAttribute(obj.GetType(), typeof(T)) != null : false;
        }

        /// <summary>
        /// Returns true if the passed object is NOT of the specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool IsNotA<T>(this object obj)
        {
            return !(obj is T);
        }
        public static string GetJasType(this Enum enumVal, bool returnNull = false)
        {
            if (enumVal != null)
            {
                JasTypeAttribute attr = enumVal.GetEnumAttribute<JasTypeAttribute>();
                if (attr != null)
                {
                    return attr.Value;
                }
            }
            return returnNull ? null : string.Empty;
        }

        /// <summary>
        /// Determines whether or not a string is a JWS mail id.
        /// Anything that isn't all numbers is a JWS mail id.
        /// In actual practice these are all alpha, but this logic will hold as long as there aren't names 
        /// that would appear to be all numbers and that naming scheme doesn't happen, 
        /// since ids and names are transparent to the user.
        /// </summary>
        /// <param name="mailId"></param>
        /// <returns></returns>
        public static bool IsJwsMailId(this string mailId)
        {
            return mailId.IsNotBlank() && !mailId.All(char.IsDigit);
        }

        /// <summary>
        /// Determines if the folder type specified by the receiver is a compatible drop target for mail of 
        /// the folder type specified by the parameter.
        /// 
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsCompatibleDropTargetFor(this MailFolderType destination, MailFolderType source)
        {
            var isCompatible = destination == source;

            if (!isCompatible)
            {
                var compatTypesAttribute = destination.GetEnumAttribute<CompatibleSourceFolderAttribute>();
                isCompatible = compatTypesAttribute != null && compatTypesAttribute.CompatibleTypes.Contains(source);
            }

            return isCompatible;
        }

        public static string ToJson(this Object data)
        {
            if (data != null)
            {
                try
                {
                    if(HasAttribute<DataContractAttribute>(data)) // If we have data contract attributes - serialize differently
                     return  ToJson(data,true);
                    else 
                        return serializer.Serialize(data);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        string.Format("Exception converting an object of type {0} to JSON with JavaScriptSerializer.",
                            data.GetType().Name));
                }
            }
            return string.Empty;
        }

        public static T FromJson<T>(this string json) where T : class
        {
            try
            {
                return serializer.SafeDeserialize<T>(json);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Exception converting JSON to type {0}.", typeof(T).Name));
            }

            return null;
        }

        public static string ToJson(this Object data, bool putResultsInArray)
        {

            using (var stream = new MemoryStream())
            {
                string result = "";
                try
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                        data.GetType(),
                        new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings() { SerializeReadOnlyTypes = true, UseSimpleDictionaryFormat = true });

                    serializer.WriteObject(stream, data);

                    stream.Seek(0, SeekOrigin.Begin);

                    result = new StreamReader(stream).ReadToEnd();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Exception converting an object of type {0} to json.", data.GetType().Name));
                }

                return putResultsInArray ? string.Format("[{0}]", result) : result;
            }
        }

        public static void OverrideJsonSerializerSettings(JsonSerializerSettings settings = null)
        {
            overrideJsonSettings = settings;
        }

        public static JsonSerializerSettings CurrentJsonSettings()
        {
            return overrideJsonSettings ?? jsonSettings;
        }

        public static string JsonNetSerialize(this Object data)
        {
            if (data != null)
            {
                try
                {
                    return JsonConvert.SerializeObject(data, overrideJsonSettings ?? jsonSettings);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, string.Format("Exception converting an object of type {0} to JSON with JsonConvert.SerializeObject.", data.GetType().Name));
                }
            }

            return string.Empty;
        }

        public static string JsonNetSerialize(params object[] objects)
        {
            if (objects != null)
            {
                if (objects.Count() > 1)
                {
                    return objects.JsonNetSerialize();
                }
                else if (objects.Count() == 1)
                {
                    return objects[0].JsonNetSerialize();
                }
            }

            return string.Empty;
        }

        public static object JsonNetDeserialize(this string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject(json, overrideJsonSettings ?? jsonSettings);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Exception converting JSON: {0} to a generic object with JsonConvert.DeserializeObject.", json));
            }
            return null;
        }

        /// <summary>
        /// Deserializes data as an anonymous type using a supplied template of that type.
        /// </summary>
        /// <example>
        /// <code>
        /// var temp = new{ Id = 0, Name = string.empty };
        /// var result = jsonString.JsonNetDeserialize(temp);
        /// </code>
        /// </example>
        /// <typeparam name="T">An anonymous type.</typeparam>
        /// <param name="json">The serialized data to populate.</param>
        /// <param name="anonymousType">The template instance of the anonymous type.</param>
        /// <returns></returns>
        public static T JsonNetDeserialize<T>(this string json, T anonymousType)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeAnonymousType(json, anonymousType, overrideJsonSettings ?? jsonSettings);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Exception converting JSON: {0} to a generic object with JsonConvert.DeserializeObject.", json));
            }
            return default(T);
        }

        /// <summary>
        /// Attempts to cast serialized data into the specified type using Newtonsoft.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T JsonNetDeserialize<T>(this string json) where T : new()
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject<T>(json, overrideJsonSettings ?? jsonSettings);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Exception converting JSON: {0} to a \"{1}\" object with JsonConvert.DeserializeObject.", json, typeof(T).Name));
            }

            return new T();
        }

        public static bool IsDomainApprovedToReceiveAuthToken(this string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            url = url.Trim();

            return domainApprovedForAuthToken.Match(url).Success;
        }


        public static string NormalizeLanravexScreenName(this string emailAddress)
        {
            if (!IsValidInternetEmailAddress(emailAddress) && IsLanravexScreenName(emailAddress))
            {
                emailAddress = emailAddress.Replace(" ", string.Empty) + EmailModel.Instance.DefaultRecipientEmailDomain;
            }

            return emailAddress;
        }

        public static bool IsValidEmailAddress(this string strIn)
        {
            return IsValidInternetEmailAddress(strIn) || IsLanravexScreenName(strIn);
        }

        public static bool IsLanravexScreenName(string screenName)
        {
            if (string.IsNullOrWhiteSpace(screenName))
            {
                return false;
            }
            screenName = screenName.Replace(" ", string.Empty);

            return (!screenName.Contains("__") && (screenName.Length >= 3) &&
                    Regex.IsMatch(screenName, @"^([a-z](((\.(?!\.))|\w))*)(?<=[0-9a-z])$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)));
        }

        public static bool IsValidInternetEmailAddress(string strIn)
        {
            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            strIn = strIn.Trim();

            try
            {
                // Parse the email to make sure the domain portion is valid internationalized
                strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper,
                    RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }

            catch (ArgumentException ex)
            {
                return false;
            }
            catch (RegexMatchTimeoutException ex)
            {
                return false;
            }

            try
            {
                // Remove parens with no spaces from the email but NOT the contents
                //  This is required functionality
                var match = Regex.Match(strIn, @"\(([^)]*)\)",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
                if (match.Success &&
                    match.Captures.Count == 1 &&
                    match.Value.Count(c => '(' == c) == match.Value.Count(c => ')' == c))

                {
                    strIn = strIn.Replace(match.Value, string.Empty);
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Ignore the regex match exception
            }

            // Validate the email
            //  http://www.codeproject.com/Articles/22777/Email-Address-Validation
            try
            {
                return Regex.IsMatch(strIn,
                    @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z_\-])@))" +
                                @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-0-9a-z]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (Exception e)
            {
                return false;
            }

        }

        //Ids shorter than 20 characters are old LANRAVEX screen names rather than JWS mailbox Ids
        public static bool UidIsOldLanravex(this string uid)
        {
            return 20 > uid.Length;
        }

        public static string StripUrlParameters(this string strIn)
        {
            return Regex.Replace(strIn, @"\?[\a\S].*$", "");
        }

        private static string DomainMapper(Match match)
        {
            var idnMapping = new IdnMapping();
            string domainName = match.Groups[2].Value;
            domainName = idnMapping.GetAscii(domainName);
            return match.Groups[1].Value + domainName;
        }

        public static string ConvertToString(this IEnumerable<IEmailAddress> list, string delimiter = ",")
        {
            return list != null && list.Any() ? list.Aggregate("", (current, elem) => current + (!string.IsNullOrEmpty(current) ? delimiter : string.Empty) + elem.Email + "\n" + elem.Name) : string.Empty;
        }

        /// <summary>
        /// Given a list of AttachmentInfo objects this returns the ones that are remote i.e. not local. 
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static IEnumerable<IAttachmentInfo> GetRemoteAttachments(this IList<IAttachmentInfo> list)
        {
            return list?.Where(a => a.IsRemote);
        }

        public static IEnumerable<string> GetRemoteAttachmentIds(this IList<IAttachmentInfo> list)
        {
            return list?.GetRemoteAttachments()?.Select(a => a.Id);
        }

        /// <summary>
        /// Given a list of AttachmentInfo objects this returns the ones that are local i.e. NOT remote
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static List<LocalAttachment> GetLocalAttachments(this IList<IAttachmentInfo> list)
        {
            return list?.Where(a => !a.IsRemote)?.Cast<LocalAttachment>()?.ToList();
        }

        public static IEnumerable<LocalAttachment> GetInlineAttachments(this IList<IAttachmentInfo> list)
        {
            return list?.Where(a => a is LocalAttachment && (a as LocalAttachment).IsInline)
                       .Cast<LocalAttachment>();


        }
        public static List<string> GetLocalAttachmentsPaths(this List<IAttachmentInfo> list)
        {
            return list?.GetLocalAttachments()?.Select(a => a.Path).ToList();
        }

        /// <summary>
        /// Checks if message has any inline images and update their content Ids. If any inline images are not being referenced remove them from the message
        /// </summary>
        /// <param name="outgoing"></param>
        /// <param name="message"></param>
        public static void UpdateInlineContentIds(this IRichBodyMessage outgoing, IMailData message)
        {
            if (message == null)
                return;

            var inlineImages = message.Attachments.GetInlineAttachments();
            if (inlineImages == null)
                return;
            var imagesToRemoveFromHtmlDoc = inlineImages.ToList();

            // Get Inline images from message and update contentIds
            if (inlineImages.Any())
            {
                outgoing.RichBody = TextFilter.Instance.TraverseHtmlNodes(outgoing.RichBody, imgNode =>
                {
                    LocalAttachment localAttachment = null;
                    if (imgNode.Attributes.Contains("id"))
                    {
                        localAttachment = inlineImages.FirstOrDefault(d => d.Id == imgNode.Attributes["id"].Value);
                        if (localAttachment != null)
                        {
                            imgNode.Attributes["id"].Value = localAttachment.ContentId;
                            imgNode.Attributes["src"].Value = string.Format("cid:{0}", localAttachment.ContentId);
                            if (imagesToRemoveFromHtmlDoc.Contains(localAttachment))
                                imagesToRemoveFromHtmlDoc.Remove(localAttachment);
                        }
                    }

                    // DATT - 2445 It's possible that the img id doesn't EXACTLY match what used in SAVE. 
                    // (the file can be inserted twice and the id would need to be unique)
                    if (localAttachment == null && imgNode.Attributes.Contains("src"))
                    {
                        try
                        {
                            var file = new FileInfo(imgNode.Attributes["src"].Value);

                            if (file != null && !string.IsNullOrWhiteSpace(file.FullName))
                            {
                                localAttachment = inlineImages.FirstOrDefault(d => d.Path == file.FullName);

                                if (localAttachment != null)
                                {
                                    imgNode.Attributes.Remove("id");
                                    imgNode.Attributes.Add("id", localAttachment.ContentId);
                                    imgNode.Attributes["src"].Value = string.Format("cid:{0}", localAttachment.ContentId);

                                    if (imagesToRemoveFromHtmlDoc.Contains(localAttachment))
                                        imagesToRemoveFromHtmlDoc.Remove(localAttachment);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // It's not a valid url - ignore it
                        }
                    }
                }, "img");
            }

            foreach (var inlineItem in imagesToRemoveFromHtmlDoc)
            {
                message.Attachments.Remove(inlineItem);
            }
        }

        /// <summary>
        /// Checks if message has any inline images and update their content Ids
        /// Any EXISTING inline images not being referenced are listed in the existingImagesToRemoveFromSimpleBody property of the JwsSaveMessage
        ///       This list is maintained in the model and created if it does not exist 
        /// Any NEW inline images not being referenced are maintained, even though they are not being referenced. They are part of the "temporary" draft and may be referenced
        ///       in a subsequent save
        /// </summary>
        /// <param name="messageData"></param>
        /// <param name="attachmentsToUpload"></param>
        public static void UpdateJwsInlineImages(this JwsSaveMessage messageData, List<LocalAttachment> attachmentsToUpload)
        {
            //We now always save html if it has images OR we have anything to remove, so we need to check two conditions.
            if (string.IsNullOrEmpty(messageData?.simpleBody?.html)) return;
            if (!(messageData?.simpleBody?.attachments?.Any() == true || attachmentsToUpload?.Any() == true))
                return;

            var imagesToRemoveFromHtmlDoc = attachmentsToUpload?.Where(item => item.IsInline).ToList() ?? new List<LocalAttachment>();
            var existingImagesToRemoveFromSimpleBody = messageData?.simpleBody?.attachments?.Where(item => String.Equals("inline", item.disposition)).ToList();

            // BUILD A "MAP" OF CONTENT ID TO FILE
            // This allows us to do two things:
            //      1. Remove any files in the attachment list that are NOT being referenced in markup
            //      2. Remove the associated markup from the email - (conditionally) if the associated file is being removed
            Dictionary<string, int> FileToPostition = new Dictionary<string, int>();
            int postition = 0;
            foreach (var item in attachmentsToUpload ?? Enumerable.Empty<LocalAttachment>())
            {
                if (!String.IsNullOrEmpty(item.Path))
                {
                    item.Path = item.Path.ToLower().Replace("\\", "/");
                    FileToPostition[item.Path] = postition;
                }
                item.ContentIdIdOverride = string.Format("file{0}", postition);
                postition++;
            }

            // Get Inline images from message and update contentIds
            if (imagesToRemoveFromHtmlDoc.Any() || existingImagesToRemoveFromSimpleBody?.Any() == true)
            {
                // the request was to use fileName but we should probably use embeddedImageSource or path instead
                messageData.simpleBody.html = TextFilter.Instance.TraverseHtmlNodes(messageData?.simpleBody?.html, (Action<HtmlNode>)(imgNode =>
                {
                    try
                    {
                        string srcFile = HttpUtility.UrlDecode(imgNode.Attributes["src"].Value.ReplaceInsensitive("waol-embed://quavavex.htmlresources.zip/", "")); // Need to remove the embed:// protocol to get normalized path
                        srcFile = srcFile?.ToLower().Replace("\\", "/");
                        int position = 0;
                        if (FileToPostition.TryGetValue(srcFile, out position))
                        {
                            imgNode.Attributes["src"].Value = string.Format("cid://{0}", imgNode.Attributes["id"].Value);
                            imgNode.Attributes.Add("data-id", position.ToString());
                            imagesToRemoveFromHtmlDoc.RemoveAll(d => d.Path == srcFile);
                            existingImagesToRemoveFromSimpleBody?.RemoveAll(attachment => true == attachment?.contentId?.Contains(imgNode.Attributes["id"].Value));
                        }
                        else
                        {
                            // so many images start off looking like this it stops if it doesn't find the mid starts to look for pid.
                            // try finding JWS zip mid and pid from src param
                            // ex: xxxxxx messages/@id==37162_1700219412241191371/body;parts/@id==1;mime-type==text%2Fhtml xxxxx

                            var match = _findMidAndPid.Match(imgNode.Attributes["src"].Value);
                            if (match.Success)
                            {
                                existingImagesToRemoveFromSimpleBody?.RemoveAll(attachment => true == (match.Groups[1].Value == attachment?.messageReference?.id && match.Groups[2].Value == attachment?.messageReference?.pid));
                            }
                            else
                            {
                                // It's possible that the img id doesn't EXACTLY match what used in SAVE. 
                                // (the file can be inserted twice and the id would need to be unique)

                                // Try to remove based on imgNode ID
                                string idString = HttpUtility.UrlDecode(imgNode.Attributes["id"].Value);
                                if (!String.IsNullOrEmpty(idString))
                                {
                                    imagesToRemoveFromHtmlDoc.RemoveAll(d => d.Id == idString);
                                    existingImagesToRemoveFromSimpleBody?.RemoveAll(attachment => attachment.contentId.Contains(idString));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // It's not a valid url - ignore it
                    }
                }), "img");
            }

            // Remove new attachments which aren't referenced in the HTML
            foreach (var inlineItem in imagesToRemoveFromHtmlDoc)
            {
                attachmentsToUpload.Remove(inlineItem);
            }

            // Remove old attachments which aren't referenced in the HTML
            if (existingImagesToRemoveFromSimpleBody != null)
            {
                foreach (var attachment in existingImagesToRemoveFromSimpleBody)
                {
                    messageData.simpleBody.attachments.Remove(attachment);
                }
            }
        }

        #region FavoriteItem

        public static IFavoriteItem FindFolder(this IFavoriteItem fav, string fullPath, out IFavoriteItem ancestorFolder, out string ancestorPath, char pathDelimiter = '\n')
        {
            ancestorFolder = null;
            ancestorPath = string.Empty;
            if (fav == null)
                return null;

            ancestorFolder = fav;

            var parts = fullPath.Split(new[] { pathDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any() && ancestorFolder.Name.NormalizedEquals(parts[0]) && ancestorFolder.Type == FavoriteAssetType.Folder)
            {
                if (parts.Length == 1)
                {
                    ancestorFolder = null;
                    return fav;
                }

                IFavoriteItem subfolder = null;
                ancestorPath = fav.Name;

                // Start iteration on child #1, which is after the expected ancestor for the first pass
                for (int partNum = 1; partNum < parts.Length; partNum++)
                {
                    if (ancestorFolder.Children != null)
                    {
                        subfolder = ancestorFolder.Children.FirstOrDefault(f => f.Type == FavoriteAssetType.Folder && f.Name.NormalizedEquals(parts[partNum]));
                        if (subfolder != null)
                        {
                            if (partNum != parts.Length - 1) // Not the last part of the path
                            {
                                ancestorFolder = subfolder;
                                ancestorPath += pathDelimiter + subfolder.Name;
                            }
                            else if (partNum == parts.Length - 1) // Last part of the path
                            {
                                return subfolder;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                string actualAncestor = "UNKNOWN";
                string actualLevel1 = "UNKNOWN";
                if (ancestorFolder != null)
                {
                    actualAncestor = ancestorFolder.Name;
                }
                if (parts.Length > 0)
                {
                    actualLevel1 = parts[0];
                }
                string currentError = string.Format("FavoriteItem FindFolder failed - Expected: {0}. Actual: {1}", actualAncestor, actualLevel1);
                // Log it (but only once per error scenario or when the personalization has changed - since this is VERY noisy)
                if (userName != UserAccount.ActiveScreenname || currentError != lastFindFolderErrorLogged)
                {
                    lastFindFolderErrorLogged = currentError;
                    userName = UserAccount.ActiveScreenname;
                    _logger.Warn(lastFindFolderErrorLogged);
                }
            }

            return null;
        }
        #endregion


        #region FavoriteAsset

        private static string lastFindFolderErrorLogged = string.Empty;
        private static string userName = string.Empty;
        [Obsolete]
        public static FavoriteAsset FindFavorite(this IEnumerable<FavoriteAsset> list, int? id, out FavoriteAsset parentFolder)
        {
            FavoriteAsset favorite = null;
            parentFolder = null;

            if (list != null)
            {
                favorite = list.FirstOrDefault(d => d.Id == id);
                if (favorite == null)
                {
                    foreach (var folder in list)
                    {
                        favorite = folder.Children.FindFavorite(id, out parentFolder);
                        if (favorite != null)
                        {
                            // Don't update the parent if it's already been set
                            if (parentFolder == null)
                            {
                                parentFolder = folder;
                            }
                            break;
                        }
                    }
                }
            }

            return favorite;
        }

        public static IFavoriteItem FindFavorite(this IEnumerable<IFavoriteItem> list, string id, out IFavoriteItem parentFolder)
        {
            IFavoriteItem favorite = null;
            parentFolder = null;

            if (list != null)
            {
                favorite = list.FirstOrDefault(d => d.Id == id);
                if (favorite == null)
                {
                    foreach (var folder in list)
                    {
                        favorite = folder.Children.FindFavorite(id, out parentFolder);
                        if (favorite != null)
                        {
                            // Don't update the parent if it's already been set
                            if (parentFolder == null)
                            {
                                parentFolder = folder;
                            }
                            break;
                        }
                    }
                }
            }

            return favorite;
        }

        public static int? GetLastId(this IEnumerable<FavoriteAsset> list)
        {
            return list != null && list.Any() ? list.LastOrDefault().Id : null;
        }

        public static FavoriteAsset AddSubfolder(this IList<FavoriteAsset> list, string path, char delimiter = '\n')
        {
            FavoriteAsset current = null;
            var parts = path.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                if (list == null)
                {
                    list = new ObservableCollection<FavoriteAsset>();
                }

                var collection = list;

                foreach (var sub in parts)
                {
                    var folder = collection.FirstOrDefault(f => f.Type == FavoriteAssetType.Folder && f.Title.NormalizedEquals(sub));
                    if (folder == null)
                    {
                        folder = new FavoriteAsset()
                        {
                            Type = FavoriteAssetType.Folder,
                            Title = sub,
                            Children = new ObservableCollection<FavoriteAsset>()
                        };
                        collection.Add(folder);
                    }
                    else if (folder.Children == null)
                    {
                        folder.Children = new ObservableCollection<FavoriteAsset>();
                    }

                    current = folder;
                    collection = folder.Children;
                }
            }

            return current;
        }

        #endregion

        #region IFavoriteItem

        public static IFavoriteItem AddSubfolder(this IList<IFavoriteItem> list, string path, char delimiter = '\n', bool createdByUser = true)
        {
            IFavoriteItem current = null;
            var parts = path.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                if (list == null)
                {
                    list = new ObservableCollection<IFavoriteItem>();
                }

                var collection = list;

                var currentPath = string.Empty;
                foreach (var sub in parts)
                {
                    currentPath += "/" + sub;

                    var folder = collection.FirstOrDefault(f => f.Type == FavoriteAssetType.Folder && f.Name.NormalizedEquals(sub));

                    if (folder == null)
                    {
                        folder = new FavoriteItem()
                        {
                            CreatedByUser = createdByUser,
                            Type = FavoriteAssetType.Folder,
                            Name = sub,
                            Children = new ObservableCollection<IFavoriteItem>()
                        };

                        if (!createdByUser)
                            folder.Id = currentPath;

                        collection.Add(folder);
                    }
                    else if (folder.Children == null)
                    {
                        folder.Children = new ObservableCollection<IFavoriteItem>();
                    }

                    current = folder;
                    collection = folder.Children;
                }
            }

            return current;
        }
        #endregion

        #region MailFolderInfo
        public static MailFolderBase GetFolder(this IEnumerable<MailFolderBase> folders, MailFolderType folderType)
        {
            var result = folders.FirstOrDefault(f => f.Type == folderType);
            if (result == null)
            {
                result = folders.SelectMany(f => f.SubFolders).FirstOrDefault(f => f.Type == folderType);
            }
            return result;
        }

        // Useful for getting a flat list of FavoriteAsset objects from a tree (or other nested list)
        public static IEnumerable<T> SelectManyNested<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> selector)
        {
            foreach (var item in source)
            {
                yield return item;

                var selected = selector(item);

                if (selected != null)
                {
                    foreach (var dependentItem in selected.SelectManyNested(selector))
                    {
                        yield return dependentItem;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Copy the properties from one object to the other, ignoring any dynamically generated properties from the source 
        /// that don't exist in the destination.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="destination"></param>
        /// <param name="source"></param>
        /// <param name="exclusions"></param>
        public static void ShallowCopyProperties<T>(this T destination, Object source, IEnumerable<string> exclusions = null)
        {
            if (source != null && destination != null)
            {
                var sourceType = source.GetType();

                if (!destination.GetType().IsAssignableFrom(sourceType))
                {
                    var destType = typeof(T);
                    if (destType.IsAssignableFrom(sourceType))
                    {
                        sourceType = destType;
                    }
                    else
                    {
                        var errorMsg = string.Format("Incompatible Types - Cannot copy properties from type {0} to type {1}", source.GetType().Name, destType.Name);
                        _logger.Error(errorMsg);
                        return;
                    }
                }

                var sourceProperties =
                    sourceType.GetProperties()
                              .Where(p => p.CanWrite && p.CanRead && (exclusions == null || !exclusions.Contains(p.Name)));

                foreach (var sProp in sourceProperties)
                {
                    sProp.SetValue(destination, sProp.GetValue(source));
                }

                // We need to explicitly copy the folder reference in case of JwsMessageData - since that's referenced by all subordinate threads. If we don't copy this - we get cross folder stuff.
                JwsMessageData awDestination = destination as JwsMessageData;

                if (awDestination != null)
                {
                    JwsMessageData awSource = source as JwsMessageData;

                    awDestination.folder = new JwsMinimalFolder();
                    if (awSource?.folder != null)
                    {
                        awDestination.folder.ShallowCopyProperties(awSource.folder);
                    }
                }
            }
        }

        public static string ToDisplayText(this Enum enumValue, System.Resources.ResourceManager resources = null)
        {
            string displayText = string.Empty;
            if (enumValue != null)
            {
                if (resources == null)
                {
                    displayText = Properties.Resources.ResourceManager.GetString(enumValue.ToString());
                }
                else
                {
                    displayText = resources.GetString(enumValue.ToString());
                }

                if (string.IsNullOrWhiteSpace(displayText))
                {
                    displayText = enumValue.ToString();
                }
            }
            return displayText;
        }
        public static bool IsNotBlank(this string toTest)
        {
            return !string.IsNullOrWhiteSpace(toTest);
        }

        /// <summary>
        /// Splits this string instance into substrings using the specified option enumeration value to determine how to
        /// treat empty substrings and if leading and trailing white-space is to be removed.
        /// </summary>
        /// <param name="source">The source string that is to split and trimmed</param>
        /// <param name="option">The string split option for handling white-space and empty substrings.</param>
        /// <param name="separators">A list of string separators that is to be used to split the source string.</param>
        /// <returns>A list of the resulting of strings.</returns>
        public static IEnumerable<string> SplitAndTrim(this string source, StringSplitOptions option, params string[] separators)
        {
            // If this string instance is not null, parse it, otherwise return an empty list.
            if (!string.IsNullOrWhiteSpace(source))
            {
                // If the option to remove empty entries is set, split the string and then parse to remove empty strings.
                if (option == StringSplitOptions.RemoveEmptyEntries)
                {
                    return from i in source.Split(separators, StringSplitOptions.None)
                           where !string.IsNullOrWhiteSpace(i)
                           select i.Trim();
                }
                // Otherwise if the  the option to remove empty entries is not set, parse to trim all strings.
                else
                {
                    return from e in source.Split(separators, option)
                           select e.Trim();
                }
            }
            // Return an empty list if the string is not valid.
            else
            {
                return _emptyStringArray;
            }
        }

        /// <summary>
        /// Removes all white-space from this string instance. This includes spaces, horizontal and vertical tabs, 
        /// carriage-returns and new-lines.
        /// </summary>
        /// <param name="source">The source string to remove white-space from.</param>
        /// <param name="delimiter">A string to replace the removed white-space, this is the empty string by default. This is the 
        /// equivalent of stripping out all white-space.</param>
        /// <param name="condense">A boolean value indicating if white-space is to be condensed. The default value is true.</param>
        /// <returns>The string with all white-space removed.</returns>
        public static string RemoveWhitespace(this string source, string delimiter = "", bool condense = true)
        {
            // If the source string is not null, then remove all white-space in it.
            if (!string.IsNullOrWhiteSpace(source))
            {
                if (condense)
                {
                    return string.Join(delimiter, source.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));
                }
                else
                {
                    return string.Join(delimiter, source.Split((string[])null, StringSplitOptions.None));
                }
            }
            // Return an empty string if this string instance is not valid.
            else
            {
                return string.Empty;
            }
        }

        public static string NormalizeScreenname(this string name)
        {
            // Strips white space and lowercases the value.
            return name.RemoveWhitespace().ToLower();
        }

        public static bool NormalizedEquals(this string x, string y)
        {
            return (x == null && y == null) || (x != null && y != null && String.Compare(x.Trim(), y.Trim(), true) == 0);
        }

        private static byte[] illegalTokenChars = new byte[] { 40, 41, 60, 62, 64, 44, 59, 58, 92, 34, 47, 91, 93, 63, 61, 123, 125 };
        public static bool IsValidHttpHeaderName(this string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            if (bytes.Length != name.Length) return false;
            return bytes.All(n => n > 32 && n < 127 && !illegalTokenChars.Any(i => i == n));
        }

        public static bool IsValidHttpHeaderValue(this string value)
        {
            if (value == null) return false;
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length != value.Length) return false;
            return bytes.All(v => (v > 31 || v == 9) && v < 127);
        }

        /// <summary>
        /// Centralize Linq-To-Sql rollback functionality based on the design guidelines at:
        ///http://msdn.microsoft.com/en-us/library/vstudio/bb399378.aspx
        /// </summary>
        /// <param name="context"></param>
        public static void Rollback(this DataContext context)
        {
            var changeSet = context.GetChangeSet();

            if (changeSet != null)
            {
                // Undo the updates
                context.Refresh(RefreshMode.OverwriteCurrentValues, changeSet.Updates);

                // Undo the inserts
                foreach (var item in changeSet.Inserts)
                {
                    context.GetTable(item.GetType()).DeleteOnSubmit(item);
                }

                // Undo the deletes
                foreach (var item in changeSet.Deletes)
                {
                    context.GetTable(item.GetType()).InsertOnSubmit(item);
                }
            }
        }

        public static void StartOnUiThread(this Object context, System.Action toRun, bool blocking = false)
        {
            StartOnUiThread(toRun, blocking);
        }

        public static void StartOnUiThread(this System.Action toRun, bool blocking = false)
        {
            try
            {
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    if (blocking)
                    {
                        Application.Current.Dispatcher.Invoke(toRun);
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(toRun);
                    }
                }
                else
                {
                    toRun();
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException e)
            {
                if (Application.Current?.Dispatcher == null)
                {
                    _logger.Warn(e, @"Task canceled exception during shutdown.");
                }
                else
                {
                    _logger.Error(e, @"Task canceled exception while running on UI thread.");
                }
            }
        }

        /// <summary>
        /// determine if this is a type of folder where the mail is outgoing.
        /// </summary>
        /// <param name="folderType"></param>
        /// <returns></returns>
        public static bool IsOutgoing(this MailFolderType folderType)
        {
            return folderType == MailFolderType.LocalSent || folderType == MailFolderType.Sent || folderType == MailFolderType.Drafts;
        }

        /// <summary>
        /// We use this because some folders (Trash) can contain all types of mail and it factors into how we show recipients 
        /// and whether or not to display the parent icon.
        /// </summary>
        /// <param name="folderType"></param>
        /// <returns></returns>
        public static bool CanContainOutgoingMail(this MailFolderType folderType)
        {
            return (folderType.IsOutgoing() ||
                folderType == MailFolderType.Deleted ||
                folderType == MailFolderType.RemotePersonal ||
                folderType == MailFolderType.RemoteSaved ||
                folderType == MailFolderType.LocalPersonal ||
                folderType == MailFolderType.LocalSaved ||
                folderType == MailFolderType.LocalSent);
        }

        /// <summary>
        /// Determine if a file is locked
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileLocked(this string filePath)
        {
            try
            {
                using (FileStream inputStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Determines if the IData object given contains data that has the "Favorite" format, either on it's
        /// own or as subcomponent of a "Composite" format type DataObject.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool HasFavoriteDropData(this IDataObject data)
        {
            var result = false;

            if (data != null)
            {
                if (data.GetDataPresent("Favorite"))
                {
                    result = true;
                }
                else if (data.GetDataPresent(GongSolutions.Wpf.DragDrop.DragDrop.DataFormat.Name))
                {
                    result = true;
                    result = (data.GetData(GongSolutions.Wpf.DragDrop.DragDrop.DataFormat.Name) as DataObject).GetDataPresent("Favorite");
                }
            }

            return result;
        }

        public static IEnumerable<QuavaVex.Models.DropData.Favorite> GetFavoriteDropData(this IDataObject data)
        {
            IEnumerable<QuavaVex.Models.DropData.Favorite> favorites = null;
            if (data != null)
            {
                favorites = (data.GetData("Favorite") as IEnumerable<QuavaVex.Models.DropData.Favorite>);
                if (favorites == null)
                {
                    var composite = data.GetData(GongSolutions.Wpf.DragDrop.DragDrop.DataFormat.Name) as DataObject;

                    if (composite != null)
                    {
                        favorites = (composite.GetData("Favorite") as IEnumerable<QuavaVex.Models.DropData.Favorite>);
                    }
                }
            }

            return favorites;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/17923099/wpftoolkit-datagrid-horizontalscrollbar
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="depObj"></param>
        /// <returns></returns>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        //The Email client should handle correct display of the time to the user via TO STRING
        public static string ToLocalTimeAndTimeZone(this DateTime date)
        {
            string timeZone = (TimeZoneInfo.Local.IsDaylightSavingTime(date.ToLocalTime())) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName;
            string result = String.Format("{0} {1}", date.ToLocalTime().ToString(), timeZone);

            return result;
        }

        public static bool CanZoom(this System.Windows.Window window)
        {
            bool canZoom = false;
            if (window != null)
            {
                canZoom = window is IZoomHandler;
                if (!canZoom)
                {
                    canZoom = window.DataContext is IZoomHandler;
                }
            }

            return canZoom;
        }

        public static bool CanFind(this System.Windows.Window window)
        {
            bool canSave = false;
            if (window != null)
            {
                canSave = window is IFindInterface;
                if (!canSave)
                {
                    canSave = window.DataContext is IFindInterface;
                }
            }

            return canSave;
        }

        public static string IdForLogging(this DependencyObject depObj)
        {
            var result = "";
            if (depObj != null)
            {
                result = depObj.GetValue(AutomationProperties.NameProperty) as string;
                if (String.IsNullOrEmpty(result))
                {
                    result = depObj.GetValue(AutomationProperties.AutomationIdProperty) as string;
                }

                if (String.IsNullOrEmpty(result))
                {
                    result = depObj.GetValue(FrameworkElement.NameProperty) as string;
                }

                if (String.IsNullOrEmpty(result))
                {
                    result = depObj.ToString();
                }
            }

            return result;
        }

        public static bool UrlIsEmptyOrBlank(this string url)
        {
            return (String.IsNullOrWhiteSpace(url) || "about:blank" == url);
        }

        public static bool CanSave(this System.Windows.Window window)
        {
            bool canSave = false;
            if (window != null)
            {
                ICanSave theCanSave = window as ICanSave;
                canSave = (theCanSave != null && theCanSave.CanSave);
                if (!canSave)
                {
                    theCanSave = window.DataContext as ICanSave;
                    canSave = (theCanSave != null && theCanSave.CanSave);
                }
            }

            return canSave;
        }

        public struct CanPrintResults
        {
            public bool CanPrint;
            public bool CanPrintPreview;
            public CanPrintResults(bool canPrint, bool canPrintPreview)
            {
                this.CanPrint = canPrint;
                this.CanPrintPreview = canPrintPreview;
            }
        }
        public static CanPrintResults GetPrintEnabled(this System.Windows.Window window)
        {
            bool canCheck = false;
            bool canPreviewPrint = false;

            if (window != null)
            {
                ICanPrint theCanSave = window as ICanPrint;
                if (theCanSave != null)
                {
                    canCheck = true;
                    canPreviewPrint = theCanSave.CanPreviewPrint;
                }
                if (!canCheck)
                {
                    theCanSave = window.DataContext as ICanPrint;
                    if (theCanSave != null)
                    {
                        canCheck = true;
                        canPreviewPrint = theCanSave.CanPreviewPrint;
                    }
                }
            }

            return new CanPrintResults(canCheck, canPreviewPrint);
        }

        public static string ReplaceInvalidFileNameCharacters(this string fileName, char replacement = '_')
        {
            var results = fileName;
            if (results != null)
            {
                var lstInvalidChars = Path.GetInvalidFileNameChars();
                if (lstInvalidChars.Contains(replacement))
                {
                    throw new ArgumentException("Replacement character is also invalid.");
                }

                foreach (var lii in lstInvalidChars)
                {
                    results = results.Replace(lii, replacement);
                }
            }
            else
            {
                results = string.Empty;
            }

            return results;
        }

        /// <summary>
        /// Sees if the context is valid - as in not null
        /// </summary>
        /// <param name="dataContext"></param>
        /// <returns></returns>
        public static bool DataContextValid(this System.Data.Linq.DataContext dataContext)
        {
            return (dataContext != null && dataContext.Connection != null);
        }

        /// <summary>
        /// Sees if the incoming connection is populated and is in a state that it can be connected to.
        /// </summary>
        /// <param name="dataContext"></param>
        /// <returns></returns>
        public static bool IsDataContextConnectionClosedOrBroken(this System.Data.Linq.DataContext dataContext)
        {
            return (dataContext.Connection.State == System.Data.ConnectionState.Closed || dataContext.Connection.State == System.Data.ConnectionState.Broken);
        }

        /// <summary>
        /// An extension that sees if this dataContext is valid and if the connection is not closed and not broken.
        /// </summary>
        /// <param name="dataContext"></param>
        /// <returns></returns>
        public static bool DataContextConnected(this System.Data.Linq.DataContext dataContext)
        {
            return DataContextValid(dataContext) && !IsDataContextConnectionClosedOrBroken(dataContext);
        }

        public static T SafeDeserialize<T>(this System.Web.Script.Serialization.JavaScriptSerializer serializer, string JSON) where T : class
        {
            T result = null;
            try
            {
                if (!String.IsNullOrWhiteSpace(JSON))
                {
                    if (serializer.MaxJsonLength < JSON.Length)
                    {
                        serializer.MaxJsonLength = JSON.Length;
                    }
                    result = serializer.Deserialize<T>(
                                JSON.Replace(@"""__type"":", @"""x__type"":"));
                }
                else
                {
                    result = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error parsing JSON response.");
                result = null;
            }

            return result;
        }

        public static T SafeDeserializeOrNew<T>(this System.Web.Script.Serialization.JavaScriptSerializer serializer, string JSON) where T : new()
        {
            T result;
            try
            {
                if (!String.IsNullOrWhiteSpace(JSON))
                {
                    if (serializer.MaxJsonLength < JSON.Length)
                    {
                        serializer.MaxJsonLength = JSON.Length;
                    }
                    result = serializer.Deserialize<T>(JSON);
                }
                else
                {
                    result = new T();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error parsing JSON response.");
                result = new T();
            }

            return result;
        }

        public static List<T> SafeDeserializeList<T>(this System.Web.Script.Serialization.JavaScriptSerializer serializer, string JSON) where T : class
        {
            return serializer.SafeDeserialize<List<T>>(JSON);
        }

        public static T SafeDeserializeFirstOfList<T>(this System.Web.Script.Serialization.JavaScriptSerializer serializer, string JSON) where T : class
        {
            var result = SafeDeserializeList<T>(serializer, JSON);
            if (result != null)
            {
                return result.FirstOrDefault();
            }
            else
            {
                return null;
            }
        }

        public static object[] DeserializeObjectArray(this System.Web.Script.Serialization.JavaScriptSerializer serializer, string JSON)
        {
            object[] result = null;
            try
            {
                if (!String.IsNullOrWhiteSpace(JSON))
                {
                    if (serializer.MaxJsonLength < JSON.Length)
                    {
                        serializer.MaxJsonLength = JSON.Length;
                    }
                    result = serializer.DeserializeObject(JSON) as object[];
                }
                else
                {
                    result = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error parsing JSON as an object array.");
                result = null;
            }

            return result;
        }

        public static bool MapObjectToProperties<TData>(this JavaScriptSerializer dataContext, string JSON, List<TData> typedItems) where TData : new()
        {
            bool result = false;
            var objs = dataContext.DeserializeObjectArray(JSON);

            var type = typeof(TData);

            if (objs != null)
            {
                foreach (var obj in objs)
                {
                    var theItem = new TData();
                    var props = obj as Dictionary<string, object>;
                    if (props != null)
                    {
                        foreach (var pi in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty))
                        {
                            object prop;

                            if (pi.CanWrite && props.TryGetValue(pi.Name, out prop))
                            {
                                if (prop is object[])
                                {
                                    pi.SetValue(theItem, (prop as object[]).ToList());
                                    result = true;
                                }
                                else
                                {
                                    // This gets the underlying type if the property is nullable
                                    // http://stackoverflow.com/questions/3781650/cant-convert-c-sharp-int-to-nullableint
                                    var targetType = pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)) ? Nullable.GetUnderlyingType(pi.PropertyType) : pi.PropertyType;
                                    try
                                    {
                                        pi.SetValue(theItem, Convert.ChangeType(prop, targetType));
                                    }
                                    catch (Exception)
                                    {
                                        // Ignore the exceptions
                                    }
                                    result = true;
                                }
                            }
                        }

                        typedItems.Add(theItem);
                    }
                }
            }

            return result;
        }

        // http://stackoverflow.com/questions/1416934/how-to-compress-a-string-in-c-sharp
        public static string Compress(this string source)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(source);
                var memoryStream = new MemoryStream();
                using (var gzStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                {
                    gzStream.Write(buffer, 0, buffer.Length);
                }

                memoryStream.Position = 0;

                var compressedData = new byte[memoryStream.Length];
                memoryStream.Read(compressedData, 0, compressedData.Length);

                var gzBuffer = new byte[compressedData.Length + 4];
                Buffer.BlockCopy(compressedData, 0, gzBuffer, 4, compressedData.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
                return Convert.ToBase64String(gzBuffer);
            }
            catch (Exception e)
            {
                _logger.Error(e, "String compress failed");
                return source;
            }
        }

        public static string DecodeBase64Url(this string encoded)
        {
            string incoming = encoded;
            incoming = incoming.Replace('-', '+'); // 62nd char of encoding
            incoming = incoming.Replace('_', '/'); // 63rd char of encoding

            switch (incoming.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 2: incoming += "=="; break; // Two pad chars
                case 3: incoming += "="; break; // One pad char
                default: throw new System.Exception(
                  "Illegal base64url string!");
            }

            return Encoding.UTF8.GetString(Convert.FromBase64String(incoming));
        }

        // https://stackoverflow.com/questions/1416934/how-to-compress-a-string-in-c-sharp
        // also https://code.google.com/archive/p/litezip/wikis/BasicUsageExamples.wiki
        public static string Decompress(this string compressed)
        {
            try
            {
                //Read the number of bytes from the first 32 bits up to the initial 4 
                byte[] gzBuffer = Convert.FromBase64String(compressed);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                    memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    var buffer = new byte[msgLength];

                    memoryStream.Position = 0;
                    using (var gzStream = new GZipStream(memoryStream,
                      CompressionMode.Decompress))
                    {
                        int totalRead = 0;
                        int read;
                        while (totalRead < buffer.Length && (read = gzStream.Read(buffer, totalRead, buffer.Length - totalRead)) > 0)
                        {
                            totalRead += read;
                        }
                    }

                    return Encoding.UTF8.GetString(buffer);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "String decompress failed");
                return compressed;
            }
        }

        public static string ConvertLocalImageResourcesToWaolEmbed(this string html)
        {
            // Convert the "local resource identifier" to something we are allowed to interpret as "Content-ID" for html body images
            String modifiedHtmlBody = TextFilter.Instance.TraverseHtmlNodes(html,
                node =>
                {
                    if (node != null && "img" == node.Name)
                    {
                        var imgNode = node as HtmlNode;
                        if (imgNode.Attributes.Contains("src"))
                        {
                            // Get the src
                            var thisBodyImageLocation = imgNode.Attributes["src"].Value;

                            if (!string.IsNullOrWhiteSpace(thisBodyImageLocation))
                            {
                                var blockProtocolMatch = protocolMatch.Match(thisBodyImageLocation);
                                if (blockProtocolMatch.Success && blockProtocolMatch.Value == "file:///")
                                {
                                    thisBodyImageLocation = "waol-embed://QuavaVex.htmlresources.zip/" + Uri.EscapeUriString(thisBodyImageLocation.Substring("file:///".Length));
                                }
                                else
                                {
                                    thisBodyImageLocation = "waol-embed://QuavaVex.htmlresources.zip/" + Uri.EscapeUriString(thisBodyImageLocation);
                                }

                                imgNode.Attributes["src"].Value = thisBodyImageLocation;
                            }
                        }
                    }
                },
                "img", "body");
            return modifiedHtmlBody;
        }

        public static string SafeEscapeDataString(this string input) => Ext.StringUtil.SafeEscapeDataString(input);

        public static string SafeUnescapeDataString(this string input) => Ext.StringUtil.SafeUnescapeDataString(input);

        public static long ToJavaTime(this DateTime date) => DateUtil.ToJavaTime(date);

        public static DateTime ToDateTime(this long javaTime) => DateUtil.ToDateTime(javaTime);

        public static T Apply<T>(this T target, Action<T> action)
        {
            action?.Invoke(target);
            return target;
        }

        /// <summary>
        /// Submits the context; on change conflicts the local changes are kept and submitted again.
        /// Other failures reach the caller.
        /// </summary>
        public static void RobustSubmitChanges(this DataContext context, string tableName)
        {
            try
            {
                context.SubmitChanges(ConflictMode.ContinueOnConflict);
            }
            catch (ChangeConflictException)
            {
                _logger.Warn("RobustSubmitChanges - {0} conflict(s) on {1}, keeping local changes", context.ChangeConflicts.Count, tableName);
                context.ChangeConflicts.ResolveAll(RefreshMode.KeepChanges);
                context.SubmitChanges(ConflictMode.FailOnFirstConflict);
            }
        }

        public static string JwsGetError(this JObject jsonData, string actionName) => JwsReadData.JwsGetError(jsonData, actionName);

        public static IEnumerable<JToken> JwsGetFolders(this JObject jsonData, params string[] ignoreAttributes) => JwsReadData.JwsGetFolders(jsonData, ignoreAttributes);

        public static JToken JwsGetFolderByType(this IEnumerable<JToken> folders, string type) => JwsReadData.JwsGetFolderByType(folders, type);

        public static JToken JwsGetMessages(this JObject jsonData) => JwsReadData.JwsGetMessages(jsonData);

        public static JToken JwsGetSavedMessage(this JObject jsonData) => JwsReadData.JwsGetSavedMessage(jsonData);

        public static int JwsMailFolderCountFromMessageData(this JObject jsonData) => JwsReadData.JwsMailFolderCountFromMessageData(jsonData);

        /// <summary>
        /// Follows a dot separated path of property names, e.g. "parameters.[messageId]"; null when a step is missing.
        /// </summary>
        public static JToken JwsParm(this JObject jsonData, string path)
        {
            JToken token = jsonData;
            foreach (string name in path.Split('.'))
            {
                token = (token as JObject)?[name];
            }
            return token;
        }

        public static string ReplaceInsensitive(this string str, string from, string to)
        {
            if (!string.IsNullOrEmpty(str) && str.Contains(from, StringComparison.OrdinalIgnoreCase))
            {
                str = Regex.Replace(str, Regex.Escape(from), to?.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            return str;
        }

        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }

        public static string TruncateWithEllipsis(this string source, int maxCharacters)
        {

            if (String.IsNullOrWhiteSpace(source))
            {
                return source != null ? source : String.Empty;
            }
            return String.Format("{0}{1}", source.Substring(0, Math.Min(maxCharacters, source.Length)).Trim(), (source.Length > maxCharacters ? "…" : String.Empty));
        }

        public static void CopyToWithProgress(this Stream source, Stream destination, Action<UploadProgress> progressPercentageCallback)
        {
            // This is basically a replacement for .Net 4.0's Stream.CopyTo()
            // http://msdn.microsoft.com/en-us/library/dd460136(v=VS.90).aspx
            if (destination == null)
                throw new ArgumentNullException("destination CANNOT be NULL");
            if (progressPercentageCallback == null)
                throw new ArgumentNullException("progressPercentageCallback CANNOT be NULL");

            int bufferSize = 81920;// 81920 is the default for Stream.CopyTo();
            byte[] buffer = new byte[bufferSize];
            long totalByteCount = source.Length;
            int totalBytesSent = 0;
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                totalBytesSent += bytesRead;
                UploadProgress result = new UploadProgress() { BytesSent = totalBytesSent, TotalBytes = totalByteCount };
                destination.Write(buffer, 0, bytesRead);

                progressPercentageCallback(result);
            }
        }

        public static bool TryCastAs<T>(this System.Windows.Window window, out T result) where T : class
        {
            result = null;
            if (window != null)
            {
                var castNamedProp = window as T;
                if (castNamedProp == null)
                {
                    castNamedProp = window.DataContext as T;
                }

                result = castNamedProp;
            }

            return (result != null);
        }

        public static string GetTitle(this System.Windows.Window window)
        {
            // Supports dynamic naming of dialogs - as is the case for FindNext. 
            // (in other words - we can't rely on just the view type or viewModel type)
            IWindowListing view;
            if (TryCastAs(window, out view) && view != null)
            {
                return view.DisplayName;
            }
            else
            {
                var theWindow = window as System.Windows.Window;
                return theWindow.Title;
            }
        }

        private static void SendToComposeMail(Action<ComposeMailViewModel> addItems)
        {
            var cmailWindow = WindowManager.Instance.FormByName(new CommandData(typeof(ComposeMail).FullName)) as ComposeMail;
            if (cmailWindow != null)
            {
                var cmailViewModel = cmailWindow.DataContext as ComposeMailViewModel;
                if (cmailViewModel != null)
                {
                    addItems(cmailViewModel);
                }
            }
        }

        public static string FindDomainMatch(this string url)
        {
            var findDomain = _findDomain.Match(url);
            if (!findDomain.Success || findDomain.Groups.Count < 2)
            {
                return string.Empty;
            }
            else
            {
                return findDomain.Groups[1].Value;
            }
        }


        public static bool IsMailDomain(this string url)
        {
            bool isMailDomain = url.FindDomainMatch().EndsWith(WebRequestor.Instance.MailHost);

            return isMailDomain;
        }

        /// <summary>
        /// Determine if the host requires non LANRAVEX user agent response.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool DomainRequiresNonCyvinixUAS(this string url)
        {
            return false;
        }
		
        /// <summary>
        /// Determine if the host requires non Chrome user agent response.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool DomainRequiresNonChromeUAS(this string url)
        {
            var findDomain = url.FindDomainMatch();
            var isUAS = findDomain.EndsWith("drive.google.com") || findDomain.EndsWith("accounts.google.com");

            return isUAS;
        }

        public static string GetResourceString(this string id)
        {
            return Properties.Resources.ResourceManager.GetString(id, Properties.Resources.Culture);
        }

        public static void AddUrlToMail(this Microsoft.Practices.Prism.Mvvm.BindableBase bindableBase, string url, string title, bool onlyOne = true, string leadin = "", string trailer = "", string subject = "")
        {
            SendToComposeMail((viewModel) =>
            {
                viewModel.InsertLink(url, title, onlyOne, leadin, trailer, subject);
            });
        }

        public static void AddUrlsToMail(this IDragDataSource source, IEnumerable<IFavoriteItem> selected)
        {
            SendToComposeMail((viewModel) =>
            {
                if (selected != null)
                {
                    bool onlyOne = (1 == selected.Count());
                    foreach (var dropItem in selected)
                    {
                        viewModel.InsertLink(dropItem.Url, dropItem.Name, onlyOne);
                    }
                }
            });
        }

        public static void AddUrlToMail(string url, string title, bool onlyOne = true, string leadin = "", string trailer = "", string subject = "")
        {
            SendToComposeMail((viewModel) =>
            {
                viewModel.InsertLink(url, title, onlyOne, leadin, trailer, subject);
            });
        }

        public static bool Equivalent(this Brush brushA, Brush brushB)
        {
            // leverage the microsoft class for reflecting on XAML.
            if (brushA != null && brushB != null)
            {
                if (brushA == brushB)
                {
                    return true;
                }
                else
                {
                    var colBrushA = brushA as SolidColorBrush;
                    if (colBrushA != null)
                    {
                        var colBrushB = brushB as SolidColorBrush;
                        if (colBrushB != null)
                        {
                            return colBrushA.Color == colBrushB.Color;
                        }
                    }

                    return XamlWriter.Save(brushA) == XamlWriter.Save(brushB);
                }
            }

            return false;
        }

        public static IEnumerable<string> MissingParameters(this QuavaVex.Jws.IJwsRequest requester, Dictionary<string, string> requestParams = null, bool haveMailboxId = false)
        {
            var actualParams = new List<string>();

            if (haveMailboxId)
            {
                actualParams.Add("[mailboxId]");
            }

            if (requester.RequiredParameters != null)
            {
                foreach (var aParameter in requester.RequiredParameters)
                {
                    if (JwsSupport.Instance.ConfigValues.ContainsKey(aParameter))
                    {
                        actualParams.Add(aParameter);
                    }
                }
            }

            if (requestParams != null)
            {
                foreach (var aParameter in requestParams.Keys)
                {
                    actualParams.Add(aParameter);
                }
            }

            return requester.RequiredParameters?.Except(actualParams);
        }

        /// <summary>
        /// Converts the single specified item into an IEnumerable with a single item
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <returns></returns>
        public static T[] ToIEnumerable<T>(this T input)
        {
            return new T[] { input };
        }

        public static T[] CreateArray<T>(int length) where T : new()
        {
            var retVal = new T[length];
            for (int counter = 0; counter < length; counter++)
            {
                retVal[counter] = new T();
            }
            return retVal;
        }

        /// <summary>
        /// Determine if any of the required parametsr are missing
        /// </summary>
        /// <param name="requester"></param>
        /// <param name="requestParams"></param>
        /// <returns></returns>
        public static bool IsMissingParameters(this QuavaVex.Jws.IJwsRequest requester, Dictionary<string, string> requestParams, bool haveMailboxId = false)
        {
            return (0 < requester.MissingParameters(requestParams, haveMailboxId)?.Count());
        }
        public static string AddQueryParamsToUrl(this string url, NameValueCollection queryParams)
        {
            if (String.IsNullOrWhiteSpace(url))
            {
                url = string.Empty;
            }
            if (queryParams != null)
            {
                foreach (var key in queryParams.Keys.Cast<string>())
                {
                    if (!String.IsNullOrWhiteSpace(key))
                    {
                        string conjunction = @"&";
                        if (!url.Contains(@"?"))
                        {
                            conjunction = @"?";
                        }

                        url += (conjunction + HttpUtility.UrlEncode(key) + @"=" + HttpUtility.UrlEncode(queryParams[key]));
                    }
                }
            }
            return url;
        }

        public static string ApplyCacheBuster(this string url, string value = null)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                value = DateTime.UtcNow.Ticks.ToString();
            }
            return url.AddQueryParamsToUrl(new NameValueCollection() { { "unique", value } });
        }

        public static int CompareLocalFolderPaths(this string pathA, string pathB)
        {
            return string.Compare((pathA ?? "").Replace("\r\n", "\n").Replace('\r', '\n'),
                                  (pathB ?? "").Replace("\r\n", "\n").Replace('\r', '\n'));
        }

        public static void AddIfNotNull<U>(this List<U> list, U value) where U : class
        {
            if (value != null)
            {
                list.Add(value);
            }
        }

        public static void DeDupeSortedList<T>(this List<T> list) where T : class
        {
            for (int index = list.Count() - 1; 0 < index; index--)
            {
                if (object.Equals(list[index], list[index - 1]))
                {
                    list.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Determine the edit permissions for this folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static FolderEditPermissionEnum GetFolderEditPermissions(this MailFolderBase folder)
        {
            FolderEditPermissionAttribute attr = folder?.Type.GetEnumAttribute<FolderEditPermissionAttribute>();
            FolderEditPermissionEnum result = (attr?.Value == null) ? FolderEditPermissionEnum.None : (FolderEditPermissionEnum)attr?.Value;

            // The permissions on a folder can vary by the class of user when JWS is involved.
            if (result != FolderEditPermissionEnum.None && JwsSupport.UseJwsApi() && (folder?.IsLocal == false) &&
                !((folder as JwsFolder)?.types?.Contains("USER") == true))
            {
                // In the mailbox cloud a documented edit limitation for JWS users is that they can't modify folders created by LANRAVEX on their account
                result = FolderEditPermissionEnum.RefreshOnly;
            }

            return result;
        }

        public static T ExGetVisualChild<T>(this Visual referenceVisual) where T : Visual
        {
            Visual child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceVisual); i++)
            {
                child = VisualTreeHelper.GetChild(referenceVisual, i) as Visual;
                if (child != null && child is T)
                    break;
                else if (child != null)
                {
                    child = child.ExGetVisualChild<T>();
                    if (child != null && child is T)
                        break;
                }
            }
            return child as T;
        }

        public static T GetVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            do
            {
                child = VisualTreeHelper.GetParent(child);
            }
            while (child != null && !(child is T));

            return child as T;
        }

        /// <summary>
        /// The facility for this was created to examine and react to the 
        /// dynamic creation of DataGridRows in a DataGrid
        /// </summary>
        public static int OperateOnVisualChild<T>(this Visual referenceVisual, double y, double height, Action<double, double, T> callback)
                           where T : FrameworkElement
        {
            int count = 0;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceVisual); i++)
            {
                var child = VisualTreeHelper.GetChild(referenceVisual, i) as Visual;
                var candidate = child as T;
                if (candidate != null)
                {
                    if (callback != null)
                        callback(y, height, candidate);
                    count++;

                }
                else
                    if (child != null)
                    count += child.OperateOnVisualChild<T>(y, height, callback);
            }
            return count;
        }

        /// <summary>
        /// DecyptFromBase64 originally used  DpapiDataProtector(SaltBytes) passed from LANRAVEXWapHolder.xaml.cs
        /// </summary>
        /// <param name="value"></param>
        /// <param name="saltBytes"></param>
        /// <returns></returns>
        public static string DecyptFromBase64(this string value, byte[] saltBytes = null)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;
            try
            {
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), saltBytes, DataProtectionScope.CurrentUser);
                return Encoding.Default.GetString(bytes);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to decrypt {0} - returning blank", value);
                return String.Empty;
            }
        }

        private static Regex mustacheTemplateReplacement = new Regex("{{([^}]+)}}", RegexOptions.Compiled);
        public static string ReplaceResourceStrings(this string markup)
        {
            return mustacheTemplateReplacement.Replace(markup, (match) =>
            {
                var result = match?.ToString();
                var resId = match?.Groups?[1]?.Value;
                if (!String.IsNullOrEmpty(resId))
                {
                    var resResult = Properties.Resources.ResourceManager?.GetString(resId, CultureInfo.CurrentUICulture);
                    if (!String.IsNullOrEmpty(resResult))
                    {
                        result = resResult;
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// EncryptToBase64 originally used DpapiDataProtector(saltBytes) passed from LANRAVEXWapHolder.xaml.cs
        /// </summary>
        /// <param name="value"></param>
        /// <param name="saltBytes"></param>
        /// <returns></returns>
        public static string EncryptToBase64(this string value, byte[] saltBytes = null)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.Default.GetBytes(value), saltBytes, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to encrypt value - returning blank");
                return String.Empty;
            }
        }


        // we have (eventually) opted to simply strip off the EVERYTHING after the '?'.
        public static string TrimJwsURl(this string url)
        {
            var result = url;
            Uri jwsUri;
            if (Uri.TryCreate(url, UriKind.Absolute, out jwsUri))
            {
                if (jwsUri.Host.EndsWith("dl-mail.aolmail.com") ||
                    jwsUri.Host.EndsWith("apis.mail.lanravex.com") ||
                    jwsUri.Host.EndsWith("apis.mail.yahoo.com"))
                {
                    result = url.Split('?')?[0] ?? url;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Get the last time a compilable object is edited. 
        /// http://stackoverflow.com/questions/1600962/displaying-the-build-date
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static DateTime GetLinkerTime(this System.Reflection.Assembly assembly)
        {
            string filePath = assembly.Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            byte[] b = new byte[2048];
            using (System.IO.FileStream s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                s.Read(b, 0, 2048);
            }

            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(secondsSince1970);

            return dt;
        }

        /// <summary>
        /// REG READ PREFERENCE EXTENSIONS
        /// Old win32 C++ operation for back compat
        /// </summary>
        /// <param name="prefKey"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static int GetRegistryInt(this string prefKey, int defaultVal = 0)
        {
            if (!String.IsNullOrWhiteSpace(prefKey))
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        return Convert.ToInt32(key.GetValue(prefKey, defaultVal));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, @"Trying to read to HKEYCURRENTUSER Software\DesktopGold\{0} - the returning the default: {1}", prefKey, defaultVal);
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// REG WRITE PREFERENCE EXTENSIONS
        /// Old win32 C++ operation for back compat
        /// </summary>
        /// <param name="prefKey"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static void SetRegistryInt(this string prefKey, int value)
        {
            if (!String.IsNullOrWhiteSpace(prefKey))
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        key.SetValue(prefKey, value, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, @"Trying to write {0} to HKEYCURRENTUSER Software\DesktopGold\{1}", value, prefKey);
                }
            }
        }

        /// <summary>
        /// REG READ PREFERENCE EXTENSIONS
        /// Old win32 C++ operation for back compat
        /// </summary>
        /// <param name="prefKey"></param>
        /// <returns></returns>
        public static string GetRegistryString(this string prefKey, string defaultVal = "")
        {
            if (!String.IsNullOrWhiteSpace(prefKey))
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        return key.GetValue(prefKey, defaultVal)?.ToString() ?? defaultVal;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, @"Trying to read to HKEYCURRENTUSER Software\DesktopGold\{0} - the returning the default: {1}", prefKey, defaultVal);
                }
            }
            return defaultVal;
        }

        /// <summary>
        /// REG WRITE PREFERENCE EXTENSIONS
        /// Old win32 C++ operation for back compat
        /// </summary>
        /// <param name="prefKey"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static void SetRegistryString(this string prefKey, string value)
        {
            if (!String.IsNullOrWhiteSpace(prefKey))
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        key.SetValue(prefKey, value, Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, @"Trying to write {0} to HKEYCURRENTUSER Software\DesktopGold\{1}", value, prefKey);
                }
            }
        }

        /// <summary>
        ///  Delete a registry key 
        /// Create a way in which legacy keys can be retired
        /// </summary>
        /// <param name="prefKey"></param>
        /// <returns></returns>
        public static void DeleteRegistryKey(this string prefKey)
        {
            if (!String.IsNullOrWhiteSpace(prefKey))
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        key.DeleteValue(prefKey, false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, @"Trying to delete HKEYCURRENTUSER Software\DesktopGold\{0}", prefKey);
                }
            }
        }

        public static string CondenseWhiteSpace(this string input)
        {
            return _findWhiteSpacee.Replace(input, @" ");
        }

        private static Regex _findWhiteSpacee = new Regex(@"\s+", RegexOptions.Multiline | RegexOptions.Compiled);

        public static int GetNetV4Release()
        {
            int result = 0;
            try
            {
                using (RegistryKey installed_versions = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (installed_versions != null) result = Convert.ToInt32(installed_versions.GetValue("Release"));
                }

                return result;
            }
            catch (Exception anyException)
            {
                result = 0;
            }

            return result;
        }

        public static bool IsNetV48Installed()
        {
            return (528040 <= GetNetV4Release());
        }
    }
}
