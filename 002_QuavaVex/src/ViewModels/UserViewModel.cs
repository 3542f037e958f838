/*
 * A model holding a username that is set through the constructor.
 */
namespace QuavaVex.ViewModels
{
    public class UserViewModel
    {
        public UserViewModel(string username)
        {
            Username = username;
        }

        public string Username { get; set; }
    }
}
