/*
 * Delegate given a request body and its web request state, returning a bool result.
 */
namespace QuavaVex.Util
{
  public delegate bool AuthHandler(string requestBody, WebRequestState request);
}
