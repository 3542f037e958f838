// Stand-in for the CefSharp browser engine, which renders nothing here.
using System.Collections.Generic;

namespace CefSharp.Internals
{
    // Holds the objects bound for page scripts; no page ever asks for them here.
    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false) => objects[name] = objectToBind;
    }
}
