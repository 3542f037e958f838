/*
 * Authentication error codes; Success is an alias of OK, and MessageId attributes tie errors to
 * message ids.
 */
namespace QuavaVex.Util.Auth
{
  public enum AuthErrorCode
  {
    OK = 0,
    [MessageId( "AuthPasswordTimeout" )]
    PasswordTimeout = 1,
    [MessageId( "AuthCSRF" )]
    OAuthCSRF = 2,
    Success = OK
  }
}
