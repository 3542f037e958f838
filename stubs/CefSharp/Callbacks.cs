// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;

namespace CefSharp
{
    public interface ICallback : IDisposable { bool IsDisposed { get; } void Continue(); void Cancel(); }
    public interface IRequestCallback : IDisposable { bool IsDisposed { get; } void Continue(bool allow); }
    public interface IAuthCallback : IDisposable { void Continue(string username, string password); void Cancel(); }
    public interface IBeforeDownloadCallback : IDisposable { void Continue(string downloadPath, bool showDialog); }
    public interface IMediaAccessCallback : IDisposable { void Continue(int allowedPermissions); void Cancel(); }
    public interface IRunContextMenuCallback : IDisposable { bool IsDisposed { get; } }
    public interface ISelectClientCertificateCallback : IDisposable { bool IsDisposed { get; } }
    public interface IResourceReadCallback : IDisposable { }
    public interface IResourceSkipCallback : IDisposable { }
    public interface IDownloadItemCallback : IDisposable { }
    public interface IJsDialogCallback : IDisposable { }
    public interface ISetCookieCallback : IDisposable { void OnComplete(bool success); }
    public interface ICompletionCallback : IDisposable { void OnComplete(); }
    public interface ICookieVisitor : IDisposable { bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie); }
    public interface ICookieAccessFilter { }
    public interface IResponseFilter { }
}
