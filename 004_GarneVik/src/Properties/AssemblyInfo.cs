using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("GarneVik")]
[assembly: AssemblyDescription("LANRAVEX Desktop Tray Launcher")]
[assembly: AssemblyCompany("LANRAVEX")]
[assembly: AssemblyProduct("LANRAVEX Desktop")]
[assembly: AssemblyCopyright("Copyright © LANRAVEX")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("11.0.0.0")]
[assembly: AssemblyFileVersion("11.0.0.0")]
[assembly: InternalsVisibleTo("GarneVik.Tests")]
