/*
 * Replaces the running launcher executable with a newer build described by starter.json. TryUpdate
 * checks the manifest and downloads the file to Landador-Starter.neu beside the executable. It
 * compares the file's length and SHA-256 with the manifest, renames the running file to .alt and
 * moves the new one into its place. CleanupOld deletes that .alt copy on a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Landador
{
    // Der Starter hält sich selbst aktuell (ab 1.6). Er kommt immer von derselben
    // Seite und wird gegen die eigene Prüfsumme geprüft – ausgetauscht wird die
    // Programmdatei, nicht die WoW-Seite.
    internal static class SelfUpdate
    {
        public static string NewerVersion;

        // Die alte Fassung vom letzten Austausch abräumen.
        public static void CleanupOld()
        {
            try
            {
                string alt = System.Reflection.Assembly.GetExecutingAssembly().Location + ".alt";
                if (File.Exists(alt)) { File.Delete(alt); }
            }
            catch (Exception) { }
        }

        public static string TryUpdate(string server)
        {
            string json;
            using (HttpWebResponse resp = (HttpWebResponse)Addon.Request(server + "/download/starter.json").GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                json = sr.ReadToEnd();
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return null;
            string ver = root.ContainsKey("version") ? Convert.ToString(root["version"]) : "";
            string file = root.ContainsKey("file") ? Convert.ToString(root["file"]) : "";
            string sha = root.ContainsKey("sha256") ? Convert.ToString(root["sha256"]).ToLowerInvariant() : "";
            long size = root.ContainsKey("size") ? Convert.ToInt64(root["size"]) : 0;
            // Missing manifest values become empty or 0 and fail here. The size must lie between
            // 50 KiB and 20 MiB, and the file must be an .exe directly under /download/.
            if (!Regex.IsMatch(ver, @"^\d+(\.\d+){1,3}$")
                || !Regex.IsMatch(file, @"^/download/[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.exe$")
                || !Regex.IsMatch(sha, "^[0-9a-f]{64}$")
                || size < 50 * 1024 || size > 20L * 1024 * 1024)
                return null;
            // Only a version above this build's own goes on. NewerVersion stays set if the
            // download or the swap below throws.
            if (Addon.Compare(ver, Store.Version) <= 0) return null;
            NewerVersion = ver;
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            string neu = Path.Combine(dir, "Landador-Starter.neu");
            // An UnauthorizedAccessException inside this block ends with null while NewerVersion
            // stays set; any other failure propagates to the caller.
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)Addon.Request(server + file).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = File.Create(neu))
                {
                    byte[] buf = new byte[64 * 1024];
                    long total = 0;
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        // Counting before writing stops a too-long stream at once, and the
                        // equality check after the loop catches a short one: with size 100000,
                        // 99999 bytes fail as incomplete.
                        if (total > size)
                            throw new Exception("Starter-Download zu groß.");
                        fs.Write(buf, 0, n);
                    }
                    if (total != size)
                        throw new Exception("Starter-Download unvollständig.");
                }
                // The hash is taken from the file on disk after the writing stream has closed, as
                // lowercase hex without dashes to match the manifest value.
                string hash;
                using (SHA256 hasher = SHA256.Create())
                using (FileStream fs = File.OpenRead(neu))
                    hash = BitConverter.ToString(hasher.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                if (hash != sha)
                    throw new Exception("Starter-Download: Prüfsumme passt nicht.");
                string alt = exe + ".alt";
                if (File.Exists(alt)) File.Delete(alt);
                // The running file is renamed, not deleted. If moving the new file in fails, the
                // old one is moved back so the executable path keeps the old build.
                File.Move(exe, alt);
                try { File.Move(neu, exe); }
                catch (Exception) { File.Move(alt, exe); throw; }
                Store.Log("Starter " + Store.Version + " -> " + ver);
                NewerVersion = null;
                return exe;
            }
            catch (UnauthorizedAccessException) { return null; }
            finally
            {
                // Runs on every outcome; after a successful swap the temporary file has already
                // been moved away.
                try { if (File.Exists(neu)) File.Delete(neu); } catch (Exception) { }
            }
        }
    }
}
