// Stand-in for Squirrel's UpdateManager: reads RELEASES at a URL or folder, downloads and checks packages,
// unpacks them into <root>/<app>/app-<version> and writes shortcut files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NuGet;

namespace Squirrel
{
    public sealed class UpdateManager : IDisposable
    {
        readonly string _urlOrPath;
        readonly string _applicationName;

        public UpdateManager(string urlOrPath, string applicationName = null, string rootDirectory = null, object urlDownloader = null)
        {
            _urlOrPath = urlOrPath ?? "";
            _applicationName = applicationName ?? Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            RootAppDirectory = Path.Combine(rootDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _applicationName);
        }

        public string RootAppDirectory { get; }

        string PackagesDirectory => Path.Combine(RootAppDirectory, "packages");

        // The version in the name of the executable's app-<version> folder, else the newest such folder.
        public SemanticVersion CurrentlyInstalledVersion(string executable = null)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(executable ?? Assembly.GetEntryAssembly().Location));
            return AppFolderVersion(folder) ?? InstalledVersions().LastOrDefault();
        }

        static SemanticVersion AppFolderVersion(string folder)
        {
            var name = Path.GetFileName(folder);
            SemanticVersion version;
            return name.StartsWith("app-") && SemanticVersion.TryParse(name.Substring(4), out version) ? version : null;
        }

        IEnumerable<SemanticVersion> InstalledVersions()
        {
            if (!Directory.Exists(RootAppDirectory)) return Enumerable.Empty<SemanticVersion>();
            return Directory.GetDirectories(RootAppDirectory, "app-*").Select(AppFolderVersion).Where(v => v != null).OrderBy(v => v);
        }

        public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltas = false, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                List<ReleaseEntry> releases;
                using (var reader = new StreamReader(Open("RELEASES")))
                {
                    releases = reader.ReadToEnd().Split('\n').Where(l => !string.IsNullOrWhiteSpace(l))
                        .Select(ReleaseEntry.ParseReleaseEntry).Where(r => !r.IsDelta).OrderBy(r => r.Version).ToList();
                }
                var installed = InstalledVersions().LastOrDefault();
                var current = installed == null ? null : new ReleaseEntry(null, _applicationName + "-" + installed + "-full.nupkg", 0, installed);
                var toApply = releases.Where(r => installed == null || r.Version > installed).ToList();
                progress?.Invoke(100);
                return new UpdateInfo { CurrentlyInstalledVersion = current, FutureReleaseEntry = toApply.LastOrDefault() ?? current, ReleasesToApply = toApply };
            });
        }

        public Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                var list = releasesToDownload.ToList();
                Directory.CreateDirectory(PackagesDirectory);
                for (int i = 0; i < list.Count; i++)
                {
                    var target = Path.Combine(PackagesDirectory, list[i].Filename);
                    using (var source = Open(list[i].Filename))
                    using (var file = File.Create(target))
                    {
                        source.CopyTo(file);
                    }
                    CheckPackage(list[i], target);
                    progress?.Invoke((i + 1) * 100 / list.Count);
                }
            });
        }

        static void CheckPackage(ReleaseEntry release, string path)
        {
            string sha1;
            using (var file = File.OpenRead(path))
            using (var hasher = SHA1.Create())
            {
                sha1 = BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "");
            }
            if (new FileInfo(path).Length != release.Filesize || !sha1.Equals(release.SHA1, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("Checksum or size mismatch for " + release.Filename);
            }
        }

        // Unpacks the newest release's lib/<framework>/ files into app-<version>; gives that folder.
        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                var release = updateInfo.ReleasesToApply.OrderBy(r => r.Version).LastOrDefault();
                if (release == null)
                {
                    var current = updateInfo.CurrentlyInstalledVersion;
                    return current == null ? null : Path.Combine(RootAppDirectory, "app-" + current.Version);
                }
                var package = Path.Combine(PackagesDirectory, release.Filename);
                CheckPackage(release, package);
                var appDir = Path.Combine(RootAppDirectory, "app-" + release.Version);
                var temp = appDir + ".partial";
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                using (var zip = ZipFile.OpenRead(package))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var parts = entry.FullName.Replace('\\', '/').Split('/');
                        if (parts.Length < 3 || parts[0] != "lib" || entry.Name == "") continue;
                        var target = Path.Combine(temp, Path.Combine(parts.Skip(2).ToArray()));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
                Directory.Move(temp, appDir);
                progress?.Invoke(100);
                return appDir;
            });
        }

        public async Task<ReleaseEntry> UpdateApp(Action<int> progress = null)
        {
            var updates = await CheckForUpdate();
            await DownloadReleases(updates.ReleasesToApply);
            await ApplyReleases(updates);
            progress?.Invoke(100);
            return updates.FutureReleaseEntry;
        }

        Stream Open(string name)
        {
            if (_urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || _urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(new Uri(_urlOrPath.TrimEnd('/') + "/"), name);
                return WebRequest.Create(uri).GetResponse().GetResponseStream();
            }
            return File.OpenRead(Path.Combine(_urlOrPath, name));
        }

        public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string programArguments = null, string icon = null, string shortcutName = null)
        {
            var target = Path.Combine(RootAppDirectory, exeName);
            foreach (var path in ShortcutPaths(exeName, locations, shortcutName))
            {
                if (updateOnly && !File.Exists(path)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\n"
                    + (icon == null ? "" : "IconFile=" + icon + "\r\nIconIndex=0\r\n"));
            }
        }

        public void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations)
        {
            foreach (var path in ShortcutPaths(exeName, locations, null))
            {
                File.Delete(path);
            }
        }

        // Shortcuts are Internet Shortcut (.url) files pointing at the executable in the app's root folder.
        IEnumerable<string> ShortcutPaths(string exeName, ShortcutLocation locations, string shortcutName)
        {
            var fileName = (shortcutName ?? Path.GetFileNameWithoutExtension(exeName)) + ".url";
            var folders = new Dictionary<ShortcutLocation, string>
            {
                { ShortcutLocation.StartMenu, Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) },
                { ShortcutLocation.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) },
                { ShortcutLocation.Startup, Environment.GetFolderPath(Environment.SpecialFolder.Startup) },
                { ShortcutLocation.AppRoot, RootAppDirectory },
            };
            return folders.Where(f => locations.HasFlag(f.Key) && f.Value != "").Select(f => Path.Combine(f.Value, fileName));
        }

        public void Dispose()
        {
        }
    }
}
