// Stand-in for the CefSharp browser engine, which renders nothing here.
using System.Collections.Generic;
using CefSharp.Internals;

namespace CefSharp
{
    public class CefSettings
    {
        private readonly List<CefCustomScheme> schemes = new List<CefCustomScheme>();
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
        public string AcceptLanguageList { get; set; }
        public string BrowserSubprocessPath { get; set; } = "CefSharp.BrowserSubprocess.exe";
        public string CachePath { get; set; }
        public string Locale { get; set; }
        public string LocalesDirPath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool PackLoadingDisabled { get; set; }
        public string ProductVersion { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public string ResourcesDirPath { get; set; }
        public int UncaughtExceptionStackSize { get; set; }

        public void RegisterScheme(CefCustomScheme scheme) => schemes.Add(scheme);

        public void DisableGpuAcceleration()
        {
            if (!CefCommandLineArgs.ContainsKey("disable-gpu")) CefCommandLineArgs.Add("disable-gpu");
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }
}

namespace CefSharp.Internals
{
    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string arg) => Add(arg, string.Empty);
    }
}
