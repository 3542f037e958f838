/*
 * Object class codes with gaps in the numbering (no 4, 11, or 13 to 29), so values are not
 * contiguous.
 */
namespace QuavaVex.Models.PfcDb
{
  public enum PfcObjectClasses
  {
    FOLDER = 1,
    Favorite = 2,
    DOWNLOAD_LIST = 3,
    PENDING_FILE = 5,
    ARCHIVE_FILE = 6,
    INCOMING_MAIL = 7,
    OUTGOING_MAIL = 8,
    MAIL_INBOX = 9,
    MAIL_OUTBOX = 10,
    MAIL_REFERENCE = 12,
    JUNK_FOLDER = 30
  }
}
