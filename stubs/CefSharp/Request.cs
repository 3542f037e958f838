// Stand-in for the CefSharp browser engine, which renders nothing here.
using System.Collections.Specialized;

namespace CefSharp
{
    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        NameValueCollection Headers { get; set; }
        string ReferrerUrl { get; }
        TransitionType TransitionType { get; }
        ResourceType ResourceType { get; }
        IPostData PostData { get; }
    }

    public interface IPostData
    {
        IPostDataElement CreatePostDataElement();
        bool AddElement(IPostDataElement element);
    }

    public interface IPostDataElement
    {
        byte[] Bytes { get; set; }
    }

    public interface IResponse
    {
        NameValueCollection Headers { get; set; }
        string MimeType { get; set; }
        int StatusCode { get; set; }
        string StatusText { get; set; }
    }
}
