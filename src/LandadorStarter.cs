/*
 * Finds a local game installation, reads the current addon release from a website, downloads and
 * checks its ZIP, and installs it into the game's AddOns folder while keeping backups of earlier
 * copies. Store keeps key=value settings and a size-capped log under the user's application data
 * folder. WowFinder tries a saved path, then registry entries, then common drive folders, and
 * accepts the first whose ancestor chain holds the flavor folder. Addon.Fetch validates the
 * release; Download writes a temporary ZIP, which Install unpacks into a staging folder, checks
 * against the expected version and swaps into place. RefreshWebData separately replaces only the
 * data file, after a strict syntax check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Landador {
  // Konfiguration ---------------------------------------------------------
  static class Store {
    /// <summary>
    /// Sent in the User-Agent header of every request built by Addon.Request.
    /// </summary>
    public const string Version = "1.6.0";
    public static readonly string Dir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "Landador");
    static readonly string IniPath = Path.Combine(Dir, "starter.ini");
    static readonly string LogPath = Path.Combine(Dir, "starter.log");

    /// <summary>
    /// Text before the first '=' becomes the trimmed key and the rest becomes the trimmed value, so
    /// "a = b=c" gives key "a" and value "b=c". Lines without '=', or starting with it, are
    /// skipped. A later duplicate overwrites an earlier one, and keys match case-insensitively. A
    /// read error yields an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> Load() {
      var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      try {
        if (File.Exists(IniPath)) {
          foreach (var l in File.ReadAllLines(IniPath, Encoding.UTF8)) {
            int i = l.IndexOf('=');
            if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
          }
        }
      } catch (Exception) { }
      return d;
    }

    /// <summary>
    /// Rewrites the whole file as one key=value line per entry, in UTF-8 without a BOM. Errors are
    /// swallowed, so the caller gets no sign that nothing was saved.
    /// </summary>
    public static void Save(Dictionary<string, string> d) {
      try {
        Directory.CreateDirectory(Dir);
        File.WriteAllLines(IniPath, d.Select(kv => kv.Key + "=" + kv.Value).ToArray(),
          new UTF8Encoding(false));
      } catch (Exception) { }
    }

    public static void Log(string text) {
      try {
        Directory.CreateDirectory(Dir);
        // Past 256 KiB (262,144 bytes) the log is deleted before the next append, so it starts
        // over instead of rotating.
        if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 256 * 1024)
          File.Delete(LogPath);
        File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text
          + Environment.NewLine, new UTF8Encoding(false));
      } catch (Exception) { }
    }
  }

  // World of Warcraft suchen ----------------------------------------------
  static class WowFinder {
    public const string Flavor = "_forever_";

    // Prüft, ob ein Ordner eine WoW-Installation ist; gibt den Wurzelpfad zurück
    public static string Normalize(string path) {
      // Strips quotes and turns forward slashes into backslashes. It then walks upward through at
      // most six levels, the folder and five parents, looking for a Flavor child folder. Example:
      // "C:\Games\X\_forever_\Interface" fails at Interface and at _forever_, then succeeds at
      // "C:\Games\X".
      if (string.IsNullOrWhiteSpace(path)) return null;
      try {
        var d = new DirectoryInfo(path.Trim().Trim('"').Replace('/', '\\'));
        for (int i = 0; d != null && i < 6; i++, d = d.Parent)
          if (Directory.Exists(Path.Combine(d.FullName, Flavor)))
            return d.FullName.TrimEnd('\\');
      } catch (Exception) { }
      return null;
    }

    /// <summary>
    /// Yields lazily in priority order: the saved path, then install locations from the 32-bit and
    /// 64-bit registry views, then 40 fixed folders (five drives times eight subfolders). Find
    /// stops at the first hit, so the later candidates are never probed once one matches.
    /// </summary>
    static IEnumerable<string> Candidates(string saved) {
      if (!string.IsNullOrEmpty(saved)) yield return saved;
      foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
        string v;
        if ((v = RegValue(view, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\World of Warcraft", "InstallLocation")) != null) yield return v;
        if ((v = RegValue(view, @"SOFTWARE\Blizzard Entertainment\World of Warcraft", "InstallPath")) != null) yield return v;
      }
      // übliche Speicherorte auf den Laufwerken C bis G
      foreach (var drv in new[] { "C", "D", "E", "F", "G" })
        foreach (var sub in new[] { @"Program Files (x86)\World of Warcraft", @"Program Files\World of Warcraft",
          @"World of Warcraft", @"Games\World of Warcraft", @"Spiele\World of Warcraft",
          @"WoW\World of Warcraft", @"Battle.net\World of Warcraft", @"Blizzard\World of Warcraft" })
          yield return drv + ":\\" + sub;
    }

    public static string Find(string saved) {
      // Returns the first candidate that Normalize accepts, or null when none does.
      foreach (var c in Candidates(saved)) { var p = Normalize(c); if (p != null) return p; }
      return null;
    }

    /// <summary>
    /// Reads a string value under the local-machine hive in the given view. A missing key, a
    /// non-string or blank value, and an access error all give null.
    /// </summary>
    static string RegValue(RegistryView view, string key, string name) {
      try {
        using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var k = b.OpenSubKey(key)) {
          var v = k == null ? null : k.GetValue(name) as string;
          return string.IsNullOrWhiteSpace(v) ? null : v;
        }
      } catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns the launcher executable's path, checking the registry install location in both views
    /// before the Program Files folders. Returns null when no such file exists.
    /// </summary>
    public static string BattleNet() {
      foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
        var location = RegValue(view, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net", "InstallLocation");
        if (location != null) {
          var ex = Path.Combine(location, "Battle.net.exe");
          if (File.Exists(ex)) return ex;
        }
      }
      foreach (var d in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
        // An empty folder path is skipped, so it is never combined into a relative path.
        if (string.IsNullOrEmpty(d)) continue;
        var ex = Path.Combine(d, @"Battle.net\Battle.net.exe");
        if (File.Exists(ex)) return ex;
      }
      return null;
    }
  }

  // Website --------------------------------------------------------------
  class Release { public string Version, File; public long Size; public string Name, Title, Text, Sha256; }

  static class Addon {
    public const string Name = "Landador";
    /// <summary>
    /// 40 MiB, or 41,943,040 bytes, for the downloaded ZIP. Unpacked contents may reach 120 MiB,
    /// and the data feed may reach 256 KiB.
    /// </summary>
    internal const long MaxZip = 40L << 20;
    const long MaxUnpacked = 120L << 20;
    const int MaxFeed = 256 * 1024;
    public static string AddOnsDir(string wow) { return Path.Combine(wow, "_forever_", "Interface", "AddOns"); }
    public static string AddonDir(string wow) { return AddonDir(wow, Name); }
    public static string AddonDir(string wow, string name) { return Path.Combine(AddOnsDir(wow), name); }
    static string BackupDir(string wow) { return Path.Combine(wow, "_forever_", "Interface", "Landador-Backups"); }

    /// <summary>
    /// Returns the first "## Version:" value that starts with a digit; for example "## Version:
    /// 1.4.2-beta" gives "1.4.2-beta". Returns null if the file is missing or unreadable, or if no
    /// line matches.
    /// </summary>
    public static string TocVersion(string tocFile) {
      try {
        if (!File.Exists(tocFile)) return null;
        foreach (var l in File.ReadAllLines(tocFile)) {
          var m = Regex.Match(l, @"^\s*##\s*Version\s*:\s*([0-9][0-9A-Za-z.\-]*)");
          if (m.Success) return m.Groups[1].Value;
        }
      } catch (Exception) { }
      return null;
    }
    public static string Installed(string wow) { return Installed(wow, Name); }
    public static string Installed(string wow, string name) {
      return TocVersion(Path.Combine(AddonDir(wow, name), name + ".toc"));
    }

    /// <summary>
    /// Compares runs of digits as numbers and pads the shorter list with zeros. So "1.10" is
    /// greater than "1.9", "1.2" equals "1.2.0", and "1.2-beta" equals "1.2", because non-digit
    /// text is ignored. Null counts as no parts and so equals "0". The result is -1, 0 or 1.
    /// </summary>
    public static int Compare(string a, string b) {
      var pa = Parts(a); var pb = Parts(b);
      for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++) {
        int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
        if (x != y) return x.CompareTo(y);
      }
      return 0;
    }
    static int[] Parts(string v) {
      if (v == null) return new int[0];
      // A run of digits too long for int fails TryParse and counts as 0.
      return Regex.Matches(v, @"\d+").Cast<Match>().Select(m => { int n; int.TryParse(m.Value, out n); return n; }).ToArray();
    }

    internal static HttpWebRequest Request(string url) {
      var req = (HttpWebRequest)WebRequest.Create(url);
      req.UserAgent = "Landador-Starter/" + Store.Version;
      req.Timeout = 20000; req.ReadWriteTimeout = 30000;
      // Redirects are not followed, so each response comes from the URL that was built.
      req.AllowAutoRedirect = false;
      return req;
    }

    /// <summary>
    /// Expects a JSON object that holds an "addon" object. Missing fields become empty strings, and
    /// a missing size becomes 0. The hash is lowercased so that Download can compare it with
    /// lowercase hex.
    /// </summary>
    public static Release Fetch(string server) {
      string json;
      using (var res = (HttpWebResponse)Request(server + "/api/public").GetResponse())
      using (var re = res.GetResponseStream())
      using (var sr = new StreamReader(re, Encoding.UTF8)) json = sr.ReadToEnd();
      // Die Seite kann lange Beschreibungen enthalten – der Standard-Wert bricht dann ab
      var ser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
      var o = ser.DeserializeObject(json) as Dictionary<string, object>;
      var a = o != null && o.ContainsKey("addon") ? o["addon"] as Dictionary<string, object> : null;
      if (a == null) throw new Exception("Die Website liefert keine Addon-Angaben.");
      string S(string k) { return a.ContainsKey(k) ? Convert.ToString(a[k]) : ""; }
      var rel = new Release { Version = S("version"), File = S("file"), Size = a.ContainsKey("size") ? Convert.ToInt64(a["size"]) : 0L, Sha256 = S("sha256").ToLowerInvariant() };
      // Diese Werte landen in einem Dateinamen und einer Download-Adresse:
      // ein defektes Release darf höchstens „keins“ heißen, nie etwas Falsches
      if (!Regex.IsMatch(rel.Version ?? "", @"^\d+(\.\d+){1,3}$"))
        throw new Exception("Die Website nennt keine gültige Addon-Version.");
      if (!Regex.IsMatch(rel.File ?? "", @"^/download/[A-Za-z0-9][A-Za-z0-9._-]{0,120}\.zip$") || rel.File.Contains(".."))
        throw new Exception("Die Website nennt keine gültige Addon-Datei.");
      return rel;
    }

    /// <summary>
    /// Streams the ZIP to a uniquely named temporary file and returns its path; the caller owns
    /// that file afterwards. Progress is reported on the calling thread after each chunk, and only
    /// when a total is known. Example: with Size 1,000,000, 650,000 bytes give 65.
    /// </summary>
    public static string Download(string server, Release rel, Action<int> progress) {
      // Fetch never sets Name, so the prefix falls back to the addon name. Eight hex digits of a
      // new GUID keep parallel downloads apart.
      string tmp = Path.Combine(Path.GetTempPath(), (rel.Name ?? Name) + "-" + rel.Version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
      try {
      using (var res = (HttpWebResponse)Request(server + rel.File).GetResponse())
      using (var rs = res.GetResponseStream())
      using (var fs = File.Create(tmp)) {
        // The declared release size is preferred over Content-Length, which is -1 when the server
        // sends none.
        long total = rel.Size > 0 ? rel.Size : res.ContentLength, got = 0; var buf = new byte[65536]; int n;
        while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
          got += n; if (got > MaxZip) throw new Exception("Die Addon-Datei ist unerwartet groß.");
          fs.Write(buf, 0, n);
          if (total > 0) progress((int)Math.Min(100, got * 100 / total));
        }
        // When the release gives a size, anything other than an exact match fails, even if the
        // download stayed under MaxZip.
        if (rel.Size > 0 && got != rel.Size) throw new Exception("Download unvollständig (" + got + " von " + rel.Size + " Bytes).");
      }
      // Die Prüfsumme wird nur verglichen, wenn das Release eine nennt
      if (!string.IsNullOrEmpty(rel.Sha256)) {
        // The hash is taken only after the write stream has closed, so it covers the complete
        // file.
        string got;
        using (var sha = SHA256.Create())
        using (var fin = File.OpenRead(tmp)) got = BitConverter.ToString(sha.ComputeHash(fin)).Replace("-", "").ToLowerInvariant();
        if (got != rel.Sha256) throw new Exception("Prüfsumme der Addon-Datei passt nicht.");
      }
      } catch (Exception) {
        // Eine unvollständige Datei darf nach einem Fehlschlag nicht in %TEMP% liegenbleiben
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
        // A bare throw passes the original exception, with its stack trace, on to the caller.
        throw;
      }
      return tmp;
    }

    // Entpackt und liefert den Pfad des entpackten Addon-Ordners
    static string Unpack(string zip, string expectVersion, string stage, string addonName) {
      // Leftovers from an earlier run are removed first, so the stage holds only this archive.
      if (Directory.Exists(stage)) Directory.Delete(stage, true);
      Directory.CreateDirectory(stage);
      // The trailing separator makes the prefix check below reject a sibling such as
      // "Landador-Neu2" that only shares the stage name as a prefix.
      string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
      long unpacked = 0;
      using (var archive = ZipFile.OpenRead(zip)) {
        foreach (var entry in archive.Entries) {
          string name = entry.FullName.Replace('\\', '/');
          var parts = name.Split('/');
          // Each entry must lie under "<addonName>/" and contain no ".." segment and no drive
          // colon. Otherwise the whole unpack fails before anything more is written.
          if (!name.StartsWith(addonName + "/", StringComparison.Ordinal) ||
              parts.Any(p => p == ".." || p.Contains(":"))) throw new Exception("Unerwarteter Eintrag im Addon-ZIP: " + name);
          // Adds each entry's declared uncompressed length, so the limit applies before any
          // extraction of an oversized entry.
          unpacked += entry.Length;
          if (unpacked > MaxUnpacked) throw new Exception("Das Addon-ZIP ist entpackt unerwartet groß.");
          string target = Path.GetFullPath(Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar)));
          if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unerwarteter Pfad im Addon-ZIP: " + name);
          // Entries whose names end in '/' are directory entries and hold no data.
          if (name.EndsWith("/")) Directory.CreateDirectory(target);
          else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, true); }
        }
      }
      string d = Path.Combine(stage, addonName);
      string v = TocVersion(Path.Combine(d, addonName + ".toc"));
      if (v == null) throw new Exception("Im Addon-ZIP fehlt " + addonName + ".toc.");
      // The match is numeric, so a TOC reading "1.6" satisfies an expected "1.6.0".
      if (Addon.Compare(v, expectVersion) != 0) throw new Exception("Das ZIP enthält Version " + v + " statt " + expectVersion + ".");
      return d;
    }

    // Lädt nur WebData.lua neu; liefert true, wenn sich die Datei geändert hat.
    public static bool RefreshWebData(string server, string wow) {
      // Does nothing unless the addon is already installed.
      string dir = AddonDir(wow);
      if (!Directory.Exists(dir)) return false;
      string body;
      using (var res = (HttpWebResponse)Request(server + "/api/addon-feed.lua").GetResponse())
      using (var rs = res.GetResponseStream())
      using (var ms = new MemoryStream()) {
        var buf = new byte[16384]; int n;
        while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
          // The limit is checked before each write, so at most MaxFeed bytes are ever buffered.
          if (ms.Length + n > MaxFeed) throw new Exception("Termin-Datei unerwartet groß.");
          ms.Write(buf, 0, n);
        }
        // Strict decoding throws on invalid UTF-8 rather than substituting characters.
        body = new UTF8Encoding(false, true).GetString(ms.ToArray());
      }
      // Nur den erwarteten Feed annehmen, nicht irgendein Lua
      if (!IsPlainWebData(body)) throw new Exception("Termin-Datei sieht nicht aus wie erwartet.");
      string file = Path.Combine(dir, "WebData.lua");
      try {
        // If the existing file cannot be read, the code goes on to rewrite it.
        if (File.Exists(file) && File.ReadAllText(file, Encoding.UTF8) == body) return false;
      } catch (Exception) { }
      string tmp = file + ".neu";
      File.WriteAllText(tmp, body, new UTF8Encoding(false));
      // The new content goes to a ".neu" file first. File.Replace then swaps it in, so the game
      // never sees a half-written WebData.lua.
      if (File.Exists(file)) File.Replace(tmp, file, null);
      else File.Move(tmp, file);
      return true;
    }

    // Nur der von der Site erzeugte Feed: ein paar Zuweisungen an einer einzigen
    // globalen Tabelle, sonst nichts.
    internal static bool IsPlainWebData(string s) {
      // A small tokenizer that accepts only line comments, single-line double-quoted strings,
      // numbers, names, '=', braces nested at most eight deep, commas and semicolons. At top level
      // the only name allowed is LandadorWebData. Parentheses, operators and calls all fail.
      // Example: "LandadorWebData = { a = 1 }" counts two assignments and ends at depth 0, so it
      // passes.
      if (s == null || !s.StartsWith("-- Landador WebData", StringComparison.Ordinal)) return false;
      if (!s.Contains("LandadorWebData = {")) return false;
      int i = 0, depth = 0, names = 0; string last = null;
      while (i < s.Length) {
        char c = s[i];
        if (c == ' ' || c == '\t' || c == '\r' || c == '\n') { i++; continue; }
        // After a name, only '=' may follow, unless the name is true, false or nil, which must
        // then be followed by ',' or '}'.
        if (last != null && c != '=') {      // nach einem Namen muss ein Wert kommen
          if (last != "true" && last != "false" && last != "nil") return false;
          if (c != ',' && c != '}') return false;
          last = null;
        }
        if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') {
          // "--[" is rejected so a long comment cannot span lines and hide content from this scan.
          if (i + 2 < s.Length && s[i + 2] == '[') return false;      // kein langer Kommentar
          int nl = s.IndexOf('\n', i); i = nl < 0 ? s.Length : nl + 1;
        } else if (c == '"') {               // Zeichenkette
          i++; bool closed = false;
          while (i < s.Length) {
            char x = s[i];
            // An escape may not hide a line break, so every string stays on one line.
            if (x == '\\') { if (i + 1 >= s.Length || s[i + 1] == '\n' || s[i + 1] == '\r') return false; i += 2; continue; }
            if (x == '\n' || x == '\r') return false;
            if (x == '"') { closed = true; i++; break; }
            i++;
          }
          if (!closed) return false;
        } else if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1]))) {
          i++; while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        } else if (c == '_' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) {
          int st = i;
          while (i < s.Length && (s[i] == '_' || char.IsLetterOrDigit(s[i]))) i++;
          last = s.Substring(st, i - st);
          // The depth-0 check also rejects any second top-level name, such as a call after the
          // table.
          if (depth == 0 && last != "LandadorWebData") return false;
        } else if (c == '=') {
          if (last == null || last == "true" || last == "false" || last == "nil") return false;
          // Rejects "==", which is a comparison and not an assignment.
          if (i + 1 < s.Length && s[i + 1] == '=') return false;   // == ist ein Vergleich
          last = null; names++; i++;
        } else if (c == '{') { depth++; if (depth > 8) return false; i++; }
        else if (c == '}') { depth--; if (depth < 0) return false; i++; }
        else if (c == ',' || c == ';') { i++; }
        else return false;
      }
      // The scan must end outside every table with no name left waiting for a value, and more than
      // one assignment is needed, so a lone "LandadorWebData = {}" is rejected because it counts
      // only one.
      return depth == 0 && last == null && names > 1;
    }

    public static void Install(string wow, string zip, string version) { Install(wow, zip, version, Name); }

    /// <summary>
    /// Unpacks into the staging folder, which is removed on failure. For the main addon, the
    /// current WebData.lua is carried into the new copy unless it matches "generated = 0". The old
    /// folder then moves to a timestamped backup, and the new one moves into place.
    /// </summary>
    public static void Install(string wow, string zip, string version, string name) {
      string interfaceDir = Path.Combine(wow, "_forever_", "Interface");
      string addOns = AddOnsDir(wow);
      string dest = AddonDir(wow, name);
      Directory.CreateDirectory(addOns);
      string stage = Path.Combine(interfaceDir, "Landador-Neu");
      string src;
      try {
        src = Unpack(zip, version, stage, name);
      } catch (Exception) {
        // Halb entpackte Dateien nicht liegenlassen
        try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (Exception) { }
        throw;
      }

      string backup = null;
      if (Directory.Exists(dest)) {          // vorhandene Installation sichern
        try {
          // Only the main addon carries a WebData.lua to preserve.
          if (name == Name) {
            string wd = Path.Combine(dest, "WebData.lua");
            if (File.Exists(wd) && !Regex.IsMatch(File.ReadAllText(wd), @"generated\s*=\s*0\b"))
              File.Copy(wd, Path.Combine(src, "WebData.lua"), true);
          }
        } catch (Exception) { }
        string old = Installed(wow, name) ?? "alt";
        Directory.CreateDirectory(BackupDir(wow));
        // Named "<name>-<version>-yyyyMMdd-HHmmss", keeping only letters, digits, dots and dashes
        // of the version. "alt" is used when no TOC version is found.
        backup = Path.Combine(BackupDir(wow), name + "-" + Regex.Replace(old, @"[^0-9A-Za-z.\-]", "") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.Move(dest, backup);
      }
      try {
        Directory.Move(src, dest);
      } catch (Exception) {
        // The backup is restored only if the failed move left no folder at the destination.
        if (backup != null && !Directory.Exists(dest)) {
          try { Directory.Move(backup, dest); } catch (Exception) { }
        }
        throw;
      } finally {
        // Runs on success too, removing the now-empty staging folder.
        try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (Exception) { }
      }
      try {
        // Keeps the three newest backups for this name by creation time and deletes the rest.
        // Errors are ignored, because the install has already succeeded.
        var old = new DirectoryInfo(BackupDir(wow)).GetDirectories(name + "-*").OrderByDescending(d => d.CreationTimeUtc).Skip(3).ToList();
        foreach (var d in old) d.Delete(true);
      } catch (Exception) { }
    }
  }

}
