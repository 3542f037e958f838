/*
 * Plain struct holding browser navigation flags for back, forward and loading.
 */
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
