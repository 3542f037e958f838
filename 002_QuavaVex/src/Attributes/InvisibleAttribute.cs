/*
 * Marker for fields that carries no data, so only its presence matters.
 */
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class InvisibleAttribute : Attribute
    {
        public InvisibleAttribute()
        {
        }
    }
}
