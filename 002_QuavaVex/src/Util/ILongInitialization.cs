/*
 * Reports whether slow initialization is done and registers actions to run when it completes.
 */
using System;

namespace QuavaVex.Util
{
  public interface ILongInitialization
  {
      bool IsInitializationComplete();
      void AddInitializationCompleteCallback(Action toDo);
  }
}
