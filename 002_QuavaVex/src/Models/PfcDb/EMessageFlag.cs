/*
 * Bit flags for message state. Each value is a single distinct bit, so several combine in one
 * integer with OR and are tested with AND; for example, Seen | Flagged is 0x5.
 */
namespace QuavaVex.Models.PfcDb
{
  internal enum EMessageFlag
  {
    kMessageFlagSeen = 0x00000001,
    kMessageFlagAnswered = 0x00000002,
    kMessageFlagFlagged = 0x00000004,
    kMessageFlagDeleted = 0x00000008,
    kMessageFlagDraft = 0x00000010,
    kMessageFlagRecent = 0x00000020,
    kMessageFlagGoodChecked = 0x00000100,
    kMessageFlagGoodMail = 0x00000200,
    kMessageFlagVirusChecked = 0x00000400,
    kMessageFlagVirusRepaired = 0x00000800,
    kMessageFlagSpam = 0x00001000,
    kMessageFlagSent = 0x00002000,
    kMessageFlagRead = 0x00004000,
    kMessageFlagEmbeds = 0x01000000,
    kMessageFlagAttachments = 0x02000000,
    kMessageFlagUpperBound = 0x40000000
  }
}
