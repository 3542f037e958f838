/*
 * Raises OnMustClose so that listeners can react when the object needs closing.
 */
using System;

namespace QuavaVex.Util
{
  public interface ICloseRequestor
  {
    event Action OnMustClose;
  }
}
