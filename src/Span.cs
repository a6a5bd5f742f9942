/*
 * Stretches the game window without a frame across the primary screen and the nearest secondary
 * one, and brings it back. Second and Target compute the combined rectangle. Apply stores the
 * previous style and rectangle in cfg under zwei_schirme_vorher, which Undo reads to restore the
 * window. Keep decides on each call, by the client area's aspect ratio, whether to stretch or
 * return to the primary screen. NarrowConfig resets a wide size saved in Config.wtf before a
 * start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Landador
{
    // WoW über zwei Bildschirme strecken: das Fenster wird per Windows-Aufruf
    // ohne Rahmen über beide Schirme gelegt.
    // Schlägt etwas fehl, wird das nur protokolliert; der Start läuft normal weiter.
    internal static class Span
    {
        private const int GWL_STYLE = -16;
        private const int WS_CAPTION = 0x00C00000;
        private const int FRAME = 0x00CF0000; // Titelleiste + dicker Rand + Systemmenü + Min/Max
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private const uint SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// Counts how often Keep has stripped a returned frame from an already stretched window; it
        /// is capped at five and not reset in this class.
        /// </summary>
        private static int frameFixes;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int index, int value);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr h, out RECT r);

        // Der Schirm, der nicht der Hauptschirm ist, der mit dem nächsten Rand:
        public static Screen Second()
        {
            var main = Screen.PrimaryScreen.Bounds;
            // The score is the gap between top edges plus the horizontal gap to the nearer side
            // edge. With a 1920x1080 primary screen at 0,0, a screen starting at x 1920 and one
            // ending at x 0 both score 0. With no secondary screen the result is null.
            return Screen.AllScreens.Where(s => !s.Primary)
                .OrderBy(s => Math.Abs(s.Bounds.Top - main.Top) + Math.Min(Math.Abs(s.Bounds.Left - main.Right), Math.Abs(main.Left - s.Bounds.Right))).FirstOrDefault();
        }

        public static Rectangle Target()
        {
            var s = Second();
            // A 1920-wide primary screen at 0,0 and a 1920-wide screen to its right give
            // 0,0,3840x1080. With no second screen, Empty makes the callers do nothing.
            return s != null ? Rectangle.Union(Screen.PrimaryScreen.Bounds, s.Bounds) : Rectangle.Empty;
        }

        public static string GameSide()
        {
            var other = Second();
            // Gives rechts when the second screen lies left of the primary one and links
            // otherwise, including when there is no second screen.
            return other != null && other.Bounds.Left < Screen.PrimaryScreen.Bounds.Left ? "rechts" : "links";
        }

        public static Rectangle Current(IntPtr h)
        {
            RECT r;
            // This is the window rectangle including any frame, in screen coordinates; it is Empty
            // for a zero handle or a failed call.
            return h != IntPtr.Zero && GetWindowRect(h, out r) ? Rectangle.FromLTRB(r.L, r.T, r.R, r.B) : Rectangle.Empty;
        }

        // Ist WoW über beide Bildschirme gestreckt?
        public static bool IsSpanned(IntPtr h)
        {
            var t = Target();
            return !t.IsEmpty && h != IntPtr.Zero && Current(h) == t;
        }

        public static bool Apply(IntPtr h, Dictionary<string, string> cfg)
        {
            var t = Target();
            if (h == IntPtr.Zero || t.IsEmpty) return false;
            try
            {
                // Bisherige Lage und Stil merken, damit Undo sie wiederherstellen kann.
                var prev = Current(h);
                // Skipped when the window already covers Target, so a repeated call does not
                // overwrite the saved state with the stretched one. The entry has the form
                // style;x;y;width;height and is saved at once.
                if (!prev.IsEmpty && prev != t)
                {
                    cfg["zwei_schirme_vorher"] = GetWindowLong(h, GWL_STYLE) + ";" + prev.X + ";" + prev.Y + ";" + prev.Width + ";" + prev.Height;
                    Store.Save(cfg);
                }
                Native.ShowWindow(h, 9);
                // The style is changed first, and SWP_FRAMECHANGED then makes Windows apply it
                // during the resize. Restoring with command 9 beforehand lets a minimised or
                // maximised window be moved.
                SetWindowLong(h, GWL_STYLE, GetWindowLong(h, GWL_STYLE) & ~FRAME);
                SetWindowPos(h, IntPtr.Zero, t.X, t.Y, t.Width, t.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_NOOWNERZORDER);
                Store.Log("WoW über beide Bildschirme: " + t);
                return true;
            }
            catch (Exception e) { Store.Log("Zwei Bildschirme: " + e.Message); return false; }
        }

        /// <summary>
        /// Performs the same steps as Apply without saving the previous state or logging, so these
        /// moves leave the stored entry untouched.
        /// </summary>
        private static void Place(IntPtr h, Rectangle r)
        {
            Native.ShowWindow(h, 9);
            SetWindowLong(h, GWL_STYLE, GetWindowLong(h, GWL_STYLE) & ~FRAME);
            SetWindowPos(h, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_NOOWNERZORDER);
        }

        // Vor jedem Start: WTF/Config.wtf merkt die Fenstergröße, die beim letzten
        // Lauf gewählt wurde; war sie über beide Schirme breit, kommt sie auf die
        // Größe des Hauptbildschirms zurück.
        public static void NarrowConfig(string wow)
        {
            if (wow == null) return;
            try
            {
                // Nothing is changed while any Wow process is running.
                if (Process.GetProcessesByName("Wow").Length > 0) return;
                string cfg = Path.Combine(wow, "_forever_", "WTF", "Config.wtf");
                if (!File.Exists(cfg)) return;
                string[] lines = File.ReadAllLines(cfg, Encoding.UTF8);
                var prim = Screen.PrimaryScreen.Bounds;
                string norm = prim.Width + "x" + prim.Height;
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var m = Regex.Match(lines[i], @"^SET\s+gxWindowedResolution\s+""(\d+)x(\d+)""\s*$", RegexOptions.IgnoreCase);
                    int w, h;
                    // A width of at least 2.9 times the height counts as wide. For 5760x1080 the
                    // limit is 3132, so it is replaced by the primary size, for example 1920x1080,
                    // while 2560x1080 stays. Only lines of exactly this form are touched.
                    if (m.Success && int.TryParse(m.Groups[1].Value, out w) && int.TryParse(m.Groups[2].Value, out h) && h > 0 && w >= h * 2.9)
                    {
                        lines[i] = "SET gxWindowedResolution \"" + norm + "\""; changed = true;
                    }
                }
                if (!changed) return;
                string bak = cfg + ".landador-sicherung";
                // The backup is written only once, so it keeps the first file this code changed,
                // not a later one.
                if (!File.Exists(bak)) File.Copy(cfg, bak);
                File.WriteAllLines(cfg, lines, new UTF8Encoding(false));
                Store.Log("Config.wtf: Fenstergröße für den nächsten Start wieder " + norm);
            }
            catch (Exception e) { Store.Log("Config.wtf: " + e.Message); }
        }

        public static double WowAgeSeconds()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("Wow"))
                    return (DateTime.Now - p.StartTime).TotalSeconds;
            }
            catch (Exception) { }
            // Returned when no such process exists or its start time cannot be read; only the
            // first process found is measured.
            return double.MaxValue;
        }

        // Wächter: ist das Spielbild breit, wird WoW über beide Schirme gestreckt (ein
        // frisch gestartetes erst auf den Hauptbildschirm); bei der Anmeldung und am
        // Ladebildschirm kommt es randlos auf den Hauptbildschirm zurück.
        public static void Keep(IntPtr h, Dictionary<string, string> cfg, bool fresh)
        {
            var t = Target();
            // A missing second screen, a zero handle, a minimised window or an empty client area
            // leaves the window alone.
            if (t.IsEmpty || h == IntPtr.Zero || Native.IsIconic(h)) return;
            RECT cr;
            if (!GetClientRect(h, out cr)) return;
            int cw = cr.R - cr.L, ch = cr.B - cr.T;
            if (cw <= 0 || ch <= 0) return;
            var mainBounds = Screen.PrimaryScreen.Bounds;
            var cur = Current(h);
            try
            {
                // The client area excludes the frame, so the ratio reflects the drawn picture,
                // using the same 2.9 threshold as NarrowConfig.
                bool wide = cw >= ch * 2.9;
                bool framed = (GetWindowLong(h, GWL_STYLE) & FRAME) != 0;
                if (wide && fresh)
                {
                    // einheitlich auf dem Hauptbildschirm starten und dort erst vorbereiten
                    if (cur != mainBounds) { Place(h, mainBounds); Store.Log("WoW startete breit – erst einmal auf den Hauptbildschirm"); }
                }
                else if (wide)
                {
                    // Apply records the previous state when it moves the window. A stretched
                    // window whose frame came back is stripped again, at most five times in the
                    // process lifetime.
                    if (cur != t) Apply(h, cfg);
                    else if (framed && frameFixes < 5) { frameFixes++; Place(h, t); }
                }
                else if (cur != mainBounds)
                {
                    // A narrow window away from the primary bounds is moved only if it is still
                    // stretched or has a full caption. The == test needs both caption bits,
                    // because WS_CAPTION spans two style bits.
                    if (cur == t || (GetWindowLong(h, GWL_STYLE) & WS_CAPTION) == WS_CAPTION)
                    {
                        Place(h, mainBounds); Store.Log("WoW rahmenlos auf den Hauptbildschirm (Anmeldung/Ladebildschirm)");
                    }
                }
            }
            catch (Exception e) { Store.Log("Zwei Bildschirme (Wächter): " + e.Message); }
        }

        // WoW wieder auf genau einem Bildschirm
        public static void Undo(IntPtr h, Dictionary<string, string> cfg)
        {
            if (h == IntPtr.Zero) return;
            try
            {
                string prev;
                int[] box = null;
                if (cfg.TryGetValue("zwei_schirme_vorher", out prev))
                {
                    int tmp;
                    string[] nr = prev.Split(new char[] { ';' });
                    if (nr.Length == 5 && nr.All(p => int.TryParse(p, out tmp))) box = nr.Select(int.Parse).ToArray();
                }
                // The stored entry needs exactly five integers and a width and height of at least
                // 200. Otherwise the window takes the primary screen's bounds, and its current
                // style is left as it is.
                if (box != null && box[3] >= 200 && box[4] >= 200)
                {
                    SetWindowLong(h, GWL_STYLE, box[0]);
                    SetWindowPos(h, IntPtr.Zero, box[1], box[2], box[3], box[4], SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_NOOWNERZORDER);
                }
                else
                {
                    var r = Screen.PrimaryScreen.Bounds;
                    SetWindowPos(h, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
                }
                Store.Log("WoW zurück auf einen Bildschirm");
            }
            catch (Exception e) { Store.Log("Zwei Bildschirme zurück: " + e.Message); }
        }

        /// <summary>
        /// The field order left, top, right, bottom matches the Win32 RECT layout that the user32
        /// calls fill.
        /// </summary>
        private struct RECT { public int L, T, R, B; }
    }
}
