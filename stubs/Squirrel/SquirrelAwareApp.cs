// Stand-in for Squirrel's SquirrelAwareApp: calls the hook that the installer's command line names.
using System;
using System.Linq;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null,
            string[] arguments = null)
        {
            var args = arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0) return;
            if (args[0] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }
            if (args.Length < 2) return;
            Action<Version> hook = null;
            switch (args[0])
            {
                case "--squirrel-install": hook = onInitialInstall; break;
                case "--squirrel-updated": hook = onAppUpdate; break;
                case "--squirrel-obsolete": hook = onAppObsoleted; break;
                case "--squirrel-uninstall": hook = onAppUninstall; break;
            }
            hook?.Invoke(new NuGet.SemanticVersion(args[1]).Version);
        }
    }
}
