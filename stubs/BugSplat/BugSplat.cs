// Stand-in for the BugSplat crash-report service client: a plain stand-in that sends nothing.
using System;

namespace BugSplat
{
    public static class CrashReporter
    {
        public static string UserDescription { get; set; }

        public static bool QuietMode { get; set; }

        public static void Init(string database, string application, string version) { }

        public static void createReport(Exception exception) { }
    }
}

namespace BugSplatDotNet
{
    public static class BugSplatHttpPost
    {
        public static readonly string MailJwsV1Host = null;
    }
}
