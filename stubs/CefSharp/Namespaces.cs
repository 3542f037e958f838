// Stand-in for the CefSharp browser engine, which renders nothing here.
// These namespaces hold nothing that 002 calls, but 002 imports them.
namespace CefSharp.Handler { internal static class NamespaceAnchor { } }
namespace CefSharp.Event { internal static class NamespaceAnchor { } }
namespace CefSharp.ChromeDevTools { internal static class NamespaceAnchor { } }
namespace CefSharp.Callback { internal static class NamespaceAnchor { } }
