/*
 * Describes an attachment held on a server, serialized by data contract under lower-case member
 * names and exposed through IAttachmentInfo. Path and GetAdjustedPath both read Url, and IsRemote
 * always reads true.
 */
using QuavaVex.Jws;
using QuavaVex.Util;
using System.IO;
using System.Runtime.Serialization;
using System.Windows;

namespace QuavaVex.Models
{
    [DataContract]
    [KnownType(typeof(RemoteAttachment))]
    public class RemoteAttachment : IAttachmentInfo
    {
        [DataMember(Name = "contentId")]
        public string ContentId { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "baseType")]
        public string BaseType { get; set; }

        /// <summary>
        /// SubType has no DataMember, so it is not serialized.
        /// </summary>
        public string SubType { get; set; }

        private string _name;
        [DataMember(Name = "name")]
        public string Name { 
            get
            {
                return this._name;
            }
            // Every assigned name, including one set during deserialization, passes through
            // TextFilter.Instance.CorrectFileName before it is stored.
            set
            {
                this._name = TextFilter.Instance.CorrectFileName(value);
            }
        }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "isRemote")]
        public bool IsRemote { get { return true; } private set { } }

        /// <summary>
        /// Path is an alias of Url: setting either one changes both, and the same value is
        /// serialized under both "url" and "path".
        /// </summary>
        [DataMember(Name = "path")]
        public string Path
        {
            get
            {
                return this.Url;
            }
            set
            {
                this.Url = value;
            }
        }

        string IAttachmentInfo.GetAdjustedPath()
        {
            return this.Url;
        }
        Visibility IAttachmentInfo.ShowsInList => Visibility.Visible;

        [DataMember(Name = "imageEmbedUrl")]
        public string ImageEmbedUrl { get; private set; }

        [DataMember(Name = "mimeType")]
        public string MimeType { get; set; }

        /// <summary>
        /// JwsDisposition and MessageReference carry no DataMember, so they are not serialized.
        /// </summary>
        public string JwsDisposition { get; set; } = null;
        public JwsMessageReference MessageReference { get; set; }
    }
}
