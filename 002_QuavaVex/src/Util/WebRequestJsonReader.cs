/*
 * Handles a response parsed into a JObject, together with its request state, and returns a bool.
 */
using Newtonsoft.Json.Linq;

namespace QuavaVex.Util
{
  public delegate bool WebRequestJsonReader(JObject data, WebRequestState request);
}
