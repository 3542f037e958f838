/*
 * Keeps shared static caches in a list so that one Reset call clears all of them.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using System.Security;

namespace QuavaVex.Util {
  public static class CacheManager {
    public static ConcurrentDictionary<string, string> CurrentFolderContextMenuId { get; private set; }
      = new ConcurrentDictionary<string, string>();

    /// <summary>
    /// Static initializers run in text order, so the dictionary above already exists when this list
    /// captures it; the null checks in Reset skip any entry that is absent.
    /// </summary>
    private static List<IDictionary> _cachingCollections = new List<IDictionary> {
      CurrentFolderContextMenuId
  };

    public static void Reset() {
      if (_cachingCollections != null) {
        foreach (var collection in _cachingCollections) {
          collection?.Clear();
        }
      }
    }
  }
}
