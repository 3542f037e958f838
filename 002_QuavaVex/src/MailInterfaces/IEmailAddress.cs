/*
 * Mutable pair of an email address and its display name.
 */
namespace QuavaVex.MailInterfaces
{
    public interface IEmailAddress
    {
        string Email { get; set; }
        string Name { get; set; }
    }
}
