namespace QuavaVex.Enums
{
    /// <summary>
    /// Bits of the result of comparing a folder's server counts with the local store.
    /// </summary>
    [System.Flags]
    public enum EMailSyncTestFailureReasons
    {
        COUNTS_OUT_OF_SYNC = 1,
        COUNTS_WORSE_THAN_50 = 2,
        COUNTS_EQUAL = 4,
        NOT_FOUND_AND_SHOULD_HAVE = 8
    }
}
