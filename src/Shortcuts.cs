/*
 * Installs a copy of the running executable under the user's local Programs\Landador folder and
 * points a desktop and a Start-menu shortcut at it with the --spielen argument. Create copies the
 * file and makes both links, Remove deletes them, and Exists reports whether either shortcut is
 * present.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Landador
{
    internal static class Shortcuts
    {
        public const string LinkName = "Landador spielen.lnk";
        private static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Landador");
        public static readonly string InstalledExe = Path.Combine(InstallDir, "Landador-Starter.exe");
        private static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName); } }
        private static string MenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName); } }

        public static bool Exists() { return File.Exists(DesktopLink) || File.Exists(MenuLink); }

        public static void Create()
        {
            Directory.CreateDirectory(InstallDir);
            string here = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Full paths are compared case-insensitively, so a launcher already running from the
            // install folder does not copy onto itself; otherwise an existing copy is overwritten.
            if (!string.Equals(Path.GetFullPath(here), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
                File.WriteAllBytes(InstalledExe, File.ReadAllBytes(here));
            // MakeLink failures are not caught, so an error on the desktop link leaves the
            // Start-menu link uncreated and reaches the caller.
            foreach (string p in new[] { DesktopLink, MenuLink }) MakeLink(p);
        }

        // nur wegräumen, was dieses Programm selbst angelegt hat
        public static void Remove()
        {
            // Each deletion is wrapped on its own, so one failure does not stop the others.
            foreach (string p in new[] { DesktopLink, MenuLink })
                try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
            // The installed copy stays when it is the running executable itself.
            try { if (File.Exists(InstalledExe) && !InstalledExe.Equals(System.Reflection.Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) File.Delete(InstalledExe); }
            catch (Exception) { }
        }

        private static void MakeLink(string path)
        {
            // The shortcut is built by late binding to the WScript.Shell COM object, setting its
            // properties by name and writing it with Save.
            var ty = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(ty);
            object sc = ty.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { InstalledExe });
            s.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "--spielen" });
            s.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { InstallDir });
            // The ,0 suffix selects the first icon in the executable.
            s.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { InstalledExe + ",0" });
            s.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Landador-Addon aktuell halten und WoW Forever starten" });
            s.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
    }
}
