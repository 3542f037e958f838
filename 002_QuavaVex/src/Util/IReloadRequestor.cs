/*
 * Raises OnMustReload to tell listeners that the requester needs a reload.
 */
using System;

namespace QuavaVex.Util
{
  public interface IReloadRequestor
  {
    event Action OnMustReload;
  }
}
