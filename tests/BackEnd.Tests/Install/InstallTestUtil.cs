/*
 * Fakes Revit installations for the installer tests. It registers two years under HKLM with one
 * install location, builds empty assemblies with chosen versions, and writes .addin manifests that
 * name them. RevitTool caches its product list in a private static field, so the cache is cleared
 * by reflection after every registry change and the next lookup sees the current years. Dispose
 * deletes each year's add-in folder and registry tree. Writing to HKLM needs write access to that
 * hive.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using TorleTor.RevitTool;

namespace BackEnd.Tests.Install
{
    /// <summary>
    /// Two Revit years (2028, 2029) recorded in the registry, whose add-in folders the installer writes to.
    /// </summary>
    internal sealed class RevitYears : IDisposable
    {
        public static readonly string[] Years = { "2028", "2029" };

        public RevitYears(string installLocation)
        {
            foreach (var year in Years)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Revit\" + year + @"\REVIT-05:0804"))
                {
                    // Every year shares the same install location.
                    key.SetValue("InstallationLocation", installLocation);
                }
            }
            ResetRevitCache();
        }

        public static string AddinFile(string year, string addinName)
        {
            // The folder comes from RevitTool itself, so the tests and the tool agree on where
            // manifests live.
            return Path.Combine(RevitTool.GetRevitProductInfo(year).AllUsersAddInFolder, addinName + ".addin");
        }

        public static void WriteAddin(string year, string addinName, string dllPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AddinFile(year, addinName)));
            // A minimal manifest: one application add-in whose Assembly is the full DLL path.
            File.WriteAllText(AddinFile(year, addinName), "<RevitAddIns><AddIn Type=\"Application\"><Assembly>" + dllPath + "</Assembly></AddIn></RevitAddIns>");
        }

        /// <summary>An assembly named dllName whose version is version, as an add-in's entry DLL.</summary>
        public static string MakeDll(string dir, string dllName, string version)
        {
            Directory.CreateDirectory(dir);
            var name = new AssemblyName(dllName) { Version = new Version(version) };
            // AssemblyBuilderAccess.Save with a directory exists only on .NET Framework. The
            // assembly is empty, and only its name and version matter.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            builder.DefineDynamicModule(dllName, dllName + ".dll");
            // Writes dllName.dll into dir, which is the path returned below.
            builder.Save(dllName + ".dll");
            return Path.Combine(dir, dllName + ".dll");
        }

        public void Dispose()
        {
            foreach (var year in Years)
            {
                // The folder is looked up while the year's registry key still exists.
                string addinDir = RevitTool.GetRevitProductInfo(year).AllUsersAddInFolder;
                if (Directory.Exists(addinDir))
                {
                    Directory.Delete(addinDir, true);
                }
                // With false, a key that is already gone is not an error, so Dispose does not
                // throw after a partial setup.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Autodesk\Revit\" + year, false);
            }
            ResetRevitCache();
        }

        private static void ResetRevitCache()
        {
            // Setting the static field to null makes RevitTool rebuild its list on the next call.
            // If the field were renamed, GetField would return null and this line would throw.
            typeof(RevitTool).GetField("_allRevitProducts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
