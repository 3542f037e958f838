using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace KillTabProcs
{
    class Program
    {
        static void Main(string[] args)
        {
            var executableFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var selfName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            
            Process[] list = Process.GetProcesses();

            foreach (var process in list)
            {
                try
                {
                    if (
                        process.MainModule.FileName.StartsWith(executableFolder, true, CultureInfo.InvariantCulture) &&
                        !Path.GetFileNameWithoutExtension(process.MainModule.FileName).Contains(selfName))
                    {
                        Console.WriteLine("killing Process: ");
                        Console.WriteLine(process.MainModule.FileName);
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                    /* ignoring exceptions for whatever process leads to these... */
                }
            }
        }
    }
}
