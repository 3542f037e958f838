/*
 * Keeps a mail signature's name, default flag and content as serializable properties. Each setter
 * goes through one shared helper that raises PropertyChanged only when the value really changes.
 * Two signatures are equal when all three values match.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace QuavaVex.Models.Email
{
    [DataContract]
    public class MailSignature : IEquatable<MailSignature>, INotifyPropertyChanged
    {
        private string name;
        private bool isDefault;
        private string content;

        /// <summary>
        /// NotifyPropertyChanged when property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set the property and send out notification
        /// </summary>
        private bool SetProperty<T>(ref T field, T newValue, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            // Returns true only when the value differed. object.Equals handles nulls, so storing
            // null over null raises nothing. memberName is filled with the calling property's
            // name, so the Name setter raises PropertyChanged for "Name".
            bool isChanged = false;
            if (!object.Equals(field, newValue))
            {
                isChanged = true;
                field = newValue;
                if (!string.IsNullOrWhiteSpace(memberName))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
                }
            }

            return isChanged;
        }

        [DataMember]
        public string Name
        {
            get { return this.name; }
            set { SetProperty(ref this.name, value); }
        }

        [DataMember]
        public bool IsDefault
        {
            get { return this.isDefault; }
            set { SetProperty(ref this.isDefault, value); }
        }
        [DataMember]
        public string Content
        {
            get { return this.content; }
            set { SetProperty(ref this.content, value); }
        }

        /// <summary>
        /// A null argument never matches; otherwise the flag and both strings must all be equal,
        /// with strings compared by value.
        /// </summary>
        public bool Equals(MailSignature other)
        {
            if (other == null)
                return false;

            return this.IsDefault == other.IsDefault &&
                        this.Name == other.Name &&
                        this.Content == other.Content;
        }
    }
}
