// Stand-in for Autodesk Revit's revit.exe, which TorleTor's OpenRevitFile starts from a Revit
// install folder. It records the file it was asked to open (or that it was started with none) in
// revit.log beside itself and exits. Tests copy it into a folder their registry keys name as a
// Revit install.
using System;
using System.IO;

namespace RevitStandIn
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "revit.log");
            File.AppendAllText(log, (args.Length > 0 ? string.Join(" ", args) : "(no file)") + Environment.NewLine);
        }
    }
}
