namespace QuavaVex.Util
{
  public interface ICloseHandler
  {
    /// <summary>
    /// Called when an ILanravexBrowser level browser control is trying to close.
    /// Performing the close throws the control away, so provide ample opportunity to work
    /// in this method. Return false to disallow the close. 
    /// </summary>
    /// <param name="force">Do not consider before closing. Indicates that this container is being unloaded.</param>
    bool OnWindowClosing(bool force);
  }
}
