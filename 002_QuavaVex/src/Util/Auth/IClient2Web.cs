/*
 * Exposes one Run call whose bool result reports the outcome to the caller.
 */
namespace QuavaVex.Util.Auth
{
  public interface IClient2Web
  {
     bool Run();
  }
}
