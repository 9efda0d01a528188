/*
 * Builds every card, page and control of the main window on a layout grid for a base client area
 * of 1120×848 units, and keeps that layout proportional when the window is zoomed. The constructor
 * sets S from the screen DPI, then builds the UI and wires the events. Only after that does
 * CaptureBase record each control's bounds, fonts and combo metrics; ApplyZoom later recomputes
 * all of them from that record. WndProc holds a live drag to the base aspect ratio, and ResizeEnd
 * turns the final width into a zoom. ShowPage switches between the page groups, SetSound maps the
 * combined sound list onto engine fields, and ApplyTheme swaps the accent colours across the whole
 * control tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace GrooveMetronom {
    public partial class MainForm {
        // The layout is built once for the base client size at 100% —
        // ApplyZoom just multiplies those captured bounds by `zoom` on every zoom change, `S` (= dpiS * zoom) is for fonts/one-off positions.
        private void CaptureBase() {
            // The unscaled form font is kept so that every zoom scales from the same base size;
            // scaling the current font again would compound rounding over repeated zoom steps.
            baseFormFont = Font;
            // Declared as null first so the lambda can call itself recursively through the
            // variable.
            Action<Control> walk = null;
            walk = parent => {
                foreach (Control c in parent.Controls) {
                    baseBounds[c] = c.Bounds;
                    // A child that never had its own font returns the parent's Font object, so
                    // only explicitly set fonts differ by reference; inherited ones follow the
                    // parent when ApplyZoom rescales it.
                    if (!ReferenceEquals(c.Font, parent.Font)) baseFonts[c] = c.Font;
                    // Stored as a two-element array, index 0 ItemHeight and index 1 DropDownWidth,
                    // which is how ApplyZoom reads it back.
                    if (c is ComboBox cb) baseCombo[cb] = new[] { cb.ItemHeight, cb.DropDownWidth };
                    // The UpDown/ComboBox/TextBox children draw their own font into the height Windows sizes for themselves,
                    // so never recurse — then the font never changes but the parent Bounds already scale that child.
                    if (!(c is UpDownBase || c is ComboBox || c is TextBoxBase)) walk(c);
                }
            };
            // Called once from the constructor after BuildUI and Wire, while S still equals the
            // DPI factor, so the captured values are the 100% layout; controls added later are not
            // recorded and will not be rescaled.
            walk(this);
        }

        /// <summary>
        /// Rescales the whole window to factor z of the captured base layout. It sets positions,
        /// sizes, fonts and combo metrics from the CaptureBase record rather than from current
        /// values, so zooming 1.0→1.5→1.0 returns exactly to the original bounds.
        /// </summary>
        private void ApplyZoom(float z) {
            // Clamped to the range the constructor derived from the screen's working area, so
            // neither a drag nor a saved zoom can make the window larger than the screen allows.
            z = Math.Max(minZoom, Math.Min(maxZoom, z));
            // Example: base client 1120×848 at 96 DPI with z = 1.25 gives a target of 1400×1060.
            var target = new Size((int)Math.Round(baseClient.Width * z), (int)Math.Round(baseClient.Height * z));
            // An unchanged zoom (within 0.005) skips the full relayout but still snaps the client
            // size back to the exact aspect-correct target, e.g. after a ResizeEnd whose width
            // maps to the current zoom.
            if (Math.Abs(z - zoom) < 0.005f) { if (ClientSize != target) ClientSize = target; return; }
            zoom = z;
            Theme.Zoom = z;
            // S stays the product of the DPI factor and the zoom, so D and R in later code produce
            // pixel values for the zoomed layout.
            S = dpiS * z;
            SuspendLayout();
            // The captured bounds are unscrolled coordinates; resetting the scroll offset first
            // keeps the new bounds from being shifted by the current scroll position.
            AutoScrollPosition = Point.Empty;
            // Each new font is built from a base font, e.g. 9.75 pt at z = 1.5 becomes 14.625 pt,
            // keeping the family, style and unit.
            Func<Font, Font> sc = f => new Font(f.FontFamily, f.Size * z, f.Style, f.Unit);
            Font = sc(baseFormFont);
            foreach (var kv in baseFonts) kv.Key.Font = sc(kv.Value);
            foreach (var kv in baseCombo) { kv.Key.ItemHeight = (int)Math.Round(kv.Value[0] * z); kv.Key.DropDownWidth = (int)Math.Round(kv.Value[1] * z); }
            foreach (var kv in baseBounds) {
                var b = kv.Value;
                // Each edge value is rounded on its own, so neighbouring controls can differ by a
                // pixel, but nothing drifts because the source is always the base rectangle.
                kv.Key.Bounds = new Rectangle((int)Math.Round(b.X * z), (int)Math.Round(b.Y * z), (int)Math.Round(b.Width * z), (int)Math.Round(b.Height * z));
                // Cards draw their own titles and frames with S, so each one is handed the new
                // factor here.
                if (kv.Key is Card cd) cd.S = S;
            }
            // The denominator field in the Meter & Beats card stays aligned with the beat count field
            numDen.Top = numBeats.Top; numDen.Height = numBeats.Height;
            // The custom pages and panels take the new S directly; they are not scaled through the
            // captured fonts.
            theory.Rescale(S); modes.Rescale(S); circle.Rescale(S); play.Rescale(S); chords.Rescale(S); grooves.Rescale(S);
            beats.Rescale(S); disp.Rescale(S);
            // Header heights are recomputed from the 52-unit layout value with the new S, e.g. 78
            // px at S = 1.5.
            modes.HeaderH = play.HeaderH = chords.HeaderH = grooves.HeaderH = D(52);
            // The circle buttons are positioned from the circle page's current size, so they are
            // placed again after that page's bounds have changed.
            UpdateCircleButtons();
            // Applies the target client size after all children are placed, then a single
            // ResumeLayout and full invalidate repaint everything at the new scale.
            ClientSize = target;
            ResumeLayout(true);
            Invalidate(true);
        }

        // Resizing keeps the aspect ratio: the top/bottom edges follow the height, all other edges the width
        protected override void WndProc(ref Message m) {
            // The check on baseClient.Width skips the adjustment before the constructor has set
            // the base size, which also keeps the divisions below from using a zero width.
            if (m.Msg == 0x0214 && baseClient.Width > 0) {   // WM_SIZING
                // LParam points to the proposed window rectangle in screen coordinates; it is
                // read, corrected to the base aspect ratio and written back.
                var r = (RECT)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(RECT));
                int edge = m.WParam.ToInt32();
                // The non-client size is the client-to-window difference (borders and caption),
                // removed here so the ratio is computed on the client area.
                var nc = SizeFromClientSize(Size.Empty);
                int ww = r.Right - r.Left - nc.Width, hh = r.Bottom - r.Top - nc.Height;
                bool heightOnly = edge == 3 || edge == 6;   // top or bottom edge
                // Example: with a base width of 1120, dragging a side edge to a 1680-wide client
                // area gives z = 1.5; a top or bottom drag uses the height instead.
                float z = heightOnly ? (float)hh / baseClient.Height : (float)ww / baseClient.Width;
                z = Math.Max(minZoom, Math.Min(maxZoom, z));
                // The clamped zoom is turned back into an exact client size, so the rectangle that
                // reaches Windows always has the base proportions.
                ww = (int)Math.Round(baseClient.Width * z); hh = (int)Math.Round(baseClient.Height * z);
                // For edges 1, 4 and 7 the right side stays fixed and the left moves; for all
                // other edges the left stays and the right follows.
                if (edge == 1 || edge == 4 || edge == 7) r.Left = r.Right - ww - nc.Width; else r.Right = r.Left + ww + nc.Width;
                // For edges 3, 4 and 5 the bottom stays fixed and the top moves; otherwise the top
                // is kept and the bottom is set.
                if (edge == 3 || edge == 4 || edge == 5) r.Top = r.Bottom - hh - nc.Height; else r.Bottom = r.Top + hh + nc.Height;
                System.Runtime.InteropServices.Marshal.StructureToPtr(r, m.LParam, false);
                // Returns TRUE without calling the base procedure, so the corrected rectangle is
                // what the window is actually dragged to.
                m.Result = (IntPtr)1; return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Four ints in the Win32 order left, top, right, bottom, so Marshal can copy it to and
        /// from the rectangle in the message.
        /// </summary>
        private struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Converts layout units to pixels at the current scale, e.g. D(52) is 65 at S = 1.25.
        /// </summary>
        private int D(float v) { return (int)Math.Round(v * S); }

        private Rectangle R(int x, int y, int w, int h) { return new Rectangle(D(x), D(y), D(w), D(h)); }

        /// <summary>
        /// The dark title bar attribute needs a window handle, so it is set here; any exception
        /// from the native call is swallowed and the default title bar remains.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try { int on = 1; DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch { }   // dark title bar
        }

        /// <summary>
        /// shot is null in normal use; a path switches to screenshot mode, which skips settings and
        /// migration and later saves a PNG from OnShown.
        /// </summary>
        public MainForm(string shot) {
            shotPath = shot;
            // The DPI factor is relative to 96 DPI, e.g. 144 DPI gives S = 1.5; it is measured
            // before any layout is built.
            using (var g = CreateGraphics()) S = g.DpiX / 96f;
            dpiS = S;
            Theme.Zoom = 1f;
            // The engine receives 1 in screenshot mode and 0 otherwise.
            engine = new Engine(shot != null ? 1 : 0);

            Text = "Groove Metronom";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            // Automatic WinForms scaling is turned off because all scaling goes through S, D, R
            // and ApplyZoom.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            AutoScroll = true;
            DoubleBuffered = true;
            Icon = MakeIcon();
            var wa = Screen.PrimaryScreen.WorkingArea;
            baseClient = new Size(D(1120f), D(848f));   // 1120 wide needed for the Play-Along key row
            var nc = SizeFromClientSize(Size.Empty);
            // The largest zoom at which the whole window still fits the primary working area, e.g.
            // working area 1920×1040, non-client 16×39, base 1120×848: min(1904/1120, 1001/848) ≈
            // 1.18.
            float fit = Math.Min((wa.Width - nc.Width) / (float)baseClient.Width, (wa.Height - nc.Height) / (float)baseClient.Height);
            // At least 0.6, so even a screen smaller than the base layout still yields a usable
            // range.
            maxZoom = Math.Max(fit, 0.6f);   // never refuse to open
            // Lies between 0.6 and 1: with fit 1.18 the minimum is 1; with fit 0.5 both limits
            // become 0.6 and the window cannot be resized.
            minZoom = Math.Max(0.6f, Math.Min(1f, fit));
            // The base client size is set before BuildUI so the cards are laid out in an area of
            // the right size.
            ClientSize = baseClient;
            SuspendLayout();
            BuildUI();
            ResumeLayout(false);
            // Handlers are attached before settings are loaded, so restoring a control value also
            // reaches the engine through its handler.
            Wire();
            // Captured after BuildUI, which also creates the Play-Along page and the Info button,
            // so all of them take part in zooming.
            CaptureBase();
            if (shot == null) MigrateExercises();
            // Defaults are set first and then overwritten by whatever LoadSettings finds in the
            // settings file.
            SetDefaults();
            if (shot == null) LoadSettings();
            // Sets the tempo after LoadSettings, so the application starts at 100 BPM whatever
            // tempo the settings file holds.
            sldBpm.Value = 100;
            // PushAll copies every control value into the engine, covering values that did not
            // change and so fired no handler.
            PushAll();
            ApplyProgression();
            // Zoom is saved per user and restored here
            float want = 1f;
            // The settings file is read a second time here only for the zoom value.
            var stg = shot == null ? ReadIni(SettingsPath) : null;
            // A value that fails to parse leaves want at 0, which the clamp below raises to
            // minZoom.
            if (stg != null && stg.TryGetValue("zoom", out var zs)) float.TryParse(zs, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out want);
            // When set, this environment variable overrides the saved zoom.
            var ev = Environment.GetEnvironmentVariable("GM_ZOOM");   // screenshot tooling
            if (ev != null) float.TryParse(ev, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out want);
            want = Math.Max(minZoom, Math.Min(maxZoom, want));
            // Open already in the restored size
            MinimumSize = SizeFromClientSize(new Size((int)(baseClient.Width * minZoom), (int)(baseClient.Height * minZoom)));
            ClientSize = new Size((int)Math.Round(baseClient.Width * want), (int)Math.Round(baseClient.Height * want));
            // At a zoom of 1 the freshly built layout already is the base layout, so ApplyZoom is
            // only needed for other values.
            if (Math.Abs(want - 1f) > 0.001f) ApplyZoom(want);
            // User resize (drag or snap maximize) → rescale everything
            ResizeEnd += ZoomToWidth;
            // A 15 ms tick drives OnUiTick, which updates the beat display and the song view.
            uiTimer.Interval = 15;
            uiTimer.Tick += OnUiTick;
            uiTimer.Start();
        }

        /// <summary>
        /// Card positions are layout units; topOff shifts every card created after the exercise row
        /// below the header rows.
        /// </summary>
        private Card AddCard(string title, int x, int y, int w, int h) {
            var c = new Card();
            c.Title = title;
            c.S = S;
            // Example: a card at y = 16 created after topOff becomes 116 is placed at layout y
            // 132.
            c.Bounds = R(x, y + topOff, w, h);
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// With a width the label gets fixed bounds and can align its text; without one it
        /// auto-sizes and only its location is set.
        /// </summary>
        private Label AddLabel(Control p, string t, int x, int y, int w = 0, bool muted = false, int h = 22) {
            var l = new Label {
                Text = t,
                ForeColor = muted ? Theme.Muted : Theme.Text,
                BackColor = Theme.Card
            };
            // The height matters only for fixed-width labels; auto-sized labels take their height
            // from the font.
            if (w > 0) { l.AutoSize = false; l.Bounds = R(x, y, w, h); }
            else { l.AutoSize = true; l.Location = new Point(D(x), D(y)); }
            p.Controls.Add(l);
            return l;
        }

        private Button AddButton(Control p, string t, int x, int y, int w, int h) {
            var b = new Button();
            b.Text = t;
            b.Bounds = R(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Theme.Input;
            b.ForeColor = Theme.Text;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderColor = Theme.Border;
            b.FlatAppearance.MouseOverBackColor = Theme.InputHover;
            b.FlatAppearance.MouseDownBackColor = Theme.MintDim;
            b.Cursor = Cursors.Hand;
            b.TabStop = false;
            b.UseMnemonic = false;   // "&..." buttons otherwise show a hyphen instead of the & character
            p.Controls.Add(b);
            return b;
        }

        // owner-drawn combo (separator and "new" entries drawn specially); fills a given custom combo if passed
        private ComboBox AddCombo(Control p, int x, int y, int w, string[] items, ComboBox custom = null) {
            // When a subclass such as ExCombo is passed, that instance is configured and returned
            // instead of a new combo.
            var c = custom ?? new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Theme.Input;
            c.ForeColor = Theme.Text;
            c.Location = new Point(D(x), D(y));
            c.Width = D(w);
            // Owner drawing is required for the separator and "New" sentinel entries; ItemHeight
            // is then set explicitly and later scaled through CaptureBase.
            c.DrawMode = DrawMode.OwnerDrawFixed;
            c.ItemHeight = D(20);
            c.DrawItem += (s, e) => {
                // A negative index occurs when there is no item to draw, e.g. the edit area of an
                // empty list.
                if (e.Index < 0) return;
                var txt = c.Items[e.Index].ToString();
                // The separator sentinel is drawn as a dashed horizontal line inset 6 units on
                // each side, never as text.
                if (txt == ExSeparator) {   // fake separator entry
                    using (var bg = new SolidBrush(Theme.Input)) e.Graphics.FillRectangle(bg, e.Bounds);
                    using (var pen = new Pen(Theme.Muted, 1) { DashStyle = DashStyle.Dash })
                        e.Graphics.DrawLine(pen, e.Bounds.X + D(6), e.Bounds.Y + e.Bounds.Height / 2,
                            e.Bounds.Right - D(6), e.Bounds.Y + e.Bounds.Height / 2);
                    return;
                }
                // The edit portion of the combo also reports Selected; that state is excluded so
                // only rows in the open list get the highlight colour.
                bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                var bgc = sel ? Theme.MintDim : Theme.Input;
                using (var bg = new SolidBrush(bgc)) e.Graphics.FillRectangle(bg, e.Bounds);
                var r = e.Bounds;
                r.X += D(4);
                // The "New" sentinel is shown with readable text and drawn in the bright accent
                // colour like a selected row.
                bool isNew = txt == ExNew;
                TextRenderer.DrawText(e.Graphics, isNew ? "+  New exercise" : txt, c.Font, r,
                    (sel || isNew) ? Theme.MintBright : Theme.Text, bgc,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
            c.Items.AddRange(items);
            // Selects the first entry only if there is one; the exercise combo is created empty
            // and filled later by RefreshExercises.
            if (items.Length > 0) c.SelectedIndex = 0;
            p.Controls.Add(c);
            return c;
        }

        private NumericUpDown AddNum(Control p, int x, int y, int w, int min, int max, int val) {
            var n = new NumericUpDown();
            // Minimum and Maximum are set before Value because NumericUpDown rejects a value
            // outside its current range.
            n.Minimum = min; n.Maximum = max; n.Value = val;
            n.Location = new Point(D(x), D(y));
            n.Width = D(w);
            n.BackColor = Theme.Input;
            n.ForeColor = Theme.Text;
            n.BorderStyle = BorderStyle.FixedSingle;
            n.TextAlign = HorizontalAlignment.Center;
            p.Controls.Add(n);
            return n;
        }

        private CheckBox AddCheck(Control p, string t, int x, int y) {
            var c = new CheckBox();
            c.Text = t; c.AutoSize = true;
            c.Location = new Point(D(x), D(y));
            c.ForeColor = Theme.Text;
            // Uses the card colour instead of transparency, which the inline comment ties to
            // colour bleed at 125% and above.
            c.BackColor = Theme.Card;   // transparent would bleed the surrounding Card color through at 125%+
            c.FlatStyle = FlatStyle.Flat;
            c.FlatAppearance.BorderColor = Theme.Mint;
            c.FlatAppearance.CheckedBackColor = Theme.MintDim;
            c.Cursor = Cursors.Hand;
            p.Controls.Add(c);
            return c;
        }

        private Slider AddSlider(Control p, int x, int y, int w, int h, int min, int max) {
            var s = new Slider();
            s.Minimum = min; s.Maximum = max;
            s.Bounds = R(x, y, w, h);
            p.Controls.Add(s);
            return s;
        }

        /// <summary>
        /// Builds all pages in one pass. Header rows go first with topOff 0; topOff then moves
        /// every later card below them. Each page is created hidden except the Metronome cards, and
        /// ShowPage switches between them afterwards.
        /// </summary>
        private void BuildUI() {
            // === Header: tabs + exercise row =====================================
            var hdr = AddCard("", 16, 16, 1088, 48);
            var pages = new[] { "Metronome", "Grooves", "Notation", "Modes", "Chords", "Circle", "Play-Along" };
            var tabs = new Button[pages.Length];
            // Seven tabs on a 153-unit pitch, 148 wide: the last starts at 927 and ends at 1075,
            // inside the 1088-wide header.
            for (int i = 0; i < pages.Length; i++) tabs[i] = AddButton(hdr, pages[i], 9 + i * 153, 9, 148, 30);
            // The visible tab order differs from the ShowPage numbers; the "Notation" tab is
            // btnPageTheory, which shows page 1.
            btnPageMetro = tabs[0]; btnPageGrooves = tabs[1]; btnPageTheory = tabs[2]; btnPageModes = tabs[3]; btnPageChords = tabs[4]; btnPageCircle = tabs[5]; btnPagePlay = tabs[6];

            var er = AddCard("", 16, 72, 1088, 48);
            var lblEx = AddLabel(er, "EXERCISE", 20, 14);
            lblEx.ForeColor = Theme.Mint; lblEx.Font = new Font("Segoe UI Semibold", 9f);
            var exCombo = new ExCombo();
            cmbEx = AddCombo(er, 96, 11, 320, new string[0], exCombo);
            // Editable so a new exercise name can be typed into it; the list itself is opened
            // through ExCombo's PopupRequested and ShowExPopup.
            cmbEx.DropDownStyle = ComboBoxStyle.DropDown;   // custom namable; still only offered Standard + list entries
            exCombo.PopupRequested += ShowExPopup;
            btnSave = AddButton(er, "Save", 426, 9, 74, 30);
            btnDel = AddButton(er, "Delete", 506, 9, 74, 30);
            btnImport = AddButton(er, "Import", 586, 9, 74, 30);
            exRow = er;
            // From here on AddCard adds 116 layout units to every y, so the cards below start at
            // 132.
            topOff = 116;

            // === Tempo ========================================================
            var tempo = AddCard("Tempo", 16, 16, 540, 190);
            lblBpm = new Label();
            lblBpm.Font = new Font("Segoe UI Light", 40f);
            lblBpm.ForeColor = Theme.Text;
            lblBpm.BackColor = Theme.Card;
            lblBpm.TextAlign = ContentAlignment.MiddleCenter;
            lblBpm.Bounds = R(14, 32, 170, 78);
            tempo.Controls.Add(lblBpm);
            AddLabel(tempo, "BPM", 14, 108, 170, true).TextAlign = ContentAlignment.TopCenter;
            btnMinus = AddButton(tempo, "−", 196, 50, 46, 46);
            btnPlus = AddButton(tempo, "+", 248, 50, 46, 46);
            btnMinus.Font = btnPlus.Font = new Font("Segoe UI", 14f);
            btnTap = AddButton(tempo, "Tap", 304, 50, 86, 46);
            btnTap.Font = new Font("Segoe UI Semibold", 11f);
            btnStart = AddButton(tempo, "", 402, 40, 120, 66);
            btnStart.Font = new Font("Segoe UI Semibold", 12.5f);
            // Called while btnGrStart does not exist yet; StyleStart checks it for null.
            StyleStart(false);
            // The tempo range runs from 30 to MaxBpm; the Grooves and Play-Along sliders use the
            // same range and mirror this one.
            sldBpm = AddSlider(tempo, 18, 140, 504, 30, 30, MaxBpm);

            // === Meter & Beats ================================================
            var meter = AddCard("Meter & Beats", 16, 218, 540, 246);
            AddLabel(meter, "Meter", 20, 42);
            numBeats = AddNum(meter, 84, 38, 54, 1, 12, 4);
            AddLabel(meter, "/", 144, 42);
            // The denominator is a PowNum, so it is configured by hand here instead of through
            // AddNum.
            numDen = new PowNum();
            numDen.Location = new Point(D(158), D(38));
            numDen.Width = D(54);
            numDen.BackColor = Theme.Input;
            numDen.ForeColor = Theme.Text;
            numDen.BorderStyle = BorderStyle.FixedSingle;
            numDen.TextAlign = HorizontalAlignment.Center;
            meter.Controls.Add(numDen);
            AddLabel(meter, "Subdivision", 240, 42);
            // The index maps to 1, 2, 3 or 4 clicks per beat in Wire and PushAll.
            cmbSub = AddCombo(meter, 340, 38, 182, new[] { "None", "Eighths", "Triplets", "Sixteenths" });

            // The beat panel gets S directly because it paints its own beat cells.
            beats = new BeatPanel(S);
            beats.Bounds = R(18, 74, 504, 80);
            meter.Controls.Add(beats);

            var presets = new[] { "All", "Only the 1", "2 & 4", "1 & 3", "No accent" };
            EventHandler presetClick = null;
            for (int i = 0; i < presets.Length; i++) {
                var pb = AddButton(meter, presets[i], 18 + i * 102, 162, 96, 30);
                pb.Tag = i;
                // One shared handler is created once; each button carries its preset index in Tag.
                if (presetClick == null) presetClick = (s, e) => Preset((int)((Button)s).Tag);
                pb.Click += presetClick;
            }

            AddLabel(meter, "Swing", 20, 210);
            sldSwing = AddSlider(meter, 84, 206, 330, 26, 0, 100);
            lblSwing = AddLabel(meter, "", 422, 210, 104, true);

            // === Click & Drums ================================================
            var sound = AddCard("Click & Drums", 16, 476, 540, 120);
            AddLabel(sound, "Sound", 20, 42);
            // Hidden combined list: indices 0–6 are clicks and 7 onward are the engine's grooves
            // in order, which is the split SetSound, GroovePicked and the Drums button rely on.
            cmbSound = AddCombo(sound, 100, 38, 10, new[] {
                "Click: Woodblock", "Click: Beep", "Click: Hi-Hat (bright)", "Click: Cowbell", "Click: Hi-Hat (real)", "Click: Hi-Hat + Kick", "Click: Rimclick (real)"
            }.Concat(Engine.GrooveNames.Select(n => "Drums: " + n)).ToArray());
            cmbSound.Visible = false;   // replaced by the two mode buttons below
            btnClickMode = AddButton(sound, "Click", 84, 36, 68, 30);
            btnDrumsMode = AddButton(sound, "Drums", 156, 36, 68, 30);
            // Same seven click names in the same order as the first part of cmbSound, so both
            // combos use the same index.
            cmbClick = AddCombo(sound, 234, 38, 288, new[] {
                "Woodblock", "Beep", "Hi-Hat (bright)", "Cowbell", "Hi-Hat (real)", "Hi-Hat + Kick", "Rimclick (real)" });
            // Occupies the same spot as cmbClick; SetSound shows exactly one of the two.
            btnGroove = AddButton(sound, "", 234, 36, 288, 30);
            btnGroove.TextAlign = ContentAlignment.MiddleLeft;
            // The sub-click slider and the fills combo share this row; SetSound swaps them and
            // relabels this label.
            lblSubFill = AddLabel(sound, "Sub clicks", 20, 80);
            sldSubVol = AddSlider(sound, 104, 76, 150, 26, 0, 100);
            cmbFills = AddCombo(sound, 84, 77, 170, new[] { "No fills", "Fill every 4 bars", "Fill every 8 bars", "Fill every 2 bars" });
            AddLabel(sound, "Volume", 300, 80);
            sldVol = AddSlider(sound, 362, 76, 160, 26, 0, 100);

            // === Timing trainer ==============================================
            var gap = AddCard("Timing Trainer", 16, 608, 540, 112);
            chkGap = AddCheck(gap, "Silent bars", 20, 40);
            AddLabel(gap, "Play", 20, 78);
            numGapPlay = AddNum(gap, 84, 74, 54, 1, 16, 4);
            AddLabel(gap, "bars, then silent", 146, 78);
            numGapMute = AddNum(gap, 276, 74, 54, 1, 16, 2);
            AddLabel(gap, "bars", 338, 78);

            // === Chords / Notes ==============================================
            var prog = AddCard("Chords / Notes", 572, 16, 532, 214);
            AddLabel(prog, "Key", 20, 42);
            cmbKey = AddCombo(prog, 96, 38, 72, Music.KeyNames(false));
            cmbMode = AddCombo(prog, 176, 38, 170, Music.ModeNames);
            cmbMode.MaxDropDownItems = 12;
            chk7 = AddCheck(prog, "7th chords", 360, 40);
            AddLabel(prog, "Changes", 20, 82);
            // Lists preset labels; picking one replaces the text with that preset's progression in
            // Wire. Because the style is DropDown, a progression can also be typed in.
            txtProg = AddCombo(prog, 96, 79, 296, Array.ConvertAll(Presets, p => p.Label));
            txtProg.DropDownStyle = ComboBoxStyle.DropDown;
            txtProg.DropDownWidth = D(420);
            txtProg.MaxDropDownItems = 14;

            btnApply = AddButton(prog, "Apply", 400, 77, 114, 30);

            AddLabel(prog, "Bars per chord", 20, 122);
            numBars = AddNum(prog, 140, 118, 54, 1, 16, 1);
            chkGerman = AddCheck(prog, "German notation (H = B)", 220, 120);

            // Both labels are fixed width, so long scale or error texts are cut at the card edge
            // instead of growing.
            lblScale = AddLabel(prog, "", 20, 160, 494);
            lblScale.ForeColor = Theme.Mint;
            lblStatus = AddLabel(prog, "", 20, 184, 494, true);

            // === Display ======================================================
            disp = new ChordDisplay(S);
            // Not created through AddCard, so topOff is added here explicitly.
            disp.Bounds = R(572, 242 + topOff, 532, 300);
            Controls.Add(disp);
            // The count-in check box sits inside the chord display, at its lower right.
            chkCountIn = AddCheck(disp, "Count-in (1 bar)", 378, 268);

            // === Drone ========================================================
            var drone = AddCard("Drone", 572, 554, 532, 166);
            chkDrone = AddCheck(drone, "On", 20, 42);
            AddLabel(drone, "Type", 20, 84);
            cmbDroneMode = AddCombo(drone, 96, 80, 190, new[] { "Root only", "Root + fifth", "Full chord" });
            AddLabel(drone, "Sound", 300, 84);
            cmbDroneSound = AddCombo(drone, 350, 80, 164, new[] { "Soft pad", "Organ", "E-Piano", "Strings", "Choir", "Pure sine", "Synth" });
            cmbDroneSound.MaxDropDownItems = 8;
            AddLabel(drone, "Volume", 20, 124);
            sldDrone = AddSlider(drone, 96, 120, 418, 26, 0, 100);

            // === Theory page (alternative, same window) ======================
            numDen.Top = numBeats.Top; numDen.Height = numBeats.Height;   // keep both NumericUpDowns the same height

            // Collects the Metronome page's top-level controls, leaving out the title-less header
            // and exercise row. This runs before the other pages are added, so none of them end up
            // in this list.
            foreach (Control c in Controls)
                if (!(c is Card cc && cc.Title == ""))
                    metroPage.Add(c);

            theory = new TheoryPage(S);
            theory.Bounds = R(16, 132, 1088, 704);
            theory.Visible = false;
            Controls.Add(theory);

            // === Modes page (own internal key, does not touch the metronome) ==
            modes = new ModesPage(S);
            // Every alternative page shares the same area below the header rows, matching the
            // Metronome cards' span.
            modes.Bounds = R(16, 132, 1088, 704);
            modes.HeaderH = D(52);
            modes.Visible = false;
            Controls.Add(modes);
            var mlbl = AddLabel(modes, "Key", 160, 14);
            mlbl.BackColor = Theme.Card;
            cmbModesKey = AddCombo(modes, 196, 10, 72, Music.KeyNames(false));
            // The Modes page starts on key index 4 until ShowPage copies the metronome key on its
            // first visit.
            cmbModesKey.SelectedIndex = 4;
            btnShowIv = AddButton(modes, "Intervals", 282, 8, 100, 28);
            btnShowNotes = AddButton(modes, "Notes", 388, 8, 100, 28);
            chkGuitar = AddCheck(modes, "6-string guitar", 508, 14);
            chkGuitar.CheckedChanged += (s, e) => { modes.Guitar = chkGuitar.Checked; modes.Invalidate(); };
            // The header controls of the page get input or card colours so they match the page's
            // own painting.
            foreach (Control c in modes.Controls) c.BackColor = (c is Button || c is ComboBox) ? Theme.Input : Theme.Card;
            cmbModesKey.SelectedIndexChanged += (s, e) => { modes.Key = cmbModesKey.SelectedIndex; modes.Invalidate(); };
            btnShowIv.Click += (s, e) => { modes.ShowNotes = false; StyleModeButtons(); modes.Invalidate(); };
            btnShowNotes.Click += (s, e) => { modes.ShowNotes = true; StyleModeButtons(); modes.Invalidate(); };
            StyleModeButtons();

            // === Chords page (own internal key, diatonic chord forms) ========
            chords = new ChordsPage(S);
            chords.Bounds = R(16, 132, 1088, 704);
            chords.HeaderH = D(52);
            chords.Visible = false;
            Controls.Add(chords);
            var clbl = AddLabel(chords, "Key", 160, 14);
            clbl.BackColor = Theme.Card;
            cmbChordsKey = AddCombo(chords, 196, 10, 72, Music.KeyNames(false));
            cmbChordsKey.SelectedIndex = 4;
            btnChIv = AddButton(chords, "Intervals", 282, 8, 100, 28);
            btnChNotes = AddButton(chords, "Notes", 388, 8, 100, 28);
            foreach (Control c in chords.Controls) c.BackColor = (c is Button || c is ComboBox) ? Theme.Input : Theme.Card;
            cmbChordsKey.SelectedIndexChanged += (s, e) => { chords.Key = cmbChordsKey.SelectedIndex; chords.Invalidate(); };
            btnChIv.Click += (s, e) => { chords.ShowNotes = false; StyleModeButtons(); chords.Invalidate(); };
            btnChNotes.Click += (s, e) => { chords.ShowNotes = true; StyleModeButtons(); chords.Invalidate(); };
            // Clicking a chord on the Chords page plays it through the engine, independently of
            // the metronome.
            chords.ChordClicked += m => engine.PlayChord(m);
            new ToolTip().SetToolTip(chords, "Click a chord to hear it");

            // === Grooves page (selection + speed + groove variation) ========
            grooves = new GroovesPage(S);
            grooves.Bounds = R(16, 132, 1088, 704);
            grooves.HeaderH = D(52);
            grooves.Visible = false;
            Controls.Add(grooves);
            // Same toggle as the main Start button; StyleStart keeps both labels in step.
            btnGrStart = AddButton(grooves, "▶  Start", 120, 9, 96, 28);
            var btnGrMinus = AddButton(grooves, "−5", 228, 9, 38, 28);
            sldGrBpm = AddSlider(grooves, 270, 10, 160, 26, 30, MaxBpm);
            var btnGrPlus = AddButton(grooves, "+5", 434, 9, 38, 28);
            lblGrBpm = AddLabel(grooves, "100 BPM", 476, 14, 70);
            lblGrBpm.TextAlign = ContentAlignment.TopCenter;
            AddLabel(grooves, "Volume", 572, 14, 60);
            sldGrVol = AddSlider(grooves, 634, 10, 140, 26, 0, 100);
            sldGrVar = AddSlider(grooves, 322, 666, 368, 26, 0, 100);
            foreach (Control c in grooves.Controls) c.BackColor = (c is Button) ? Theme.Input : Theme.Card;
            btnGrStart.Click += (s, e) => Toggle();
            // These buttons move the main tempo slider in steps of 5, clamped to its range; the
            // mirror handlers below update this page's slider.
            btnGrMinus.Click += (s, e) => { sldBpm.Value = Math.Max(sldBpm.Minimum, sldBpm.Value - 5); };
            btnGrPlus.Click += (s, e) => { sldBpm.Value = Math.Min(sldBpm.Maximum, sldBpm.Value + 5); };
            // shared BPM with the Metronome tab — ±, arrow keys and slider move both sliders together
            bool grSync = false;
            // The mirrored slider starts at least at 30, its own minimum.
            sldGrBpm.Value = Math.Max(30, sldBpm.Value);
            sldGrBpm.ValueChanged += (s, e) => { if (grSync) return; grSync = true; sldBpm.Value = sldGrBpm.Value; grSync = false; };
            // The label follows the main tempo even while the guard is set, so it is right
            // whichever slider moved.
            sldBpm.ValueChanged += (s, e) => { lblGrBpm.Text = sldBpm.Value + " BPM"; if (grSync) return; grSync = true; sldGrBpm.Value = Math.Max(30, sldBpm.Value); grSync = false; };
            // shared volume with the Metronome tab
            sldGrVol.Value = sldVol.Value;
            sldGrVol.ValueChanged += (s, e) => { if (grSync) return; grSync = true; sldVol.Value = sldGrVol.Value; grSync = false; };
            sldVol.ValueChanged += (s, e) => { if (grSync) return; grSync = true; sldGrVol.Value = sldVol.Value; grSync = false; };
            sldGrVar.Value = 50;
            // The variation slider maps 0–100 to 0.0–1.0 in the engine.
            sldGrVar.ValueChanged += (s, e) => { engine.Variation = sldGrVar.Value / 100.0; };
            // Groove numbers are 1-based and start at cmbSound index 7, e.g. groove 1 selects
            // index 7; SetSound then applies it.
            grooves.GroovePicked += gi => { cmbSound.SelectedIndex = 7 + gi - 1; grooves.Invalidate(); };
            grooves.FillEveryChanged += v => {
                // Reverse lookup in FillMap, e.g. "every 8 bars" gives index 2; a value not in the
                // map leaves the combo unchanged.
                int x = Array.IndexOf(FillMap, v);                 // fill interval → combo index
                if (x >= 0) cmbFills.SelectedIndex = x;
            };
            grooves.FillLengthChanged += v => { engine.FillLength = v; };

            // === Circle of fifths (music theory, independent of the metronome) ==
            circle = new CirclePage(S);
            circle.Bounds = R(16, 132, 1088, 704);
            circle.Visible = false;
            Controls.Add(circle);
            // Created at a placeholder size; UpdateCircleButtons gives both buttons their real
            // bounds and texts.
            btnUseMajor = AddButton(circle, "", 0, 0, 10, 10);   // placed by UpdateCircleButtons
            btnUseMinor = AddButton(circle, "", 0, 0, 10, 10);
            circle.SelectionChanged += (s, e) => UpdateCircleButtons();
            btnUseMajor.Click += (s, e) => UseCircleKey(false);
            btnUseMinor.Click += (s, e) => UseCircleKey(true);

            // The Play-Along page and the Info button are built last, still inside BuildUI, before
            // Wire and CaptureBase run.
            BuildPlayAlong();
        }

        // stacked at the bottom of the circle page, aligned with the info text block
        private void UpdateCircleButtons() {
            // Both buttons span from the circle's info column to 18 units from the right edge.
            int bx = circle.InfoLeft + D(18), bw = circle.Width - bx - D(18), bh = D(34), gap = D(8);
            // The minor button sits 16 units above the bottom edge and the major button one height
            // plus an 8-unit gap above it, e.g. y 654 and 612 for a 704-high page at S = 1.
            btnUseMinor.Bounds = new Rectangle(bx, circle.Height - D(16) - bh, bw, bh);
            btnUseMajor.Bounds = new Rectangle(bx, circle.Height - D(16) - 2 * bh - gap, bw, bh);
            int root = circle.Selected;
            btnUseMajor.Text = "Use " + Music.NoteName(CirclePage.MajorPc(root), root > 6, chkGerman.Checked) + " major on metronome";
            btnUseMinor.Text = "Use " + Music.NoteName(CirclePage.MinorPc(root), root > 6, chkGerman.Checked) + " minor on metronome";
            // The button matching the circle's current major/minor focus gets the active tab
            // style.
            StyleTab(btnUseMajor, !circle.MinorFocus);
            StyleTab(btnUseMinor, circle.MinorFocus);
        }

        private void UseCircleKey(bool minor) {
            int root = circle.Selected;
            // The circle position is converted to a pitch class for cmbKey; changing the index
            // already runs ApplyProgression through its handler.
            cmbKey.SelectedIndex = minor ? CirclePage.MinorPc(root) : CirclePage.MajorPc(root);
            // Mode index 1 is Minor and 0 is Ionian, as noted.
            cmbMode.SelectedIndex = minor ? 1 : 0;   // Minor or Ionian (Major)
            ApplyProgression();
            ShowPage(0);
        }

        /// <summary>
        /// Called from BuildUI before the Chords page exists, hence the null check on chords.
        /// </summary>
        private void StyleModeButtons() {
            StyleTab(btnShowIv, !modes.ShowNotes);
            StyleTab(btnShowNotes, modes.ShowNotes);
            if (chords != null) { StyleTab(btnChIv, !chords.ShowNotes); StyleTab(btnChNotes, chords.ShowNotes); }
        }

        // === Pages / play-along / sound ==================================================
        private void ShowPage(int page) {
            // Layout is suspended so that hiding one page and showing another triggers only one
            // layout pass.
            SuspendLayout();
            // The Metronome page has no single container; its controls are shown or hidden one by
            // one from metroPage.
            foreach (Control c in metroPage) c.Visible = (page == 0);
            theory.Visible = (page == 1);
            if (page == 2) {                   // Modes page: show the current key once
                // The Modes key copies the metronome key only on the first visit; after that the
                // page keeps its own key.
                if (!modesKeySynced) { cmbModesKey.SelectedIndex = cmbKey.SelectedIndex; modesKeySynced = true; }
                // The key names are rebuilt on each visit so the notation setting applies;
                // replacing items in place keeps the selected index, so the chosen key stays.
                modes.German = chkGerman.Checked;
                { var names = Music.KeyNames(chkGerman.Checked); for (int i = 0; i < 12; i++) cmbModesKey.Items[i] = names[i]; }   // same key keeps its index
            }
            modes.Visible = (page == 2);
            if (page == 5) {                   // Chords page
                // The Chords page syncs its key once in the same way as the Modes page.
                if (!chordsKeySynced) { cmbChordsKey.SelectedIndex = cmbKey.SelectedIndex; chordsKeySynced = true; }
                chords.German = chkGerman.Checked;
                { var names = Music.KeyNames(chkGerman.Checked); for (int i = 0; i < 12; i++) cmbChordsKey.Items[i] = names[i]; }
                chords.Invalidate();
            }
            chords.Visible = (page == 5);
            if (page == 3) { circle.German = chkGerman.Checked; UpdateCircleButtons(); }
            circle.Visible = (page == 3);
            play.Visible = (page == 4);
            grooves.Visible = (page == 6);
            // The BPM labels of the Grooves and Play-Along pages are refreshed as those pages
            // open.
            if (page == 6) lblGrBpm.Text = sldBpm.Value + " BPM";
            if (page == 4) lblPaBpm.Text = sldBpm.Value + " BPM";
            ResumeLayout(true);
            StyleTab(btnPageMetro, page == 0);
            StyleTab(btnPageTheory, page == 1);
            StyleTab(btnPageModes, page == 2);
            StyleTab(btnPageCircle, page == 3);
            StyleTab(btnPagePlay, page == 4);
            StyleTab(btnPageChords, page == 5);
            StyleTab(btnPageGrooves, page == 6);
            // Clearing focus keeps Space and the arrow keys working as shortcuts, since
            // ProcessCmdKey skips them when certain controls are focused.
            ActiveControl = null;
        }

        private void StyleTab(Button b, bool active) {
            b.BackColor = active ? Theme.MintDim : Theme.Input;
            b.ForeColor = active ? Theme.MintBright : Theme.Text;
            b.FlatAppearance.BorderColor = active ? Theme.Mint : Theme.Border;
        }

        /// <summary>
        /// Translates the combined cmbSound index into engine settings and the matching controls.
        /// Example: index 3 gives Sound 3 with Groove 0, while index 9 gives Sound 0 with Groove 3.
        /// </summary>
        private void SetSound() {
            int idx = cmbSound.SelectedIndex;
            const int click = 7;   // first 7 entries are clicks
            engine.Sound = idx < click ? idx : 0;
            engine.Groove = idx < click ? 0 : idx - click + 1;
            bool ck = idx < click;
            // Subdivision applies only to clicks, so the combo is disabled in drum mode.
            cmbSub.Enabled = ck;   // click mode only
            sldSubVol.Visible = ck;
            cmbFills.Visible = !ck;
            lblSubFill.Text = ck ? "Sub clicks" : "Fills";
            // Set while cmbClick is changed here, so its handler does not write the index back
            // into cmbSound.
            soundUiSync = true;
            // In drum mode the groove is remembered, which the Drums button and the groove button
            // label use later.
            if (ck) cmbClick.SelectedIndex = idx; else lastGroove = engine.Groove;
            soundUiSync = false;
            cmbClick.Visible = ck;
            btnGroove.Visible = !ck;
            // Shows the remembered groove's name; an out-of-range value leaves only the arrow.
            btnGroove.Text = "  " + (lastGroove >= 1 && lastGroove <= Engine.GrooveNames.Length ? Engine.GrooveNames[lastGroove - 1] : "") + "   ›";
            StyleTab(btnClickMode, ck); StyleTab(btnDrumsMode, !ck);
            grooves.DrumsOn = !ck;
            grooves.Selected = ck ? 0 : engine.Groove;
            grooves.Invalidate();
            int gi = engine.Groove;
            int gm = Engine.GrooveMeterNum(gi);
            // A groove with its own meter switches the metronome to it, and autoMeterGroove
            // records that the meter was changed automatically.
            if (gm > 0) {                       // odd-meter grooves switch the metronome to their natural meter
                numBeats.Value = gm; numDen.Value = Engine.GrooveMeterDen(gi);
                autoMeterGroove = gi;
            } else if (autoMeterGroove > 0) {   // coming back from one: regular 4/4 again
                numBeats.Value = 4; numDen.Value = 4;
                autoMeterGroove = 0;
            }
            UpdateSwing();
        }

        /// <summary>
        /// Swaps the three accent colours across the whole control tree. Each old accent's ARGB
        /// value maps to its new colour, and Recolor replaces only exact matches, so neutral
        /// colours stay as they were.
        /// </summary>
        private void ApplyTheme(int t) {
            var map = new Dictionary<int, Color>();
            var old = new[] { Theme.Mint, Theme.MintBright, Theme.MintDim };
            Theme.Set(t);
            var neo = new[] { Theme.Mint, Theme.MintBright, Theme.MintDim };
            for (int i = 0; i < 3; i++) map[old[i].ToArgb()] = neo[i];
            Recolor(this, map);
            // The Start buttons use a blended hover colour that is not in the map, so their
            // styling is recomputed from the new theme.
            StyleStart(engine.Running);
            UpdateSwing();
            Invalidate(true);
        }

        /// <summary>
        /// Checks fore and back colours and, for buttons and check boxes, the four flat-appearance
        /// colours, then recurses into every child.
        /// </summary>
        private static void Recolor(Control c, Dictionary<int, Color> m) {
            if (m.TryGetValue(c.ForeColor.ToArgb(), out var col)) c.ForeColor = col;
            if (m.TryGetValue(c.BackColor.ToArgb(), out col)) c.BackColor = col;
            if (c is ButtonBase bb) {
                var fa = bb.FlatAppearance;
                if (m.TryGetValue(fa.BorderColor.ToArgb(), out col)) fa.BorderColor = col;
                if (m.TryGetValue(fa.MouseDownBackColor.ToArgb(), out col)) fa.MouseDownBackColor = col;
                if (m.TryGetValue(fa.MouseOverBackColor.ToArgb(), out col)) fa.MouseOverBackColor = col;
                if (m.TryGetValue(fa.CheckedBackColor.ToArgb(), out col)) fa.CheckedBackColor = col;
            }
            foreach (Control k in c.Controls) Recolor(k, m);
        }
    }
}
