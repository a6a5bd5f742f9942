// Stand-in for the Landador website (landador.example), which cannot be had here. It serves one
// folder on 127.0.0.1 and computes every answer from the files in it:
//   GET /api/public            the newest Landador-<version>.zip
//   GET /download/addons.json  the newest <Name>-<version>.zip of every other add-on name
//   GET /download/starter.json the newest Landador-Starter-<version>.exe (404 when there is none)
//   GET /download/<file>       that file's bytes
//   GET /api/addon-feed.lua    the folder's addon-feed.lua
// Anything else is 404. Start: mono LandadorWebsite.exe <folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Landador.Stubs
{
    internal static class Website
    {
        private static string dir;

        private static void Main(string[] args)
        {
            dir = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Website-Stand-in: " + dir + " auf http://127.0.0.1:" + args[1] + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Answer(ctx); }
                catch (Exception e) { Console.WriteLine(e); ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            Console.WriteLine(ctx.Request.HttpMethod + " " + path);
            byte[] body = null;
            if (ctx.Request.HttpMethod != "GET") { }
            else if (path == "/api/public")
            {
                string zip = Newest("Landador", ".zip").FirstOrDefault();
                if (zip != null) body = Json(new Dictionary<string, object> { { "addon", Describe(zip, false) } });
            }
            else if (path == "/download/addons.json")
            {
                var names = Files(@"^([A-Za-z][A-Za-z0-9_]*)-\d+(\.\d+)*\.zip$").Select(f => Split(f).Key)
                    .Where(n => n != "Landador").Distinct().OrderBy(n => n, StringComparer.Ordinal);
                var list = names.Select(n => Describe(Newest(n, ".zip").First(), true)).ToArray();
                body = Json(new Dictionary<string, object> { { "addons", list } });
            }
            else if (path == "/download/starter.json")
            {
                string exe = Newest("Landador-Starter", ".exe").FirstOrDefault();
                if (exe != null) body = Json(Describe(exe, false));
            }
            else if (path == "/api/addon-feed.lua") body = Read("addon-feed.lua");
            else if (path.StartsWith("/download/")) body = Read(path.Substring("/download/".Length));

            if (body == null) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        // A file of the folder itself, never one outside it.
        private static byte[] Read(string name)
        {
            if (name == "" || name != Path.GetFileName(name)) return null;
            string f = Path.Combine(dir, name);
            return File.Exists(f) ? File.ReadAllBytes(f) : null;
        }

        private static byte[] Json(object o)
        {
            return new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(o));
        }

        private static IEnumerable<string> Files(string pattern)
        {
            return Directory.GetFiles(dir).Select(Path.GetFileName).Where(f => Regex.IsMatch(f, pattern));
        }

        // "Gildenbank-1.2.0.zip" -> ("Gildenbank", "1.2.0")
        private static KeyValuePair<string, string> Split(string file)
        {
            var m = Regex.Match(Path.GetFileNameWithoutExtension(file), @"^(.+)-(\d+(\.\d+)*)$");
            return new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value);
        }

        // The files "<name>-<version><ext>", newest version first.
        private static IEnumerable<string> Newest(string name, string ext)
        {
            return Files("^" + Regex.Escape(name) + @"-\d+(\.\d+)*" + Regex.Escape(ext) + "$")
                .OrderByDescending(f => Split(f).Value.Split('.').Select(int.Parse).ToArray(), new VersionOrder());
        }

        private static Dictionary<string, object> Describe(string file, bool withToc)
        {
            var v = Split(file);
            var d = new Dictionary<string, object>();
            if (withToc)
            {
                string toc = Toc(file, v.Key);
                d["name"] = v.Key;
                d["title"] = TocField(toc, "Title");
                d["text"] = TocField(toc, "Notes");
            }
            d["version"] = v.Value;
            d["file"] = "/download/" + file;
            d["size"] = new FileInfo(Path.Combine(dir, file)).Length;
            d["sha256"] = Sha256(file);
            return d;
        }

        // <name>/<name>.toc in the zip; "" where it has none.
        private static string Toc(string zip, string name)
        {
            using (ZipArchive a = ZipFile.OpenRead(Path.Combine(dir, zip)))
            {
                ZipArchiveEntry toc = a.GetEntry(name + "/" + name + ".toc");
                if (toc == null) return "";
                using (var r = new StreamReader(toc.Open(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        // "## Title: …" or "## Notes: …" from a .toc; "" where it has none.
        private static string TocField(string toc, string field)
        {
            var m = Regex.Match(toc, @"^[ \t]*##[ \t]*" + field + @"[ \t]*:[ \t]*(.*?)[ \t]*\r?$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(Path.Combine(dir, file)))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private class VersionOrder : IComparer<int[]>
        {
            public int Compare(int[] a, int[] b)
            {
                for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                {
                    int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                    if (x != y) return x.CompareTo(y);
                }
                return 0;
            }
        }
    }
}
