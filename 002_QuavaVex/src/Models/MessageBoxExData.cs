/*
 * Carries a link text, link URL and ad context for an extended message box. Only the first two are
 * DataMembers that raise change notification, so AdContext is neither serialized nor observed.
 * Copy overwrites all three from another instance.
 */
using System.Runtime.Serialization;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Models
{
    [DataContract]
    public class MessageBoxExData : BindableBase
    {
        string _linkText = "";

        [DataMember(Name = "linkText")]
        public string LinkText
        {
            get { return _linkText; }
            set
            {
                // Null is stored as empty, so LinkText never returns null; LinkUrl keeps null as
                // given.
                if (null == value) value = "";
                SetProperty(ref _linkText, value);
            }
        }


        string _linkUrl;

        [DataMember(Name = "linkUrl")]
        public string LinkUrl
        {
            get { return _linkUrl; }
            set
            {
                 SetProperty(ref _linkUrl, value);
            }
        }

        public string AdContext { get; set; }

        public void Copy(MessageBoxExData other)
        {
            LinkText = other.LinkText;
            LinkUrl = other.LinkUrl;
            AdContext = other.AdContext;
        }
    }
}
