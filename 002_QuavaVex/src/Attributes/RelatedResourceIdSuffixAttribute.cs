/*
 * Attaches one resource id suffix string to any target, such as "_Mail" on
 * BusinessMetricType.Mail. It is read back through ResourceIdSuffix.
 */
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public sealed class RelatedResourceIdSuffixAttribute : Attribute
    {
        public RelatedResourceIdSuffixAttribute(string resourceIdSuffix)
        {
            this.ResourceIdSuffix = resourceIdSuffix;
        }

        public string ResourceIdSuffix
        {
            get;
            private set;
        }
    }
}
