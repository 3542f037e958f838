/*
 * Reads a web response, as stream or string, together with its request state, and returns a bool.
 */
namespace QuavaVex.Util
{
  public delegate bool WebRequestDataReader(StreamOrString message, WebRequestState request);
}
