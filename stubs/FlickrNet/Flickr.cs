// Stand-in for FlickrNet: the result types that 002's Flickr search hands to its callers.
using System;
using System.Collections.ObjectModel;

namespace FlickrNet
{
    public class PhotoCollection : Collection<Photo> { }

    public class FlickrResult<T>
    {
        public bool HasError { get { return Error != null; } }
        public Exception Error { get; set; }
        public T Result { get; set; }
    }
}
