/*
 * Drives the whole starter through the same arguments Program.Main takes, against a local website
 * (Site) or fixed answers (Canned), with settings and a WoW folder made by Sandbox. Most tests
 * give Sandbox.RunWindow a check on the open form. The check reads the form's texts, may tick
 * boxes or press buttons, and returns true once the expected state shows. Afterwards each test
 * asserts on files under the WoW folder, the stored settings or the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Landador.Tests
{
    // One test a job of shared/jobs.md, each through the program as Program.Main starts it, against
    // the website stand-in.
    public class JobTests
    {
        /// <summary>
        /// Begins with the "-- Landador WebData" header line, which IsPlainWebData requires. The
        /// test expects this text to end up byte for byte in WebData.lua.
        /// </summary>
        private const string Feed = "-- Landador WebData\nLandadorWebData = {\n  generated = 7,\n  events = { { title = \"Raid\" } },\n}\n";

        /// <summary>
        /// Path of a file in an add-on folder under _forever_/Interface/AddOns. Without a file it
        /// names the .toc, e.g. AddOn(w, "Gildenbank") gives
        /// w/_forever_/Interface/AddOns/Gildenbank/Gildenbank.toc.
        /// </summary>
        private static string AddOn(string wow, string name, string file = null)
        {
            return Path.Combine(wow, "_forever_", "Interface", "AddOns", name, file ?? name + ".toc");
        }

        // Presses SPIELEN once it is enabled, until the window shows this text.
        private static bool PressPlayUntil(Form f, string text)
        {
            // Throws when no button reads SPIELEN. Each call clicks at most once and then reports
            // whether the text shows, so it can serve as a check that is called repeatedly.
            Button play = f.Controls.OfType<Button>().First(b => b.Text == "SPIELEN");
            if (play.Enabled) play.PerformClick();
            return Sandbox.Texts(f).Contains(text);
        }

        [Fact]
        public void Start_ShowsTheWowFolderGivenByArgument()
        {
            Sandbox.Settings();
            string wow = Sandbox.NewWow();
            string texts = "";
            CheckBox link = null, autoStart = null;
            // Besides ending the run, the check keeps the two boxes and the last texts for the
            // asserts below. It ends once "nicht erreichbar" shows, the text expected when the
            // server given is not reached.
            Sandbox.RunWindow(f =>
                {
                    link = f.Controls.OfType<CheckBox>().First(c => c.Text.StartsWith("Verknüpfung"));
                    autoStart = f.Controls.OfType<CheckBox>().First(c => c.Text == "WoW danach gleich starten");
                    return (texts = Sandbox.Texts(f)).Contains("nicht erreichbar");
                },
                "--test", "--wow", Path.Combine(wow, "_forever_"), "--server", "http://127.0.0.1:9");
            // --wow named the _forever_ subfolder, yet the window shows its parent, after two
            // spaces.
            Assert.Contains("WoW Forever:  " + wow, texts);
            Assert.True(autoStart.Top >= link.Bottom, "the auto-start box lies under the shortcut box");
        }

        [Fact]
        public void Check_InstallsTheAddonThenUpdatesItKeepingABackup()
        {
            Sandbox.Settings();
            string wow = Sandbox.NewWow();
            using (var site = new Site())
            {
                Sandbox.Addon(site.Dir, "Landador", "1.0.0");
                Sandbox.RunWindow(f => Sandbox.Texts(f).Contains("frisch installiert"), "--test", "--wow", wow, "--server", site.Url);
                Assert.Equal("1.0.0", Addon.TocVersion(AddOn(wow, "Landador")));

                // A newer release in the same folder becomes the offered one, so the second run
                // must report the update from 1.0.0.
                Sandbox.Addon(site.Dir, "Landador", "1.1.0");
                Sandbox.RunWindow(f => Sandbox.Texts(f).Contains("(vorher 1.0.0) – frisch installiert"), "--test", "--wow", wow, "--server", site.Url);
            }
            // A release whose archive does not match its checksum is not installed.
            using (var site = new Canned())
            {
                // The zip is built outside the site folder. The answer announces its true size, so
                // only the checksum disagrees.
                byte[] zip = File.ReadAllBytes(Sandbox.Addon(Sandbox.NewDir("zips"), "Landador", "1.2.0"));
                site.Answers["/download/Landador-1.2.0.zip"] = zip;
                site.Set("/api/public", "{\"addon\":{\"version\":\"1.2.0\",\"file\":\"/download/Landador-1.2.0.zip\",\"size\":"
                    + zip.Length + ",\"sha256\":\"" + new string('0', 64) + "\"}}");
                string texts = "";
                // Waits for either the failure or the finish text, so the run ends either way. The
                // assert then requires the checksum to be named.
                Sandbox.RunWindow(f => (texts = Sandbox.Texts(f)).Contains("nicht geklappt") || texts.Contains("Fertig"), "--test", "--wow", wow, "--server", site.Url);
                Assert.Contains("Prüfsumme", texts);
            }
            // 1.1.0 from the second run stays. The only backup is the 1.0.0 copy replaced by
            // 1.1.0, because the first install had nothing to back up and the refused one added
            // none.
            Assert.Equal("1.1.0", Addon.TocVersion(AddOn(wow, "Landador")));
            string backup = Directory.GetDirectories(Path.Combine(wow, "_forever_", "Interface", "Landador-Backups")).Single();
            Assert.StartsWith("Landador-1.0.0-", Path.GetFileName(backup));
            Assert.Contains("Addon 1.0.0 -> 1.1.0", Sandbox.Log());
        }

        [Fact]
        public void Check_RefreshesTheFeed()
        {
            Sandbox.Settings();
            string wow = Sandbox.NewWow();
            using (var site = new Site())
            {
                Sandbox.Addon(site.Dir, "Landador", "1.0.0", "LandadorWebData = { generated = 0 }");
                File.WriteAllText(Path.Combine(site.Dir, "addon-feed.lua"), Feed);
                // The release's WebData.lua says generated = 0, while the site's feed says
                // generated = 7 and must replace it.
                Sandbox.RunWindow(f => Sandbox.Texts(f).Contains("Fertig"), "--test", "--wow", wow, "--server", site.Url);
            }
            Assert.Equal(Feed, File.ReadAllText(AddOn(wow, "Landador", "WebData.lua")));
            Assert.Contains("Termine aktualisiert", Sandbox.Log());
        }

        [Fact]
        public void Extras_TickInstallsUntickKeepsAndTheChoiceIsRemembered()
        {
            Sandbox.Settings();
            string wow = Sandbox.NewWow();
            using (var site = new Site())
            {
                Sandbox.Addon(site.Dir, "Landador", "1.0.0");
                Sandbox.Addon(site.Dir, "Gildenbank", "1.2.0");
                int stage = 0;
                // Steps: stage 0 ticks the still unticked box once it is enabled, stage 1 unticks
                // it after the install is shown, and the run ends at stage 2 when the window says
                // the add-on stays.
                Sandbox.RunWindow(f =>
                {
                    CheckBox box = f.Controls.OfType<CheckBox>().FirstOrDefault(c => c.Text.StartsWith("Gildenbank"));
                    string texts = Sandbox.Texts(f);
                    if (stage == 0 && box != null && box.Enabled) { Assert.False(box.Checked); box.Checked = true; stage = 1; }
                    else if (stage == 1 && texts.Contains("1.2.0 – installiert ✓") && box.Enabled) { box.Checked = false; stage = 2; }
                    return stage == 2 && texts.Contains("bleibt installiert");
                }, "--test", "--wow", wow, "--server", site.Url);
                // Proves the check went through both steps and did not stop early.
                Assert.Equal(2, stage);
            }
            Assert.Equal("1.2.0", Addon.TocVersion(AddOn(wow, "Gildenbank")));
            // Unticking keeps the files (checked above) and remembers the choice as "0" under
            // zusatz_Gildenbank.
            Assert.Equal("0", Store.Load()["zusatz_Gildenbank"]);
        }

        [Fact]
        public void SelfUpdate_SwapsInTheNewerStarterWhichRestartsAndCleansUp()
        {
            Sandbox.Settings();
            // The starter runs from its own copy, so the swap never touches the one in
            // Sandbox.Bin.
            string wow = Sandbox.NewWow(), app = Sandbox.NewDir("app"), exe = Path.Combine(app, "Landador-Starter.exe");
            File.Copy(Path.Combine(Sandbox.Bin, "Landador-Starter.exe"), exe);
            using (var site = new Site())
            {
                Sandbox.Addon(site.Dir, "Landador", "1.0.0");
                // Offered as 9.0.0: the same program with 16 zero bytes appended, so the swapped
                // file can be told apart from the old one.
                byte[] newer = File.ReadAllBytes(exe).Concat(new byte[16]).ToArray();
                File.WriteAllBytes(Path.Combine(site.Dir, "Landador-Starter-9.0.0.exe"), newer);
                // This waits only for the first process. The restarted one is followed through the
                // log and the leftover ".alt" file.
                Sandbox.Mono(exe, "--test", "--wow", wow, "--server", site.Url, "--bild", Path.Combine(app, "a.png")).WaitForExit();
                // The restarted starter installs the add-on and removes the old copy.
                Sandbox.WaitFor(() => Sandbox.Log().Contains("Addon - -> 1.0.0") && !File.Exists(exe + ".alt"));
                Assert.Equal(newer, File.ReadAllBytes(exe));
            }
            Assert.False(File.Exists(exe + ".alt"));
            // Exactly one starter update in the log, so the restarted starter did not update
            // again.
            Assert.Single(Sandbox.Log().Split('\n'), l => l.Contains("Starter 1.6.0 -> 9.0.0"));
        }

        [Fact]
        public void Play_FromTheShortcutStartsTheGameWhenTicked_AndTestModeStartsNothing()
        {
            string wow = Sandbox.NewWow();
            using (var site = new Site())
            {
                Sandbox.Addon(site.Dir, "Landador", "1.0.0");
                // With autostart=1 and "--spielen", test mode must still only announce the game,
                // and no game process may run.
                Sandbox.Settings("autostart=1");
                Sandbox.RunWindow(f => Sandbox.Texts(f).Contains("Test: WoW wird nicht gestartet."), "--spielen", "--test", "--wow", wow, "--server", site.Url);
                Assert.Empty(Sandbox.Games(wow));

                // The same run without --test does start it. EndGames must then end exactly one
                // game.
                Sandbox.RunWindow(f => Sandbox.Texts(f).Contains("WoW Forever startet"), "--spielen", "--wow", wow, "--server", site.Url);
            }
            Assert.Equal(1, Sandbox.EndGames(wow));
            Assert.Contains("WoW Forever gestartet (Wow.exe)", Sandbox.Log());
        }

        [Fact]
        public void Play_SaysWowRunsAlreadyInsteadOfStartingItTwice()
        {
            Sandbox.Settings();
            string wow = Sandbox.NewWow();
            // A game started beforehand must make SPIELEN report that WoW already runs. It is
            // killed inside the block so it does not outlive the test.
            using (var running = Process.Start(Path.Combine(wow, "_forever_", "Wow.exe")))
            {
                Sandbox.RunWindow(f => PressPlayUntil(f, "WoW läuft schon."), "--wow", wow, "--server", "http://127.0.0.1:9");
                running.Kill();
                running.WaitForExit();
            }
            Assert.DoesNotContain("WoW Forever gestartet", Sandbox.Log());
        }

        [Fact]
        public void Shortcuts_FirstManualPlayInstallsTheProgram_EntfernenRemovesIt()
        {
            string wow = Sandbox.NewWow();
            Sandbox.Settings("wow=" + wow);
            // No "--spielen" here: the game starts only through the pressed button. That first
            // manual start must also place a byte-exact copy of the starter at
            // Shortcuts.InstalledExe.
            Sandbox.RunWindow(f => PressPlayUntil(f, "WoW Forever startet"), "--server", "http://127.0.0.1:9");
            Sandbox.EndGames(wow);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Bin, "Landador-Starter.exe")), File.ReadAllBytes(Shortcuts.InstalledExe));

            // Runs in-process: "--entfernen" returns from Main before any window opens.
            Program.Main(new[] { "--entfernen" });
            Assert.False(File.Exists(Shortcuts.InstalledExe));
        }

        [Fact]
        public void Bild_SavesAPictureOfTheWindowAndEnds()
        {
            Sandbox.Settings();
            string png = Path.Combine(Sandbox.NewDir("bild"), "shot.png");
            // A separate process, because the run is expected to end by itself, within 60 seconds.
            // The file must start with the PNG signature bytes.
            var p = Sandbox.Mono(Path.Combine(Sandbox.Bin, "Landador-Starter.exe"), "--test", "--wow", Sandbox.NewWow(), "--server", "http://127.0.0.1:9", "--bild", png);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4).ToArray());
        }
    }
}
