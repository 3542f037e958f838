/*
 * Field attribute that attaches one string to the field, readable afterwards through Value.
 */
using System;

namespace QuavaVex.Util.Auth
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class MessageId : Attribute
    {
        public MessageId(string messageId)
        {
            Value = messageId;
        }

        public string Value { get; private set; }
    }

}
