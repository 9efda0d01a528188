/*
 * Holds the main window's state and behaviour: the engine, the control fields shared with the
 * layout code, exercise files, settings, the UI timer, keyboard shortcuts, screenshot mode and the
 * Play-Along song. Controls reach the Engine through the handlers attached in Wire and through
 * PushAll, which copies all values at once. The engine reports beats through its Events queue;
 * OnUiTick drains it against PlayedSamples and feeds HandleEvent and UpdatePlay, which update the
 * beat panel, the chord display and the song view. Settings and exercises share one key=value
 * format: Serialize writes it, ReadIni parses it and ApplyDict pushes it back into the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GrooveMetronom {
    public partial class MainForm : Form {
        private const string AppVersion = "0.1";
        /// <summary>
        /// Reports the executable's last-write time as day.month.year, or "?" if it cannot be read.
        /// </summary>
        private static string BuildDate() {
            try {
                return System.IO.File.GetLastWriteTime(System.Windows.Forms.Application.ExecutablePath).ToString("dd.MM.yyyy");
            } catch { return "?"; }
        }
        /// <summary>
        /// Upper limit for all three tempo sliders.
        /// </summary>
        public const int MaxBpm = 200;

        /// <summary>
        /// Null in normal use; a path means screenshot mode, where settings are neither loaded nor
        /// saved.
        /// </summary>
        private readonly string shotPath;
        private readonly Engine engine;

        // high-DPI: S = scale for fonts / one-off positions,
        // zoom = the user-chosen window scale (layout factor, means S == dpiS * zoom)
        private float S, dpiS;
        /// <summary>
        /// Current window zoom; ApplyZoom compares a requested zoom against it, and Serialize
        /// stores it in the settings file.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// The client size at zoom 1, already multiplied by the DPI factor; every zoom is a ratio
        /// to it.
        /// </summary>
        private Size baseClient;
        /// <summary>
        /// Both are replaced in the constructor once the screen's working area is known.
        /// </summary>
        private float minZoom = 1f, maxZoom = 1f;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        // --- Header ---
        private Label lblBpm, lblSwing, lblScale, lblStatus;
        private Slider sldBpm, sldSwing, sldVol, sldSubVol, sldDrone;
        private Button btnStart, btnTap, btnMinus, btnPlus, btnApply;
        private Button btnPageMetro, btnPageTheory, btnPageModes, btnShowIv, btnShowNotes;
        private TheoryPage theory;
        private ModesPage modes;
        private CirclePage circle;
        private Button btnPageCircle, btnUseMajor, btnUseMinor;
        private ComboBox cmbModesKey;
        private CheckBox chkGuitar;
        /// <summary>
        /// Becomes true on the first visit to the Modes page, after which the page's key no longer
        /// follows the metronome key.
        /// </summary>
        private bool modesKeySynced;
        /// <summary>
        /// The Metronome page's controls, filled once in BuildUI so ShowPage can hide and show them
        /// as a group.
        /// </summary>
        private readonly List<Control> metroPage = new List<Control>();

        // --- Zettel kompakt ---
        private NumericUpDown numBeats, numGapPlay, numGapMute, numBars;
        private PowNum numDen;
        private ComboBox cmbSub, cmbSound, cmbKey, cmbMode, cmbDroneMode, cmbDroneSound, cmbEx;
        private Button btnSave, btnDel;

        private Button btnPageChords, btnChIv, btnChNotes;
        private Card exRow;
        private ChordsPage chords;
        private ComboBox cmbChordsKey;
        private bool chordsKeySynced;
        /// <summary>
        /// Vertical offset AddCard adds to each card; 0 while the header rows are built, 116
        /// afterwards.
        /// </summary>
        private int topOff;
        private CheckBox chkCountIn, chkGap, chk7, chkGerman, chkDrone;
        private ComboBox txtProg, cmbFills;
        private Label lblSubFill;
        private GroovesPage grooves;
        private Button btnPageGrooves;
        private Button btnGrStart, btnClickMode, btnDrumsMode, btnGroove;
        private Slider sldGrBpm, sldGrVol, sldGrVar;
        private Label lblGrBpm;
        private ComboBox cmbClick;
        /// <summary>
        /// The groove the Drums button returns to; 5 until a groove is chosen.
        /// </summary>
        private int lastGroove = 5;
        /// <summary>
        /// Guards the cmbClick handler while SetSound changes that combo itself.
        /// </summary>
        private bool soundUiSync;
        /// <summary>
        /// Groove number that last switched the meter automatically, 0 if none.
        /// </summary>
        private int autoMeterGroove;
        /// <summary>
        /// Created in BuildPlayAlong, which runs inside BuildUI, so it exists by the time Wire
        /// attaches its click handler.
        /// </summary>
        private Button btnInfo;
        /// <summary>
        /// Fill combo index → bars between fills (0 = none), in the combo's order: none, 4, 8, 2.
        /// </summary>
        private static readonly int[] FillMap = { 0, 4, 8, 2 };

        // --- Anzeige ---
        private BeatPanel beats;
        private ChordDisplay disp;

        // --- Timing ---
        private readonly Timer uiTimer = new Timer();
        /// <summary>
        /// Monotonic clock for tap timing and for the fade of the glow effects.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// One state per beat of the bar; as the presets show, 2 marks an accented beat, 1 a normal
        /// click and 0 a silent beat.
        /// </summary>
        private int[] beatStates = { 2, 1, 1, 1 };
        private List<Step> steps = new List<Step>();

        // --- Glow ---
        private double lastBeatMs = -10000, lastStepMs = -10000, lastAndMs = -10000, lastSubMs = -10000;
        /// <summary>
        /// -1 means no beat, step, off-beat or sub-click is active; the -10000 ms timestamps before
        /// it start every glow fully faded.
        /// </summary>
        private int activeBeat = -1, curStep = -1, activeAnd = -1, activeSub = -1;
        /// <summary>
        /// Sample position of the last beat event, -1 before the first one; the sub-click and song
        /// position maths only run once it is set.
        /// </summary>
        private long lastBeatSample = -1;

        // --- Tap ---
        private readonly List<double> taps = new List<double>();

        // --- Dynamische Skalierung ---
        private readonly Dictionary<Control, Rectangle> baseBounds = new Dictionary<Control, Rectangle>();
        /// <summary>
        /// Only controls whose font was set explicitly, captured by CaptureBase.
        /// </summary>
        private readonly Dictionary<Control, Font> baseFonts = new Dictionary<Control, Font>();
        /// <summary>
        /// Item height and drop-down width per combo, in that order.
        /// </summary>
        private readonly Dictionary<ComboBox, int[]> baseCombo = new Dictionary<ComboBox, int[]>();
        private Font baseFormFont;

        // --- Play-Along ---
        private PlayAlongPage play;
        private Button btnPagePlay, btnPaOpen, btnPaStart, btnPaRestart, btnPaMinus, btnPaPlus, btnPaSongTempo, btnImport;
        private Slider sldPaClick, sldPaVol, sldPaBpm;
        private CheckBox chkPaHear, chkPaLoopSong;
        private Label lblPaBpm;
        private Song song;
        /// <summary>
        /// Bar number of the last beat event, used by UpdatePlay to work out the song position.
        /// </summary>
        private int lastEvBar;
        /// <summary>
        /// The exercise text shown before the last pick; picking the separator restores it.
        /// </summary>
        private string lastExText = "";

        // --- Exercise list (saved under Documents\Groove Metronom\Exercises) ---
        private const string StandardName = "Standard";
        /// <summary>
        /// Sentinel list entries, compared by value in the drawing, popup and picking code and
        /// never saved as files.
        /// </summary>
        private const string ExSeparator = "\x01sep", ExNew = "\x01new";
        private static string exDir;
        /// <summary>
        /// The folder is chosen on first access and then cached for the rest of the run.
        /// </summary>
        static string ExDir { get { if (exDir == null) exDir = PickExDir(); return exDir; } }
        private static string DocsExDir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Groove Metronom", "Exercises"); } }
        /// <summary>
        /// Proves the Documents folder is writable with a throwaway file; on any failure exercises
        /// stay in the older AppData folder.
        /// </summary>
        static string PickExDir() {
            string pref = DocsExDir;
            try { System.IO.Directory.CreateDirectory(pref); var t = System.IO.Path.Combine(pref, ".write-test"); System.IO.File.WriteAllText(t, "x"); System.IO.File.Delete(t); return pref; }
            catch { return OldExDir; }   // OneDrive etc. not writable
        }
        static string OldExDir { get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SettingsPath), "Uebungen"); } }
        /// <summary>
        /// Public entry point to the otherwise private migration.
        /// </summary>
        public static void MigrateExercisesNow() { MigrateExercises(); }

        // one-time: Uebungen from %APPDATA% -> normal folder, rewrite the song= paths
        static void MigrateExercises() {
            // Runs at each normal start but does nothing once the old folder is gone. That is the
            // case after the rename at the end of this method, or when the old folder is itself
            // the exercises folder because Documents was not writable.
            try {
                var old = OldExDir;
                if (!System.IO.Directory.Exists(old)) return;
                if (string.Equals(ExDir, old, StringComparison.OrdinalIgnoreCase)) return;
                System.IO.Directory.CreateDirectory(ExDir);
                foreach (var f in System.IO.Directory.GetFiles(old)) {
                    var dst = System.IO.Path.Combine(ExDir, System.IO.Path.GetFileName(f));
                    // Existing files in the new folder are never overwritten.
                    if (!System.IO.File.Exists(dst)) System.IO.File.Copy(f, dst);
                }
                // The trailing backslash limits the prefix match to files inside the old folder,
                // e.g. "…\Uebungen\song.xml" becomes "song=song.xml", while a sibling
                // "…\Uebungen2\…" path stays untouched.
                var oldFull = System.IO.Path.GetFullPath(old).TrimEnd('\\') + "\\";
                Action<string> rewrite = ini => {
                    if (!System.IO.File.Exists(ini)) return;
                    var v = System.IO.File.ReadAllLines(ini, Encoding.UTF8);
                    var changed = false;
                    for (int i = 0; i < v.Length; i++)
                        if (v[i].StartsWith("song=") && v[i].Substring(5).StartsWith(oldFull, StringComparison.OrdinalIgnoreCase)) { v[i] = "song=" + v[i].Substring(5 + oldFull.Length); changed = true; }
                    // Files are rewritten only when a line actually changed.
                    if (changed) System.IO.File.WriteAllLines(ini, v, Encoding.UTF8);
                };
                foreach (var ini in System.IO.Directory.GetFiles(ExDir, "*.ini")) rewrite(ini);
                rewrite(SettingsPath);
                var moved = old + " (moved to Documents)";
                // Renaming instead of deleting keeps the old files; any error anywhere in the
                // migration is swallowed and the app starts normally.
                if (!System.IO.Directory.Exists(moved)) System.IO.Directory.Move(old, moved);   // keep the old folder as a backup
            } catch { }
        }
        // Songs in the exercises folder are stored as plain file names (ini stays portable)
        private static string SongPathForSave(string p) {
            // No song is written as an empty value.
            if (string.IsNullOrEmpty(p)) return "";
            try {
                // Only a song directly inside the exercises folder is reduced to its file name;
                // any other location keeps its full path.
                if (string.Equals(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(p)), System.IO.Path.GetFullPath(ExDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return System.IO.Path.GetFileName(p);
            } catch { }
            return p;
        }
        private string ResolveSongPath(string p) {
            // Turns a stored song entry back into an existing file path. A relative entry is
            // resolved against the exercises folder; if that path is missing, the bare file name
            // is tried there too; null if neither exists.
            if (string.IsNullOrEmpty(p)) return null;
            var primary = System.IO.Path.IsPathRooted(p) ? p : System.IO.Path.Combine(ExDir, p);
            if (System.IO.File.Exists(primary)) return primary;
            var inEx = System.IO.Path.Combine(ExDir, System.IO.Path.GetFileName(p));
            return System.IO.File.Exists(inEx) ? inEx : null;
        }
        static string ExFile(string name) {
            // Invalid file name characters become underscores, e.g. "A/B" is stored as "A_B.ini";
            // the list then shows the sanitized name.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return System.IO.Path.Combine(ExDir, name + ".ini");
        }
        /// <summary>
        /// Rebuilds the exercise list as Standard, a separator, the saved exercises, a second
        /// separator only if any exist, and New. The combo's text is then set to the given name
        /// without selecting an item.
        /// </summary>
        private void RefreshExercises(string select) {
            cmbEx.Items.Clear();
            cmbEx.Items.Add(StandardName);
            cmbEx.Items.Add(ExSeparator);
            var saved = 0;
            try {
                if (System.IO.Directory.Exists(ExDir)) {
                    var names = System.IO.Directory.GetFiles(ExDir, "*.ini").Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).OrderBy(x => x).ToList();
                    var order = ReadExOrder();
                    // Names from order.txt come first, matched case-insensitively and mapped to
                    // the real file spelling. Names without a file are dropped and duplicates
                    // removed; files not in the order file follow alphabetically.
                    var sorted = order.Where(x => names.Contains(x, StringComparer.OrdinalIgnoreCase))
                                      .Select(x => names.First(y => string.Equals(x, y, StringComparison.OrdinalIgnoreCase))).Distinct().ToList();
                    sorted.AddRange(names.Where(x => !sorted.Contains(x, StringComparer.OrdinalIgnoreCase)));
                    foreach (var n in sorted) { cmbEx.Items.Add(n); saved++; }
                }
            } catch { }
            if (saved > 0) cmbEx.Items.Add(ExSeparator);
            cmbEx.Items.Add(ExNew);
            cmbEx.Text = select ?? "";
            lastExText = cmbEx.Text;
        }

        static string ExOrderFile { get { return System.IO.Path.Combine(ExDir, "order.txt"); } }
        /// <summary>
        /// Returns the saved order as trimmed, non-empty lines; an empty list when the file is
        /// missing or unreadable.
        /// </summary>
        static List<string> ReadExOrder() {
            try { if (System.IO.File.Exists(ExOrderFile)) return System.IO.File.ReadAllLines(ExOrderFile, Encoding.UTF8).Select(x => x.Trim()).Where(x => x != "").ToList(); }
            catch { }
            return new List<string>();
        }
        static void WriteExOrder(List<string> order) {
            try { System.IO.Directory.CreateDirectory(ExDir); System.IO.File.WriteAllLines(ExOrderFile, order.ToArray(), Encoding.UTF8); } catch { }
        }
        private void PickExercise(string it) {
            // Picking the separator does nothing except restore the previous text; this is
            // deferred so it runs after the combo has finished applying the picked item.
            if (it == ExSeparator) {
                var back = lastExText;
                BeginInvoke((Action)(() => cmbEx.Text = back)); return;
            }
            // Deferred as well, so the new-exercise dialog opens after the combo's selection
            // handling.
            if (it == ExNew) { BeginInvoke((Action)NewExercise); return; }
            if (it == StandardName) ApplyStandard(); else LoadExercise(it);
            cmbEx.Text = it;
            lastExText = it;
        }
        // own dropdown (owner-drawn list, drag & drop reordering)
        private ToolStripDropDown exPopup;
        private int exPopupClosed;
        /// <summary>
        /// Replaces the combo's own list with an owner-drawn, reorderable list hosted in a
        /// ToolStripDropDown. A second request while it is open closes it.
        /// </summary>
        private void ShowExPopup() {
            if (exPopup != null && exPopup.Visible) { exPopup.Close(); return; }
            // A click on the combo that has just closed the popup would otherwise reopen it
            // immediately; 200 ms separates the two.
            if (Environment.TickCount - exPopupClosed < 200) return;   // click that closed it did not reopen it
            var list = new ExList();
            foreach (var it in cmbEx.Items) list.Items.Add(it.ToString());
            list.Font = cmbEx.Font;
            list.RowH = cmbEx.ItemHeight;
            list.IsSeparator = s => s == ExSeparator;
            // Standard, New and the separators stay fixed; only saved exercises can be dragged.
            list.IsMovable = s => s != ExSeparator && s != ExNew && s != StandardName;
            list.Display = s => s == ExNew ? "+  New exercise" : s;
            // Two extra pixels leave room for the list's border.
            list.Size = new Size(cmbEx.Width, list.VisibleRows * list.RowH + 2);
            var cur = list.Items.IndexOf(cmbEx.Text);
            if (cur >= 0) list.ScrollTo(cur);
            var host = new ToolStripControlHost(list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size };
            var dd = new ToolStripDropDown { Padding = Padding.Empty, BackColor = Theme.Input, AutoClose = true, DropShadowEnabled = false };
            dd.Items.Add(host);
            // Closed the way Escape closes it: under Mono, Close() from code leaves the hidden (later
            // disposed) dropdown holding the keyboard. The focus then goes to the exercise row: under
            // Mono, ActiveControl = null would leave it in the hidden list.
            list.Picked += it => { var esc = Message.Create(dd.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero); dd.PreProcessMessage(ref esc); PickExercise(it); ActiveControl = null; exRow.Focus(); };
            // A new order is saved to order.txt and the list rebuilt, keeping the current text.
            list.Reordered += order => { WriteExOrder(order); RefreshExercises(cmbEx.Text); };
            // The dropdown is disposed only after its Closed event has finished, and the field is
            // cleared only if no newer popup has replaced it.
            dd.Closed += (s, e) => { exPopupClosed = Environment.TickCount; BeginInvoke((Action)dd.Dispose); if (exPopup == dd) exPopup = null; };
            exPopup = dd;
            dd.Show(cmbEx, new Point(0, cmbEx.Height));
            list.Focus();
        }
        /// <summary>
        /// Chooses a name in this order: the typed text, then the song name, then the first unused
        /// "Exercise n". Example: with Exercise 1 and 2 present, the result is Exercise 3.
        /// </summary>
        private void SaveExercise() {
            var name = cmbEx.Text.Trim();
            if (name.Length == 0 || name == StandardName || name == ExNew || name == ExSeparator) {
                if (SongExName() != "") name = SongExName();
            }
            if (name.Length == 0 || name == StandardName || name == ExNew || name == ExSeparator) {
                var n = 1; while (System.IO.File.Exists(ExFile("Exercise " + n))) n++;
                name = "Exercise " + n;
            }
            try {
                System.IO.Directory.CreateDirectory(ExDir);
                // Copies the song next to the exercises first, so Serialize sees a path inside
                // that folder and stores only its file name.
                KeepSongWithExercises();
                System.IO.File.WriteAllText(ExFile(name), Serialize(false), Encoding.UTF8);
                // Reselects by the sanitized name, which is what the list will show.
                RefreshExercises(System.IO.Path.GetFileNameWithoutExtension(ExFile(name)));
            } catch (Exception ex) {
                // Only a failure to write is reported; the copied song, if any, stays.
                MessageBox.Show(this, "Saving failed: " + ex.Message, "Groove Metronom");
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves everything unchanged. Otherwise ApplyDict sets the
        /// controls, PushAll brings the engine in line even for values that did not change, and
        /// ApplyProgression rebuilds the chords.
        /// </summary>
        private void LoadExercise(string name) {
            var d = ReadIni(ExFile(name));
            if (d == null) return;
            ApplyDict(d);
            PushAll();
            ApplyProgression();
            ActiveControl = null;
        }
        private void DeleteExercise() {
            var name = cmbEx.Text.Trim();
            var path = ExFile(name);
            // Standard and typed names without a file are ignored; the user must confirm the rest.
            if (name.Length == 0 || !System.IO.File.Exists(path)) return;
            if (MessageBox.Show(this, "Delete exercise \"" + name + "\"?", "Groove Metronom", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { System.IO.File.Delete(path); } catch { }
            // A name left in order.txt after deletion drops out the next time the list is built.
            RefreshExercises("");
        }

        // --- UI ---------------------------------------------------------------

        private void StyleStart(bool running) {
            btnStart.Text = running ? "■  Stop" : "▶  Start";
            btnStart.BackColor = running ? Theme.MintDim : Theme.Mint;
            btnStart.ForeColor = running ? Theme.MintBright : Theme.Bg;
            btnStart.FlatAppearance.BorderColor = Theme.Mint;
            btnStart.FlatAppearance.MouseOverBackColor = running ? Theme.Blend(Theme.MintDim, Theme.Mint, 0.3f) : Theme.MintBright;
            // Called once during BuildUI before the Grooves Start button exists.
            if (btnGrStart != null) {
                btnGrStart.Text = running ? "■  Stop" : "▶  Start";
                btnGrStart.BackColor = running ? Theme.MintDim : Theme.Mint;
                btnGrStart.ForeColor = running ? Theme.MintBright : Theme.Bg;
                btnGrStart.FlatAppearance.BorderColor = Theme.Mint;
                btnGrStart.FlatAppearance.MouseOverBackColor = running ? Theme.Blend(Theme.MintDim, Theme.Mint, 0.3f) : Theme.MintBright;
            }
        }

        private Icon MakeIcon() {
            try {
                // The embedded icon resource is used if present; otherwise an icon is drawn in the
                // theme colours.
                var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
                if (s != null) return new Icon(s);
            } catch { }
            try {
                var bmp = new Bitmap(64, 64);
                using (var g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (var ring = new SolidBrush(Theme.Card)) g.FillEllipse(ring, 2, 2, 60, 60);
                    using (var ringPen = new Pen(Theme.Mint, 5)) g.DrawEllipse(ringPen, 4, 4, 56, 56);
                    using (var n = new SolidBrush(Theme.MintBright)) g.FillPolygon(n, new[] { new PointF(22, 50), new PointF(42, 50), new PointF(35, 14), new PointF(29, 14) });
                    using (var stroke = new Pen(Theme.Bg, 4)) g.DrawLine(stroke, 32, 44, 44, 20);
                }
                // Built from a 64×64 bitmap; if even that fails, the form keeps its default icon.
                return Icon.FromHandle(bmp.GetHicon());
            } catch { return null; }
        }

        /// <summary>
        /// Connects controls to the engine and to each other. Most handlers write a single engine
        /// field, while key, mode, sevenths and bars per chord rebuild the whole progression. Ends
        /// by showing the Metronome page.
        /// </summary>
        private void Wire() {
            sldBpm.ValueChanged += delegate { engine.Bpm = sldBpm.Value; lblBpm.Text = sldBpm.Value.ToString(); };
            btnMinus.Click += delegate { sldBpm.Value -= 1; };
            btnPlus.Click += delegate { sldBpm.Value += 1; };
            btnTap.Click += delegate { Tap(); };
            btnStart.Click += delegate { Toggle(); };

            numBeats.ValueChanged += delegate { SetBeatCount((int)numBeats.Value); };
            numDen.ValueChanged += delegate { RefreshIdle(); };
            // Index 0–3 becomes 1–4 clicks per beat; swing availability depends on it, so the
            // swing label is refreshed.
            cmbSub.SelectedIndexChanged += delegate { engine.Subdivision = new[] { 1, 2, 3, 4 }[cmbSub.SelectedIndex]; UpdateSwing(); };
            sldSwing.ValueChanged += delegate { engine.Swing = sldSwing.Value / 100.0; UpdateSwing(); };
            beats.BeatClicked += i => {
                // A copy is changed because the same array is shared with the beat panel and the
                // engine; SetStates then hands the new array to all three.
                var s = (int[])beatStates.Clone();
                // Each click cycles the beat 2 → 1 → 0 → 2.
                s[i] = s[i] == 2 ? 1 : (s[i] == 1 ? 0 : 2);
                SetStates(s);
            };
            cmbSound.SelectedIndexChanged += delegate { SetSound(); };
            // Fires only on a user pick, not when code sets the selection or text.
            cmbEx.SelectionChangeCommitted += delegate {
                if (cmbEx.SelectedItem == null) return;
                PickExercise(cmbEx.SelectedItem.ToString());
            };
            // Enter in the exercise box saves under the typed name unless the list is open.
            cmbEx.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && !cmbEx.DroppedDown) { e.SuppressKeyPress = true; SaveExercise(); ActiveControl = null; } };
            // Space already started or stopped on key-down (ProcessCmdKey); under Mono the focused
            // button or check box would still act on the key-up.
            KeyUp += (s, e) => { if (e.KeyCode == Keys.Space && ActiveControl is ButtonBase) e.Handled = true; };
            btnSave.Click += delegate { SaveExercise(); };
            btnDel.Click += delegate { DeleteExercise(); };

            sldVol.ValueChanged += delegate { engine.ClickVol = sldVol.Value / 100.0; };
            sldSubVol.ValueChanged += delegate { engine.SubVol = sldSubVol.Value / 100.0; };
            chkCountIn.CheckedChanged += delegate { engine.CountIn = chkCountIn.Checked; };
            chkGap.CheckedChanged += delegate { engine.GapOn = chkGap.Checked; };
            numGapPlay.ValueChanged += delegate { engine.GapPlay = (int)numGapPlay.Value; };
            numGapMute.ValueChanged += delegate { engine.GapMute = (int)numGapMute.Value; };

            cmbKey.SelectedIndexChanged += delegate { ApplyProgression(); };
            cmbMode.SelectedIndexChanged += delegate { ApplyProgression(); };
            chk7.CheckedChanged += delegate { ApplyProgression(); };
            numBars.ValueChanged += delegate { ApplyProgression(); };
            // The key names are rebuilt in the chosen notation and the index restored, so the same
            // key stays selected.
            chkGerman.CheckedChanged += delegate {
                var k = cmbKey.SelectedIndex;
                cmbKey.Items.Clear();
                cmbKey.Items.AddRange(Music.KeyNames(chkGerman.Checked));
                cmbKey.SelectedIndex = k;
                ApplyProgression();
            };
            btnApply.Click += delegate { ApplyProgression(); };
            txtProg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyProgression(); } };
            // The preset is applied later so the combo has finished setting its text to the preset
            // label, which is then replaced by the preset's progression.
            txtProg.SelectionChangeCommitted += delegate {
                var i = txtProg.SelectedIndex;
                if (i < 0 || i >= Presets.Length) return;
                var p = Presets[i];
                BeginInvoke((Action)(() => {
                    txtProg.Text = p.Prog;
                    // Changing the mode already triggers ApplyProgression; the check skips that
                    // extra pass when the preset's mode is the current one.
                    if (cmbMode.SelectedIndex != p.Mode) cmbMode.SelectedIndex = p.Mode;
                    ApplyProgression();
                }));
            };
            cmbFills.SelectedIndexChanged += delegate {
                // A cleared selection (-1) is treated as "No fills".
                engine.FillEvery = FillMap[Math.Max(0, cmbFills.SelectedIndex)];
                grooves.FillEvery = engine.FillEvery;
                grooves.Invalidate();
            };
            // Returns to the click chosen in cmbClick, or the first click if none is selected.
            btnClickMode.Click += delegate { cmbSound.SelectedIndex = Math.Max(0, cmbClick.SelectedIndex); };
            // Returns to the remembered groove, at least groove 1, at its index after the seven
            // clicks.
            btnDrumsMode.Click += delegate { cmbSound.SelectedIndex = 7 + Math.Max(1, lastGroove) - 1; };
            btnGroove.Click += delegate { grooves.ShowSelectedStyle(); ShowPage(6); };
            // Ignored while SetSound is updating cmbClick, so the two combos do not feed each
            // other.
            cmbClick.SelectedIndexChanged += delegate { if (!soundUiSync && cmbClick.SelectedIndex >= 0) cmbSound.SelectedIndex = cmbClick.SelectedIndex; };

            btnInfo.Click += delegate {
                MessageBox.Show(this,
                    "Groove Metronom\nVersion " + AppVersion + "  ·  Updated " + BuildDate() + "\n\nMade by torbeNix\n\n" +
                    "Idea, design & testing: torbeNix.\nThe code was written with the help of AI (Claude) – I'm not a programmer.\n\n" +
                    "Drums and percussion: \"Virtuosity Drums\" – Versilian Studios & Karoryfer Samples (CC0)\n\n" +
                    "Guitar: \"FSBS Electric Guitar Clean #2 (Jazz)\" – FreePats (CC0)\n\nDrone and clicks are generated by the program.",
                    "Info & Credits", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Each drone setting also calls DroneChanged after writing its field.
            chkDrone.CheckedChanged += delegate { engine.DroneOn = chkDrone.Checked; engine.DroneChanged(); };
            cmbDroneMode.SelectedIndexChanged += delegate { engine.DroneMode = cmbDroneMode.SelectedIndex; engine.DroneChanged(); };
            cmbDroneSound.SelectedIndexChanged += delegate { engine.DroneSound = cmbDroneSound.SelectedIndex; engine.DroneChanged(); };
            sldDrone.ValueChanged += delegate { engine.DroneVol = sldDrone.Value / 100.0; };

            // Settings are saved only outside screenshot mode; the UI timer stops before the
            // engine is disposed so no tick runs against it.
            FormClosing += (s, e) => { if (shotPath == null) SaveSettings(); uiTimer.Stop(); engine.Dispose(); };
            Shown += OnShown;
            btnPageMetro.Click += delegate { ShowPage(0); };
            btnPageTheory.Click += delegate { ShowPage(1); };
            btnPageModes.Click += delegate { ShowPage(2); };
            btnPageCircle.Click += delegate { ShowPage(3); };
            btnPagePlay.Click += delegate { ShowPage(4); };
            btnPageChords.Click += delegate { ShowPage(5); };
            btnPageGrooves.Click += delegate { grooves.ShowSelectedStyle(); ShowPage(6); };
            btnImport.Click += delegate { ImportExerciseDialog(); };
            // Sets the initial visibility and tab styles.
            ShowPage(0);
        }

        /// <summary>
        /// Baseline values for a first start; LoadSettings runs right after and overwrites anything
        /// it finds.
        /// </summary>
        private void SetDefaults() {
            sldBpm.Value = 100;
            chkCountIn.Checked = true;
            numBeats.Value = 4; numDen.Value = 4; cmbSub.SelectedIndex = 0;
            sldSwing.Value = 0;
            cmbSound.SelectedIndex = 0; sldVol.Value = 20; sldSubVol.Value = 45;
            numGapPlay.Value = 4; numGapMute.Value = 2;
            // Key index 4 and mode index 1, which UseCircleKey treats as Minor.
            cmbKey.SelectedIndex = 4; cmbMode.SelectedIndex = 1;
            txtProg.Text = "1 5 4"; numBars.Value = 1;
            chkDrone.Checked = true; cmbDroneMode.SelectedIndex = 0; cmbDroneSound.SelectedIndex = 0; sldDrone.Value = 40;
            cmbFills.SelectedIndex = 1;
            UpdateSwing();
            RefreshExercises("");
        }

        /// <summary>
        /// Writes every engine setting from the current controls. Change handlers fire only on
        /// actual changes, so this catches values that were set to what they already were.
        /// </summary>
        private void PushAll() {
            engine.Bpm = sldBpm.Value;
            lblBpm.Text = sldBpm.Value.ToString();
            engine.BeatsPerBar = beatStates.Length;
            engine.BeatStates = beatStates;
            engine.Subdivision = new[] { 1, 2, 3, 4 }[cmbSub.SelectedIndex];
            engine.Swing = sldSwing.Value / 100.0;
            // SetSound may also change the meter for odd-meter grooves, which runs the beat-count
            // handler.
            SetSound();
            engine.ClickVol = sldVol.Value / 100.0;
            engine.SubVol = sldSubVol.Value / 100.0;
            engine.CountIn = chkCountIn.Checked;
            engine.GapOn = chkGap.Checked;
            engine.GapPlay = (int)numGapPlay.Value; engine.GapMute = (int)numGapMute.Value;
            engine.DroneOn = chkDrone.Checked;
            engine.DroneMode = cmbDroneMode.SelectedIndex; engine.DroneSound = cmbDroneSound.SelectedIndex; engine.DroneVol = sldDrone.Value / 100.0;
            engine.FillEvery = FillMap[Math.Max(0, cmbFills.SelectedIndex)];
            engine.FillLength = grooves.FillLength;
            engine.Variation = sldGrVar.Value / 100.0;
        }

        // Swing works in click mode at "Eighths" and "Sixteenths",
        // in drums mode unless the grid is triplets.
        private void UpdateSwing() {
            int v = sldSwing.Value, sub = cmbSub.SelectedIndex, snd = cmbSound.SelectedIndex;
            // In click mode swing applies only to Eighths (1) and Sixteenths (3); in drum mode it
            // applies to any grid except triplets.
            bool active = snd < 7 ? (sub == 1 || sub == 3) : engine.CountGrid() != 3;
            // The shown ratio is 50 plus a quarter of the slider in integer division, e.g. 30 → 57
            // % and 100 → 75 %; 0 reads "straight".
            lblSwing.Text = !active ? "–" : (v == 0 ? "straight" : (50 + v / 4) + " %");
            lblSwing.ForeColor = active ? Theme.MintBright : Theme.Muted;
        }

        /// <summary>
        /// Keeps the states of the beats that remain and adds normal beats, e.g. [2,1,1,1] grown to
        /// 6 gives [2,1,1,1,1,1] and shrunk to 3 gives [2,1,1].
        /// </summary>
        private void SetBeatCount(int n) {
            var s = new int[n];
            for (int i = 0; i < n; i++) s[i] = i < beatStates.Length ? beatStates[i] : 1;
            SetStates(s);
            engine.BeatsPerBar = n;
            RefreshIdle();
        }
        /// <summary>
        /// The same array goes to the panel and the engine, so a later change must build a new
        /// array rather than edit this one.
        /// </summary>
        private void SetStates(int[] a) {
            beatStates = a;
            beats.States = a;
            beats.Invalidate();
            engine.BeatStates = a;
        }
        /// <summary>
        /// Builds states for the current beat count, e.g. with 4 beats: All [2,1,1,1], Only the 1
        /// [2,0,0,0], 2 &amp; 4 [0,1,0,1], 1 &amp; 3 [2,0,1,0], No accent [1,1,1,1].
        /// </summary>
        private void Preset(int p) {
            int n = beatStates.Length;
            var s = new int[n];
            for (int i = 0; i < n; i++)
                switch (p) {
                    case 0: s[i] = i == 0 ? 2 : 1; break;          // all
                    case 1: s[i] = i == 0 ? 2 : 0; break;          // only the 1
                    case 2: s[i] = i % 2 == 1 ? 1 : 0; break;      // 2 & 4
                    case 3: s[i] = i % 2 == 0 ? (i == 0 ? 2 : 1) : 0; break; // 1 & 3
                    default: s[i] = 1; break;
                }
            SetStates(s);
        }

        private void Tap() {
            double now = clock.Elapsed.TotalMilliseconds;
            // A pause longer than two seconds starts a new tap sequence.
            if (taps.Count > 0 && now - taps[taps.Count - 1] > 2000) taps.Clear();
            taps.Add(now);
            // Only the last six taps count, so the tempo follows a tapping speed that changes.
            if (taps.Count > 6) taps.RemoveAt(0);
            if (taps.Count >= 2) {
                // Average interval over the whole span, e.g. taps at 0, 500 and 1000 ms give 500
                // ms and 120 BPM.
                double avg = (taps[taps.Count - 1] - taps[0]) / (taps.Count - 1);
                sldBpm.Value = (int)Math.Round(60000.0 / avg);
            }
        }

        private void Toggle() {
            if (engine.Running) {
                engine.Stop();
                // Pending beat events are discarded on stop and again before start, so a new run
                // does not show beats from the previous one.
                while (engine.Events.TryDequeue(out _)) { }
                activeBeat = -1;
                StyleStart(false);
                RefreshIdle();
            } else {
                while (engine.Events.TryDequeue(out _)) { }
                // Step, beat sample and off-beat markers are reset so the display starts clean on
                // the first new event.
                curStep = -1; lastBeatSample = -1; activeAnd = -1;
                engine.Start();
                StyleStart(true);
            }
        }

        private void ApplyProgression() {
            // Returns early while the controls are not created yet.
            if (cmbKey == null || txtProg == null) return;
            string err;
            bool de = chkGerman.Checked;
            var seq = Music.Parse(txtProg.Text, cmbKey.SelectedIndex, cmbMode.SelectedIndex, chk7.Checked, de, (int)numBars.Value, out err);
            // The scale line updates even when the progression has an error.
            lblScale.Text = Music.ScaleText(cmbKey.SelectedIndex, cmbMode.SelectedIndex, de);
            // On a parse error only the message is shown; the previous steps stay in the display
            // and the engine.
            if (seq == null) {
                lblStatus.ForeColor = Theme.Error;
                lblStatus.Text = err;
                return;
            }
            steps = seq;
            engine.SetProgression(seq.ToArray());
            lblStatus.Text = "";
            RefreshIdle();
        }

        private string[] ChipTexts() {
            // Chords lasting more than one bar get a count, e.g. a two-bar "Am" becomes "Am  ×2".
            return steps.Select(x => x.Bars > 1 ? x.Symbol + "  ×" + x.Bars : x.Symbol).ToArray();
        }

        private void RefreshIdle() {
            // Shows the progression's first and second chord while stopped; while running,
            // HandleEvent owns the display.
            if (disp == null || engine.Running) return;
            disp.Chips = ChipTexts();
            disp.ChipIdx = steps.Count > 0 ? 0 : -1;
            if (steps.Count > 0) { disp.Now = steps[0].Symbol; disp.NowDeg = steps[0].Degree; }
            // With a single chord the "next" slot stays empty.
            if (steps.Count > 0) { var nx = steps[steps.Count > 1 ? 1 : 0]; disp.Next = steps.Count > 1 ? nx.Symbol : ""; disp.NextDeg = steps.Count > 1 ? nx.Degree : ""; }
            disp.Info = beatStates.Length + "/" + numDen.Value;
            disp.Status = "READY";
            disp.StatusWarn = false;
            disp.NextSoon = false;
            disp.Beats = beatStates.Length;
            disp.Beat = -1;
            disp.Invalidate();
        }

        /// <summary>
        /// Runs every 15 ms. Events are handled only once the engine has actually played their
        /// sample position, so the display follows what is heard rather than what is scheduled. The
        /// tick then derives the off-beat blink, the active sub-click and the glow levels.
        /// </summary>
        private void OnUiTick(object sender, EventArgs e) {
            double now = clock.Elapsed.TotalMilliseconds;
            if (engine.Running) {
                long played = engine.PlayedSamples();
                TickEvent ev;
                while (engine.Events.TryPeek(out ev) && ev.Sample <= played) {
                    engine.Events.TryDequeue(out ev);
                    HandleEvent(ev, now);
                }
                // Blink the off-beat at the position the engine reports for it
                if (lastBeatSample >= 0 && activeAnd != activeBeat) {
                    // Samples per beat at the current tempo, with a floor of 20 BPM, e.g. half a
                    // second of samples at 120 BPM.
                    double samplesPerBeat = Engine.SR * 60.0 / Math.Max(20, engine.Bpm);
                    double fraction = (played - lastBeatSample) / samplesPerBeat;
                    // The off-beat lights once the beat has passed the engine's off-beat fraction;
                    // the 1.2 upper limit keeps it from lighting long after a late beat event.
                    if (fraction >= engine.OffbeatFraction() && fraction < 1.2) { activeAnd = activeBeat; lastAndMs = now; }
                }
            }
            // The sub-click positions are read from the engine on every tick, so swing and
            // subdivision changes show at once even while stopped.
            int grid = engine.CountGrid();
            var subPos = new double[grid];
            for (int d = 0; d < grid; d++) subPos[d] = engine.SubOffset(d, grid);
            beats.Grid = grid;
            beats.SubPos = subPos;
            // which sub-click runs right now (for the grid in the selected beat)
            if (engine.Running && lastBeatSample >= 0 && activeBeat >= 0) {
                double samplesPerBeat = Engine.SR * 60.0 / Math.Max(20, engine.Bpm);
                double fraction = (engine.PlayedSamples() - lastBeatSample) / samplesPerBeat;
                int act = 0;
                // Picks the last sub-position already reached, e.g. with 4 positions and fraction
                // 0.6 it finds the one at or below 0.6.
                for (int d = grid - 1; d >= 0; d--) if (fraction >= subPos[d]) { act = d; break; }
                // Beat and sub-position in one number, e.g. beat 2 in a grid of 4 at position 1
                // gives 9; a new value restarts the sub glow.
                int key = activeBeat * grid + act;
                if (key != activeSub) { activeSub = key; lastSubMs = now; }
            } else activeSub = -1;
            beats.ActiveSub = activeSub;
            // Fades linearly over 180 ms, e.g. half strength 90 ms after the sub-click started.
            beats.SubGlow = (float)Math.Max(0, 1 - (now - lastSubMs) / 180.0);
            UpdatePlay(now);
            // Beat glow fades over 220 ms, off-beat over 200 ms and the chord-change pulse over
            // 700 ms.
            float glow = (float)Math.Max(0, 1 - (now - lastBeatMs) / 220.0);
            float andGlow = (float)Math.Max(0, 1 - (now - lastAndMs) / 200.0);
            float pulse = (float)Math.Max(0, 1 - (now - lastStepMs) / 700.0);
            beats.Active = engine.Running ? activeBeat : -1;
            beats.ActiveAnd = engine.Running && andGlow > 0 ? activeAnd : -1;
            beats.AndGlow = andGlow;
            // After stopping, repaints continue only until the glows have faded, then stop.
            if (engine.Running || beats.Glow > 0 || disp.Pulse > 0) {
                beats.Glow = glow;
                disp.Glow = glow;
                disp.Pulse = pulse;
                beats.Invalidate();
                disp.Invalidate();
            }
        }

        private void HandleEvent(TickEvent ev, double now) {
            // Only the beat events (Tick 0) drive the display; any other tick is skipped.
            if (ev.Tick != 0) return;
            activeBeat = ev.Beat;
            lastBeatMs = now;
            lastBeatSample = ev.Sample;
            lastEvBar = ev.Bar;
            activeAnd = -1;
            disp.Beat = ev.Beat;
            disp.Beats = ev.BeatsPerBar;

            // During the count-in the display shows the count and the first chord as next, without
            // a chord chip.
            if (ev.CountIn) {
                disp.Now = (ev.Beat + 1).ToString();
                disp.NowDeg = "count-in …";
                disp.Status = "COUNT-IN";
                disp.StatusWarn = false;
                if (steps.Count > 0) { disp.Next = steps[0].Symbol; disp.NextDeg = steps[0].Degree; }
                disp.NextSoon = true;
                disp.Info = "";
                disp.ChipIdx = -1;
                return;
            }
            if (steps.Count == 0) return;
            // The step counter wraps through the progression, so it may keep counting past the
            // last chord.
            int stepIdx = ev.Step % steps.Count;
            var step = steps[stepIdx];
            // The chord-change pulse fires on the first beat of a new chord, or of a repeat of the
            // same chord at its first bar.
            if (ev.Beat == 0 && (stepIdx != curStep || ev.BarInStep == 0)) lastStepMs = now;
            curStep = stepIdx;
            var next = steps[(stepIdx + 1) % steps.Count];

            disp.Now = step.Symbol;
            disp.NowDeg = step.Degree;
            disp.Next = next.Symbol;
            disp.NextDeg = next.Degree;
            disp.Chips = ChipTexts();
            disp.ChipIdx = stepIdx;
            // "Next soon" lights in the last bar of a chord, unless the progression has only one
            // chord.
            disp.NextSoon = ev.BarInStep >= step.Bars - 1 && steps.Count > 1;
            disp.Info = "Bar " + (ev.BarInStep + 1) + " of " + step.Bars + "   ·   " + ev.BeatsPerBar + "/" + numDen.Value;
            // Silent bars from the timing trainer show a warning until the click returns.
            if (ev.Muted) { disp.Status = "SILENT – keep counting!"; disp.StatusWarn = true; }
            else { disp.Status = engine.GapOn ? "PLAY" : "PLAYING"; disp.StatusWarn = false; }
        }

        /// <summary>
        /// Global shortcuts. Space starts or stops unless a text field has focus, and T taps unless
        /// a text or number field has focus. Up/Down change the tempo by 1, or by 5 with Shift,
        /// unless such a field or any combo has focus. Everything else goes to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            var act = ActiveControl;
            var cmb = act as ComboBox;
            bool textField = act is TextBox || (cmb != null && cmb.DropDownStyle == ComboBoxStyle.DropDown);
            bool numberField = textField || act is NumericUpDown;
            if (keyData == Keys.Space && !textField) { Toggle(); return true; }
            if (!numberField && keyData == Keys.T) { Tap(); return true; }
            if (!numberField && !(act is ComboBox)) {
                if (keyData == Keys.Up) { sldBpm.Value += 1; return true; }
                if (keyData == Keys.Down) { sldBpm.Value -= 1; return true; }
                if (keyData == (Keys.Shift | Keys.Up)) { sldBpm.Value += 5; return true; }
                if (keyData == (Keys.Shift | Keys.Down)) { sldBpm.Value -= 5; return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnShown(object sender, EventArgs e) {
            ActiveControl = null;
            // The missing-device warning appears only outside screenshot mode.
            if (shotPath == null && !engine.DeviceOk)
                MessageBox.Show(this, "No audio device found. The display still runs, but you won't hear anything.", "Groove Metronom",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (shotPath == null) return;

            // screenshot mode: set up the requested view, let it run, save the client area as PNG and close
            bool hidden = shotPath.Contains("hidden");
            // Off-screen placement keeps the window out of sight while it still renders.
            if (hidden) Location = new Point(-8000, 0);
            else { TopMost = true; Activate(); }
            cmbSound.SelectedIndex = 4;
            cmbSub.SelectedIndex = 0;
            if (shotPath.Contains("theory")) ShowPage(1);
            if (shotPath.Contains("modes")) ShowPage(2);
            if (shotPath.Contains("guitar")) { chkGuitar.Checked = true; ShowPage(2); }
            if (shotPath.Contains("play")) {
                var songEnv = Environment.GetEnvironmentVariable("GM_SONG");
                if (songEnv != null) LoadSong(songEnv, true);
                var transposeEnv = Environment.GetEnvironmentVariable("GM_TRANSPOSE");
                // Environment values are parsed with int.Parse, so a malformed value throws here.
                if (transposeEnv != null && song != null) SetTranspose(song.ShiftTo(int.Parse(transposeEnv)));
                var viewEnv = Environment.GetEnvironmentVariable("GM_VIEW");
                if (viewEnv != null) play.View = int.Parse(viewEnv);
                if (Environment.GetEnvironmentVariable("GM_LEGEND") != null) play.LegendOpen = true;
                if (Environment.GetEnvironmentVariable("GM_RESTARTTEST") != null && song != null) {
                    ResumeAt(20);
                    play.ScrollToMeasure(20);
                    // One-shot timer: it restarts the song 1.2 s after resuming at measure 20.
                    var rt = new Timer { Interval = 1200 };
                    rt.Tick += (s3, e3) => { rt.Stop(); RestartSong(); };
                    rt.Start();
                }
                var loopAtEnv = Environment.GetEnvironmentVariable("GM_LOOPAT");
                if (loopAtEnv != null) SetLoop(int.Parse(loopAtEnv), int.Parse(loopAtEnv));
                if (songEnv != null && Environment.GetEnvironmentVariable("GM_LOOP") != null) SetLoop(1, 2);
                var posEnv = Environment.GetEnvironmentVariable("GM_POS");
                if (posEnv != null && play.Song != null) {
                    play.Pos = double.Parse(posEnv, System.Globalization.CultureInfo.InvariantCulture);
                    play.ScrollToMeasure(play.Song.Measures.FindLastIndex(m => m.Start <= play.Pos + 1e-6));
                }
                chkCountIn.Checked = false;
                ShowPage(4);
            }
            if (shotPath.Contains("pent")) cmbMode.SelectedIndex = 9;
            if (shotPath.Contains("exlist")) BeginInvoke((Action)(() => { cmbEx.Focus(); cmbEx.DroppedDown = true; }));
            if (shotPath.Contains("circle")) { circle.Selected = 1; ShowPage(3); }
            if (shotPath.Contains("chords")) {
                ShowPage(5);
                if (shotPath.Contains("chordsD")) cmbChordsKey.SelectedIndex = 2;
                if (shotPath.Contains("notes")) btnChNotes.PerformClick();
            }
            // Starts playback so the screenshot shows a running beat.
            Toggle();
            var t = new Timer { Interval = 20 };
            var shotClock = Stopwatch.StartNew();
            t.Tick += (s2, e2) => {
                // Waits at least 2.5 s, and up to 6 s for an off-beat glow above 0.7, so the
                // picture shows an active beat highlight.
                if (shotClock.ElapsedMilliseconds < 2500) return;
                if (shotClock.ElapsedMilliseconds < 6000 && (beats.ActiveAnd < 0 || !(beats.AndGlow > 0.7f))) return;
                System.Threading.Thread.Sleep(30);
                t.Stop();
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    if (hidden) {
                        // Without a visible screen area, the whole window is rendered into a
                        // bitmap and shifted by the client origin's offset, leaving only the
                        // client area.
                        using (var full = new Bitmap(Width, Height)) {
                            DrawToBitmap(full, new Rectangle(0, 0, Width, Height));
                            var origin = PointToScreen(Point.Empty);
                            using (var g = Graphics.FromImage(bmp)) g.DrawImage(full, -(origin.X - Left), -(origin.Y - Top));
                        }
                    } else {
                        // Copies the visible client area straight from the screen.
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                    }
                    bmp.Save(shotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                Close();
            };
            t.Start();
        }

        // --- Settings ---

        private static readonly ProgPreset[] Presets = {
            new ProgPreset("Funk Vamp: i7 (Dorian)", 2, "i7:4"), new ProgPreset("Funk: i7 – IV7 (Dorian)", 2, "i7:2 IV7:2"), new ProgPreset("Funk: i7 – iv7 (Minor)", 1, "i7:2 iv7:2"),
            new ProgPreset("Funk: I7 – IV7 (Mixolydian)", 3, "I7:2 IV7:2"), new ProgPreset("Jazz: ii7 – V7 – Imaj7", 0, "ii7 V7 Imaj7:2"),
            new ProgPreset("Jazz Minor: iiø7 – V7 – i7", 1, "iiø7 V7 i7:2"), new ProgPreset("Blues (12 bars)", 3, "I7:4 IV7:2 I7:2 V7 IV7 I7 V7"),
            new ProgPreset("Soul: Imaj7 – vi7 – ii7 – V7", 0, "Imaj7 vi7 ii7 V7"), new ProgPreset("Neo-Soul: IVmaj7 – iii7 – vi7", 0, "IVmaj7 iii7 vi7:2"),
            new ProgPreset("Fusion: Imaj7 – ♭VIImaj7", 0, "Imaj7:2 bVIImaj7:2"), new ProgPreset("Fusion Minor: i7 – VImaj7 – VII7", 1, "i7:2 VImaj7 VII7"),
            new ProgPreset("Rock: I – VII – IV – I (Mixolydian)", 3, "I VII IV I"), new ProgPreset("Pop: I – V – vi – IV", 0, "I V vi IV"),
            new ProgPreset("Pentatonic Funk: i7 – IV7 (Minor Pent.)", 9, "i7:2 IV7:2"), new ProgPreset("Blues Vamp: I7 – IV7 (Blues)", 10, "I7:2 IV7:2")
        };

        /// <summary>
        /// A progression preset: Label is shown in the list, Mode is a cmbMode index, and Prog
        /// replaces the text when the preset is picked.
        /// </summary>
        private class ProgPreset {
            public string Label;
            public string Prog;
            public int Mode;
            /// <summary>
            /// The argument order is label, mode, progression, which differs from the field order.
            /// </summary>
            public ProgPreset(string l, int m, string p) { Label = l; Mode = m; Prog = p; }
        }

        /// <summary>
        /// Colour table for the transposition menu in ShowKeyMenu.
        /// </summary>
        private class DarkMenuColors : ProfessionalColorTable {
            public override Color MenuItemSelected { get { return Theme.MintDim; } }
            public override Color MenuItemBorder { get { return Theme.Mint; } }
            public override Color MenuBorder { get { return Theme.Border; } }
            public override Color ToolStripDropDownBackground { get { return Theme.Input; } }
        }

        /// <summary>
        /// Per-user settings file under the roaming application data folder.
        /// </summary>
        static string SettingsPath {
            get {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GrooveMetronom", "settings.ini");
            }
        }

        /// <summary>
        /// A failure to save is silently ignored.
        /// </summary>
        private void SaveSettings() {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath));
                System.IO.File.WriteAllText(SettingsPath, Serialize(true), Encoding.UTF8);
            } catch { }
        }

        // key=value lines — no XML escaping, no namespace problems, robust against typos
        private string Serialize(bool withTheme) {
            // One key=value line per setting; exercises use the same format without the zoom line.
            var sb = new StringBuilder();
            Action<string, object> put = (k, v) => sb.AppendLine(k + "=" + v);
            put("bpm", sldBpm.Value);
            put("beats", string.Join(",", beatStates.Select(x => x.ToString()).ToArray()));
            put("denv", numDen.Value);
            put("sub", cmbSub.SelectedIndex);
            put("swing", sldSwing.Value);
            // Both the sound index and its text are written; ApplyDict prefers the text, so a
            // saved sound is still found if the list order changes.
            put("sound", cmbSound.SelectedIndex);
            put("soundname", cmbSound.Text);
            put("vol", sldVol.Value);
            put("subvol", sldSubVol.Value);
            put("countin2", chkCountIn.Checked ? 1 : 0);
            put("gap", chkGap.Checked ? 1 : 0);
            put("gapplay", numGapPlay.Value);
            put("gapmute", numGapMute.Value);
            put("key", cmbKey.SelectedIndex);
            put("mode", cmbMode.SelectedIndex);
            put("seventh", chk7.Checked ? 1 : 0);
            put("german", chkGerman.Checked ? 1 : 0);
            put("prog", txtProg.Text);
            put("bars", numBars.Value);
            put("drone", chkDrone.Checked ? 1 : 0);
            put("dronemode", cmbDroneMode.SelectedIndex);
            put("dronesound", cmbDroneSound.SelectedIndex);
            put("dronevol", sldDrone.Value);
            put("fills", cmbFills.SelectedIndex);
            put("filllen", grooves.FillLength);
            put("variation", sldGrVar.Value);
            put("guitar", chkGuitar.Checked ? 1 : 0);
            put("song", song != null ? SongPathForSave(song.FilePath) : "");
            put("transpose", song != null ? song.Transposed : 0);
            put("songvol", sldPaVol.Value);
            put("hear", chkPaHear.Checked ? 1 : 0);
            put("paview", play.View);
            // Stored with invariant culture and three decimals, e.g. 1.25 as "1.250", so it parses
            // the same under any locale.
            if (withTheme) put("zoom", zoom.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Splits each line at its first '='. Lines without one, or with nothing before it, are
        /// skipped, and later duplicates win. Returns null if the file is missing or unreadable.
        /// </summary>
        static Dictionary<string, string> ReadIni(string path) {
            try {
                if (!System.IO.File.Exists(path)) return null;
                var d = new Dictionary<string, string>();
                foreach (var line in System.IO.File.ReadAllLines(path, Encoding.UTF8)) {
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                }
                return d;
            } catch { return null; }
        }

        /// <summary>
        /// A missing settings file keeps the defaults.
        /// </summary>
        private void LoadSettings() {
            var d = ReadIni(SettingsPath);
            if (d == null) return;
            ApplyDict(d);
        }

        private void ApplyDict(Dictionary<string, string> d) {
            // gi returns the parsed integer or the given default; comb accepts only an index that
            // exists; nud clamps into the control's range.
            Func<string, int, int> gi = (k, def) => { string v; int n; return d.TryGetValue(k, out v) && int.TryParse(v, out n) ? n : def; };
            Action<ComboBox, string> comb = (c, k) => { int i = gi(k, c.SelectedIndex); if (i >= 0 && i < c.Items.Count) c.SelectedIndex = i; };
            Action<NumericUpDown, string> nud = (n, k) => { int v = gi(k, (int)n.Value); n.Value = Math.Max((int)n.Minimum, Math.Min((int)n.Maximum, v)); };

            // 90 BPM if the key is missing or not a number.
            sldBpm.Value = gi("bpm", 90);
            string bs;
            if (d.TryGetValue("beats", out bs)) try {
                    var toks = bs.Split(',');
                    // Each state is clamped to 0–2, e.g. "2,1,5" gives [2,1,2]; a token that is
                    // not an integer discards the whole list.
                    var vals = toks.Select(x => Math.Max(0, Math.Min(2, int.Parse(x)))).ToArray();
                    // Setting numBeats runs SetBeatCount first; the following SetStates then
                    // replaces its result with the saved states.
                    if (vals.Length >= 1 && vals.Length <= 12) { numBeats.Value = vals.Length; SetStates(vals); }
            } catch { }
            numDen.Value = PowNum.Snap(gi("denv", 4));
            comb(cmbSub, "sub");
            sldSwing.Value = gi("swing", 0);
            string sn; int idx = d.TryGetValue("soundname", out sn) ? cmbSound.Items.IndexOf(sn) : -1;
            // Falls back to the stored index when the stored name is no longer in the list.
            if (idx >= 0) cmbSound.SelectedIndex = idx; else comb(cmbSound, "sound");
            sldVol.Value = gi("vol", 20);
            sldSubVol.Value = gi("subvol", 45);
            chkCountIn.Checked = gi("countin2", 1) == 1;
            chkGap.Checked = gi("gap", 0) == 1;
            nud(numGapPlay, "gapplay"); nud(numGapMute, "gapmute");
            // German notation is set before the key, because its handler rebuilds the key list.
            chkGerman.Checked = gi("german", 0) == 1;
            comb(cmbKey, "key"); comb(cmbMode, "mode");
            chk7.Checked = gi("seventh", 0) == 1;
            string pg; if (d.TryGetValue("prog", out pg)) txtProg.Text = pg;
            nud(numBars, "bars");
            chkDrone.Checked = gi("drone", 1) == 1;
            comb(cmbDroneMode, "dronemode"); comb(cmbDroneSound, "dronesound"); sldDrone.Value = gi("dronevol", 40);
            comb(cmbFills, "fills");
            // Fill length is clamped to 0–2 and written to the engine directly, since it has no
            // control handler here.
            grooves.FillLength = Math.Max(0, Math.Min(2, gi("filllen", 1)));
            engine.FillLength = grooves.FillLength;
            sldGrVar.Value = Math.Max(0, Math.Min(100, gi("variation", 50)));
            chkGuitar.Checked = gi("guitar", 0) == 1;
            sldPaVol.Value = gi("songvol", 20);
            chkPaHear.Checked = gi("hear", 1) == 1;
            play.View = gi("paview", play.View);
            string sp;
            // A file without a song key leaves the current song in place; a key that is empty or
            // unresolvable clears it.
            if (d.TryGetValue("song", out sp)) {
                var path = ResolveSongPath(sp.Trim());
                // The transposition is applied only when the song loaded.
                if (path != null && LoadSong(path, false)) SetTranspose(gi("transpose", 0));
                // No song, or one that did not load: a song from before must not stay with this exercise.
                else { song = null; play.Song = null; engine.SetSong(null); SetLoop(-1, -1); play.Invalidate(); }
            }
            UpdateSwing();
        }

        /// <summary>
        /// While running, the current measure becomes the resume point before stopping. While
        /// stopped, the view scrolls to the resume measure and playback starts.
        /// </summary>
        private void PlayPause() {
            if (engine.Running) {
                if (song != null && play.Pos >= 0) {
                    int mi = song.Measures.FindLastIndex(m => m.Start <= play.Pos + 1e-6);
                    // A position before the first measure resumes at measure 0.
                    if (mi < 0) mi = 0;
                    ResumeAt(mi);
                }
                Toggle(); return;
            }
            if (song != null) play.ScrollToMeasure(CurrentResumeMeasure());
            play.Paused = false;
            Toggle();
        }

        // Resume point = where Stop/Restart would begin: the loop start if a loop is set
        // and the measure lies outside it, otherwise the last played measure
        private void ResumeAt(int mi) {
            // With a loop set, SongOffset counts from the loop start. Example: loop 4–7, stop in
            // measure 10 → offset 0 at the loop start; stop in measure 5 → offset from the start
            // of 4 to the start of 5.
            double q = song.Measures[mi].Start;
            if (play.LoopA >= 0) {
                if (mi < play.LoopA || mi > play.LoopB) q = song.Measures[play.LoopA].Start;   // outside → loop start
                engine.SongOffset = q - song.Measures[play.LoopA].Start;   // loop time starts there
            } else engine.SongOffset = q;
            play.Pos = q;
            // A position after the beginning marks the song as paused, which UpdatePlay shows as
            // "Resume".
            play.Paused = engine.SongOffset > 0;
            play.Invalidate();
        }

        private int CurrentResumeMeasure() {
            // Reverses ResumeAt: adds the loop start back to the offset and finds the measure
            // containing that position, at least measure 0.
            double q = engine.SongOffset + (play.LoopA >= 0 ? song.Measures[play.LoopA].Start : 0);
            int i = song.Measures.FindLastIndex(m => m.Start <= q + 1e-6);
            return Math.Max(0, i);
        }

        // restarts the song at the beginning / start of the loop
        private void RestartSong() {
            // Restarting also restarts the loop's elapsed-time clock and clears the resume point.
            loopElapsedMs = 0;
            engine.SongOffset = 0;
            play.Paused = false;
            play.Pos = -1;
            if (song != null) play.ScrollToMeasure(play.LoopA >= 0 ? play.LoopA : 0);
            if (engine.Running) {
                // While running, stale events and beat markers are cleared before the engine
                // restarts.
                while (engine.Events.TryDequeue(out _)) { }
                activeBeat = -1; lastBeatSample = -1; curStep = -1; activeAnd = -1;
                engine.Restart();
            }
            play.Invalidate();
        }

        // --- Play-Along -------------------------------------------------------

        private void BuildPlayAlong() {
            // Builds the Play-Along page and its header row. Its tempo, click volume and count-in
            // controls are two-way mirrors of the Metronome controls, each guarded by a flag so a
            // change does not bounce back.
            play = new PlayAlongPage(S);
            play.Bounds = R(16, 132, 1088, 704);
            play.HeaderH = D(52);
            play.Visible = false;
            Controls.Add(play);
            btnPaOpen = AddButton(play, "Open…", 14, 9, 70, 28);
            btnPaRestart = AddButton(play, "⏮", 90, 9, 34, 28); // back to the beginning / loop start
            btnPaStart = AddButton(play, "▶  Play", 128, 9, 86, 28);
            btnPaMinus = AddButton(play, "−5", 222, 9, 38, 28);
            sldPaBpm = AddSlider(play, 264, 10, 100, 26, 30, MaxBpm);
            btnPaPlus = AddButton(play, "+5", 368, 9, 38, 28);
            lblPaBpm = AddLabel(play, "100 BPM", 408, 14, 64, false);
            lblPaBpm.TextAlign = ContentAlignment.TopCenter;
            btnPaSongTempo = AddButton(play, "Song tempo", 476, 9, 96, 28);
            chkPaHear = AddCheck(play, "Notes", 586, 14);
            sldPaVol = AddSlider(play, 650, 10, 74, 26, 0, 100);
            AddLabel(play, "Click", 738, 14, 40, false);
            sldPaClick = AddSlider(play, 776, 10, 74, 26, 0, 100);
            chkPaLoopSong = AddCheck(play, "Loop song", 864, 14);
            var chkPaCountIn = AddCheck(play, "Count-in", 972, 14);
            chkPaCountIn.Checked = chkCountIn.Checked;
            // The two count-in boxes mirror each other; the equality checks end the exchange after
            // one step.
            chkPaCountIn.CheckedChanged += delegate { if (chkCountIn.Checked != chkPaCountIn.Checked) chkCountIn.Checked = chkPaCountIn.Checked; };
            chkCountIn.CheckedChanged += (se, ea) => { if (chkPaCountIn.Checked != chkCountIn.Checked) chkPaCountIn.Checked = chkCountIn.Checked; };
            var tip = new ToolTip();
            tip.SetToolTip(btnPaRestart, "Back to the beginning");
            tip.SetToolTip(sldPaVol, "Volume of the notes");
            tip.SetToolTip(sldPaClick, "Volume of the metronome / drums");
            // one volume setting: the Play-Along "Click" slider follows the main Vol slider
            bool volSync = false;
            // The click slider starts at the main volume before the mirror handlers are attached.
            sldPaClick.Value = sldVol.Value;
            sldPaClick.ValueChanged += (se, ea) => { if (volSync) return; volSync = true; sldVol.Value = sldPaClick.Value; volSync = false; };
            sldVol.ValueChanged += (se, ea) => { if (volSync) return; volSync = true; sldPaClick.Value = sldVol.Value; volSync = false; };
            btnPaRestart.Click += delegate { RestartSong(); };
            play.LoopClearClicked += delegate { SetLoop(-1, -1); };
            play.KeyClicked += ShowKeyMenu;
            // one tempo setting: Play-Along follows the metronome bar (sync both ways)
            bool bpmSync = false;
            // The Play-Along tempo starts at the main tempo before its mirror handlers are
            // attached.
            sldPaBpm.Value = sldBpm.Value;
            sldPaBpm.ValueChanged += (se, ea) => { if (bpmSync) return; bpmSync = true; sldBpm.Value = sldPaBpm.Value; bpmSync = false; };
            sldBpm.ValueChanged += (se, ea) => { if (bpmSync) return; bpmSync = true; sldPaBpm.Value = sldBpm.Value; bpmSync = false; };
            // Only buttons get the input colour; sliders and check boxes keep their own colours.
            foreach (Control c in play.Controls) if (c is Button) c.BackColor = Theme.Input;

            btnPaOpen.Click += delegate { OpenSongDialog(); };
            btnPaStart.Click += delegate { PlayPause(); };
            btnPaMinus.Click += delegate { sldBpm.Value -= 5; };
            btnPaPlus.Click += delegate { sldBpm.Value += 5; };
            // Converts the song's quarter tempo into shown beats, e.g. 90 quarters per minute with
            // a beat unit of 1.5 gives 60 BPM.
            btnPaSongTempo.Click += delegate { if (song != null && song.Tempo > 0) sldBpm.Value = (int)Math.Round(song.Tempo / engine.BeatUnit); };
            chkPaHear.CheckedChanged += delegate { engine.SongAudible = chkPaHear.Checked; };
            chkPaLoopSong.CheckedChanged += delegate { engine.SongLoop = chkPaLoopSong.Checked; };
            // Set after the handler is attached, so the engine receives the default loop setting.
            chkPaLoopSong.Checked = true;   // default: play the song in a loop
            UpdateLoopButton();
            play.MeasureClicked += OnMeasureClicked;
            sldBpm.ValueChanged += delegate { lblPaBpm.Text = sldBpm.Value + " BPM"; };
            // The beat unit depends on the meter, so both meter fields recompute it.
            numDen.ValueChanged += delegate { engine.BeatUnit = CurrentBeatUnit(); };
            numBeats.ValueChanged += delegate { engine.BeatUnit = CurrentBeatUnit(); };
            chkPaHear.Checked = true;
            sldPaVol.ValueChanged += delegate { engine.SongVol = sldPaVol.Value / 100.0; };
            // Set after the handler is attached, so the engine gets the 20% song volume.
            sldPaVol.Value = 20;

            // Placed in the exercise row while BuildUI is still running, so CaptureBase includes
            // it in zooming.
            btnInfo = new Button();   // far right of the exercise row
            btnInfo.Text = "ⓘ  Info";
            btnInfo.Bounds = R(994, 10, 80, 28);
            btnInfo.FlatStyle = FlatStyle.Flat;
            btnInfo.BackColor = Theme.Input; btnInfo.ForeColor = Theme.Muted;
            btnInfo.UseVisualStyleBackColor = false;
            btnInfo.FlatAppearance.BorderColor = Theme.Border; btnInfo.FlatAppearance.MouseOverBackColor = Theme.InputHover;
            btnInfo.Font = new Font("Segoe UI", 8.5f); btnInfo.TabStop = false; btnInfo.Cursor = Cursors.Hand;
            exRow.Controls.Add(btnInfo);
        }

        private void OpenSongDialog() {
            using (var dlg = new OpenFileDialog()) {
                dlg.Title = "Open notes for Play-Along";
                dlg.Filter = "MusicXML (*.musicxml;*.xml;*.mxl)|*.musicxml;*.xml;*.mxl|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A loaded song also names the exercise, ready for Save.
                if (LoadSong(dlg.FileName, true)) { cmbEx.Text = SongExName(); lastExText = cmbEx.Text; }
            }
        }

        // song title as an exercise name (file name as fallback), without characters not allowed in file names
        private string SongExName() {
            if (song == null) return "";
            // The title is used if it is not empty, otherwise the file name without extension;
            // invalid file name characters become spaces.
            var t = song.Title != "" ? song.Title : System.IO.Path.GetFileNameWithoutExtension(song.FilePath ?? "");
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) t = t.Replace(c, ' ');
            return t.Trim();
        }

        // + New exercise: name + metronome settings back to Standard; optionally pick notes right away
        private void NewExercise() {
            // Resets to the Standard settings first, so a new exercise does not inherit the
            // previous one's song or meter.
            ApplyStandard();
            var name = "";
            using (var dlg = new OpenFileDialog()) {
                dlg.Title = "New exercise – choose notes (or cancel for a metronome-only exercise)";
                dlg.Filter = "MusicXML (*.musicxml;*.xml;*.mxl)|*.musicxml;*.xml;*.mxl|All files (*.*)|*.*";
                // Cancelling, or a file that fails to load, gives a metronome-only exercise called
                // "New exercise".
                if (dlg.ShowDialog(this) == DialogResult.OK && LoadSong(dlg.FileName, true)) {
                    name = song.Title != "" ? song.Title : System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                    ShowPage(4);
                }
            }
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
            if (name.Trim() == "") name = "New exercise";
            cmbEx.Text = name.Trim();
            lastExText = cmbEx.Text;
            // The name is left selected in the editable combo so it can be overtyped before
            // saving.
            cmbEx.Focus();
            cmbEx.SelectAll();
        }

        // song lives next to the exercise: notes get copied into the exercises folder, ini stores the file name
        private void KeepSongWithExercises() {
            // Nothing is done when there is no song file or it already lies in the exercises
            // folder.
            if (song == null || string.IsNullOrEmpty(song.FilePath) || !System.IO.File.Exists(song.FilePath)) return;
            var exFull = System.IO.Path.GetFullPath(ExDir).TrimEnd('\\');
            if (string.Equals(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(song.FilePath)), exFull, StringComparison.OrdinalIgnoreCase)) return;
            var dst = System.IO.Path.Combine(ExDir, System.IO.Path.GetFileName(song.FilePath));
            int n = 2;
            // A different file with the same name gets a numbered copy, e.g. "tune (2).xml"; an
            // identical file is reused instead.
            while (System.IO.File.Exists(dst) && !SameFile(dst, song.FilePath))
                dst = System.IO.Path.Combine(ExDir, System.IO.Path.GetFileNameWithoutExtension(song.FilePath) + " (" + n++ + ")" + System.IO.Path.GetExtension(song.FilePath));
            if (!System.IO.File.Exists(dst)) System.IO.File.Copy(song.FilePath, dst);
            // The song now points at the copy, so Serialize stores its plain file name.
            song.FilePath = dst;
        }

        private static bool SameFile(string a, string b) {
            // Compares full contents byte by byte; any read error counts as different.
            try { var x = System.IO.File.ReadAllBytes(a); var y = System.IO.File.ReadAllBytes(b); return x.Length == y.Length && x.SequenceEqual(y); } catch { return false; }
        }

        // Standard = plain metronome: remove song, metronome-only off, defaults
        private void ApplyStandard() {
            // Removes the song and loop, then sets the plain metronome values: 100 BPM, 4/4 with
            // the first beat accented, sixteenths, no swing, gaps, drone or fills, count-in on.
            song = null;
            play.Song = null;
            engine.SetSong(null);
            SetLoop(-1, -1);
            play.Invalidate();
            sldBpm.Value = 100;
            numBeats.Value = 4;
            numDen.Value = 4;
            SetStates(new[] { 2, 1, 1, 1 });
            cmbSub.SelectedIndex = 3;
            sldSwing.Value = 0;
            chkGap.Checked = false;
            chkDrone.Checked = false;
            cmbFills.SelectedIndex = 0;
            chkCountIn.Checked = true;
            engine.FillEvery = 0;
            // PushAll then writes every value to the engine, including any that did not change.
            PushAll();   // whatever was on the sliders before this exercise overwrites the engine state otherwise
            cmbEx.Text = StandardName;
            lastExText = StandardName;
            ActiveControl = null;
        }

        // quarters per shown beat (4 = quarters). Compound meter (6/8, 9/8, 12/8): the shown
        // value is dotted (6/8 → 1), so one beat is 3 eighths = 1.5 quarters
        private double CurrentBeatUnit() {
            // A compound-meter song is counted in dotted beats only while the shown beat count
            // times 3 equals the song's, e.g. 4 shown beats for a 12/8 song.
            if (song != null && song.Compound && (int)numBeats.Value * 3 == song.Beats) return 1.5;
            // Otherwise quarters per denominator note, e.g. 4/4 → 1, 2/2 → 2, 6/8 → 0.5.
            return 4.0 / (double)numDen.Value;
        }

        private bool LoadSong(string path, bool adoptSettings) {
            try {
            // Song.Load runs before any state is replaced, so a file that fails leaves the current
            // song untouched and only shows the message.
            Song s = Song.Load(path);
                song = s;
                play.Song = s;
                play.ResetScroll();
                engine.SetSong(s);
                engine.SongOffset = 0;
                play.Paused = false; play.Pos = -1;
                SetLoop(-1, -1);
                if (adoptSettings) {
                    // A compound song shows dotted beats, e.g. 12/8 as 4/4, and in click mode
                    // switches to triplets to keep the eighths.
                    if (s.Compound) { numBeats.Value = s.Beats / 3; numDen.Value = 4; if (cmbSound.SelectedIndex < 7) cmbSub.SelectedIndex = 2; }
                    else { if (s.Beats >= 1 && s.Beats <= 12) numBeats.Value = s.Beats; numDen.Value = PowNum.Snap(s.BeatType); }
                    // The song's tempo is turned into beats per minute of the new meter.
                    if (s.Tempo > 0) sldBpm.Value = (int)Math.Round(s.Tempo / s.BeatQuarters);
                }
                // The beat unit is recomputed from the new meter and song either way.
                engine.BeatUnit = CurrentBeatUnit();
                play.Invalidate();
                return true;
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not open this file:\n" + ex.Message, "Groove Metronom",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // click on the key label: menu with all 12 keys, the original one marked
        private void ShowKeyMenu(Point screen) {
            if (song == null) return;
            var menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.BackColor = Theme.Input; menu.ForeColor = Theme.Text; menu.Font = Font;
            menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
            for (int i = 0; i < 12; i++) {
                // The loop value is copied so each menu item's click handler keeps its own key.
                int target = i;
                // The song's original key is labelled and coloured, and the current key is bold in
                // the bright accent.
                bool orig = target == song.OrigKeyRoot, cur = target == song.KeyRoot;
                var it = new ToolStripMenuItem(song.KeyName(target) + (orig ? "      original" : ""));
                it.ForeColor = cur ? Theme.MintBright : (orig ? Theme.Mint : Theme.Text);
                if (cur) it.Font = new Font(Font, FontStyle.Bold);   // current key readable at a glance
                // ShiftTo turns the chosen key into a transposition amount, which SetTranspose
                // applies.
                it.Click += delegate { SetTranspose(song.ShiftTo(target)); };
                menu.Items.Add(it);
            }
            // The menu is disposed only after its click handlers have run, as noted.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);   // after the click handler (disposing inside it AVs)
            menu.Show(screen);
        }

        private void SetTranspose(int d) {
            // Reloads the song from its file and transposes the fresh copy, so repeated
            // transpositions do not pile up on an already shifted song. Loop, resume offset, pause
            // state and position are carried over.
            if (song == null || string.IsNullOrEmpty(song.FilePath)) return;
            if (d == song.Transposed) return;   // same key: no reload, no loop reset, no timing jump
            Song fresh;
            // If the file can no longer be read, the current song stays as it is.
            try { fresh = Song.Load(song.FilePath); } catch { return; }
            fresh.Transpose(d);
            int la = play.LoopA, lb = play.LoopB;
            double off = engine.SongOffset, pos = play.Pos;
            bool wasPaused = play.Paused;
            song = fresh;
            play.Song = fresh;
            engine.SetSong(fresh);
            // SetLoop resets offset, pause and position while stopped, so the saved values are
            // written back afterwards.
            SetLoop(la, lb);
            engine.SongOffset = off;
            play.Paused = wasPaused;
            play.Pos = pos;
            play.Invalidate();
        }

        /// <summary>
        /// A single-measure loop plus a click on a later measure extends it, e.g. 3–3 and a click
        /// on 6 gives 3–6. Clicking the single looped measure again clears the loop; any other
        /// click starts a new single-measure loop.
        /// </summary>
        private void OnMeasureClicked(int i) {
            if (play.LoopA >= 0 && play.LoopA == play.LoopB && i > play.LoopA) { SetLoop(play.LoopA, i); return; }
            if (play.LoopA == i && play.LoopB == i) { SetLoop(-1, -1); return; }
            SetLoop(i, i);
        }

        private void UpdateLoopButton() {
            if (play != null) play.Invalidate();   // the loop clear button lives on the key row now
        }

        /// <summary>
        /// Time spent inside the current loop, shown by the song view; reset when the loop changes
        /// or the song restarts.
        /// </summary>
        private double loopElapsedMs;
        private void SetLoop(int a, int b) {
            if (a != play.LoopA || b != play.LoopB) loopElapsedMs = 0;   // new loop starts its own clock
            play.LoopA = a; play.LoopB = b;
            // While stopped, a new loop also moves the resume point back to the start.
            if (!engine.Running) { engine.SongOffset = 0; play.Paused = false; play.Pos = -1; }
            // The engine loop runs from the start of measure a to the end of measure b; an invalid
            // or empty range clears it, though the view still gets the values passed in.
            if (song != null && a >= 0 && b >= a && b < song.Measures.Count)
                engine.SetLoop(song.Measures[a].Start, song.Measures[b].Start + song.Measures[b].Length);
            else engine.SetLoop(-1, -1);
            UpdateLoopButton();
            play.Invalidate();
        }

        /// <summary>
        /// Timestamp of the previous UpdatePlay call, used to time the loop clock.
        /// </summary>
        private double lastPlayMs;

        private void UpdatePlay(double now) {
            // The time step is taken on every tick, even when the page is hidden, so it stays
            // short when the page is shown again.
            double dt = lastPlayMs > 0 ? now - lastPlayMs : 0;
            lastPlayMs = now;
            if (play == null || !play.Visible) return;
            btnPaStart.Text = engine.Running ? "❚❚  Pause" : (engine.SongOffset > 0 ? "▶  Resume" : "▶  Play");
            if (song == null) return;
            // Seconds per quarter note, e.g. 120 BPM with beat unit 1 gives 0.5 s; the floors
            // guard against a zero tempo or beat unit.
            play.SecPerQuarter = 60.0 / Math.Max(20, engine.Bpm) / Math.Max(0.1, engine.BeatUnit);
            play.ResumeQ = engine.SongOffset;
            play.Playing = engine.Running;
            play.LoopElapsed = loopElapsedMs / 1000.0;
            if (!engine.Running) { play.CountingIn = false; play.Invalidate(); return; }
            double pos = -1;
            bool counting = false;
            if (engine.Running && lastBeatSample >= 0 && activeBeat >= 0) {
                double spb = Engine.SR * 60.0 / Math.Max(20, engine.Bpm);
                double frac = (engine.PlayedSamples() - lastBeatSample) / spb;
                // Beats since the end of the count-in, e.g. 4/4 with one count-in bar, event bar
                // 3, beat 2 and fraction 0.5 gives (3−1)·4 + 2 + 0.5 = 10.5; the fraction is
                // capped at 1.
                double beatTotal = (double)(lastEvBar - engine.CountInBarsActive) * Math.Max(1, (int)numBeats.Value) + activeBeat
                                   + Math.Max(0, Math.Min(1, frac));
                // A negative total means the count-in is still playing.
                if (beatTotal < 0) counting = true;   // count-in
                else {
                    // Beats times the beat unit give quarters, shifted by the resume offset.
                    double q = beatTotal * engine.BeatUnit + engine.SongOffset;
                    // Without song loop or measure loop, reaching the song's end stops playback
                    // and resets the resume point.
                    if (!engine.SongLoop && play.LoopA < 0 && q >= song.Length) { Toggle(); engine.SongOffset = 0; play.Paused = false; play.Pos = -1; play.Invalidate(); return; }
                    // The engine maps the linear position onto the song, since loops and repeats
                    // can make the two differ.
                    pos = engine.MapSong(q);
                }
            } else if (engine.Running) counting = true;   // no beat event yet: still counting in
            play.Pos = pos;
            play.CountingIn = counting;
            // The loop clock advances only while a position is shown inside an active loop; a step
            // of 500 ms or more is ignored so a stalled tick does not jump it.
            if (pos >= 0 && !counting && play.LoopA >= 0 && dt < 500) loopElapsedMs += dt;
            play.Follow();
            play.Invalidate();
        }

        // imports exercise files, paired songs go into the exercises folder
        private void ImportExerciseDialog() {
            // Imports one or more exercise files. Each song= entry is resolved (relative to the
            // imported file's folder), copied into the exercises folder, overwriting any file of
            // the same name, and rewritten to its bare file name. The last imported exercise is
            // then loaded.
            using (var dlg = new OpenFileDialog()) {
                dlg.Title = "Import exercise";
                dlg.Filter = "Groove Metronom exercise (*.ini)|*.ini|All files (*.*)|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string lastImported = null;
                foreach (var f in dlg.FileNames) {
                    try {
                        System.IO.Directory.CreateDirectory(ExDir);
                        var name = System.IO.Path.GetFileNameWithoutExtension(f);
                        var text = new List<string>(System.IO.File.ReadAllLines(f, Encoding.UTF8));
                        for (int i = 0; i < text.Count; i++) {
                            if (!text[i].StartsWith("song=")) continue;
                            var sp = text[i].Substring(5).Trim();
                            if (sp == "") continue;
                            var from = System.IO.Path.IsPathRooted(sp) ? sp : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(f), sp);
                            // A song that cannot be found keeps its original entry.
                            if (!System.IO.File.Exists(from)) continue;
                            var to = System.IO.Path.Combine(ExDir, System.IO.Path.GetFileName(from));
                            if (!string.Equals(System.IO.Path.GetFullPath(from), System.IO.Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase)) System.IO.File.Copy(from, to, true);
                            text[i] = "song=" + System.IO.Path.GetFileName(from);
                        }
                        System.IO.File.WriteAllLines(ExFile(name), text.ToArray(), Encoding.UTF8);
                        lastImported = System.IO.Path.GetFileNameWithoutExtension(ExFile(name));
                    } catch (Exception ex) { MessageBox.Show(this, "Could not import " + System.IO.Path.GetFileName(f) + ":\n" + ex.Message, "Groove Metronom"); }
                }
                if (lastImported != null) { RefreshExercises(lastImported); LoadExercise(lastImported); }
            }
        }

    }
}
