/*
 * Marks a field with the mail folder types it accepts as sources. The params array is kept as
 * given and exposed as CompatibleTypes, so passing no types yields an empty sequence.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    sealed class CompatibleSourceFolderAttribute : Attribute
    {
        private readonly Enums.MailFolderType[] compatibleTypes;

        public CompatibleSourceFolderAttribute(params Enums.MailFolderType[] compatibleTypes)
        {
            this.compatibleTypes = compatibleTypes;
        }

        public IEnumerable<Enums.MailFolderType> CompatibleTypes
        {
            get { return compatibleTypes; }
        }
    }
}
