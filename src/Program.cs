/*
 * Reads the command line into start options, clears what an earlier self-update left behind, then
 * opens the main window with those options. The "--entfernen" option instead removes the shortcuts
 * and ends before any window exists.
 */
using System;
using System.Windows.Forms;

namespace Landador
{
    // Start des Programms: Argumente lesen, Reste eines Selbst-Updates abräumen,
    // dann das Starter-Fenster öffnen.
    internal static class Program
    {
        /// <summary>
        /// The arguments of this run; MainForm.Restart passes them on after a self-update.
        /// </summary>
        public static string[] Args = new string[0];

        [STAThread]
        internal static void Main(string[] args)
        {
            // Stored first, so Args holds the unparsed arguments even when the loop below returns
            // early.
            Args = args;
            SelfUpdate.CleanupOld();
            bool auto = false, noStart = false, afterUpdate = false;
            string server = "https://landador.example", wowArg = null, snapshot = null;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                // Options match whatever their case, and unknown ones are skipped. A value option
                // also steps over its value, so "--wow" as the last argument leaves wowArg null.
                switch (args[i].ToLowerInvariant())
                {
                    case "--spielen": auto = true; break;
                    case "--test": noStart = true; break;
                    case "--nach-update": afterUpdate = true; break;
                    case "--wow": wowArg = next; i++; break;
                    // "--server" without a value keeps the default server.
                    case "--server": if (next != null) server = next; i++; break;
                    case "--bild": snapshot = next; i++; break;
                    case "--entfernen": Shortcuts.Remove(); return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // SelfUpdateOn is false only when "--nach-update" was given.
            Application.Run(new MainForm(auto, noStart, server, wowArg) { SnapshotPath = snapshot, SelfUpdateOn = !afterUpdate });
        }
    }
}
