/*
 * Tags a field with a page name, a view context and an optional mail key, which is an empty string
 * when omitted. AllowMultiple lets one field carry several such sets, each read back through its
 * own read-only property.
 */
using QuavaVex.Enums;
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public sealed class BusinessMetricParamValuesAttribute: Attribute
    {
        private readonly string _pageName;
        private readonly string _viewContext;
        private readonly string _mailKey;

        public BusinessMetricParamValuesAttribute(
            string pageName,
            string viewContext,
            string mailKey = "")
        {
            _pageName = pageName;
            _viewContext = viewContext;
            _mailKey = mailKey;
        }

        public string PageName
        {
            get { return _pageName; }
        }

        public string ViewContext
        {
            get { return _viewContext; }
        }

        public string MailKey
        {
            get { return _mailKey; }
        }
    }
}
