using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Landador.Tests.SandboxFramework", "Landador.Tests")]

namespace Landador.Tests
{
    // Points the settings and data folders at the sandbox before any test code runs: Mono fixes
    // Store.Dir as soon as it compiles a method that reads it.
    public sealed class SandboxFramework : XunitTestFramework
    {
        public SandboxFramework(IMessageSink sink) : base(sink)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Sandbox.Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Sandbox.Root, "data"));
            Environment.SetEnvironmentVariable("HOME", Sandbox.Root);
        }
    }

    // Every test works in one temporary folder: the program's settings (Store.Dir), its install
    // folder and each WoW folder lie there, never in the real home.
    internal static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "landador-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewDir(string name)
        {
            string d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // A WoW folder as the finder expects it: "World of Warcraft" holding "_forever_" with the
        // game stand-in.
        public static string NewWow()
        {
            string wow = Path.Combine(NewDir("wow"), "World of Warcraft");
            Directory.CreateDirectory(Path.Combine(wow, "_forever_"));
            File.Copy(Path.Combine(Bin, "Wow.exe"), Path.Combine(wow, "_forever_", "Wow.exe"));
            return wow;
        }

        // starter.ini holds only these settings; starter.log starts empty.
        public static void Settings(params string[] lines)
        {
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllLines(Path.Combine(Store.Dir, "starter.ini"), lines);
            File.Delete(Path.Combine(Store.Dir, "starter.log"));
        }

        public static string Log()
        {
            string f = Path.Combine(Store.Dir, "starter.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        // A zip of entry names and contents, alternating.
        public static string Zip(string path, params string[] entries)
        {
            using (ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
            return path;
        }

        // <dir>/<name>-<version>.zip holding <name>/<name>.toc, and WebData.lua where given.
        public static string Addon(string dir, string name, string version, string webData = null)
        {
            var e = new List<string> { name + "/" + name + ".toc", "## Title: " + name + "\n## Version: " + version + "\n" };
            if (webData != null) e.AddRange(new[] { name + "/WebData.lua", webData });
            return Zip(Path.Combine(dir, name + "-" + version + ".zip"), e.ToArray());
        }

        public static string Texts(Form f)
        {
            return string.Join("\n", f.Controls.Cast<Control>().Select(c => c.Text));
        }

        // Runs the program as Program.Main does. While its window idles, step is called with it;
        // the window is closed once step returns true (or after a minute).
        public static void RunWindow(Func<Form, bool> step, params string[] args)
        {
            DateTime until = DateTime.UtcNow.AddMinutes(1);
            bool done = false;
            System.Windows.Forms.Timer tick = null;
            EventHandler idle = delegate
            {
                if (tick == null) tick = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                if (done || Application.OpenForms.Count == 0) return;
                Form f = Application.OpenForms[0];
                if (step(f) || DateTime.UtcNow > until) { done = true; f.Close(); }
            };
            Application.Idle += idle;
            try { Program.Main(args); }
            finally { Application.Idle -= idle; if (tick != null) tick.Dispose(); }
        }

        public static Process Mono(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            foreach (string v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "HOME" }) psi.EnvironmentVariables[v] = Environment.GetEnvironmentVariable(v);
            return Process.Start(psi);
        }

        public static void WaitFor(Func<bool> cond, int seconds = 60)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond() && DateTime.UtcNow < until) Thread.Sleep(200);
        }

        // Ends the game stand-ins started from this WoW folder; how many there were.
        public static int EndGames(string wow)
        {
            Process[] games = Games(wow);
            foreach (Process g in games) { g.Kill(); g.WaitForExit(); }
            return games.Length;
        }

        // Game stand-ins started from this WoW folder.
        public static Process[] Games(string wow)
        {
            return Process.GetProcessesByName("Wow").Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(wow); } catch (Exception) { return false; }
            }).ToArray();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    // The website stand-in from stubs/, serving a folder of its own.
    internal sealed class Site : IDisposable
    {
        public readonly string Dir = Sandbox.NewDir("served");
        public readonly string Url;
        private readonly Process process;

        public Site()
        {
            int port = Sandbox.FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Sandbox.Mono(Path.Combine(Sandbox.Bin, "LandadorWebsite.exe"), Dir, port.ToString());
            Sandbox.WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20);
        }

        public void Dispose() { try { process.Kill(); } catch (Exception) { } }
    }

    // Fixed answers by path, for what the website stand-in never says (a bad file name, a wrong
    // checksum).
    internal sealed class Canned : IDisposable
    {
        public readonly Dictionary<string, byte[]> Answers = new Dictionary<string, byte[]>();
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public Canned()
        {
            Url = "http://127.0.0.1:" + Sandbox.FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        byte[] b;
                        if (Answers.TryGetValue(c.Request.Url.AbsolutePath, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Set(string path, string text) { Answers[path] = Encoding.UTF8.GetBytes(text); }

        public void Dispose() { listener.Close(); }
    }
}
