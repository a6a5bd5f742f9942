/*
 * Finds the game folder, keeps the guild addon and the server's optional extra addons up to date,
 * and starts the game from a fixed-size window. The constructor lays out the controls. When the
 * form is shown it calls Check, which does all network and file work on a background thread and
 * sends every control change back through Ui. That thread may self-update once per run, then
 * installs or updates the main addon, refreshes server data, and passes the extra-addon list to
 * UpdateExtras, which rebuilds the rows on the UI thread. The busy, ready and launched flags
 * decide which buttons are enabled. After a launch, WaitForWow or CloseSoon closes the window,
 * while the one-second watch timer and the tray icon keep the process alive for the two-screen
 * feature.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Landador
{
    class MainForm : Form
    {
        /// <summary>
        /// Palette shared by all controls and status lines: Ember marks failures, Green success,
        /// and Gold progress or hints.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(11, 8, 6);
        static readonly Color Panel2 = Color.FromArgb(24, 17, 13);
        static readonly Color Gold = Color.FromArgb(212, 162, 76);
        static readonly Color Blood = Color.FromArgb(158, 27, 27);
        static readonly Color Text1 = Color.FromArgb(232, 220, 200);
        static readonly Color Grey = Color.FromArgb(150, 136, 120);
        static readonly Color Green = Color.FromArgb(120, 200, 110);
        static readonly Color Ember = Color.FromArgb(255, 128, 64);

        /// <summary>
        /// auto makes a successful first check continue to Play or ReadyToPlay without a click.
        /// noStart turns Play into a test that never launches. wowFromArg marks a folder given on
        /// the command line, which is then never written to the stored config.
        /// </summary>
        readonly bool auto, noStart, wowFromArg;
        /// <summary>
        /// Checked together with selfChecked in Check, so the self-update runs at most once for
        /// this form.
        /// </summary>
        public bool SelfUpdateOn = true;
        private bool selfChecked;
        readonly string server;
        readonly Dictionary<string, string> cfg;
        /// <summary>
        /// Game folder, or null when none was found; null disables Play, Update and the extra
        /// checkboxes and makes Check show the folder hint.
        /// </summary>
        string wow;
        /// <summary>
        /// busy is true while Check's worker runs and blocks new Check and Play calls; ready
        /// becomes true only after a check without errors; launched blocks a second launch.
        /// </summary>
        bool busy, ready, launched;
        System.Windows.Forms.Timer closeTimer, watch;
        NotifyIcon tray;
        /// <summary>
        /// reallyExit lets OnFormClosing really close instead of hiding to the tray; sawWow records
        /// that the watch timer has found the game window at least once.
        /// </summary>
        bool reallyExit, sawWow;
        /// <summary>
        /// lostAt stays MinValue while the game window is present and is set on the first tick it
        /// goes missing, so the 20-second grace in WatchTick counts from that moment.
        /// </summary>
        DateTime watchStart, lostAt = DateTime.MinValue;

        // Zwei-Bildschirme-Feature zeitweilig ausgeblendet. Auf true setzen, wenn es wieder aktiv ist.
        static readonly bool SpanFeature = false;

        /// <summary>
        /// lblVer is created in the constructor because its text includes Store.Version.
        /// </summary>
        readonly Label lblWow = new Label(), lblAddon = new Label(), lblStatus = new Label(), lblVer;
        readonly ProgressBar bar = new ProgressBar();
        readonly Button btnPlay = new Button(), btnFolder = new Button(), btnUpdate = new Button(), btnSpan = new Button();
        readonly CheckBox chkLink = new CheckBox(), chkAutoStart = new CheckBox();
        readonly LinkLabel lnkWeb = new LinkLabel();
        readonly Label lblExtras = new Label();
        /// <summary>
        /// One row per release from the last successful list fetch; ShowExtras replaces the whole
        /// list each time.
        /// </summary>
        readonly List<ExtraRow> extraRows = new List<ExtraRow>();
        /// <summary>
        /// Number of extra rows LayoutBottom reserves space for, starting at 2 before any list
        /// arrives; ShowExtras sets it to the real count and a failed first fetch sets it to 0.
        /// </summary>
        int extrasExpected = 2;
        /// <summary>
        /// True while ShowExtras assigns Checked in code, so ExtraToggled neither saves a choice
        /// nor starts a Check for those changes.
        /// </summary>
        bool buildingExtras;
        class ExtraRow { public Release Rel; public CheckBox Box; public Label State; }

        /// <summary>
        /// Set by the caller after construction, which is why Shown checks it. When set, the window
        /// captures itself after 4 s and closes, and StartWatch and the tray path are skipped.
        /// </summary>
        public string SnapshotPath; // harmlose Prüfung: erzeugt Screenshot und schließt sich wieder

        public MainForm(bool auto, bool noStart, string server, string wowArg)
        {
            this.auto = auto;
            this.noStart = noStart;
            this.server = server;
            this.wowFromArg = wowArg != null;
            // cfg is loaded once and then changed in place; each change is written back right away
            // with Store.Save.
            this.cfg = Store.Load();

            // Folder lookup order: a command-line argument is normalized directly; otherwise
            // WowFinder.Find gets the stored "wow" value as a hint, which may be null.
            string hint = wowArg ?? (cfg.ContainsKey("wow") ? cfg["wow"] : null);
            wow = wowArg != null ? WowFinder.Normalize(wowArg) : WowFinder.Find(hint);

            Text = "Landador - Starter für WoW Forever";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 436);
            BackColor = Bg; ForeColor = Text1;
            Font = new Font("Segoe UI", 10f);
            // Takes the icon from the running executable; on any failure the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            // --- Kopf: Logo links, Wortmarke rechts, Goldlinie ---
            Controls.Add(new PictureBox {
                Image = Res("logo.png"), SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(22, 18, 130, 120), BackColor = Color.Transparent
            });
            // Res returns null for a missing resource, and the PictureBox then shows nothing.
            Controls.Add(new PictureBox {
                Image = Res("wordmark.png"), SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(168, 20, 260, 86), BackColor = Color.Transparent
            });
            Controls.Add(new Label {
                Text = "Addon installieren, aktuell halten und WoW Forever starten",
                ForeColor = Grey, AutoSize = false, Bounds = new Rectangle(172, 108, 410, 22)
            });
            Controls.Add(new Panel { BackColor = Gold, Bounds = new Rectangle(22, 148, 556, 1) });

            // --- Status ---
            lblWow.SetBounds(22, 162, 556, 22);   lblWow.ForeColor = Text1;   lblWow.AutoEllipsis = true;
            lblAddon.SetBounds(22, 188, 556, 22); lblAddon.ForeColor = Text1; lblAddon.AutoEllipsis = true;
            lblStatus.SetBounds(22, 216, 556, 40); lblStatus.ForeColor = Gold;
            bar.SetBounds(22, 260, 556, 10); bar.Style = ProgressBarStyle.Continuous; bar.Visible = false;
            Controls.Add(lblWow); Controls.Add(lblAddon); Controls.Add(lblStatus); Controls.Add(bar);

            // --- Knöpfe ---
            Style(btnPlay, "SPIELEN", Blood, Gold, 15f);
            btnPlay.SetBounds(22, 284, 270, 52);
            btnPlay.Click += delegate { Play(); };
            Style(btnUpdate, "Nur aktualisieren", Panel2, Text1, 9.5f);
            btnUpdate.SetBounds(306, 284, 272, 25);
            // Check(false) updates without playing afterwards, even in auto mode.
            btnUpdate.Click += delegate { Check(false); };
            Style(btnFolder, "WoW-Ordner wählen …", Panel2, Text1, 9.5f);
            btnFolder.SetBounds(306, 311, 272, 25);
            btnFolder.Click += delegate { ChooseFolder(); };
            Style(btnSpan, "", Panel2, Gold, 9.5f);
            btnSpan.SetBounds(22, 344, 556, 28);
            btnSpan.TabStop = false;
            btnSpan.Click += delegate { ToggleSpan(); };
            Controls.Add(btnPlay); Controls.Add(btnUpdate); Controls.Add(btnFolder);
            // The span button is still added and labelled but stays hidden while SpanFeature is
            // false, and LayoutBottom then starts the lower section 34 px higher.
            btnSpan.Visible = SpanFeature;
            Controls.Add(btnSpan);
            UpdateSpanButton();

            // --- weitere Addons von uns (wachsen von selbst mit der Website) ---
            lblExtras.Text = "Weitere Addons von uns: frage die Website …";
            lblExtras.ForeColor = Grey;
            lblExtras.Font = new Font("Segoe UI", 9f);
            Controls.Add(lblExtras);

            chkLink.Text = "Verknüpfung „Landador spielen“ auf dem Desktop";
            // The shortcut checkbox is shown and pre-checked only when no shortcut exists yet;
            // Play creates the shortcut and hides the box.
            chkLink.ForeColor = Text1; chkLink.Checked = !Shortcuts.Exists(); chkLink.Visible = !Shortcuts.Exists();
            Controls.Add(chkLink);
            chkAutoStart.Text = "WoW danach gleich starten";
            chkAutoStart.ForeColor = Grey; chkAutoStart.Checked = cfg.ContainsKey("autostart") && cfg["autostart"] == "1";
            // The choice is saved at once, and any pending CloseSoon is cancelled because the user
            // is interacting with the window.
            chkAutoStart.CheckedChanged += delegate { cfg["autostart"] = chkAutoStart.Checked ? "1" : "0"; Store.Save(cfg); StopAutoClose(); };
            Controls.Add(chkAutoStart);
            lnkWeb.Text = "landador.example"; lnkWeb.LinkColor = Gold; lnkWeb.ActiveLinkColor = Ember;
            lnkWeb.TextAlign = ContentAlignment.MiddleRight;
            lnkWeb.LinkClicked += delegate { try { Process.Start("https://landador.example/#addon"); } catch { } };
            Controls.Add(lnkWeb);
            lblVer = new Label { Text = "Starter " + Store.Version, ForeColor = Grey, Font = new Font("Segoe UI", 8f), TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lblVer);
            // Places the lower controls for the initial state; Shown repeats this once the form is
            // visible.
            LayoutBottom();

            Shown += delegate
            {
                LayoutBottom();
                // Passing auto means a successful first check leads straight into Play or
                // ReadyToPlay.
                Check(auto);
                if (SpanWanted()) StartWatch();
                // Snapshot mode: after 4 s the form is rendered into a bitmap of its full size,
                // saved as PNG to SnapshotPath, and the form closes.
                if (SnapshotPath != null) { System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 4000 }; t.Tick += delegate { t.Stop(); using (Bitmap b = new Bitmap(Width, Height)) { DrawToBitmap(b, new Rectangle(0, 0, Width, Height)); b.Save(SnapshotPath, System.Drawing.Imaging.ImageFormat.Png); } Close(); };
                    t.Start(); }
            };
        }

        /// <summary>
        /// Resources are looked up under the namespace prefix "Landador." plus the file name; null
        /// is returned when the name is not embedded.
        /// </summary>
        static Image Res(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Landador." + name);
            return s == null ? null : Image.FromStream(s);
        }

        static void Style(Button b, string text, Color back, Color fore, float size)
        {
            b.Text = text; b.BackColor = back; b.ForeColor = fore;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(120, 90, 50); b.FlatAppearance.BorderSize = 1;
            b.Font = new Font(size >= 14f ? "Georgia" : "Segoe UI", size, size >= 14f ? FontStyle.Bold : FontStyle.Regular);
            b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// From a worker thread the action is queued with BeginInvoke, so the worker does not wait
        /// for the UI. Queued actions run in the order they were posted. On the UI thread it runs
        /// immediately, and after disposal it is dropped.
        /// </summary>
        void Ui(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        void Status(string text, Color color)
        {
            Ui(delegate { lblStatus.Text = text; lblStatus.ForeColor = color; });
        }

        /// <summary>
        /// busy is set on the calling thread before the queued UI update, so a Check guard that
        /// runs right after already sees it. Play needs not busy, a folder and no earlier launch;
        /// Update and the extra boxes need a folder; the folder button only needs not busy.
        /// </summary>
        void SetBusy(bool on)
        {
            busy = on;
            Ui(delegate
            {
                btnPlay.Enabled = !on && wow != null && !launched;
                btnUpdate.Enabled = !on && wow != null;
                btnFolder.Enabled = !on;
                foreach (ExtraRow r in extraRows) r.Box.Enabled = !on && wow != null;
                bar.Visible = on;
                // Resetting to 0 keeps the next download from starting with the old fill.
                if (!on) bar.Value = 0;
            });
        }

        /// <summary>
        /// Stacks the lower controls from y = 346, or 380 when the span button shows. Example with
        /// two rows built and two expected: header at 346, rows at 368 and 392, so y = 416 + 8 =
        /// 424. The link box is at 424, autostart at 448, the version at 452, and the client height
        /// is 476. With the link box hidden, autostart moves to 424 and the height is 470.
        /// </summary>
        void LayoutBottom()
        {
            int y = SpanFeature ? 380 : 346;
            lblExtras.SetBounds(22, y, 556, 20);
            y += 22;
            foreach (ExtraRow r in extraRows)
            {
                r.Box.SetBounds(22, y, 372, 23);
                r.State.SetBounds(394, y + 2, 184, 20);
                y += 24;
            }
            // Rows still expected but not built yet get 24 px each, so the space is reserved
            // before the list arrives, and 8 px more separate the options.
            y += 24 * Math.Max(0, extrasExpected - extraRows.Count) + 8;
            chkLink.SetBounds(22, y, 420, 24);
            chkAutoStart.SetBounds(22, chkLink.Visible ? y + 24 : y, 215, 24);
            lnkWeb.SetBounds(440, y + 2, 138, 22);
            lblVer.SetBounds(240, (chkLink.Visible ? y + 26 : y + 24) + 2, 338, 18);
            // The height follows the content and replaces the constructor's fixed 436.
            ClientSize = new Size(600, (chkLink.Visible ? y + 52 : y + 46));
        }

        // Haken: gemerkte Wahl gilt. Ohne Merkung: was schon installiert ist, bleibt.
        static bool ExtraWanted(Dictionary<string, string> choices, string name, bool installed)
        {
            // The stored key is "zusatz_" plus the release name. A stored "1" means wanted and any
            // other stored value means not wanted. Without a stored key, an installed addon counts
            // as wanted, so it keeps getting updates.
            string v;
            return choices.TryGetValue("zusatz_" + name, out v) ? v == "1" : installed;
        }

        /// <summary>
        /// Picks one of five texts. Without a folder or installation, it shows whether the next
        /// check will load the addon. Installed but unticked shows the version without updates.
        /// Ticked and equal or newer shows current in green. Ticked and older shows "old → new" in
        /// gold.
        /// </summary>
        void ExtraStateText(ExtraRow r)
        {
            string have = wow == null ? null : Addon.Installed(wow, r.Rel.Name);
            if (have == null) { SetRowState(r, r.Box.Checked ? "wird beim Prüfen geladen" : "nicht installiert", Grey); return; }
            if (!r.Box.Checked) { SetRowState(r, have + " · ohne Updates", Grey); return; }
            if (Addon.Compare(have, r.Rel.Version) >= 0) SetRowState(r, have + " – aktuell ✓", Green);
            else SetRowState(r, have + " → " + r.Rel.Version, Gold);
        }

        static void SetRowState(ExtraRow r, string text, Color color)
        {
            r.State.Text = text; r.State.ForeColor = color;
        }

        /// <summary>
        /// Can be called from the worker thread because the row lookup by name runs inside Ui;
        /// every row with that name is updated.
        /// </summary>
        void SetExtraState(string name, string text, Color color)
        {
            Ui(delegate
            {
                foreach (ExtraRow r in extraRows)
                    if (r.Rel.Name == name) SetRowState(r, text, color);
            });
        }

        // aus einem Listenabruf Zeilen bauen (im UI-Thread)
        void ShowExtras(List<Release> list)
        {
            // Must run on the UI thread. The flag is raised first so the Checked assignments below
            // do not trigger ExtraToggled, and the old rows are removed from the form and disposed
            // before the new ones are built.
            buildingExtras = true;
            foreach (ExtraRow r in extraRows)
            {
                Controls.Remove(r.Box); Controls.Remove(r.State);
                r.Box.Dispose(); r.State.Dispose();
            }
            extraRows.Clear();
            foreach (Release rel in list)
            {
                ExtraRow r = new ExtraRow { Rel = rel, Box = new CheckBox(), State = new Label() };
                r.Box.Text = rel.Title + (rel.Text != "" ? " – " + rel.Text : "");
                r.Box.ForeColor = Text1; r.Box.Font = new Font("Segoe UI", 9.5f); r.Box.AutoEllipsis = true;
                // Uses the same rule as UpdateExtras: stored choice first, otherwise whether the
                // addon is already installed.
                r.Box.Checked = ExtraWanted(cfg, rel.Name, wow != null && Addon.Installed(wow, rel.Name) != null);
                r.Box.Enabled = !busy && wow != null;
                r.State.Font = new Font("Segoe UI", 9f); r.State.TextAlign = ContentAlignment.MiddleRight;
                r.State.AutoEllipsis = true;
                // The handler captures this row, so toggling reports the right release.
                r.Box.CheckedChanged += delegate { ExtraToggled(r); };
                extraRows.Add(r);
                Controls.Add(r.Box); Controls.Add(r.State);
                ExtraStateText(r);
            }
            // With the real count stored, LayoutBottom reserves no empty rows, and an empty list
            // also blanks the header.
            extrasExpected = list.Count;
            lblExtras.Text = list.Count > 0 ? "Weitere Addons von uns – Haken = installieren und aktuell halten:" : "";
            buildingExtras = false;
            LayoutBottom();
        }

        void ExtraToggled(ExtraRow r)
        {
            // Ignores the Checked changes made while ShowExtras builds rows.
            if (buildingExtras) return;
            StopAutoClose();
            cfg["zusatz_" + r.Rel.Name] = r.Box.Checked ? "1" : "0";
            Store.Save(cfg);
            // Ticking saves the choice and starts a full Check. If a check is already running,
            // Check returns at once, and the saved choice applies to the next run.
            if (r.Box.Checked) Check(false);   // installiert oder aktualisiert
            else
            {
                // Unticking deletes nothing: the addon stays installed and only stops being
                // updated.
                ExtraStateText(r);
                if (wow != null && Addon.Installed(wow, r.Rel.Name) != null)
                    Status(r.Rel.Title + " bleibt installiert, wird aber nicht mehr aktualisiert. Ausschalten im Spiel unter „AddOns“.", Gold);
            }
        }

        // die weiteren Addons von uns prüfen und ggf. einbauen
        List<string> UpdateExtras(string wowNow, Dictionary<string, string> choices, List<string> failed)
        {
            // Runs on Check's worker thread. A failed list fetch is logged and returns an empty
            // list. The label changes only if no rows are shown yet, so a list from an earlier run
            // stays visible.
            List<string> updated = new List<string>();
            List<Release> list;
            try { list = Extras.Fetch(server); }
            catch (Exception e) { Store.Log("Weitere Addons: " + e.Message); Ui(delegate { if (extraRows.Count == 0) { extrasExpected = 0; lblExtras.Text = "Weitere Addons von uns: gerade nicht abrufbar."; LayoutBottom(); } }); return updated; }
            // The rows are rebuilt later on the UI thread. The SetExtraState calls below are
            // queued after this one, so they find the new rows.
            Ui(delegate { ShowExtras(list); });

            foreach (Release rel in list)
            {
                string have = Addon.Installed(wowNow, rel.Name);
                // choices is the copy Check took at its start, so ticks made during this run do
                // not change what is installed now.
                if (!ExtraWanted(choices, rel.Name, have != null)) continue;
                // Skips an addon whose installed version is equal or newer according to
                // Addon.Compare.
                if (have != null && Addon.Compare(have, rel.Version) >= 0) continue;
                try
                {
                    SetExtraState(rel.Name, "wird geladen …", Gold);
                    Status("Lade " + rel.Title + " " + rel.Version + " …", Gold);
                    string dl = Addon.Download(server, rel, delegate(int p)
                    {
                        // Progress is clamped to 0–100, the bar's default range.
                        Ui(delegate { bar.Value = Math.Max(0, Math.Min(100, p)); });
                    });
                    // The downloaded file is deleted whether or not the install throws.
                    try { Addon.Install(wowNow, dl, rel.Version, rel.Name); }
                    finally { try { File.Delete(dl); } catch { } }
                    Store.Log(rel.Name + " " + (have ?? "-") + " -> " + rel.Version + " in " + wowNow);
                    updated.Add(rel.Title + " " + rel.Version);
                    SetExtraState(rel.Name, rel.Version + (have != null ? " – aktualisiert ✓" : " – installiert ✓"), Green);
                }
                catch (Exception e)
                {
                    // A failure affects only this addon. The loop goes on, and the title is added
                    // to failed so Check can name it. A missing write permission gets its own row
                    // text.
                    Store.Log("Fehler bei " + rel.Name + ": " + e);
                    failed.Add(rel.Title);
                    SetExtraState(rel.Name, e is UnauthorizedAccessException ? "keine Schreibrechte" : "ging nicht – nochmal prüfen", Ember);
                }
            }
            return updated;
        }

        static bool WowRunning()
        {
            // Matches processes named "Wow"; if the process list cannot be read, the game counts
            // as not running.
            try { return Process.GetProcessesByName("Wow").Length > 0; }
            catch { return false; }
        }

        void ShowWow()
        {
            lblWow.Text = wow != null ? "WoW Forever:  " + wow : "WoW Forever:  nicht gefunden";
            lblWow.ForeColor = wow != null ? Text1 : Ember;
        }

        /// <summary>
        /// Called on the UI thread. Without a folder it only shows the hint. Otherwise it snapshots
        /// the folder and copies cfg case-insensitively, so the worker never reads state the UI
        /// thread may change meanwhile.
        /// </summary>
        void Check(bool andThenPlay)
        {
            if (busy) return;
            ShowWow();
            if (wow == null)
            {
                lblAddon.Text = "";
                Status("Ich finde WoW Forever nicht. Bitte „WoW-Ordner wählen …“ drücken "
                     + "und den Ordner „World of Warcraft“ zeigen.", Ember);
                SetBusy(false);
                return;
            }
            SetBusy(true);
            string wowNow = wow;
            Dictionary<string, string> choices = new Dictionary<string, string>(cfg, StringComparer.OrdinalIgnoreCase);

            // Worker order: self-update, main addon, server data, extra addons, final status. As a
            // background thread it does not keep the process alive after the form closes.
            new Thread(delegate()
            {
                bool ok = false;
                // selfChecked is set before the attempt, so a self-update that throws is not
                // retried by later checks.
                if (SelfUpdateOn && !selfChecked)
                {
                    // Selbst-Update: einmal pro Lauf
                    selfChecked = true;
                    string restart = null;
                    try
                    {
                        Status("Prüfe, ob es einen neuen Starter gibt …", Gold);
                        restart = SelfUpdate.TryUpdate(server);
                    }
                    catch (Exception e) { Store.Log("Selbst-Update: " + e.Message); }
                    // A returned path means a new executable is ready. The worker returns without
                    // SetBusy(false) because Restart starts it and closes this window.
                    if (restart != null)
                    {
                        Status("Neuer Starter geladen – starte neu …", Gold);
                        Ui(delegate { Restart(restart); });
                        return;
                    }
                    // A newer version that was not installed is only announced in the version
                    // label.
                    if (SelfUpdate.NewerVersion != null)
                        Ui(delegate { lblVer.Text = "Starter " + Store.Version + " · neu: " + SelfUpdate.NewerVersion + " auf landador.example"; lblVer.ForeColor = Ember; });
                }
                try
                {
                    // Without a name, Addon.Installed gives the main addon's installed version or
                    // null.
                    string have = Addon.Installed(wowNow);
                    Ui(delegate { lblAddon.Text = "Addon:  " + (have != null ? ("Version " + have + " installiert") : "noch nicht installiert"); });

                    Status("Frage landador.example nach der neuesten Version …", Gold);
                    // Errors here skip everything below. A WebException shows the offline message
                    // that still allows playing.
                    Release rel = Addon.Fetch(server);

                    List<string> updated = new List<string>();
                    // Installs when the addon is missing or Addon.Compare reports the installed
                    // version as older.
                    if (have == null || Addon.Compare(have, rel.Version) < 0)
                    {
                        Status((have == null ? "Lade Landador " : "Lade das Update auf ") + rel.Version + " …", Gold);
                        string dl = Addon.Download(server, rel, delegate(int p)
                        {
                            Ui(delegate { bar.Value = Math.Max(0, Math.Min(100, p)); });
                        });
                        try
                        {
                            Status("Baue das Addon ein …", Gold);
                            Addon.Install(wowNow, dl, rel.Version);
                        }
                        finally { try { File.Delete(dl); } catch { } }
                        Store.Log("Addon " + (have ?? "-") + " -> " + rel.Version + " in " + wowNow);
                        Ui(delegate { lblAddon.Text = "Addon:  Version " + rel.Version + (have != null ? (" (vorher " + have + ")") : "") + " – frisch installiert ✓"; lblAddon.ForeColor = Green; });
                        updated.Add("Landador " + rel.Version);
                    }
                    else
                    {
                        Ui(delegate { lblAddon.Text = "Addon:  Version " + have + " – aktuell ✓"; lblAddon.ForeColor = Green; });
                    }

                    // Termine vom Server holen
                    try { if (Addon.RefreshWebData(server, wowNow)) Store.Log("Termine aktualisiert"); }
                    catch (Exception e) { Store.Log("Termine: " + e.Message); }

                    // weitere Addons von uns
                    List<string> failed = new List<string>();
                    // UpdateExtras already catches per-addon errors; this catch only logs anything
                    // unexpected, and ok stays reachable.
                    try { updated.AddRange(UpdateExtras(wowNow, choices, failed)); }
                    catch (Exception e) { Store.Log("Weitere Addons: " + e); }

                    // Failures come first. Example: updated holds "X 1.2" and failed holds "Y",
                    // giving "Neu: X 1.2. Y ging gerade nicht …". Two failures are joined with "
                    // und " and take "gingen". Nothing updated gives the ready message. Updates
                    // while the game runs get the /reload hint.
                    if (failed.Count > 0)
                    {
                        Status((updated.Count > 0 ? "Neu: " + string.Join(", ", updated.ToArray()) + ". " : "Das Gilden-Addon ist bereit. ")
                             + string.Join(" und ", failed.ToArray()) + (failed.Count > 1 ? " gingen" : " ging")
                             + " gerade nicht – später „Nur aktualisieren“ drücken. Spielen geht trotzdem.", Ember);
                    }
                    else if (updated.Count == 0)
                    {
                        Status("Alles bereit. Viel Spaß – will ma streiten?", Green);
                    }
                    else if (WowRunning())
                    {
                        Status("Fertig: " + string.Join(", ", updated.ToArray()) + ". WoW läuft schon – im Spiel /reload eingeben (ein ganz neues Addon erst nach einem WoW-Neustart).", Green);
                    }
                    else
                    {
                        Status("Fertig: " + string.Join(", ", updated.ToArray()) + " – alles auf dem neuesten Stand.", Green);
                    }
                    // Reached only when the main addon steps threw nothing; failed extra addons
                    // still count as success.
                    ok = true;
                }
                catch (UnauthorizedAccessException e)
                {
                    Store.Log("Fehler (Rechte): " + e.Message);
                    Status("Windows lässt mich nicht in den WoW-Ordner schreiben. "
                         + "Starter einmal mit Rechtsklick → „Als Administrator ausführen“ starten.", Ember);
                }
                catch (WebException e)
                {
                    Store.Log("Fehler (Netz): " + e.Message);
                    Status("landador.example ist gerade nicht erreichbar. Du kannst trotzdem spielen – "
                         + "das Addon prüfe ich beim nächsten Mal.", Ember);
                }
                catch (Exception e)
                {
                    Store.Log("Fehler: " + e);
                    Status("Das hat nicht geklappt: " + e.Message, Ember);
                }

                // ready is written here and read later on the UI thread by Play and ReadyToPlay.
                ready = ok;
                SetBusy(false);
                // The autostart box decides between launching now and only showing the ready hint.
                if (andThenPlay && ok) Ui(delegate { if (chkAutoStart.Checked) Play(); else ReadyToPlay(); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// If the game already runs, auto mode closes after 4 s; otherwise it closes after 15 s,
        /// leaving time to press Play, which cancels the timer.
        /// </summary>
        void ReadyToPlay()
        {
            if (WowRunning())
            {
                Status("WoW läuft schon. " + (ready ? "Im Spiel einmal /reload eingeben, falls das Addon gerade neu kam." : ""), Gold);
                if (auto) CloseSoon(4000);
                return;
            }
            Status("Addon ist aktuell ✓  Starte WoW wie gewohnt im Battle.net – oder hier mit SPIELEN.", Green);
            if (auto) CloseSoon(15000);
        }

        // --- Zwei Bildschirme: Statistik auf den 2. Schirm ---
        bool SpanWanted() { return SpanFeature && cfg.ContainsKey("zwei_schirme") && cfg["zwei_schirme"] == "1" && Span.Second() != null; }

        /// <summary>
        /// The text follows SpanWanted, so it also reflects whether a second screen is currently
        /// found.
        /// </summary>
        void UpdateSpanButton()
        {
            btnSpan.Text = SpanWanted()
                ? "Zwei Bildschirme: AN  (klicken = aus)"
                : "Zwei Bildschirme einschalten  (Statistik auf den 2. Bildschirm)";
        }

        /// <summary>
        /// Only one watch timer is ever created, and none in snapshot mode. The game config is
        /// narrowed beforehand while the game is not running yet.
        /// </summary>
        void StartWatch()
        {
            if (watch != null || SnapshotPath != null) return;
            watchStart = DateTime.UtcNow;
            // Vorab-Verkleinerung, solange WoW noch nicht läuft
            if (SpanWanted() && !WowRunning()) Span.NarrowConfig(wow);
            watch = new System.Windows.Forms.Timer { Interval = 1000 };
            watch.Tick += delegate { WatchTick(); };
            watch.Start();
        }

        /// <summary>
        /// Runs every second. It records whether the game window exists. While the form is hidden
        /// in the tray, it exits once the window has been gone for more than 20 s after being seen,
        /// or has not appeared within 15 min of watchStart.
        /// </summary>
        void WatchTick()
        {
            IntPtr w = Native.WowWindow();
            if (w == IntPtr.Zero)
            {
                // lostAt is set only once per disappearance, and the config is narrowed again for
                // the next start.
                if (sawWow && lostAt == DateTime.MinValue) { lostAt = DateTime.UtcNow; if (SpanWanted()) Span.NarrowConfig(wow); }
                bool closed = sawWow && (DateTime.UtcNow - lostAt).TotalSeconds > 20;
                bool gaveUp = !sawWow && (DateTime.UtcNow - watchStart).TotalMinutes > 15;
                if (!Visible && (closed || gaveUp)) ExitNow();
                return;
            }
            sawWow = true;
            lostAt = DateTime.MinValue;
            // The last argument is true while the game process is younger than 15 s according to
            // Span.WowAgeSeconds.
            if (SpanWanted()) Span.Keep(w, cfg, Span.WowAgeSeconds() < 15);
        }

        /// <summary>
        /// The tray icon and menu are built once and reused. The balloon tip shows only the first
        /// time, which the "tray_hinweis" key records.
        /// </summary>
        void ToTray()
        {
            if (tray == null)
            {
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Starter öffnen", null, delegate { FromTray(); });
                menu.Items.Add("Zwei Bildschirme aus", null, delegate { FromTray(); if (SpanWanted()) ToggleSpan(); });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Beenden", null, delegate { ExitNow(); });
                tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "Landador – Zwei Bildschirme", ContextMenuStrip = menu };
                tray.DoubleClick += delegate { FromTray(); };
            }
            tray.Visible = true;
            Hide();
            if (!cfg.ContainsKey("tray_hinweis"))
            {
                cfg["tray_hinweis"] = "1"; Store.Save(cfg);
                tray.ShowBalloonTip(6000, "Landador", "Ich warte hier bei der Uhr und lege WoW über beide Bildschirme, sobald du in der Welt bist. Rechtsklick: Beenden.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Restores the hidden form and refreshes the span button in case the setting changed from
        /// the tray menu.
        /// </summary>
        void FromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            if (tray != null) tray.Visible = false;
            UpdateSpanButton();
        }

        /// <summary>
        /// reallyExit is set before Close so OnFormClosing does not hide the form to the tray
        /// again.
        /// </summary>
        void ExitNow()
        {
            reallyExit = true;
            if (watch != null) watch.Stop();
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            Close();
        }

        /// <summary>
        /// Needs a second screen. Turning it off saves "0" and undoes an active span. Turning it on
        /// saves "1", starts the watch, and spans the running window right away or narrows the
        /// config until the game starts.
        /// </summary>
        void ToggleSpan()
        {
            StopAutoClose();
            if (Span.Second() == null)
            {
                Status("Ich finde nur einen Bildschirm.", Ember);
                return;
            }
            IntPtr w = Native.WowWindow();
            if (SpanWanted())
            {
                cfg["zwei_schirme"] = "0"; Store.Save(cfg);
                if (w != IntPtr.Zero && Span.IsSpanned(w)) Span.Undo(w, cfg);
                Status("Zwei Bildschirme aus. Im Spiel noch „/wms zweischirm aus“ eingeben.", Green);
                UpdateSpanButton();
                return;
            }
            cfg["zwei_schirme"] = "1"; Store.Save(cfg);
            StartWatch();
            // Schon im Spiel? Dann sofort
            if (w != IntPtr.Zero) Span.Keep(w, cfg, false);
            else Span.NarrowConfig(wow);
            Status("Zwei Bildschirme an ✓  Im Spiel einmal „/wms zweischirm " + Span.GameSide()
                 + "“ eingeben. WoW wird erst in der Welt breit – ich warte dafür unten bei der Uhr.", Green);
            UpdateSpanButton();
        }

        /// <summary>
        /// Cancels a pending CloseSoon; user actions call this so the window does not close under
        /// them.
        /// </summary>
        void StopAutoClose()
        {
            if (closeTimer != null) { closeTimer.Stop(); closeTimer = null; }
        }

        /// <summary>
        /// Launch order: guards, shortcut creation only in an interactive start, an already running
        /// game, noStart test mode, then launch through the client launcher if WowFinder finds one,
        /// else Wow.exe in the "_forever_" subfolder.
        /// </summary>
        void Play()
        {
            StopAutoClose();
            if (busy || launched) return;
            if (wow == null) { ChooseFolder(); return; }
            if (!auto && !noStart && !wowFromArg && chkLink.Visible && chkLink.Checked)
            {
                try { Shortcuts.Create(); chkLink.Visible = false; Store.Log("Verknüpfungen angelegt"); }
                catch (Exception ex) { Store.Log("Verknüpfung: " + ex.Message); }
            }
            if (WowRunning()) { Status("WoW läuft schon. " + (ready ? "Im Spiel einmal /reload eingeben, falls das Addon gerade neu kam." : ""), Gold); if (auto) CloseSoon(4000); return; }
            if (noStart) { Status("Test: WoW wird nicht gestartet.", Gold); if (auto) CloseSoon(500); return; }
            if (SpanWanted()) Span.NarrowConfig(wow);
            try
            {
                string bnet = WowFinder.BattleNet();
                Native.AllowSetForegroundWindow(-1);
                if (bnet != null)
                    Process.Start(new ProcessStartInfo(bnet, "--exec=\"launch WoWF\"") { UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo(Path.Combine(wow, "_forever_", "Wow.exe"))
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.Combine(wow, "_forever_")
                    });
                // launched is set only after the start succeeded; a failure leaves Play enabled so
                // it can be tried again.
                launched = true;
                btnPlay.Enabled = false;
                Store.Log("WoW Forever gestartet (" + (bnet ?? "Wow.exe") + ")");
                Status("WoW Forever startet … Für die Horde!", Green);
                WaitForWow();   // danach schließt sich das Starter-Fenster
            }
            catch (Exception e)
            {
                Store.Log("Start: " + e.Message);
                Status("WoW ließ sich nicht starten. Öffne Battle.net und starte WoW Forever dort.", Ember);
            }
        }

        /// <summary>
        /// Starts the new executable with the earlier arguments and closes with reallyExit set, so
        /// no tray hiding. Example: `say "hi"` becomes `"say \"hi\""` and `C:\a b\` becomes `"C:\a
        /// b\\"`, so the closing quote is not escaped.
        /// </summary>
        void Restart(string exe)
        {
            // Each earlier argument is passed on in quotes with inner quotes escaped (and the
            // backslashes before them or at its end doubled), and any old --nach-update is removed
            // so the marker appears only once.
            var args = Program.Args.Where(a => !a.Equals("--nach-update", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"").ToList();
            // The marker goes last and unquoted, once only, because any earlier copy was filtered
            // out.
            args.Add("--nach-update");
            try
            {
                // The new process runs in its own folder; if the start fails, this is only logged
                // and the window still closes.
                Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.ToArray()))
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            catch (Exception ex) { Store.Log("Neustart: " + ex.Message); }
            reallyExit = true;
            Close();
        }

        // Auf das WoW-Fenster warten, es nach vorn holen und dann schließen.
        void WaitForWow()
        {
            // Polls every 500 ms for up to 90 s. seen counts ticks on which the window was found,
            // so about 1 s after it appears it is brought to the front, and after about 3 s the
            // form closes. If no window shows within 90 s, the form closes anyway.
            btnPlay.Enabled = false;
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 500 };
            int seen = 0;
            t.Tick += delegate
            {
                IntPtr w = Native.WowWindow();
                if (w != IntPtr.Zero)
                {
                    if (++seen == 3) { Native.Front(w); Store.Log("WoW-Fenster nach vorne geholt"); }
                    // This Close may still be turned into hiding to the tray by OnFormClosing
                    // while the span watch is active.
                    if (seen >= 6) { t.Stop(); Close(); }   // ~3 Sekunden halten
                }
                else if (DateTime.UtcNow > until)
                {
                    t.Stop();   // kein WoW-Fenster gefunden
                    Close();
                }
            };
            t.Start();
        }

        /// <summary>
        /// Replaces any earlier pending close; the timer fires once and closes the form.
        /// </summary>
        void CloseSoon(int ms)
        {
            StopAutoClose();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = ms };
            t.Tick += delegate { t.Stop(); Close(); };
            closeTimer = t;
            t.Start();
        }

        /// <summary>
        /// Normalize returning null keeps the current folder. A folder that came from the command
        /// line is used but not stored, and a good choice runs Check right away.
        /// </summary>
        void ChooseFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Wo ist WoW installiert? Den Ordner „World of Warcraft“ wählen "
                                + "(darin liegt „_forever_“).";
                dlg.ShowNewFolderButton = false;
                if (wow != null) dlg.SelectedPath = wow;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string found = WowFinder.Normalize(dlg.SelectedPath);
                if (found == null)
                {
                    Status("In diesem Ordner finde ich kein WoW Forever (Unterordner „_forever_“). Ist es im Battle.net schon installiert?", Ember);
                    return;
                }
                wow = found;
                if (!wowFromArg) { cfg["wow"] = found; Store.Save(cfg); }
                Check(false);
            }
        }

        /// <summary>
        /// Saves the folder unless it came from the command line. With the span watch active, and
        /// outside snapshot mode, forced exits, shutdown and Task Manager, closing hides to the
        /// tray if the game runs. It also hides while the game is still expected in auto mode or
        /// after a launch, within 15 minutes of watchStart.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (wow != null && !wowFromArg) { cfg["wow"] = wow; Store.Save(cfg); }
            if (!reallyExit && SnapshotPath == null && watch != null && SpanWanted()
                && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing)
            {
                // Noch kein WoW gesehen: bis zu 15 Minuten in der Taskleiste warten
                bool awaiting = (auto || launched) && !sawWow && (DateTime.UtcNow - watchStart).TotalMinutes < 15;
                if (WowRunning() || awaiting)
                {
                    e.Cancel = true;
                    ToTray();
                    return;
                }
            }
            // On a real close the tray icon is removed so it does not stay in the notification
            // area.
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            base.OnFormClosing(e);
        }
    }
}
