/*
 * Factory delegate for an IClient2Web, optionally given a callback that displays URLs.
 */
namespace QuavaVex.Util.Auth
{
  public delegate IClient2Web CreateClient2Web(UrlDisplay displayCallback = null);
}
