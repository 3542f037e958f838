using System;

namespace QuavaVex.Attributes
{
    /// <summary>
    /// Can be used to denote the path half of a convention for templating a group of controls
    /// </summary>
    /// <seealso cref="System.Attribute" />
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public sealed class BindingPathAttribute : Attribute
    {
        private readonly string path;

        public BindingPathAttribute(string inPath)
        {
            this.Path = inPath;
        }

        public string Path { get; private set; }

    }
}
