using System;

namespace QuavaVex.Attributes
{
    /// <summary>
    /// Attribute to mark an Enum with information about imageId of its associated resource.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public sealed class ImageResourceIdAttribute : Attribute
    {
        private readonly string imageId;

        public ImageResourceIdAttribute(string imageId)
        {
            this.imageId = imageId;
        }

        public string ImageId
        {
            get { return imageId; }
        }
    }
}
