/*
 * A DescriptionAttribute whose text is looked up in the application resources by key each time
 * Description or ResourceString is read, so the current Resources.Culture always applies.
 */
using System.ComponentModel;

using QuavaVex.Properties;

namespace QuavaVex.Attributes
{

    public class ResourceStringAttribute : DescriptionAttribute
    {
        private string _resourceKey;

        public ResourceStringAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        string GetResourceString()
        {
            string s = Properties.Resources.ResourceManager.GetString(_resourceKey, Resources.Culture);
            // A missing or blank entry shows the key in brackets, so key "Save" with no resource
            // yields "[Save]".
            if (string.IsNullOrWhiteSpace(s))
                return string.Format("[{0}]", _resourceKey);
            return s;
        }

        public override string Description
        {
            get
            {
                return GetResourceString();
            }
        }

        public string ResourceString
        {
            get
            {
                return GetResourceString();
            }
        }
    }
    
}
