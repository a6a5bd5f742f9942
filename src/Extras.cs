/*
 * Loads the list of further addons from the server and turns it into at most eight checked Release
 * entries. Fetch reads addons.json with a 64 KiB cap and passes the text to Parse. Parse reads
 * each entry, cleans title and text with Clean, and keeps only entries that pass Valid. A
 * malformed list throws, while a bad single entry is logged and skipped, and the first entry of a
 * given name wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Landador
{
    // Weitere Addons: die Liste kommt von der eigenen Seite, jeder Eintrag wird
    // geprüft, Titel und Text werden bereinigt.

    internal static class Extras
    {
        private const int MaxCount = 8;
        private const int MaxJson = 64 * 1024;

        public static List<Release> Fetch(string server)
        {
            var req = Addon.Request(server + "/download/addons.json");
            string json;
            using (HttpWebResponse resp = (HttpWebResponse) req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16 * 1024];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    // The check runs before writing, so reading stops as soon as the next chunk
                    // would pass 64 KiB. A body of exactly 65536 bytes still passes.
                    if (ms.Length + n > MaxJson)
                        throw new Exception("Die Liste der weiteren Addons ist unerwartet groß.");
                    ms.Write(buf, 0, n);
                }
                json = new UTF8Encoding(false).GetString(ms.ToArray());
            }
            return Parse(json);
        }

        // Alles, was vom Server kommt, gilt als unzuverlässig: falsches Format,
        // fremder Dateiname oder eine Prüfsumme, die nicht hex ist, reichen zum Verwerfen.
        internal static List<Release> Parse(string json)
        {
            var list = new List<Release>();
            var root = new JavaScriptSerializer().DeserializeObject(json ?? "") as Dictionary<string, object>;
            var items = root != null && root.ContainsKey("addons") ? root["addons"] as object[] : null;
            if (items == null)
                throw new Exception("Die Liste der weiteren Addons sieht nicht aus wie erwartet.");
            // Take runs before validation, so skipped or duplicate entries still use up one of the
            // eight places.
            foreach (var raw in items.Take(MaxCount))
            {
                var d = raw as Dictionary<string, object>;
                if (d == null) continue;
                Func<string, string> g = k => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
                long size = 0;
                // A size that cannot be converted stays 0, which Valid rejects, so only this entry
                // is dropped.
                try { size = d.ContainsKey("size") ? Convert.ToInt64(d["size"]) : 0; } catch (Exception) { }
                var rel = new Release
                {
                    Name = g("name"), Title = Clean(g("title"), 30), Text = Clean(g("text"), 60),
                    Version = g("version"), File = g("file"), Size = size, Sha256 = g("sha256").ToLowerInvariant()
                };
                if (!Valid(rel)) { Store.Log("Weitere Addons: Eintrag übersprungen (" + Clean(rel.Name, 40) + ")"); continue; }
                if (list.Any(x => x.Name.Equals(rel.Name, StringComparison.OrdinalIgnoreCase))) continue;
                if (rel.Title == "") rel.Title = rel.Name;
                list.Add(rel);
            }
            return list;
        }

        internal static bool Valid(Release r)
        {
            // Name must be a letter followed by 1 to 40 letters, digits or underscores, and
            // version two to four numeric parts. File must match both exactly: name Foo with
            // version 1.2 needs /download/Foo-1.2.zip. A null name fails the first test, so the
            // Equals calls never see null.
            return Regex.IsMatch(r.Name ?? "", @"^[A-Za-z][A-Za-z0-9_]{1,40}$")
                && !r.Name.Equals("Landador", StringComparison.OrdinalIgnoreCase)
                && !r.Name.StartsWith("Blizzard", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(r.Version ?? "", @"^\d+(\.\d+){1,3}$")
                && r.File == "/download/" + r.Name + "-" + r.Version + ".zip"
                && Regex.IsMatch(r.Sha256 ?? "", "^[0-9a-f]{64}$")
                && r.Size > 0 && r.Size <= Addon.MaxZip;
        }

        private static string Clean(string t, int max)
        {
            // Control characters are removed before trimming, so a space, A, tab, B, space and
            // newline become AB.
            t = new string((t ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }
    }
}
