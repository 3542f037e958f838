/*
 * Cache states with sparse values: uncached is 0, then 2, 3, 10 and 100.
 */
namespace QuavaVex.Jws {
    public enum JwsMessageCacheFlags {
        uncached,
        mustRevalidate = 2,
        loadingIncomplete = 3,
        valid = 10,
        fakeValue = 100
    }
}
