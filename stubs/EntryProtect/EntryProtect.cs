// Stand-in for the separately installed EntryProtect keystroke-protection component: a plain stand-in that reports it is not installed.
public static class EntryProtect
{
    /// <summary>Empty: no EntryProtect component is installed.</summary>
    public static string version => string.Empty;

    public static bool enable
    {
        get => false;
        set { }
    }

    public static bool showScrambler
    {
        set { }
    }

    public static void protect(bool first, bool second) { }

    public static void disableScreenshots(bool first, bool second) { }
}
