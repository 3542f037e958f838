/*
 * Contract for objects that receive CyvinixEvent calls with one message string.
 */
namespace QuavaVex.Controls
{
    public interface IBrowserEventListener
    {
        void CyvinixEvent(string eventMessage);
    }
}
