using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace KillTabProcs.Tests
{
    public class KillTabProcsTests
    {
        private static readonly string ProgramFolder = Path.GetDirectoryName(typeof(KillTabProcsTests).Assembly.Location);

        // Copies a native executable into the given folder under the given name and starts it.
        private static Process StartCopy(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            File.Copy("/bin/sleep", path, true);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        private static string RunMain()
        {
            Assembly program = Assembly.Load("KillTabProcs");
            Assert.Equal(ProgramFolder, Path.GetDirectoryName(program.Location));
            MethodInfo main = program.GetType("KillTabProcs.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            TextWriter saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(saved);
            }
            return output.ToString();
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            File.Delete(process.StartInfo.FileName);
        }

        [Fact]
        public void EndsProcessFromItsFolderAndPrintsIt()
        {
            Process tab = StartCopy(ProgramFolder, "TabProc" + Guid.NewGuid().ToString("N"));
            try
            {
                string output = RunMain();

                Assert.True(tab.WaitForExit(5000));
                Assert.Contains("killing Process: ", output);
                Assert.Contains(tab.StartInfo.FileName, output);
            }
            finally
            {
                Stop(tab);
            }
        }

        [Fact]
        public void SparesItselfAndProcessesFromOtherFolders()
        {
            string otherFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(otherFolder);
            Process self = StartCopy(ProgramFolder, "KillTabProcs" + Guid.NewGuid().ToString("N"));
            Process outside = StartCopy(otherFolder, "TabProc");
            try
            {
                string output = RunMain();

                Assert.False(self.WaitForExit(1000));
                Assert.False(outside.HasExited);
                Assert.DoesNotContain(self.StartInfo.FileName, output);
                Assert.DoesNotContain(outside.StartInfo.FileName, output);
            }
            finally
            {
                Stop(self);
                Stop(outside);
                Directory.Delete(otherFolder, true);
            }
        }
    }
}
