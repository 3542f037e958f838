/*
 * Every tracking call takes a name or view and element ids plus a dictionary of custom string
 * parameters; TrackDiagnostic lets that dictionary be left out, and TrackConfig takes no
 * arguments.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
  /// <summary>
  /// Defines the methods used to record usage metrics.
  /// </summary>
  public interface IMetricsProvider
  {
    void TrackEvent( string name, Dictionary<string, string> customParameters );
    void TrackAction( string viewID, string elementID, Dictionary<string, string> customParameters );
    /// <summary>
    /// Same as TrackAction, with an action type as an extra first value.
    /// </summary>
    void TrackTypedAction( string actionType, string viewID, string elementID, Dictionary<string, string> customParameters );
    void TrackView( string viewID, Dictionary<string, string> customParameters );
    void TrackDiagnostic( string name, Dictionary<string, string> customParameters = null );
    void TrackConfig();
  }
}
