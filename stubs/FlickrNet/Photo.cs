// Stand-in for FlickrNet: the photo record that 002's Flickr background search hands around.
namespace FlickrNet
{
    public class Photo
    {
        public string PhotoId { get; set; }
        public string OwnerName { get; set; }
        public string WebUrl { get; set; }
        public string OriginalUrl { get; set; }
        public string Medium640Url { get; set; }
        public int CountFaves { get; set; }
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
    }
}
