/*
 * Attaches one Jas type string to a field, read through Value, such as "reply" on
 * ComposeMailOption.Reply.
 */
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class JasTypeAttribute : Attribute
    {
        public JasTypeAttribute(string jasType)
        {
            Value = jasType;
        }

        public string Value { get; private set; }
    }
}
