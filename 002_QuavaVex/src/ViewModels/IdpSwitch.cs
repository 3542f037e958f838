/*
 * A model holding a username, with no behaviour of its own.
 */
namespace QuavaVex.ViewModels
{
    public class IdpSwitch
    {
        public string Username { get; set; }

    }
}
