/*
 * Cef.ExecuteProcess returns a non-negative exit code when this process is a CefSharp subprocess,
 * and that code is returned at once. Otherwise the WPF App starts.
 */
using NLog;
using CefSharp;

namespace QuavaVex
{
    public static class Program
    {

        [System.STAThread]
        public static int Main(string[] args)
        {
            int retval = Cef.ExecuteProcess();
            if (retval >= 0)
            {
                return retval;
            }

            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
    }

}
