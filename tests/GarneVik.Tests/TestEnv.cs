using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace GarneVik.Tests
{
    // Uses the temporary HOME from GarneVik.runsettings (registry, app data, desktop) and points the program's fixed hosts at this
    // machine: the update host at a local folder of releases, the beacon host at a loopback HttpListener.
    static class TestEnv
    {
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string UpdateSite = Path.Combine(Home, "site");
        static readonly BlockingCollection<string> _beacons = new BlockingCollection<string>();

        static TestEnv()
        {
            if (!Home.EndsWith("garnevik-tests-home"))
            {
                throw new InvalidOperationException("Run with GarneVik.runsettings, which sets HOME for the tests.");
            }
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(UpdateSite);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
            {
                key.SetValue("Metrics.User.Id", "test-user");
            }

            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    _beacons.Add(context.Request.UserAgent + " " + context.Request.RawUrl);
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            WebRequest.RegisterPrefix("https://cdn.updates.example/", new Redirect(new Uri(UpdateSite).AbsoluteUri));
            WebRequest.RegisterPrefix("https://beacon.metrics.example/", new Redirect("http://127.0.0.1:" + port));
        }

        public static void Init()
        {
        }

        public static string AppRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVex");

        // The first beacon (user agent and URL) that holds the given text.
        public static string WaitForBeacon(string text)
        {
            string beacon;
            while (_beacons.TryTake(out beacon, TimeSpan.FromSeconds(20)))
            {
                if (beacon.Contains(text)) return beacon;
            }
            return null;
        }

        static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        class Redirect : IWebRequestCreate
        {
            readonly string _target;

            public Redirect(string target)
            {
                _target = target.TrimEnd('/');
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(_target + uri.PathAndQuery);
            }
        }
    }
}
