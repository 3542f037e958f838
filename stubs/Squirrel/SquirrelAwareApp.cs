// Stand-in for Squirrel's SquirrelAwareApp: calls the hook that the installer's command line names; after an
// install, update, obsolete or uninstall hook the process ends (only the first-run launch goes on).
using System;
using System.Linq;
using Splat;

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
                default: return;
            }
            // A hook launch ends here, as the installer expects: 0 once the hook has run, -1 when it threw.
            try
            {
                hook?.Invoke(new NuGet.SemanticVersion(args[1]).Version);
            }
            catch (Exception ex)
            {
                Locator.Current.GetService<ILogger>()?.Write(ex, "Squirrel hook " + args[0] + " failed", typeof(SquirrelAwareApp), LogLevel.Error);
                Environment.Exit(-1);
            }
            Environment.Exit(0);
        }
    }
}
