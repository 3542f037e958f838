using QuavaVex.Interfaces;
using QuavaVex.ModuleExtensions;
using QuavaVex.Services.Events;
using CefSharp;

namespace QuavaVex.Events
{
    public struct NavigationStates
    {
        public bool CanGoBack;
        public bool CanGoForward;
        public bool IsLoading;
    }
}
