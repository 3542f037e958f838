/*
 * Fills the implementer's fields in one call from an IMailData compose state.
 */
namespace QuavaVex.Models
{
  public interface IMessageCreator
  {
    void SetFields(IMailData data);
  }
}
