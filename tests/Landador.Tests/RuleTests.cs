/*
 * Calls Addon, Extras, SelfUpdate, Store and WowFinder directly with good and bad input, mostly
 * against Canned answers or zips made by Sandbox. xUnit's Assert.Throws<Exception> passes only for
 * exactly Exception, so these refusals must throw that type and no subclass. Several tests also
 * check that a refusal leaves no add-on folder, temp file or replaced starter behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace Landador.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Lowercase hex without dashes, e.g. bytes 0xAB 0x01 give "ab01".
        /// </summary>
        private static string Sha(byte[] b)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void Compare_CountsDigitRunsAsNumbers()
        {
            // 10 beats 9 as a number, not as text. A missing trailing part counts like 0.
            // "1.6-beta2" ranks over "1.6.1" as the runs 1,6,2 against 1,6,1. Null ranks below any
            // version.
            Assert.True(Addon.Compare("1.10", "1.9") > 0);
            Assert.Equal(0, Addon.Compare("1.2", "1.2.0"));
            Assert.True(Addon.Compare("1.6-beta2", "1.6.1") > 0);
            Assert.True(Addon.Compare(null, "0.1") < 0);
        }

        [Fact]
        public void Fetch_RefusesABadVersionOrFile()
        {
            using (var site = new Canned())
            {
                // An answer without sha256 is still accepted. Refused: a one-part version, a file
                // name containing "..", a file outside /download/, and an answer without "addon".
                site.Set("/api/public", "{\"addon\":{\"version\":\"1.2.0\",\"file\":\"/download/Landador-1.2.0.zip\",\"size\":5}}");
                Assert.Equal("/download/Landador-1.2.0.zip", Addon.Fetch(site.Url).File);
                foreach (string bad in new[] { "{\"addon\":{\"version\":\"1\",\"file\":\"/download/L.zip\"}}",
                    "{\"addon\":{\"version\":\"1.0\",\"file\":\"/download/a..b.zip\"}}",
                    "{\"addon\":{\"version\":\"1.0\",\"file\":\"/files/L.zip\"}}", "{\"starter\":{}}" })
                {
                    site.Set("/api/public", bad);
                    Assert.Throws<Exception>(() => Addon.Fetch(site.Url));
                }
            }
        }

        [Fact]
        public void Download_RefusesAShortLongOrWronglyHashedFileAndLeavesNoTempFile()
        {
            // 1000 bytes whose values wrap past 255. The random name lets the final assert find
            // any temp file of this test by prefix.
            byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            string name = "T" + Guid.NewGuid().ToString("N");
            Func<long, string, Release> rel = (size, sha) => new Release { Name = name, Version = "1.0", File = "/download/T.zip", Size = size, Sha256 = sha };
            using (var site = new Canned())
            {
                site.Answers["/download/T.zip"] = data;
                string ok = Addon.Download(site.Url, rel(1000, Sha(data)), p => { });
                Assert.Equal(data, File.ReadAllBytes(ok));
                File.Delete(ok);
                // One byte more or less is refused even without a hash, so the size is checked by
                // itself.
                Assert.Throws<Exception>(() => Addon.Download(site.Url, rel(1001, null), p => { }));
                Assert.Throws<Exception>(() => Addon.Download(site.Url, rel(999, null), p => { }));
                Assert.Throws<Exception>(() => Addon.Download(site.Url, rel(1000, new string('0', 64)), p => { }));
            }
            // Expects no temp file named "<name>-…" to remain after the refused downloads.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), name + "-*"));
        }

        [Fact]
        public void Install_RefusesEntriesOutsideTheAddonAMissingTocAndAWrongVersion()
        {
            // Four bad zips: an entry climbing out with "..", an entry in another add-on's folder,
            // no .toc, and a .toc whose version differs from the expected 1.0.0.
            string wow = Sandbox.NewWow(), dir = Sandbox.NewDir("zips"), toc = "## Version: 1.0.0\n";
            string[] zips =
            {
                Sandbox.Zip(Path.Combine(dir, "a.zip"), "Landador/Landador.toc", toc, "Landador/../../boese.lua", "x"),
                Sandbox.Zip(Path.Combine(dir, "b.zip"), "Landador/Landador.toc", toc, "Fremd/x.lua", "x"),
                Sandbox.Zip(Path.Combine(dir, "c.zip"), "Landador/Landador.lua", "x"),
                Sandbox.Zip(Path.Combine(dir, "d.zip"), "Landador/Landador.toc", "## Version: 1.0.1\n"),
            };
            foreach (string zip in zips) Assert.Throws<Exception>(() => Addon.Install(wow, zip, "1.0.0"));
            // Nothing stays behind: no add-on, no stage, nothing outside.
            string iface = Path.Combine(wow, "_forever_", "Interface");
            // Only the AddOns folder may remain under Interface, with no Landador folder, staging
            // folder or backup folder.
            Assert.Equal(new[] { Addon.AddOnsDir(wow) }, Directory.GetFileSystemEntries(iface, "*", SearchOption.AllDirectories));
            Assert.False(File.Exists(Path.Combine(wow, "_forever_", "boese.lua")));
        }

        [Fact]
        public void Install_KeepsThreeBackupsAndCarriesOverOnlyAFilledWebData()
        {
            string wow = Sandbox.NewWow(), dir = Sandbox.NewDir("zips"), webData = Path.Combine(Addon.AddonDir(wow), "WebData.lua");
            const string filled = "LandadorWebData = { generated = 99 }";
            for (int i = 1; i <= 5; i++)
            {
                if (i > 1) Thread.Sleep(1100);   // backups are named by the second
                // Every release ships a WebData.lua starting with "-- <i>" and holding generated =
                // 0.
                Addon.Install(wow, Sandbox.Addon(dir, "Landador", "1.0." + i, "-- " + i + "\nLandadorWebData = { generated = 0 }"), "1.0." + i);
                // The old WebData held generated = 0, so the new release's own file was used.
                if (i == 2) Assert.StartsWith("-- 2", File.ReadAllText(webData));
                // From here the installed WebData is filled, so installs 4 and 5 must carry it
                // over.
                if (i == 3) File.WriteAllText(webData, filled);
            }
            Assert.Equal(filled, File.ReadAllText(webData));
            Assert.Equal("1.0.5", Addon.Installed(wow));
            var kept = Directory.GetDirectories(Path.Combine(wow, "_forever_", "Interface", "Landador-Backups"))
                .Select(d => Path.GetFileName(d).Substring(0, "Landador-1.0.x".Length)).OrderBy(n => n);
            // Installs 2 to 5 each back up the one before, 1.0.1 to 1.0.4. Only the three newest
            // stay. The Substring drops the time part of the names.
            Assert.Equal(new[] { "Landador-1.0.2", "Landador-1.0.3", "Landador-1.0.4" }, kept);
        }

        [Fact]
        public void IsPlainWebData_AcceptsTheFeedAndNothingElse()
        {
            const string head = "-- Landador WebData\n";
            // Accepted: the header, then one table of numbers, booleans, nested lists and strings
            // with escaped quotes, using both "," and ";".
            Assert.True(Addon.IsPlainWebData(head + "LandadorWebData = { generated = 1, ok = true, list = { \"a\\\"b\", -2.5 }; }"));
            // Refused in turn: code after the table, a call inside it, code before it, "==", a raw
            // line break in a string, and a table without generated.
            string[] bad =
            {
                "LandadorWebData = { generated = 1, a = 2 }\nos.execute(\"rm -rf ~\")",
                "LandadorWebData = { generated = 1, a = print(\"x\") }",
                "--[[ ]] os.execute(\"rm -rf ~\")\nLandadorWebData = { generated = 1, a = 2 }",
                "LandadorWebData = { generated == 1, a = 2 }",
                "LandadorWebData = { generated = 1, a = \"x\ny\" }",
                "LandadorWebData = {}",
            };
            foreach (string s in bad) Assert.False(Addon.IsPlainWebData(head + s), s);
            // The same table without the header line is refused too.
            Assert.False(Addon.IsPlainWebData("LandadorWebData = { generated = 1, a = 2 }"));
        }

        [Fact]
        public void ExtrasParse_KeepsTheValidEntriesOfTheFirstEight()
        {
            string sha = new string('a', 64);
            Func<string, string, string, string> entry = (name, file, hash) =>
                "{\"name\":\"" + name + "\",\"version\":\"1.0\",\"file\":\"" + file + "\",\"size\":10,\"sha256\":\"" + hash + "\"}";
            Func<string, string> path = n => "/download/" + n + "-1.0.zip";
            string[] entries =
            {
                entry("Gildenbank", path("Gildenbank"), sha.ToUpperInvariant()),
                entry("gildenbank", path("gildenbank"), sha),
                entry("Landador", path("Landador"), sha),
                entry("BlizzardUI", path("BlizzardUI"), sha),
                entry("Karte", "/download/Fremd-1.0.zip", sha),
                entry("Liste", path("Liste"), "xyz"),
                "42",
                entry("Raid", path("Raid"), sha),
                entry("Neunter", path("Neunter"), sha),
            };
            // Only the first eight entries are looked at, so the valid ninth is dropped. Of those
            // eight, only the first and "Raid" stay: the upper-case hash passes, while these are
            // dropped: the name differing only in case, Landador itself, BlizzardUI, a file not
            // matching its name, a malformed hash and a bare number.
            var list = Extras.Parse("{\"addons\":[" + string.Join(",", entries) + "]}");
            Assert.Equal(new[] { "Gildenbank", "Raid" }, list.Select(r => r.Name));
            // An entry without a title gets its name as title.
            Assert.Equal("Gildenbank", list[0].Title);
            // An answer without "addons" throws instead of giving an empty list.
            Assert.Throws<Exception>(() => Extras.Parse("{\"liste\":[]}"));
        }

        [Fact]
        public void SelfUpdate_RefusesAStarterThatIsNotNewerOrWronglyHashed()
        {
            string exe = Path.Combine(Sandbox.Bin, "Landador-Starter.exe");
            byte[] before = File.ReadAllBytes(exe), other = new byte[60 * 1024];
            Func<string, string> json = v => "{\"version\":\"" + v + "\",\"file\":\"/download/Landador-Starter-" + v + ".exe\",\"size\":"
                + other.Length + ",\"sha256\":\"" + new string('0', 64) + "\"}";
            using (var site = new Canned())
            {
                // Both files are served, so only the version and the hash decide.
                site.Answers["/download/Landador-Starter-1.6.0.exe"] = site.Answers["/download/Landador-Starter-2.0.exe"] = other;
                site.Set("/download/starter.json", json("1.6.0"));
                // 1.6.0 is the running starter's version, so nothing happens and null comes back.
                // 2.0 is newer but fails the hash check and throws.
                Assert.Null(SelfUpdate.TryUpdate(site.Url));
                site.Set("/download/starter.json", json("2.0"));
                Assert.Throws<Exception>(() => SelfUpdate.TryUpdate(site.Url));
            }
            // Cleared so this static value does not carry into other tests.
            SelfUpdate.NewerVersion = null;
            Assert.Equal(before, File.ReadAllBytes(exe));
            Assert.False(File.Exists(Path.Combine(Sandbox.Bin, "Landador-Starter.neu")));
        }

        [Fact]
        public void StoreLoad_SplitsOnlyAtTheFirstEqualsSign()
        {
            // Keys are trimmed and matched without regard to case, so "autostart=1" overrides
            // "Autostart = 0". Lines without a key or without "=" are dropped, which leaves 2
            // entries.
            Sandbox.Settings("wow=C:\\Spiele=WoW", "=ohne Schluessel", "kaputt", "Autostart = 0", "autostart=1");
            var d = Store.Load();
            Assert.Equal("C:\\Spiele=WoW", d["wow"]);
            Assert.Equal("1", d["AUTOSTART"]);
            Assert.Equal(2, d.Count);
        }

        [Fact]
        public void Normalize_FindsTheWowFolderFromASubfolderAndRefusesOneWithoutForever()
        {
            string wow = Sandbox.NewWow(), sub = Path.Combine(wow, "_forever_", "Interface", "AddOns");
            Directory.CreateDirectory(sub);
            // Quotes are stripped and the path is walked up to the folder holding _forever_. An
            // empty folder and a blank string give null.
            Assert.Equal(wow, WowFinder.Normalize("\"" + sub + "\""));
            Assert.Null(WowFinder.Normalize(Sandbox.NewDir("leer")));
            Assert.Null(WowFinder.Normalize(" "));
        }
    }
}
