// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;

namespace CefSharp
{
    public enum CefReturnValue { Cancel = 0, Continue, ContinueAsync }
    public enum CefErrorCode { None = 0, Aborted = -3, NameNotResolved = -105 }
    [Flags] public enum CefEventFlags : uint { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8 }
    public enum KeyType { RawKeyDown = 0, KeyDown, KeyUp, Char }

    [Flags]
    public enum TransitionType : uint
    {
        LinkClicked = 0, Explicit = 1, FormSubmit = 7, Reload = 8,
        ForwardBack = 0x01000000, ClientRedirect = 0x40000000, ServerRedirect = 0x80000000, IsRedirect = 0xC0000000
    }

    public enum ResourceType { MainFrame = 0 }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow, SaveToDisk, OffTheRecord, IgnoreAction }
    public enum CefTerminationStatus { OutOfMemory = 3 }
    public enum CefPdfPrintMarginType { Default = 0 }
    public enum CefFocusSource { }
    public enum CefJsDialogType { }
    public enum CefMenuCommand { }
    public enum UrlRequestStatus { }
    public enum LogSeverity { }
    [Flags] public enum ContextMenuType { }
    public enum ContextMenuMediaType { }
    [Flags] public enum ContextMenuMediaState { }
    [Flags] public enum ContextMenuEditState { }
}

namespace CefSharp.Enums
{
    [Flags] public enum DragOperationsMask : uint { }
    public enum CursorType { }
}

namespace CefSharp.Structs
{
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    public struct CursorInfo { }
}
