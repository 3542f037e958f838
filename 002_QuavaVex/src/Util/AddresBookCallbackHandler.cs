/*
 * Completion callbacks for address book calls: a success flag, error text and, in the generic
 * form, a result.
 */
namespace QuavaVex.Util
{
  public delegate void AddresBookCallbackHandler(bool success, string errorMessage);
  public delegate void AddresBookCallbackHandler<T>(bool success, string errorMessage, T payload);
}
