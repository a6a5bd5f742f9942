using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Landador.Tests
{
    // Every test works in one temporary folder: the program's settings (Store.Dir), its install
    // folder and each WoW folder lie there, never in the real home.
    internal static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "landador-tests-" + Guid.NewGuid().ToString("N"));

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("HOME", Root);
            Directory.CreateDirectory(Root);
        }

        public static string NewDir(string name)
        {
            string d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // A WoW folder as the finder expects it: "World of Warcraft" holding "_forever_".
        public static string NewWow()
        {
            string wow = Path.Combine(NewDir("wow"), "World of Warcraft");
            Directory.CreateDirectory(Path.Combine(wow, "_forever_"));
            return wow;
        }

        public static string Log()
        {
            string f = Path.Combine(Store.Dir, "starter.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        // Runs the program as Program.Main does and returns the texts of the window's labels as
        // they last stood before it closed by itself (each run passes --bild, so it closes).
        public static string[] RunWindow(params string[] args)
        {
            string[] seen = new string[0];
            EventHandler idle = delegate
            {
                foreach (Form f in Application.OpenForms)
                    seen = f.Controls.Cast<Control>().Where(c => c is Label || c is CheckBox).Select(c => c.Text).ToArray();
            };
            Application.Idle += idle;
            try { Program.Main(args); }
            finally { Application.Idle -= idle; }
            return seen;
        }
    }
}
