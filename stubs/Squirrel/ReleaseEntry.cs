// Stand-in for Squirrel's release types: a RELEASES line ("SHA1 filename size"), the result of a check and the shortcut places.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
    public class ReleaseEntry
    {
        public ReleaseEntry(string sha1, string filename, long filesize, SemanticVersion version)
        {
            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            Version = version;
        }

        public string SHA1 { get; }
        public string Filename { get; }
        public long Filesize { get; }
        public SemanticVersion Version { get; }
        public bool IsDelta => Filename.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase);

        // "QuavaVex-1.2.3-full.nupkg" gives 1.2.3
        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) throw new FormatException("Bad RELEASES line: " + line);
            var match = Regex.Match(parts[1], @"^.+?-(\d.*?)(-full|-delta)?\.nupkg$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new FormatException("No version in package name: " + parts[1]);
            return new ReleaseEntry(parts[0], parts[1], long.Parse(parts[2]), new SemanticVersion(match.Groups[1].Value));
        }
    }

    public class UpdateInfo
    {
        public ReleaseEntry CurrentlyInstalledVersion { get; set; }
        public ReleaseEntry FutureReleaseEntry { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; } = new List<ReleaseEntry>();
    }

    [Flags]
    public enum ShortcutLocation
    {
        StartMenu = 1 << 0,
        Desktop = 1 << 1,
        Startup = 1 << 2,
        AppRoot = 1 << 3,
    }
}
