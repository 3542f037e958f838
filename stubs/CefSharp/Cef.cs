// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieStore cookies = new CookieStore();

        public static string ChromiumVersion => "0.0.0.0";

        // Not a browser sub-process: the caller goes on as the main program.
        public static int ExecuteProcess() => -1;

        public static bool Initialize(CefSettings settings, bool performDependencyCheck = true, IBrowserProcessHandler browserProcessHandler = null)
        {
            browserProcessHandler?.OnContextInitialized();
            return true;
        }

        public static void Shutdown() { }
        public static void EnableHighDPISupport() { }
        public static void SetCrashKeyValue(string key, string value) { }

        public static ICookieManager GetGlobalCookieManager(ICompletionCallback callback = null)
        {
            callback?.OnComplete();
            return cookies;
        }

        public static IRequestContext GetGlobalRequestContext() => new RequestContext();

        public static Task<List<WebPluginInfo>> GetPlugins() => Task.FromResult(new List<WebPluginInfo>());

        public static Task<CdmRegistration> RegisterWidevineCdmAsync(string path) =>
            Task.FromResult(new CdmRegistration { ErrorCode = CdmRegistrationErrorCode.NotSupported, ErrorMessage = "No browser engine." });
    }

    public static class CefSharpSettings
    {
        public static bool ShutdownOnExit { get; set; } = true;
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
        public static TimeSpan WcfTimeout { get; set; }
    }

    public static class DependencyChecker
    {
        // The stand-in needs no engine files, so none is missing.
        public static List<string> CheckDependencies(bool checkOptional, bool packLoadingDisabled, string path, string resourcesDirPath, string browserSubProcessPath, string localePackFile) => new List<string>();
    }

    public class CdmRegistration
    {
        public CdmRegistrationErrorCode ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public enum CdmRegistrationErrorCode { None = 0, NotSupported = 3 }
}
