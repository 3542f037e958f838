/*
 * Converts the interface-typed parts of a saved draft (email addresses, attachments and read-mail
 * info) to and from the dictionaries that JavaScriptSerializer works with. Serialize writes
 * addresses as "email" and "name" and writes attachments as a set of camelCase keys. Deserialize
 * picks a concrete class for the requested type, usually depending on JwsSupport.UseJwsApi() at
 * read time, and fills it from those keys. It also accepts the alternate keys "userInputForm",
 * "displayForm" and "IsRemote". Cases a branch does not finish fall through to a reflective pass
 * that copies matching public properties.
 */
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace QuavaVex.Data
{
    /// <summary>
    /// IEmailAddress, IAttachmentInfo and IReadMailInfo need to be custom serialized to JSON because their members are interface references.
    /// </summary>
    public class SavedDraftConverter : JavaScriptConverter
    {
        /// <summary>
        /// Returns null for types outside the three handled groups. The class that is built can
        /// differ from the requested type: a request for EmailAddress yields a JwsEmailAddress when
        /// the JWS API is on.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            object value = null;
            string key = "UNKNOWN";
            object result = null;
            // Addresses are built entirely in this branch and returned at once, skipping the
            // reflective pass. When both keys exist, "email" wins over "userInputForm", and "name"
            // wins over "displayForm".
            if (type == typeof(IEmailAddress) ||
                type == typeof(EmailAddress) ||
                type == typeof(JwsEmailAddress))
            {
                if (!JwsSupport.UseJwsApi())
                    result = new EmailAddress();
                else
                    result = new JwsEmailAddress();

                // Unmigrated or migrated to OATH data
                if (dictionary.TryGetValue("email", out value))
                    (result as IEmailAddress).Email = (value != null) ? value.ToString() : null;
                else if (dictionary.TryGetValue("userInputForm", out value))
                    (result as IEmailAddress).Email = (value != null) ? value.ToString() : null;

                if (dictionary.TryGetValue("name", out value))
                    (result as IEmailAddress).Name = (value != null) ? value.ToString() : null;
                else if (dictionary.TryGetValue("displayForm", out value))
                    (result as IEmailAddress).Name = (value != null) ? value.ToString() : null;

                return result;
            }
            else if (type == typeof(IAttachmentInfo) ||
                     type == typeof(RemoteAttachment) ||
                     type == typeof(LocalAttachment) ||
                     type == typeof(JwsAttachment))
            {
                // TryGetValue sets isRemote to null when the key is missing, so data with neither
                // "isRemote" nor "IsRemote" yields a LocalAttachment. Only a boxed true counts as
                // remote, so the string "true" also gives a local attachment.
                object isRemote = false;
                if (!dictionary.TryGetValue("isRemote", out isRemote))
                    dictionary.TryGetValue("IsRemote", out isRemote);

                if (isRemote != null && isRemote.Equals(true))
                {
                    if (JwsSupport.UseJwsApi())
                        result = new JwsAttachment();
                    else
                        result = new RemoteAttachment();
                }
                else
                {
                    result = new LocalAttachment();
                }

                var attachment = result as IAttachmentInfo;
                if (dictionary.TryGetValue("name", out value))
                    attachment.Name = (value != null) ? value.ToString() : null;
                if (dictionary.TryGetValue("size", out value))
                    attachment.Size = (value != null) ? (int)value : 0;
                if (dictionary.TryGetValue("id", out value))
                    attachment.Id = (value != null) ? value.ToString() : null;
                if (dictionary.TryGetValue("path", out value))
                    attachment.Path = (value != null) ? value.ToString() : null;
                if (dictionary.TryGetValue("contentId", out value))
                    attachment.ContentId = (value != null) ? value.ToString() : null;
                if (dictionary.TryGetValue("mimeType", out value))
                    attachment.MimeType = (value != null) ? value.ToString() : null;
                if (dictionary.TryGetValue("jwsDisposition", out value))
                    attachment.JwsDisposition = (value != null) ? value.ToString() : null;
                // The nested reference goes back through the serializer to become a
                // JwsMessageReference, which matches the object that Serialize stores under the
                // same key.
                if (dictionary.TryGetValue("messageReference", out value))
                    attachment.MessageReference = (value != null) ? serializer.ConvertToType<JwsMessageReference>(value) : null;

                // Returns here only when the path is non-empty and the size is positive.
                // Otherwise, for example with {"path":"x","size":0}, the attachment continues into
                // the reflective pass, which sets the writable properties of the requested type
                // again from any matching keys.
                if (!string.IsNullOrEmpty(attachment.Path) && attachment.Size > 0)
                    return result;
            }
            else if (type == typeof(IReadMailInfo))
            {
                // Read-mail info has no hand-written mapping, so all its fields come from the
                // reflective pass below.
                if (!JwsSupport.UseJwsApi())
                    result = new EmailData();
                else
                    result = new JwsMessageData();
            }

            if (result != null)
            {
                // Properties are taken from the requested type, which can be an interface, and not
                // from the concrete class built above, so only members declared on that type are
                // filled.
                var properties = from m in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                 where m.CanWrite
                                 select m;

                foreach (var mInfo in properties)
                {
                    // Tries the camelCase key first and then the exact property name; for example,
                    // MimeType tries "mimeType" and then "MimeType".
                    string propertyName = string.Concat(Char.ToLowerInvariant(mInfo.Name[0]), mInfo.Name.Substring(1));
                    if (dictionary.TryGetValue(propertyName, out value) || dictionary.TryGetValue(mInfo.Name, out value))
                    {
                        try
                        {
                            // Each value is converted to the property's type by the serializer, so
                            // nested supported types pass through this converter again.
                            var property = type.GetProperty(mInfo.Name);
                            if (property != null)
                                property.SetValue(result, serializer.ConvertToType(value, property.PropertyType));
                        }
                        catch (Exception exc)
                        {
                            key = mInfo.Name;
                            string val = "UNKNOWN";
                            if (value != null)
                                val = value.ToString();
                            // A value that fails to convert is logged with its raw text and
                            // skipped, and the other properties are still set.
                            LogManager.GetLogger(nameof(SavedDraftConverter)).Error(exc, "Error de-serializing " + type.Name + " JSON. Field name: " + key + ", raw value: " + val);
                        }
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Addresses always produce both keys, even when the values are null. Attachments always
        /// write "size" and "isRemote", and write each other key only when its value is non-null;
        /// on reading, a missing key leaves that property at its default. Any other object returns
        /// null.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            var address = obj as IEmailAddress;
            if (address != null)
            {
                return new Dictionary<string, object>()
                {
                    {"email", address.Email},
                    {"name", address.Name}
                };
            }

            var attach = obj as IAttachmentInfo;
            if (attach != null)
            {
                var dict = new Dictionary<string, object>();
                if (attach.Name != null)
                    dict["name"] = attach.Name;
                dict["size"] = attach.Size;
                dict["isRemote"] = attach.IsRemote;
                if (attach.Id != null)
                    dict["id"] = attach.Id;
                if (attach.Path != null)
                    dict["path"] = attach.Path;
                if (attach.ContentId != null)
                    dict["contentId"] = attach.ContentId;
                if (attach.MimeType != null)
                    dict["mimeType"] = attach.MimeType;
                if (attach.JwsDisposition != null)
                    dict["jwsDisposition"] = attach.JwsDisposition;
                if (attach.MessageReference != null)
                    dict["messageReference"] = attach.MessageReference;
                return dict;
            }

            return null;
        }

        /// <summary>
        /// The serializer uses this converter for these eight types. The concrete classes are
        /// listed as well, so objects typed as those classes also go through the converter.
        /// </summary>
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new[]
                {
                    typeof(IEmailAddress),
                    typeof(IAttachmentInfo),
                    typeof(EmailAddress),
                    typeof(JwsEmailAddress),
                    typeof(RemoteAttachment),
                    typeof(LocalAttachment),
                    typeof(JwsAttachment),
                    typeof(IReadMailInfo)
                };
            }
        }
    }
}
