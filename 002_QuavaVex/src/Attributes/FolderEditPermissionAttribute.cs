/*
 * Attaches one FolderEditPermissionEnum value to a field, read back through Value. AllowMultiple
 * is false, so each field carries at most one.
 */
using QuavaVex.Enums;
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class FolderEditPermissionAttribute : Attribute
    {
        private readonly FolderEditPermissionEnum attribute;

        public FolderEditPermissionAttribute(FolderEditPermissionEnum attribute)
        {
            this.attribute = attribute;
        }

        public FolderEditPermissionEnum Value
        {
            get { return attribute; }
        }
    }
}
