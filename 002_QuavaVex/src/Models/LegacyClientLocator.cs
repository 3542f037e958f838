using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuavaVex.Models
{
    /// <summary>
    /// Finds the data folders of legacy client installs: folders under the common application
    /// data LANRAVEX folder that hold an idb\main.idx, most recently used first.
    /// </summary>
    public static class LegacyClientLocator
    {
        public class ClientInstall
        {
            public string AppDataPath { get; set; }
            public DateTime LastUsed { get; set; }

            public override string ToString()
            {
                return String.Format("AppDataPath={0}\nLastUsed={1}", AppDataPath, LastUsed);
            }
        }

        public static List<ClientInstall> GetInstalls()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LANRAVEX");
            var installs = new List<ClientInstall>();
            if (Directory.Exists(root))
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var mainDb = Path.Combine(dir, "idb", "main.idx");
                    if (File.Exists(mainDb))
                        installs.Add(new ClientInstall { AppDataPath = dir, LastUsed = File.GetLastWriteTime(mainDb) });
                }
            }
            return installs.OrderByDescending(i => i.LastUsed).ToList();
        }
    }
}
