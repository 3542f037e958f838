/*
 * Exposes a saved message's id with read-only sequences of its attachments and inline parts.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
  public interface ISavedMessage
  {
    string Id { get; }
    IEnumerable<IAttachmentInfo> Attachments { get; }
    IEnumerable<IAttachmentInfo> Inlines { get; }
  }
}
