/*
 * Zoom controls in whole-number percentages, with step, set and reset calls.
 */
namespace QuavaVex.Util
{
  public interface IZoomHandler
  {
    int GetZoom();
    void ZoomIn();
    void ZoomOut();
    void SetZoom(int zoomPercent);
    void ResetZoom();
  }
}
