/*
 * Parameterless callback delegate, internal to its assembly because it has no access modifier.
 */
namespace QuavaVex.Util
{
  delegate void OnSetCallback();
}
