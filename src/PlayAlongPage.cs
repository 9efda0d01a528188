/*
 * Draws a scrollable, play-along score of a song's measures as guitar or bass tab, optionally with
 * note names or a five-line staff, and handles the clicks that drive it. PerRow, MeasureRect and
 * Layout turn a measure index into a rectangle and a set of vertical lines, and every drawing and
 * hit-test method derives its coordinates from those. The host sets Song, Pos, the loop range and
 * the transport flags, calls Follow to ease the scroll toward the playing row, and repaints.
 * OnPaint draws the measures first and then repaints the band over the scrolled content, so the
 * title, buttons, legend and count-in banner stay on top. Clicks are reported back through the
 * events rather than changing playback state here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GrooveMetronom {
    /// <summary>
    /// A double-buffered, owner-painted control whose layout is scaled by S, so every pixel size
    /// goes through X.
    /// </summary>
    class PlayAlongPage : Control {
        /// <summary>
        /// Indexed by View, so the order must match the 0, 1, 2 cases tested throughout the
        /// painting code and the three widths in ToggleRect.
        /// </summary>
        static readonly string[] ViewNames = { "Tab", "Tab + names", "Notes + tab" };

        // sample, name and explanation of every symbol in the legend
        static readonly string[][] Legend = {
            new[] { "x", "Dead note", "Fretting hand only touches the string – a short percussive click without pitch." },
            new[] { "(5)", "Ghost note", "Very soft, almost silent note – felt more than heard. Gives the groove its motion." },
            new[] { "h", "Hammer-on", "Pluck the first note, then hit the next fret hard with a finger – don't pluck again." },
            new[] { "p", "Pull-off", "Pluck the first note, then pull the finger off sideways so the lower note sounds." },
            new[] { "/", "Slide", "Pluck, then slide to the next fret keeping pressure – the second note is not plucked." },
            new[] { "in", "Slide in", "Slide into the note from a few frets below (or above). The start fret doesn't matter." },
            new[] { "out", "Slide out", "After the note, slide down (or up) the neck while it fades away." },
            new[] { "~", "Vibrato", "Rock the fretting finger quickly so the note wavers – the \"shake\"." },
            new[] { "tr", "Trill", "Alternate very fast between the note and the next higher one (hammer-on / pull-off)." },
            new[] { "bend", "Bend", "Push or pull the string sideways to raise the pitch: ½ = one fret, full = two frets. Arrow down = release." },
            new[] { "<12>", "Harmonic", "Touch the string lightly right above the fret wire – don't press it down – and pluck." },
            new[] { ">", "Accent", "Play this note louder than the others." },
            new[] { "·", "Staccato", "Short: stop the note right after it sounds." },
            new[] { "P.M.", "Palm mute", "Rest the edge of the plucking hand on the strings near the bridge – short, muffled notes." },
            new[] { "ring", "Let ring", "Let the notes sustain, don't mute them." },
            new[] { "S P", "Slap / Pop", "S = hit the string with the side of the thumb. P = pull the string up with a finger so it snaps back." },
            new[] { "T", "Tapping", "Tap the note onto the fretboard with a finger of the plucking hand." },
            new[] { "3", "Triplet", "Three notes in the time of two – the \"3\" under or over a group." }
        };

        /// <summary>
        /// Scale factor applied by X; set in the constructor and by Rescale.
        /// </summary>
        float S;
        /// <summary>
        /// When null, painting shows only the help text and mouse, scroll and follow handlers
        /// return early.
        /// </summary>
        public Song Song;
        public double Pos = -1;                 // current position in quarters; -1 = intro
        /// <summary>
        /// While true, the loop band is covered by the count-in banner and the clock is drawn
        /// muted.
        /// </summary>
        public bool CountingIn;
        public int LoopA = -1, LoopB = -1;      // measure range while looping
        public int HeaderH;                     // height of the metronome panel above
        /// <summary>
        /// Raised with the index into Song.Measures, not the printed measure number.
        /// </summary>
        public event Action<int> MeasureClicked;
        public event Action ViewChanged;

        /// <summary>
        /// Setting a value outside 0..2 clamps it. A real change resets both scroll values to the
        /// top, because row heights and measures per row differ between views. ViewChanged is not
        /// raised here; only the mouse handler raises it.
        /// </summary>
        public int View {                       // 0 tab, 1 tab+names, 2 notes+tab
            get { return view; }
            set {
                int v = Math.Max(0, Math.Min(2, value));
                if (v == view) return;
                view = v; scroll = scrollTarget = 0;
                Invalidate();
            }
        }
        int view;

        /// <summary>
        /// Recomputed only when the song reference, the width or the view changes, since
        /// ComputePerRow scans every note of the piece.
        /// </summary>
        int PerRow {
            get {
                if (Song == null) return 4;
                // Rows only take several measures at once when every written note lies
                // on one column of the measure grid; otherwise sixteenths would splinter
                // off into extra columns and be drawn on top of the stave lines.
                int key = Width * 3 + view;
                if (!ReferenceEquals(perRowSong, Song) || perRowKey != key) {
                    perRowSong = Song; perRowKey = key;
                    perRowCache = ComputePerRow();
                }
                return perRowCache;
            }
        }
        int perRowCache = 4;

        /// <summary>
        /// Finds the finest spacing between sounding note starts anywhere in the piece, as a
        /// fraction of a measure. It then tries 4, 3 and 2 measures per row and takes the first
        /// that leaves at least 24 scaled px per grid step.
        /// </summary>
        int ComputePerRow() {
            double cell = 1;    // smallest grid step in the piece (in measures)
            foreach (SongMeasure m in Song.Measures) {
                if (m.Length <= 0) continue;
                // Rests (Midi < 0) are ignored and equal start times collapse into one, so a chord
                // counts once and a gap after a rest does not narrow the grid.
                List<double> ts = m.Notes.Where(n => n.Midi >= 0).Select(n => n.Start).Distinct()
                                   .OrderBy(t => t).ToList();
                for (int i = 1; i < ts.Count; i++)
                    cell = Math.Min(cell, (ts[i] - ts[i - 1]) / m.Length);
            }
            // A song with a single measure gives most = 1. The loop is then skipped and the method
            // returns 1.
            int most = Math.Max(1, Math.Min(4, Song.Measures.Count));
            for (int per = most; per > 1; per--) {
                // Same width as MeasW for this candidate count. The X(34) on the next line is the
                // part of a measure that NoteX keeps free of notes.
                float mw = (Width - 2f * Pad - ClefW) / per;
                // Example at S = 1, width 1000, view 0, 4/4 with sixteenths (cell 0.25 / 4 =
                // 0.0625). Four per row gives (242 − 34) · 0.0625 = 13. Three per row gives 288.7
                // · 0.0625 = 18. Two per row gives 450 · 0.0625 = 28.1, which passes, so the
                // result is 2.
                if ((mw - X(34)) * cell >= X(24)) return per;   // ≥ 24 px per grid cell
            }
            // When no count passes, two measures per row are used anyway, or one if the piece has
            // only one measure.
            return Math.Min(2, most);
        }

        /// <summary>
        /// Converts quarters to seconds for the remaining-time clock in TimeText.
        /// </summary>
        public double SecPerQuarter = 0.6;
        float scroll, scrollTarget;             // vertical scroll of the score, in pixels
        Font fFret, fNum, fTitle, fInfo, fTrip, fAnn, fName, fLetter;
        Song perRowSong; int perRowKey;

        public PlayAlongPage(float s) {
            S = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card; MakeFonts();
        }

        void MakeFonts() {
            fFret = Theme.Pt("Segoe UI Semibold", 11.5f); fNum = Theme.Pt("Segoe UI", 7.5f);
            fTitle = Theme.Pt("Segoe UI Semibold", 11); fInfo = Theme.Pt("Segoe UI", 8.5f);
            fTrip = Theme.Pt("Segoe UI Semibold", 7);
            fAnn = Theme.Pt("Segoe UI Semibold", 8.5f);
            fName = Theme.Pt("Segoe UI Semibold", 8.5f);
            fLetter = Theme.Pt("Segoe UI Semibold", 7.5f, FontStyle.Italic);
        }

        /// <summary>
        /// The old fonts are disposed before MakeFonts replaces them, because each Theme.Pt call
        /// yields a new Font at the new scale.
        /// </summary>
        public void Rescale(float s) { S = s; foreach (var f in new[] { fFret, fNum, fTitle, fInfo, fTrip, fAnn, fName, fLetter }) f.Dispose(); MakeFonts(); Invalidate(); }

        /// <summary>
        /// Converts a design size at scale 1 into pixels. Every layout constant in the file passes
        /// through here.
        /// </summary>
        float X(float v) { return v * S; }
        int Strings { get { return Song == null ? 4 : Song.Strings; } }
        float LineGap { get { return X(21); } }         // space between two strings
        float SG { get { return X(7.5f); } }            // staff line gap
        float Pad { get { return X(16); } }
        /// <summary>
        /// The clef and key signature take room only in the staff view. The width is 38 px plus 8
        /// px per accidental, capped at 7, matching the x + X(31 + i * 8) spacing in
        /// DrawClefAndKey. Example: three flats gives X(62).
        /// </summary>
        float ClefW { get { return view == 2 && Song != null ? X(38 + 8 * Math.Min(7, Math.Abs(Song.Fifths))) : 0; } }
        /// <summary>
        /// Width left for one measure after both side pads and the clef column, divided evenly
        /// among the measures of a row.
        /// </summary>
        float MeasW { get { return (Width - 2 * Pad - ClefW) / PerRow; } }
        float ContentTop { get { return HeaderH + X(6); } }
        float BandH { get { return X(56); } }           // title / toggle / loop band
        float TabOffset { get { return view == 2 ? X(146) : X(54); } } // top of the tab inside a measure
        /// <summary>
        /// Height of one row of measures. Four strings in view 0 at S = 1 gives 54 + 3 · 21 + 70 =
        /// 187 px.
        /// </summary>
        float RowH {
            get {
                float tabH = (Strings - 1) * LineGap;
                if (view == 2) return TabOffset + tabH + X(20);         // stave + gap + tab
                if (view == 1) return TabOffset + tabH + X(84);         // names row + rhythm group
                return TabOffset + tabH + X(70);                        // beams + group under the tab
            }
        }

        /// <summary>
        /// Absolute y coordinates of one measure block, recomputed per measure from its rectangle
        /// so that scrolling is already included.
        /// </summary>
        struct Lay { public float Top, Bot, StaffTop, StaffBot, TabTop, TabBot, NameY, StemTop, StemBot; }

        // Vertical anatomy of the block shown for each measure (r already holds the scroll).
        Lay Layout(RectangleF r) {
            Lay L = new Lay();
            // SG is the gap between staff lines, so four gaps span the five lines: 30 px at S = 1.
            L.StaffTop = r.Y + X(64); L.StaffBot = L.StaffTop + 4 * SG;     // 5 lines
            // The tab is drawn with string 0 on TabBot and higher strings upward, LineGap apart.
            L.TabTop = r.Y + TabOffset; L.TabBot = L.TabTop + (Strings - 1) * LineGap;
            L.NameY = L.TabBot + X(19);
            L.StemTop = L.TabBot + (view == 1 ? X(34) : X(18));
            L.StemBot = L.StemTop + X(26);
            // the highlighted area of the measure
            L.Top = view == 2 ? L.StaffTop - X(30) : L.TabTop - X(40);
            L.Bot = view == 2 ? L.TabBot + X(14) : L.StemBot + X(6);
            return L;
        }

        /// <summary>
        /// Measures fill rows left to right. Example with PerRow 2: index 5 goes to row 2, column
        /// 1.
        /// </summary>
        RectangleF MeasureRect(int i) {
            int row = i / PerRow, col = i % PerRow;
            // Rows start below the band and shift up by the current scroll, so a row can have a
            // negative y and is then clipped in OnPaint.
            float y = ContentTop + BandH + X(2) + row * RowH - scroll;
            return new RectangleF(Pad + ClefW + col * MeasW, y, MeasW, RowH);
        }

        /// <summary>
        /// A grace note is placed X(17) left of the time at which it ends, so it sits just before
        /// the note it leads into rather than at its own start.
        /// </summary>
        float NX(SongMeasure m, RectangleF r, SongNote n) {     // x of a note's nut/rest position
            return n.Grace ? NoteX(m, r, n.Start + n.Dur) - X(17) : NoteX(m, r, n.Start);
        }
        /// <summary>
        /// Maps a time in quarters linearly onto the measure, keeping X(20) free at the left and
        /// X(14) at the right. Example: width 242, length 4, t = Start + 2 gives r.X + 20 + 0.5 ·
        /// 208 = r.X + 124. A zero-length measure puts everything at the left inset.
        /// </summary>
        float NoteX(SongMeasure m, RectangleF r, double t) {
            double f = m.Length > 0 ? (t - m.Start) / m.Length : 0;
            return r.X + X(20) + (float)f * (r.Width - X(34));
        }

        // ------------------------------------------------------------------ band: loop + view toggle

        RectangleF ToggleRect(int i) {
            // The three buttons are laid out right to left from X(14) inside the right edge. Their
            // total width of 244 scaled px also anchors SymbolsRect, LoopRect, KeyRect and
            // TimeRect, which chain leftward from here.
            float h = X(24), y = ContentTop + (BandH - X(24)) / 2f;
            float[] ws = { X(48), X(96), X(100) };                  // Tab · Tab + names · Notes + tab
            float total = ws.Sum(), x = Width - X(14) - total;
            for (int k = 0; k < i; k++) x += ws[k];
            return new RectangleF(x, y, ws[i], h);
        }
        /// <summary>
        /// The union of the first and last button gives the outer pill. Each label is drawn with
        /// its button's own fill as background so the anti-aliased text blends with it.
        /// </summary>
        void DrawToggle(Graphics g) {
            RectangleF all = RectangleF.Union(ToggleRect(0), ToggleRect(2));
            Gfx.FillRR(g, all, X(6), Theme.Input, Theme.Border);
            for (int i = 0; i < 3; i++) {
                RectangleF r = ToggleRect(i);
                bool on = i == view;
                if (on) Gfx.FillRR(g, RectangleF.Inflate(r, -X(2), -X(2)), X(5), Theme.MintDim);
                TextRenderer.DrawText(g, ViewNames[i], fInfo, Rectangle.Round(r),
                    on ? Theme.MintBright : Theme.Muted, on ? Theme.MintDim : Theme.Input,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        // ------------------------------------------------------------------ scrolling

        public void Follow() {
            // Does nothing during the intro (Pos < 0). It does not repaint; the caller is expected
            // to invalidate.
            if (Song == null || Pos < 0) return;
            // Takes the last measure that starts at or before Pos. The 1e-6 tolerance keeps a
            // position that lands exactly on a barline from falling back into the previous measure
            // through rounding.
            int mi = Song.Measures.FindLastIndex(m => m.Start <= Pos + 1e-6);
            if (mi < 0) mi = 0;
            int row = mi / PerRow;
            scrollTarget = RowScroll(row);
            // Each call closes 18% of the remaining gap, so it has to be called repeatedly, e.g.
            // once per frame. A 100 px gap becomes 82, then 67.2, and so on.
            scroll += (scrollTarget - scroll) * 0.18f;          // smooth catch-up
        }

        /// <summary>
        /// Total height of all rows plus a X(16) bottom margin, minus the visible score height. It
        /// is never negative, so short pieces do not scroll.
        /// </summary>
        float MaxScroll() {
            int rows = (Song.Measures.Count + PerRow - 1) / PerRow;
            return Math.Max(0, rows * RowH + X(16) - (Height - ContentTop - BandH + X(2)));
        }
        /// <summary>
        /// Clamps a row's top to the scroll range, so the last rows stop at the bottom edge instead
        /// of leaving empty space below them.
        /// </summary>
        float RowScroll(int row) { return Math.Max(0, Math.Min(MaxScroll(), row * RowH)); }

        public void ResetScroll() { scroll = scrollTarget = 0; }

        /// <summary>
        /// Jumps without easing: both values are set so that a following Follow call does not
        /// animate back. A negative index is treated as 0.
        /// </summary>
        public void ScrollToMeasure(int mi) {
            if (Song == null) return;
            int row = Math.Max(0, mi) / PerRow;
            scroll = scrollTarget = RowScroll(row);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            if (Song == null) return;
            // Only the sign of the wheel delta is used, so each notch moves half a row regardless
            // of its size. Setting scrollTarget as well stops a running Follow from easing the
            // view straight back.
            scroll = scrollTarget = Math.Max(0, Math.Min(MaxScroll(), scroll - Math.Sign(e.Delta) * RowH * 0.5f));
            Invalidate();
        }

        /// <summary>
        /// While true, OnPaint draws the playhead in the dimmer mint and dashed.
        /// </summary>
        public bool Paused;     // the playhead is drawn dashed and without glow
        /// <summary>
        /// Used by the clock in place of Pos while Pos is negative.
        /// </summary>
        public double ResumeQ;  // quarter position the practice resumes at next
        public bool Playing;    // the transport is running
        public double LoopElapsed; // seconds shown on the clock while looping
        bool legendOpen;        // the symbols legend is shown

        /// <summary>
        /// Setting it repaints at once. Mouse clicks toggle the backing field directly.
        /// </summary>
        public bool LegendOpen { get { return legendOpen; } set { legendOpen = value; Invalidate(); } }

        /// <summary>
        /// X(100) left of the first toggle with width X(90), leaving a X(10) gap.
        /// </summary>
        RectangleF SymbolsRect() {                      // left of the view toggle
            RectangleF l = ToggleRect(0);
            return new RectangleF(l.X - X(100), l.Y, X(90), l.Height);
        }

        public event Action LoopClearClicked;
        public event Action<Point> KeyClicked;

        /// <summary>
        /// A X(72) box X(8) left of the key button. Its left edge limits the width given to the
        /// title in OnPaint.
        /// </summary>
        RectangleF TimeRect(Graphics g) {
            RectangleF k = KeyRect(g);
            float w = X(72);
            return new RectangleF(k.X - X(8) - w, k.Y, w, k.Height);
        }
        // the clock: the loop's seconds while a loop runs, otherwise the time left
        // in the piece at the current tempo
        string TimeText(out bool loopMode) {
            // The loop counts only when LoopA..LoopB is a valid, ordered range inside the measure
            // list, so a half-set loop falls back to the remaining-time display.
            loopMode = LoopA >= 0 && LoopB >= LoopA && LoopB < Song.Measures.Count;
            double left = loopMode ? LoopElapsed
                : Math.Max(0, Song.Length - (Pos >= 0 ? Pos : ResumeQ)) * SecPerQuarter;
            // The loop clock rounds down, the remaining clock rounds up. The 1e-6 keeps an exact
            // whole second such as 64.0000001 from showing as 65. Example: Length 128 quarters,
            // ResumeQ 0, SecPerQuarter 0.5 gives 64 s, shown as "1:04".
            int s = (int)(loopMode ? Math.Floor(left) : Math.Ceiling(left - 1e-6));
            return (loopMode ? "↻  " : "") + (s / 60) + ":" + (s % 60).ToString("00");
        }

        RectangleF KeyRect(Graphics g) {        // the key signature button left of the loop band
            RectangleF l = LoopRect(g);
            float w = X(96);
            return new RectangleF(l.X - X(10) - w, l.Y, w, l.Height);
        }

        /// <summary>
        /// It has the same validity test as TimeText and the loopOn check in OnPaint. The text is
        /// also measured by LoopRect, so the button widens with it.
        /// </summary>
        string LoopText() {
            if (Song == null || LoopA < 0 || LoopB < LoopA || LoopB >= Song.Measures.Count)
                return "Click a bar to loop it";
            // Shows the measures' printed numbers, so the text can differ from the indexes when
            // numbering does not run 1, 2, 3.
            int a = Song.Measures[LoopA].Number, b = Song.Measures[LoopB].Number;
            return "✕  Looping bar" + (a == b ? " " + a : "s " + a + "–" + b);
        }

        RectangleF LoopRect(Graphics g) {       // left of the symbols button
            RectangleF l = SymbolsRect();
            // At least X(150) wide, otherwise the measured text plus X(24) padding. The Graphics
            // argument is not read, which is why the mouse handler can pass null.
            float w = Math.Max(X(150), TextRenderer.MeasureText(LoopText(), fInfo).Width + X(24));
            return new RectangleF(l.X - X(10) - w, l.Y, w, l.Height);
        }

        /// <summary>
        /// Hit tests run in a fixed order: the legend toggle, the loop clear button, the key
        /// button, the view toggle, then measures. The first match returns, so at most one action
        /// happens per click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); Focus();
            if (Song == null) return;
            RectangleF symBox = SymbolsRect();
            // While the legend is open any click anywhere closes it and is consumed, so nothing
            // underneath receives it.
            if (symBox.Contains(e.Location) || legendOpen) { legendOpen = !legendOpen; Invalidate(); return; }
            // The loop button works as a clear button whenever LoopA is set. The LoopB checks used
            // for drawing it are not repeated here.
            if (LoopA >= 0) {       // the band text doubles as a clear button
                RectangleF lr = LoopRect(null);
                if (lr.Contains(e.Location)) { if (LoopClearClicked != null) LoopClearClicked(); return; }
            }
            // The event carries the screen point just under the button's bottom-left corner, e.g.
            // for placing a drop-down there.
            RectangleF key = KeyRect(null);
            if (key.Contains(e.Location)) {
                if (KeyClicked != null)
                    KeyClicked(PointToScreen(new Point((int)key.X, (int)key.Bottom + 2)));
                return;
            }
            for (int i = 0; i < 3; i++)
                if (ToggleRect(i).Contains(e.Location)) {
                    View = i;
                    if (ViewChanged != null) ViewChanged();
                    return;
                }
            // Clicks on the band that missed every button are ignored, so a measure scrolled
            // behind the band cannot be hit through it.
            if (e.Y < ContentTop + BandH) return;
            for (int i = 0; i < Song.Measures.Count; i++)
                if (MeasureRect(i).Contains(e.Location)) {
                    if (MeasureClicked != null) MeasureClicked(i);
                    break;
                }
        }

        /// <summary>
        /// Half-open interval: a note is active from its start up to, but not including, its end.
        /// Back-to-back notes therefore never light up together. Nothing is active during the
        /// intro.
        /// </summary>
        bool IsActive(SongNote n) {
            return Pos >= 0 && n.Start <= Pos + 1e-6 && Pos < n.Start + n.Dur - 1e-6;
        }

        // ------------------------------------------------------------------ painting

        protected override void OnPaint(PaintEventArgs e) {
            // Painting runs in order: the header card and the empty panel, then the measures
            // clipped below the band, then the playhead. After that the band and the bottom strip
            // are repainted over the scrolled content, and the band's title, buttons, legend and
            // banner are drawn on top.
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            // the metronome panel above
            Gfx.FillRR(g, new RectangleF(0, 0, Width - 1, HeaderH - X(8)), 10 * S, Theme.Card, Theme.Border);

            // the score panel below, drawn as one rounded rectangle like the top one; the band
            // at its top holds the title, the buttons and the view toggle
            RectangleF panel = new RectangleF(0, ContentTop, Width - 1, Height - ContentTop - 1);
            // The score panel starts at ContentTop and fills the control down to its bottom edge.
            Gfx.FillRR(g, panel, 10 * S, Theme.Card, Theme.Border);

            // With no song only three centred help lines are drawn; the first uses the title font.
            if (Song == null) {
                string[] msgs = {
                    "Open a MusicXML file (.musicxml, .xml or .mxl) to play along.",
                    "MuseScore, Guitar Pro and many sheet-music sites can export MusicXML.",
                    "The notes are shown as tab and run along with the metronome – click a bar to loop it."
                };
                for (int i = 0; i < msgs.Length; i++) {
                    Size sz = TextRenderer.MeasureText(msgs[i], i == 0 ? fTitle : fInfo);
                    TextRenderer.DrawText(g, msgs[i], i == 0 ? fTitle : fInfo,
                        new Point(Width / 2 - sz.Width / 2, (int)(ContentTop + X(160) + i * X(30))),
                        i == 0 ? Theme.Text : Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);
                }
                return;
            }

            // Kept so the band and the panel's bottom edge can be drawn unclipped later. It is
            // disposed once restored.
            Region oldClip = g.Clip;
            g.SetClip(new RectangleF(panel.X + 1, panel.Y + BandH,
                                     panel.Width - 2, panel.Height - BandH - X(2)));
            // Index of the measure under the playhead, or -1 during the intro. It selects the
            // highlight, the string pen and where the playhead is drawn.
            int curIdx = Pos >= 0 ? Song.Measures.FindLastIndex(m => m.Start <= Pos + 1e-6) : -1;
            // Labels run from the lowest string (index 0, drawn on TabBot) upward. Any string
            // count other than 5 or 6 gets the four-string set.
            string[] rowNames = Strings == 6 ? new[] { "E", "A", "D", "G", "B", "e" }
                              : Strings == 5 ? new[] { "B", "E", "A", "D", "G" }
                              : new[] { "E", "A", "D", "G" };
            // The string pens differ by state: a brighter pen for the current measure, a mid pen
            // for looped ones and the border colour otherwise.
            using (Pen thin = new Pen(Theme.Border, 1.2f * S), curPen = new Pen(Color.FromArgb(84, 100, 120), 1.3f * S))
            using (Pen loopPen = new Pen(Color.FromArgb(58, 70, 86), 1.2f * S))
            using (Pen bar = new Pen(Theme.Muted, 1 * S), thick = new Pen(Theme.Muted, 1.4f * S))
            for (int mi = 0; mi < Song.Measures.Count; mi++) {
                RectangleF r = MeasureRect(mi);
                // Rows entirely above or below the visible area are skipped, so painting cost
                // follows what is on screen rather than the length of the piece.
                if (r.Bottom < ContentTop || r.Top > Height) continue;      // off screen
                SongMeasure m = Song.Measures[mi];
                Lay lay = Layout(r);

                // Looped measures get a rounded mint fill reaching X(8) above and X(6) below the
                // highlight area. The fill is drawn before the current-measure tint, so the tint
                // lies on top of it.
                bool inLoop = LoopA >= 0 && mi >= LoopA && mi <= LoopB;
                // Marks the first measure of a row, which carries the clef, the string labels and
                // the opening barline.
                bool first = mi % PerRow == 0;
                if (inLoop)
                    Gfx.FillRR(g, new RectangleF(r.X + X(2), lay.Top - X(8), r.Width - X(4), lay.Bot - lay.Top + X(14)),
                               6 * S, Theme.MintDim);
                // Alpha 40 keeps the current-measure tint light enough for the tab to read
                // through.
                if (mi == curIdx) {
                    using (SolidBrush curBg = new SolidBrush(Color.FromArgb(40, Theme.Mint)))
                        g.FillRectangle(curBg, r.X + X(2), lay.Top, r.Width - X(4), lay.Bot - lay.Top);
                }

                // In the staff view the first measure's staff lines start at the left pad rather
                // than at r.X, so they run under the clef and key column that ClefW reserved.
                if (view == 2) {
                    // For the first measure of a row this is the left end of the staff, where the
                    // opening barline, clef and key are drawn.
                    float lead = first ? Pad + X(2) : r.X;
                    for (int i = 0; i < 5; i++) g.DrawLine(bar, lead, lay.StaffTop + i * SG, r.Right, lay.StaffTop + i * SG);
                    g.DrawLine(thick, r.Right, lay.StaffTop, r.Right, lay.StaffBot);
                    if (first) {        // clef + key at the start of the row, after its barline
                        g.DrawLine(thick, lead, lay.StaffTop, lead, lay.StaffBot);
                        DrawClefAndKey(g, lead + X(6), lay);
                    }
                }
                // Chosen per measure, so the current measure's tab lines stand out within a looped
                // range.
                Pen sp = mi == curIdx ? curPen : (inLoop ? loopPen : thin);
                for (int i = 0; i < Strings; i++) {
                    float yy = lay.TabBot - i * LineGap;
                    g.DrawLine(sp, r.X, yy, r.Right, yy);
                }
                g.DrawLine(thick, r.Right, lay.TabTop, r.Right, lay.TabBot);
                // The string names sit X(12) left of the measure. Their background follows the
                // loop fill so the text blends into it.
                if (first) {                                        // label only the first measure of a row
                    g.DrawLine(thick, r.X, lay.TabTop, r.X, lay.TabBot);
                    for (int i = 0; i < Strings; i++)
                        TextRenderer.DrawText(g, rowNames[i], fNum,
                            new Point((int)(r.X - X(12)), (int)(lay.TabBot - i * LineGap - X(7))),
                            Theme.Muted, inLoop ? Theme.MintDim : Theme.Card, TextFormatFlags.NoPrefix);
                }
                TextRenderer.DrawText(g, m.Number.ToString(), fNum,
                    new Point((int)(r.X + X(4)), (int)(lay.Top - X(4))),
                    inLoop ? Theme.MintBright : Theme.Muted, inLoop ? Theme.MintDim : Theme.Card,
                    TextFormatFlags.NoPrefix);
                if (m.Label != null)
                    TextRenderer.DrawText(g, m.Label, fAnn,
                        new Point((int)(r.X + X(22)), (int)(lay.Top - X(6))), Theme.MintBright,
                        inLoop ? Theme.MintDim : Theme.Card, TextFormatFlags.NoPrefix);

                DrawTab(g, mi, m, r, lay, inLoop);
                if (view == 2) DrawStaff(g, m, r, lay, inLoop);
            }

            // Drawn after all measures so it lies over fret numbers. Its x uses the same NoteX
            // mapping as the notes, so it crosses a note exactly at the note's start.
            if (curIdx >= 0) {          // playhead
                SongMeasure m = Song.Measures[curIdx];
                RectangleF r = MeasureRect(curIdx);
                Lay lay = Layout(r);
                float x = NoteX(m, r, Pos);
                // The wide translucent glow is drawn only while not paused.
                if (!Paused) using (Pen glow = new Pen(Color.FromArgb(70, Theme.MintBright), 6 * S))
                    g.DrawLine(glow, x, lay.Top, x, lay.Bot);
                // solid while playing; dashed, without the glow, once the metronome has
                // stopped and a held note waits for the go-on
                using (Pen solid = new Pen(Paused ? Theme.Mint : Theme.MintBright, 2 * S))
                    { solid.DashStyle = Paused ? DashStyle.Dash : DashStyle.Solid;
                      g.DrawLine(solid, x, lay.Top, x, lay.Bot); }
            }

            // From here on the measure rows, which may extend into the band and under the panel's
            // bottom edge, are overpainted.
            g.Clip = oldClip;
            float bandTop = panel.Y + BandH, bandBotClip = panel.Bottom - X(3);
            // the score scrolls behind the band: repaint the band and the bottom edge
            // of the panel over it
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) {
                // Wipes everything above the bottom of the band and below the bottom clip line,
                // including scrolled measures that were drawn there.
                g.FillRectangle(bg, 0, 0, Width, bandTop);
                g.FillRectangle(bg, 0, bandBotClip, Width, Height - bandBotClip);
            }
            // The header card is painted again because the wipe above covered it.
            Gfx.FillRR(g, new RectangleF(0, 0, Width - 1, HeaderH - X(8)), 10 * S, Theme.Card, Theme.Border);
            // The panel is redrawn only inside these two clip strips, which restores its rounded
            // corners and border over the band and the bottom edge while leaving the measures
            // between them alone.
            g.SetClip(new RectangleF(0, ContentTop - 1, Width, bandTop - ContentTop + 1));
            Gfx.FillRR(g, panel, 10 * S, Theme.Card, Theme.Border);
            g.SetClip(new RectangleF(0, bandBotClip, Width, Height - bandBotClip));
            Gfx.FillRR(g, panel, 10 * S, Theme.Card, Theme.Border);
            g.Clip = oldClip;
            oldClip.Dispose();

            // title at the left of the band
            string title = Song.Title != "" ? Song.Title : Path.GetFileNameWithoutExtension(Song.FilePath);
            // the key button left of the loop band
            RectangleF keyBox = KeyRect(g);
            // A transposed song highlights the key button in mint.
            bool notRec = Song.Transposed != 0;
            Gfx.FillRR(g, keyBox, X(6), notRec ? Theme.MintDim : Theme.Input, Theme.Border);
            TextRenderer.DrawText(g, "Key  " + Song.KeyName(Song.KeyRoot) + "  ▾", fInfo,
                Rectangle.Round(keyBox), notRec ? Theme.MintBright : Theme.Text,
                notRec ? Theme.MintDim : Theme.Input, TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // the remaining length at the current tempo, left of the key button
            RectangleF timeBox = TimeRect(g);
            // The out value decides nothing here; the loop state for the band is checked again
            // further down.
            bool looping; string timeStr = TimeText(out looping);
            // The clock is bright only while the transport runs, the count-in is over and the
            // playhead is inside the piece.
            bool timeActive = Playing && !CountingIn && Pos >= 0;
            Gfx.FillRR(g, timeBox, X(6), Theme.Card, Theme.Border);
            TextRenderer.DrawText(g, timeStr, fInfo,
                Rectangle.Round(timeBox), timeActive ? Theme.MintBright : Theme.Muted, Theme.Card,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPrefix);
            // The title and info line may use the band up to X(12) before the clock. Longer text
            // ends in an ellipsis rather than running under the buttons.
            float maxW = timeBox.X - X(12);
            Size ts = TextRenderer.MeasureText(title, fTitle);
            // Narrower of the measured title width and the space left after the X(18) left inset.
            int tw = (int)Math.Min(ts.Width, maxW - X(18));
            TextRenderer.DrawText(g, title, fTitle,
                new Rectangle((int)X(18), (int)(ContentTop + X(8)), tw, ts.Height),
                Theme.Text, Theme.Card, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // Guitar songs show no string count. The tempo is added only when Song.Tempo is
            // positive and is rounded to whole BPM.
            string info = (Song.Guitar ? "Guitar" : "Bass (" + Song.Strings + " strings)")
                + "  ·  " + Song.Beats + "/" + Song.BeatType + "  ·  " + Song.Measures.Count
                + " bars" + (Song.Tempo > 0 ? "  ·  " + Math.Round(Song.Tempo) + " BPM" : "");
            TextRenderer.DrawText(g, info, fInfo,
                new Rectangle((int)X(18), (int)(ContentTop + X(32)),
                              Math.Max(0, (int)maxW - (int)X(18)), (int)X(18)),
                Theme.Muted, Theme.Card, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            // The view toggle and the symbols button are drawn after the info text, so they cover
            // it where they meet.
            DrawToggle(g);
            RectangleF symBox = SymbolsRect();
            Gfx.FillRR(g, symBox, X(6), legendOpen ? Theme.MintDim : Theme.Input, Theme.Border);
            TextRenderer.DrawText(g, legendOpen ? "✕  Symbols" : "?  Symbols", fInfo,
                Rectangle.Round(symBox), legendOpen ? Theme.MintBright : Theme.Muted,
                legendOpen ? Theme.MintDim : Theme.Input,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            RectangleF lr = LoopRect(g);
            // Same validity test as LoopText. A valid loop shows as a filled button; otherwise the
            // hint text is right-aligned with no box.
            bool loopOn = LoopA >= 0 && LoopB >= LoopA && LoopB < Song.Measures.Count;
            if (loopOn) {
                Gfx.FillRR(g, lr, X(6), Theme.MintDim, Theme.Border);
                TextRenderer.DrawText(g, LoopText(), fInfo, Rectangle.Round(lr),
                    Theme.MintBright, Theme.MintDim, TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            } else {
                TextRenderer.DrawText(g, LoopText(), fInfo, Rectangle.Round(lr),
                    Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix |
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            // The legend covers the score area but not the band, so the symbols button stays
            // visible to close it.
            if (legendOpen) DrawLegend(g, new RectangleF(X(14), ContentTop + BandH + X(4),
                                                         Width - X(28), Height - ContentTop - BandH - X(16)));

            // The loop band doubles as the count-in banner, drawn last so it covers the loop box
            // and its text.
            if (CountingIn) {
                // A pill with radius of half its height over the loop button. It is drawn last so
                // nothing can cover it.
                Gfx.FillRR(g, lr, lr.Height / 2f, Theme.MintDim);
                TextRenderer.DrawText(g, "COUNT-IN …", fTitle, Rectangle.Round(lr),
                    Theme.MintBright, Theme.MintDim, TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        // ------------------------------------------------------------------ symbols legend

        void DrawLegend(Graphics g, RectangleF area) {
            // The dark overlay dims the score below the band before the card is drawn.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                g.FillRectangle(shade, 0, ContentTop + BandH, Width, Height);
            Gfx.FillRR(g, area, X(10), Theme.Card, Theme.MintDim);
            TextRenderer.DrawText(g, "TAB SYMBOLS", fAnn, new Point((int)(area.X + X(18)), (int)(area.Y + X(12))),
                Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "click anywhere to close", fInfo,
                new Point((int)(area.Right - X(170)), (int)(area.Y + X(12))), Theme.Muted, Theme.Card,
                TextFormatFlags.NoPrefix);
            // 18 entries give 9 rows per column. Entries 0–8 fill the left column and 9–17 the
            // right, top to bottom.
            int rows = (Legend.Length + 1) / 2;                 // two columns
            float top = area.Y + X(38), colW = (area.Width - X(24)) / 2f;
            // A row is at most X(64) tall and shrinks to fit the available height.
            float rowH = Math.Min(X(64), (area.Bottom - top - X(8)) / rows);
            for (int i = 0; i < Legend.Length; i++) {
                // Column-major placement, e.g. entry 10 lands in column 1, row 1.
                int col = i / rows, row = i % rows;
                RectangleF cell = new RectangleF(area.X + X(12) + col * colW, top + row * rowH, colW - X(8), rowH - X(4));
                // Even rows get a blended fill. The same colour is passed as text background on
                // the next lines so the text blends into the stripe.
                if (row % 2 == 0) Gfx.FillRR(g, cell, 6 * S, Theme.Blend(Theme.Card, Theme.Input, 0.6f));
                Color bg = row % 2 == 0 ? Theme.Blend(Theme.Card, Theme.Input, 0.6f) : Theme.Card;
                DrawLegendSample(g, i, new RectangleF(cell.X + X(6), cell.Y, X(112), cell.Height), bg);
                float tx = cell.X + X(130);
                TextRenderer.DrawText(g, Legend[i][1], fName, new Point((int)tx, (int)(cell.Y + X(6))),
                    Theme.MintBright, bg, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, Legend[i][2], fInfo,
                    Rectangle.Round(new RectangleF(tx, cell.Y + X(24), cell.Right - tx - X(8), cell.Height - X(24))),
                    Theme.Text, bg, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }

        // a small two-string piece of tab showing legend entry i
        void DrawLegendSample(Graphics g, int i, RectangleF r, Color bg) {
            // Two short tab strings, X(18) apart, with the upper one at 42% of the cell height. cx
            // is the horizontal centre used by most samples.
            float y1 = r.Y + r.Height * 0.42f, y2 = y1 + X(18), cx = r.X + r.Width / 2f;
            using (Pen line = new Pen(Theme.Border, 1.2f * S)) {
                g.DrawLine(line, r.X, y1, r.Right, y1);
                g.DrawLine(line, r.X, y2, r.Right, y2);
            }
            // Draws a fret label centred at (x, y) on a box filled with the cell colour, which
            // breaks the string line behind it the way fret numbers do in DrawTab.
            Action<string, float, float> fret = (s, x, y) => {
                Size sz = TextRenderer.MeasureText(s, fFret);
                RectangleF box = new RectangleF(x - sz.Width / 2f - X(2), y - X(10), sz.Width + X(4), X(20));
                using (SolidBrush fill = new SolidBrush(bg)) g.FillRectangle(fill, box);
                TextRenderer.DrawText(g, s, fFret, Rectangle.Round(box), Theme.Text, bg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            // Half the width of a one-digit fret number, used to start slide lines and bend curves
            // just beside the number.
            float hw = TextRenderer.MeasureText("5", fFret).Width / 2f;
            float markY = y1 - X(14);                           // row of the marks above the tab
            using (Pen p = new Pen(Theme.Text, 1.5f * S))
            using (SolidBrush b = new SolidBrush(Theme.Text)) {
                // Each case draws the sample for the Legend entry at the same index, so the two
                // must stay in the same order.
                switch (i) {
                case 0:
                    fret("0", cx - X(16), y2); fret("x", cx + X(16), y2);
                    break;
                case 1:
                    fret("5", cx - X(18), y2); fret("(5)", cx + X(16), y2);
                    break;
                case 2:
                case 3: {
                    // Same arc as a hammer-on or pull-off in DrawTab: control points a quarter of
                    // the way in, raised X(9). Entry 2 rises 5→7, entry 3 falls 7→5.
                    float a1 = cx - X(18), a2 = cx + X(18), cy = y2 - X(10);
                    g.DrawBezier(p, a1, cy, a1 + X(9), cy - X(9), a2 - X(9), cy - X(9), a2, cy);
                    fret(i == 2 ? "5" : "7", a1, y2);
                    fret(i == 2 ? "7" : "5", a2, y2);
                    CenterText(g, i == 2 ? "h" : "p", fLetter, cx, cy - X(9), Theme.MintBright, bg);
                    break;
                }
                case 4:
                    fret("3", cx - X(22), y2); fret("5", cx + X(22), y2);
                    // A rising line between 3 and 5, the same shape DrawTab uses for a slide
                    // upward in pitch.
                    g.DrawLine(p, cx - X(22) + hw + X(3), y2 + X(5), cx + X(22) - hw - X(3), y2 - X(5));
                    break;
                case 5:
                    fret("5", cx + X(6), y2);
                    g.DrawLine(p, cx + X(6) - hw - X(14), y2 + X(6), cx + X(6) - hw - X(3), y2 - X(3));
                    break;
                case 6:
                    fret("5", cx - X(8), y2);
                    g.DrawLine(p, cx - X(8) + hw + X(3), y2 - X(3), cx - X(8) + hw + X(14), y2 + X(6));
                    break;
                case 7:
                    fret("9", cx - X(26), y1);
                    Wave(g, p, cx - X(30), cx + X(34), markY);
                    break;
                case 8:
                    fret("4", cx - X(26), y1);
                    CenterText(g, "tr", fAnn, cx - X(26), markY - X(4), Theme.Text, bg);
                    Wave(g, p, cx - X(14), cx + X(34), markY - X(4));
                    break;
                case 9: {
                    // The curve bends from the fret number up to above the top string. The second
                    // curve with a downward arrow shows the release, as DrawNoteMarks does.
                    float bx = cx - X(20), px = bx + hw + X(11), top = y1 - X(4);
                    fret("7", bx, y2);
                    g.DrawBezier(p, bx + hw + X(2), y2, px, y2, px, y2, px, top);
                    Arrow(g, b, px, top, true);
                    CenterText(g, "full", fAnn, px, top - X(9), Theme.Text, bg);
                    float rx = px + X(16);
                    g.DrawBezier(p, px + X(2), top + X(2), rx, top + X(2), rx, top + X(2), rx, y2 - X(10));
                    Arrow(g, b, rx, y2 - X(10), false);
                    break;
                }
                case 10:
                    fret("<12>", cx, y1);
                    break;
                case 11:
                    fret("5", cx, y2);
                    g.DrawLines(p, new[] { new PointF(cx - X(5), markY - X(4)), new PointF(cx + X(5), markY),
                                           new PointF(cx - X(5), markY + X(4)) });
                    break;
                case 12:
                    fret("5", cx, y2);
                    g.FillEllipse(b, cx - X(2), markY - X(2), X(4), X(4));
                    break;
                case 13:
                case 14: {
                    string label = i == 13 ? "P.M." : "let ring";
                    // Three open-string notes X(30) apart. Palm mute sits on the lower string, let
                    // ring on the upper one.
                    for (int k = 0; k < 3; k++) fret("0", r.X + X(14) + k * X(30), i == 13 ? y2 : y1);
                    Size lw = TextRenderer.MeasureText(label, fAnn);
                    float ly = markY - X(4);
                    TextRenderer.DrawText(g, label, fAnn, new Point((int)(r.X + X(8)), (int)(ly - lw.Height / 2f)),
                        Theme.Muted, bg, TextFormatFlags.NoPrefix);
                    using (Pen dash = new Pen(Theme.Muted, 1.2f * S) { DashStyle = DashStyle.Dash }) {
                        // The dashed line ends over the third note plus X(8) and gets a closing
                        // tick, as in DrawRuns. It is skipped when the label leaves less than
                        // X(4).
                        float start = r.X + X(8) + lw.Width, end = r.X + X(14) + 2 * X(30) + X(8);
                        if (end > start + X(4)) {
                            g.DrawLine(dash, start, ly, end, ly);
                            g.DrawLine(dash, end, ly - X(4), end, ly + X(4));
                        }
                    }
                    break;
                }
                case 15:
                    fret("0", cx - X(18), y2); fret("2", cx + X(18), y1);
                    CenterText(g, "S", fAnn, cx - X(18), markY - X(4), Theme.MintBright, bg);
                    CenterText(g, "P", fAnn, cx + X(18), markY - X(4), Theme.MintBright, bg);
                    break;
                case 16:
                    fret("12", cx, y1);
                    CenterText(g, "T", fAnn, cx, markY - X(4), Theme.MintBright, bg);
                    break;
                // Three stems joined by one beam with a "3" beside them, in the style of
                // DrawTabRhythm.
                case 17: {
                    float sy = y2 + X(8);
                    using (Pen stem = new Pen(Theme.Muted, 1.3f * S))
                    using (Pen beam = new Pen(Theme.Muted, 2.6f * S)) {
                        for (int k = 0; k < 3; k++) {
                            float sx = cx - X(24) + k * X(24);
                            fret("5", sx, y1 - X(4));
                            g.DrawLine(stem, sx, y1 + X(8), sx, sy);
                        }
                        g.DrawLine(beam, cx - X(24), sy, cx + X(24), sy);
                    }
                    CenterText(g, "3", fTrip, cx + X(36), sy - X(2), Theme.MintBright, bg);
                    break;
                }
                }
            }
        }

        // ------------------------------------------------------------------ tab

        static bool TieInBar(SongNote n, int idx) { return n.TieCont && n.TiePrev != null && n.TiePrev.Measure == idx; }
        /// <summary>
        /// Gives the x of a note only when it is in the same row as fromMeasure. The callers use
        /// the false result to run a curve out to the measure edge instead.
        /// </summary>
        bool TabPos(SongNote n, int fromMeasure, out float x) {     // position of a note if it is on the same row
            x = 0;
            if (n.Measure / PerRow != fromMeasure / PerRow) return false;
            SongMeasure m = Song.Measures[n.Measure];
            x = NX(m, MeasureRect(n.Measure), n);
            return true;
        }

        /// <summary>
        /// Draws one measure of tab in this order: legato and slide curves, ties from earlier
        /// measures, ties leaving the row, fret numbers with their marks, palm-mute and let-ring
        /// runs, note names in view 1, and rhythm outside view 2. The stems list built while
        /// drawing numbers holds one x per onset and feeds the later steps.
        /// </summary>
        void DrawTab(Graphics g, int idx, SongMeasure m, RectangleF r, Lay L, bool inLoop) {
            Color bg = inLoop ? Theme.MintDim : Theme.Card;
            List<KeyValuePair<float, SongNote>> stems = new List<KeyValuePair<float, SongNote>>();
            // rowA is the lower mark row, X(15) above the top string; rowB is X(16) higher.
            // Accents, staccato, vibrato and let ring use rowA; tags, trills and palm mute use
            // rowB.
            float rowA = L.TabTop - X(15), rowB = L.TabTop - X(31);     // y of the two mark rows above the tab
            // hammer / pull / slide curves go behind the fret numbers, which open a
            // knockout rectangle of the measure colour wherever a curve passes through
            using (Pen curve = new Pen(Theme.Text, 1.5f * S)) {
                // The curves are drawn first, so the knockout boxes of the fret numbers drawn
                // later hide the parts that cross them.
                foreach (SongNote n in m.Notes) {
                    // Rests, notes without a string and notes with no following note have nothing
                    // to connect.
                    if (n.Midi < 0 || n.Str < 0 || n.Next == null) continue;
                    if (n.Legato == 0 && !n.Slide) continue;
                    float x1 = NX(m, r, n), y = L.TabBot - n.Str * LineGap;     // nut of this note
                    float hw1 = FretHalfW(n);               // half-width of its fret number
                    float x2 = 0, hw2 = 0;                  // x of the next note, if on this row
                    // When the next note is on the same row the curve stops beside its number.
                    // Otherwise it runs X(10) past the right edge, which the clip in OnPaint does
                    // not cut inside the panel.
                    if (TabPos(n.Next, idx, out x2)) hw2 = FretHalfW(n.Next);
                    else x2 = r.Right + X(10);              // next note on another row: run to the edge
                    if (n.Slide) {                          // straight part of the slide, pitch-dependent direction
                        // A slide rises when the next note's pitch is equal or higher. Example: 3
                        // → 5 runs from X(5) below the string to X(5) above it.
                        int up = n.Next.Midi >= n.Midi ? 1 : -1;
                        g.DrawLine(curve, x1 + hw1 + X(3), y + up * X(5), x2 - hw2 - X(3), y - up * X(5));
                    }
                    if (n.Legato != 0) {                    // curve above the notes with its letter
                        float x2c = x2 - X(1);              // land just left of the number
                        // The arc starts X(10) above the string and its control points sit X(9)
                        // higher, a quarter of the span in from each end.
                        float cy = y - X(10);
                        g.DrawBezier(curve, x1 + X(1), cy, x1 + X(1) + (x2c - (x1 + X(1))) * 0.25f, cy - X(9),
                                        x2c - (x2c - (x1 + X(1))) * 0.25f, cy - X(9), x2c, cy);
                        string code = n.Legato.ToString();
                        SizeF cs = TextRenderer.MeasureText(code, fLetter);
                        Rectangle kr = new Rectangle((int)((x1 + X(1) + x2c) / 2 - cs.Width / 2),
                            (int)(cy - X(7) - cs.Height / 2 - X(4)), (int)cs.Width, (int)cs.Height);
                        TextRenderer.DrawText(g, code, fLetter, kr, Theme.MintBright, bg,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    }
                }
            }
            // ties arriving from an earlier measure: from the tied note if it is on the
            // same row, otherwise from the left edge
            using (Pen curve = new Pen(Theme.Muted, 1.4f * S)) {
                // Handles ties whose first note is in an earlier measure. When that note is on the
                // same row the curve joins the two numbers; otherwise it starts at this measure's
                // left edge.
                foreach (SongNote n in m.Notes) {
                    if (!n.TieCont || n.TiePrev == null || n.Str < 0) continue;
                    // A tie continuation whose first note is in this same measure gets no curve;
                    // in the note loop below it only adds a rhythm stem.
                    if (TieInBar(n, idx)) continue;
                    // Ties run X(11) below the string line, under the numbers, and end at the left
                    // side of this note's number.
                    float x2 = NX(m, r, n) - FretHalfW(n), y = L.TabBot - n.Str * LineGap + X(11);  // enter below the number
                    float x1 = 0;
                    if (TabPos(n.TiePrev, idx, out x1)) x1 += FretHalfW(n.TiePrev);
                    else x1 = r.X - X(2);   // previous note is on another row
                    // Skipped when the gap between the two numbers is under X(6).
                    if (x2 - x1 < X(6)) continue;                          // they overlap anyway
                    g.DrawBezier(curve, x1, y, x1 + (x2 - x1) * 0.25f, y + X(7), x2 - (x2 - x1) * 0.25f, y + X(7), x2, y);
                }
            }
            // ties leaving the last measure of a row run out to its right edge
            if (idx + 1 < Song.Measures.Count && (idx + 1) / PerRow != idx / PerRow) {
                SongMeasure next = Song.Measures[idx + 1];
                using (Pen curve = new Pen(Theme.Muted, 1.4f * S)) {
                    // Runs only for the last measure of a row. It looks ahead to the next measure
                    // for tie continuations whose first note is here and draws each tie from that
                    // note to just past the right edge; the next row's measure then draws the
                    // incoming half from its left edge.
                    foreach (SongNote a in next.Notes) {
                        if (!a.TieCont || a.TiePrev == null || a.TiePrev.Measure != idx || a.Str < 0) continue;
                        float x1 = NX(m, r, a.TiePrev) + FretHalfW(a.TiePrev), x2 = r.Right + X(2),
                              y = L.TabBot - a.Str * LineGap + X(11);
                        if (x2 - x1 < X(6)) continue;
                        g.DrawBezier(curve, x1, y, x1 + (x2 - x1) * 0.25f, y + X(7), x2 - (x2 - x1) * 0.25f, y + X(7), x2, y);
                    }
                }
            }
            // Goes through the notes in list order. The stem de-duplication below assumes notes
            // with the same start are adjacent.
            foreach (SongNote n in m.Notes) {
                float x = NX(m, r, n);
                bool active = IsActive(n);
                if (n.Midi < 0) {
                    // In view 2 rests go on the staff instead. They are centred between the outer
                    // strings.
                    if (view != 2) DrawRest(g, n.Dur, x, (L.TabTop + L.TabBot) / 2, active ? Theme.MintBright : Theme.Text, X(40));
                    continue;
                }
                // Strings below zero mean the note has no place on the tab.
                if (n.Str < 0) continue;                        // not engraved (simplified polyphony)
                // An in-measure tie continuation prints no fret number but still gets a stem, so
                // the rhythm row shows its duration.
                if (TieInBar(n, idx)) {  // tie continuation
                    // A note sharing its start with the previous stem is part of the same chord,
                    // so only the first note of each onset gets a stem.
                    if (stems.Count > 0 && Math.Abs(stems[stems.Count - 1].Value.Start - n.Start) <= 1e-6) continue;
                    stems.Add(new KeyValuePair<float, SongNote>(x, n));
                    continue;
                }
                float y = L.TabBot - n.Str * LineGap;
                string fret = FretText(n);
                Font ff = FretFont(n);
                SizeF tsz = TextRenderer.MeasureText(fret, ff);
                float hw = tsz.Width / 2f;
                // The knockout box is X(4) wider than the text and X(20) tall, centred on the
                // string, so it hides the string line and any curve behind the number.
                RectangleF box = new RectangleF(x - hw - X(2), y - X(10), tsz.Width + X(4), X(20));
                Color fg = Theme.Text;                          // highlight only the playhead (Pos)
                // A note under the playhead gets a mint rounded box with the number in the
                // background colour. Other notes are drawn on the measure colour, and tie
                // continuations are muted.
                if (active) {
                    Gfx.FillRR(g, RectangleF.Inflate(box, X(3), X(2)), 5 * S, Theme.Mint, Theme.MintBright);
                    TextRenderer.DrawText(g, fret, ff, Rectangle.Round(box), Theme.Bg, Theme.Mint,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                } else {
                    using (SolidBrush sbg = new SolidBrush(bg)) g.FillRectangle(sbg, box);
                    TextRenderer.DrawText(g, fret, ff, Rectangle.Round(box),
                        n.TieCont ? Theme.Muted : fg, bg,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                // The marks get the number's half width so bends and slides start just beside it.
                DrawNoteMarks(g, m, r, n, x, y, hw, L, rowA, rowB, bg);
                // Grace notes do not get a stem, so they stay out of the beaming, the runs and the
                // name row.
                if (!n.Grace) {
                    if (stems.Count > 0 && Math.Abs(stems[stems.Count - 1].Value.Start - n.Start) <= 1e-6) continue;
                    stems.Add(new KeyValuePair<float, SongNote>(x, n));
                }
            }
            // Runs are found in the stem list, so a mark that only a later note of a chord carries
            // is not seen.
            DrawRuns(g, m, r, stems, n => n.PalmMute, "P.M.", rowB, bg);
            DrawRuns(g, m, r, stems, n => n.LetRing, "let ring", rowA, bg);

            // Holds the last chord name drawn, so a chord repeated straight after itself is not
            // labelled again.
            string prev = null;
            if (view == 1) foreach (KeyValuePair<float, SongNote> kv in stems) {
                SongNote n = kv.Value;
                // All sounding notes at this onset, across every string, including notes that got
                // no fret number.
                List<SongNote> at = m.Notes.Where(x => x.Midi >= 0 && Math.Abs(x.Start - n.Start) < 1e-6).ToList();
                string nm;
                // Two or more non-dead notes count as a chord. When Song.ChordName returns null,
                // the distinct note names are listed from the lowest pitch up.
                if (at.Count(x => !x.Dead) >= 2) {                  // chord: its name, or all its notes lowest first
                    nm = Song.ChordName(at);
                    if (nm == null) nm = string.Join(" ", at.Where(x => !x.Dead)
                        .OrderBy(x => x.Midi).Select(x => Song.NoteName(x)).Distinct());
                    if (nm == prev) continue;
                    prev = nm;
                } else {                                            // single note
                    if (n.Dead) continue;
                    if (at.All(x => x.Dead)) continue;              // nothing but dead notes here
                    nm = Song.NoteName(at.First(x => !x.Dead));
                    // A single note clears prev, so the same chord after a single note is named
                    // again.
                    prev = null;
                }
                // Names are centred on the stem x at NameY, the row just under the tab.
                SizeF sz = TextRenderer.MeasureText(nm, fName);
                TextRenderer.DrawText(g, nm, fName, new Point((int)(kv.Key - sz.Width / 2), (int)(L.NameY - sz.Height / 2)),
                    IsActive(n) ? Theme.MintBright : Theme.Mint, bg, TextFormatFlags.NoPrefix);
            }

            // the group under the tab: beams plus the written rhythm and tuplets (skipped when
            // the staff already shows notes with the same stems)
            if (view != 2) DrawTabRhythm(g, m, stems, L, bg);
        }

        // score symbols that go on or near a single note
        void DrawNoteMarks(Graphics g, SongMeasure m, RectangleF r, SongNote n, float x, float y, float w,
                               Lay L, float rowA, float rowB, Color bg) {
            // Marks follow the playhead highlight. Their x starts are relative to the fret
            // number's centre x and its half width w.
            Color c = IsActive(n) ? Theme.MintBright : Theme.Text;
            using (Pen p = new Pen(c, 1.5f * S))
            using (SolidBrush b = new SolidBrush(c)) {
                float left = x;
                if (n.Accent) {                                     // ">" above the note
                    g.DrawLines(p, new[] { new PointF(x - X(5), rowA - X(4)), new PointF(x + X(5), rowA),
                                           new PointF(x - X(5), rowA + X(4)) });
                    // The accent pushes the staccato dot X(10) right so the two do not overlap.
                    left = x + X(10);
                }
                if (n.Staccato) g.FillEllipse(b, left - X(2), rowA - X(2), X(4), X(4));
                // A SlapPop value of 'T' is shown as "S" and 'P' as "P". Tapping is shown only
                // when no slap or pop is set.
                string tag = n.SlapPop == 'T' ? "S" : n.SlapPop == 'P' ? "P" : n.Tap ? "T" : null;
                if (tag != null) CenterText(g, tag, fAnn, x, rowB, Theme.MintBright, bg);
                // The note's end, clipped to the measure end and pulled in X(4). Vibrato and trill
                // lines stretch to it but are never shorter than their minimum lengths.
                float end = NoteX(m, r, Math.Min(n.Start + n.Dur, m.Start + m.Length)) - X(4);   // end of the note within the measure
                if (n.Vibrato) {                                    // ~~~ above the tab
                    // Starts after the accent or dot when either is present, otherwise X(4) left
                    // of the note.
                    float x1 = n.Accent || n.Staccato ? left + X(6) : x - X(4);
                    Wave(g, p, x1, Math.Max(x1 + X(18), end), rowA);
                }
                if (n.Trill) {
                    CenterText(g, "tr", fAnn, x, rowB, c, bg);      // trill indication
                    Wave(g, p, x + X(9), Math.Max(x + X(26), end), rowB);   // wobbly line over the trilled range
                }
                // The bend goes up to X(12) above the top string whatever the string. The label
                // from BendLabel sits above the arrow tip.
                if (n.Bend != 0) {                                  // arrow up to the target height, label on it
                    // px is X(11) right of the number's edge, where the arrow rises.
                    float px = x + w + X(11), top = L.TabTop - X(12);
                    if (n.PreBend) {
                        // already bent before the note sounds: a straight arrow from
                        // the note's top edge up to the bent height
                        px = x + w + X(6);
                        g.DrawLine(p, px, y - X(9), px, top);
                    } else {
                        g.DrawBezier(p, x + w + X(2), y, px, y, px, y, px, top);
                    }
                    Arrow(g, b, px, top, true);
                    CenterText(g, BendLabel(n.Bend), fAnn, px, top - X(11), c, bg);
                    if (n.Release) {                                // back down to the note
                        float rx = px + X(16);
                        g.DrawBezier(p, px + X(2), top + X(2), rx, top + X(2), rx, top + X(2), rx, y - X(10));
                        Arrow(g, b, rx, y - X(10), false);
                    }
                }
                // A negative SlideIn starts the line below the note (larger y) and rises into it.
                // A positive one comes down from above.
                if (n.SlideIn != 0) {                               // slide in from below or above
                    // d flips the line's slope: 1 for a negative value, -1 for a positive one.
                    float d = n.SlideIn < 0 ? 1 : -1;
                    g.DrawLine(p, x - w - X(14), y + d * X(6), x - w - X(3), y - d * X(3));
                }
                // Skipped when a slide to a following note already connects the two, since
                // DrawTab's curve pass draws that line.
                if (n.SlideOut != 0 && (!n.Slide || n.Next == null)) {  // slide out that leads to no note
                    float d = n.SlideOut < 0 ? 1 : -1;
                    g.DrawLine(p, x + w + X(3), y - d * X(3), x + w + X(14), y + d * X(6));
                }
            }
        }

        /// <summary>
        /// Maps semitones to a label, with 0.01 tolerance on the whole-step fraction: 1 → "½", 0.5
        /// → "¼", 2 → "full", 3 → "1½". Anything else prints the fraction with one decimal, e.g. 5
        /// semitones → "2.5".
        /// </summary>
        static string BendLabel(double b) {                         // label of a bend given in semitones
            double f = b / 2;                               // fraction of a whole step
            if (Math.Abs(f - 0.5) < 0.01) return "½";
            if (Math.Abs(f - 0.25) < 0.01) return "¼";
            if (Math.Abs(f - 1.0) < 0.01) return "full";
            if (Math.Abs(f - 1.5) < 0.01) return "1½";
            return f.ToString("0.#");                           // unlabelled fraction of a step
        }

        /// <summary>
        /// Centres text on (cx, cy) using its measured size, with the given background so the
        /// anti-aliasing matches the fill under it.
        /// </summary>
        void CenterText(Graphics g, string s, Font f, float cx, float cy, Color fg, Color bg) {
            SizeF sz = TextRenderer.MeasureText(s, f);
            TextRenderer.DrawText(g, s, f, new Point((int)(cx - sz.Width / 2), (int)(cy - sz.Height / 2)),
                fg, bg, TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// A sine line sampled every X(1) px with a period of X(6) and an amplitude of X(2.5). A
        /// span too short for two points draws nothing.
        /// </summary>
        void Wave(Graphics g, Pen pen, float x1, float x2, float y) {
            List<PointF> pts = new List<PointF>();
            for (float xx = x1; xx <= x2; xx += X(1))
                pts.Add(new PointF(xx, y + X(2.5f) * (float)Math.Sin((xx - x1) / X(6) * 2 * Math.PI)));
            if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
        }

        /// <summary>
        /// The tip sits X(2) past (x, y) in the arrow's direction and the base X(5) behind it, X(8)
        /// wide.
        /// </summary>
        void Arrow(Graphics g, Brush b, float x, float y, bool up) {   // little triangle, tip at (x, y)
            float d = up ? 1 : -1;
            g.FillPolygon(b, new[] { new PointF(x, y - d * X(2)), new PointF(x - X(4), y + d * X(5)),
                                     new PointF(x + X(4), y + d * X(5)) });
        }

        /// <summary>
        /// Finds each run of consecutive stems that carry the mark. Each run gets the label at the
        /// first stem and a dashed line with an end tick up to the end of the run's last note,
        /// clipped to the measure.
        /// </summary>
        void DrawRuns(Graphics g, SongMeasure m, RectangleF r, List<KeyValuePair<float, SongNote>> stems,
                          Func<SongNote, bool> has, string label, float y, Color bg) {
            int i = 0;
            while (i < stems.Count) {       // consecutive notes carrying the same mark
                if (!has(stems[i].Value)) { i++; continue; }
                int last = i;
                while (last + 1 < stems.Count && has(stems[last + 1].Value)) last++;
                float a = stems[i].Key, b = NoteX(m, r, Math.Min(stems[last].Value.Start + stems[last].Value.Dur,
                                                                 m.Start + m.Length)) - X(4);
                SizeF lw = TextRenderer.MeasureText(label, fAnn);
                TextRenderer.DrawText(g, label, fAnn, new Point((int)(a - X(6)), (int)(y - lw.Height / 2)), Theme.Muted, bg, TextFormatFlags.NoPrefix);
                float pos = a - X(6) + lw.Width;
                // The dashed line is drawn only when more than X(4) remains after the label. A
                // short one-note run shows the label alone.
                if (b > pos + X(4)) using (Pen line = new Pen(Theme.Muted, 1.2f * S)) { line.DashStyle = DashStyle.Dash; g.DrawLine(line, pos, y, b, y); g.DrawLine(line, b, y - X(4), b, y + X(4)); }
                i = last + 1;
            }
        }

        /// <summary>
        /// A written duration when one is set, otherwise the played duration, in quarters.
        /// </summary>
        static double WrittenDur(SongNote n) { return n.ShownDur > 0 ? n.ShownDur : n.Dur; }
        /// <summary>
        /// Returns the beam count from the nominal value in quarters. A triplet's written length is
        /// multiplied by 1.5 (triplet eighth 1/3 → 0.5) and a dotted length is divided by 1.5
        /// (dotted eighth 0.75 → 0.5).
        /// </summary>
        static int Beams(SongNote n) {
            double d = n.Triplet ? WrittenDur(n) * 1.5 : WrittenDur(n); if (n.Dotted) d /= 1.5;
            // Below 0.2 gives 3 (0.125), below 0.3 gives 2 (0.25), below 0.6 gives 1 (0.5); a
            // quarter or longer gives none.
            return d < 0.2 ? 3 : d < 0.3 ? 2 : d < 0.6 ? 1 : 0;
        }
        /// <summary>
        /// Gives the same nominal value that Beams uses. The rhythm and staff code compare it
        /// against 3.9 (whole) and 1.9 (half) to pick noteheads.
        /// </summary>
        static double BaseDur(SongNote n) {
            double d = n.Triplet ? WrittenDur(n) * 1.5 : WrittenDur(n);     // triplets are shown in 3:2 notation
            return n.Dotted ? d / 1.5 : d;
        }

        /// <summary>
        /// Splits the stems into [first, last] index pairs. Beamable notes are joined while they
        /// fall in the same beat; every other stem becomes its own pair.
        /// </summary>
        List<int[]> Groups(SongMeasure m, List<KeyValuePair<float, SongNote>> stems) {
            List<int[]> tg = new List<int[]>();
            // A compound meter counts a dotted quarter (1.5) as the beat.
            double beat = Song.Compound ? 1.5 : 1;
            int i = 0;
            while (i < stems.Count) {
                // The 1e-6 keeps a start that lands exactly on a beat from flooring into the
                // previous beat.
                double mb = Math.Floor((stems[i].Value.Start - m.Start) / beat + 1e-6);
                int j = i;
                // Example in 4/4 with eighths at 0, 0.5, 1 and 1.5: beat indexes 0, 0, 1, 1 give
                // the groups [0,1] and [2,3]. A quarter note stops a group because it has no
                // beams.
                while (Beams(stems[i].Value) > 0 && j + 1 < stems.Count && Beams(stems[j + 1].Value) > 0 &&
                       Math.Floor((stems[j + 1].Value.Start - m.Start) / beat + 1e-6) == mb) j++;
                tg.Add(new[] { i, j }); i = j + 1;
            }
            return tg;
        }

        // beams two and three of a group: joined between neighbours that need them,
        // otherwise a short stub pointing to the next note (or back at the last one)
        void SecondaryBeams(Graphics g, Pen beam, List<float> xs, List<SongNote> ns, float y0, float step) {
            // Levels 2 and 3 are stacked step apart from y0; the sign of step sets the direction.
            for (int lvl = 2; lvl <= 3; lvl++) {
                float yb = y0 + (lvl - 1) * step;
                for (int j = 0; j < ns.Count; j++) {
                    if (Beams(ns[j]) < lvl) continue;
                    // A note draws a full beam to its right neighbour when both need this level. A
                    // note with neither neighbour needing it draws an X(8) stub pointing right, or
                    // left when it is the last of the group.
                    bool l = j > 0 && Beams(ns[j - 1]) >= lvl;
                    bool r = j + 1 < ns.Count && Beams(ns[j + 1]) >= lvl;
                    if (r) g.DrawLine(beam, xs[j], yb, xs[j + 1], yb);
                    else if (!l) { float t = j + 1 < ns.Count ? X(8) : -X(8); g.DrawLine(beam, xs[j], yb, xs[j] + t, yb); }
                }
            }
        }

        /// <summary>
        /// Draws stems downward from StemTop to StemBot under the tab. Whole notes get only an open
        /// head and half notes an open head on the stem. Groups get one beam at StemBot plus
        /// SecondaryBeams stacked upward; single beamable notes get short diagonal flags.
        /// </summary>
        void DrawTabRhythm(Graphics g, SongMeasure m, List<KeyValuePair<float, SongNote>> stems, Lay L, Color bg) {
            using (Pen line = new Pen(Theme.Muted, 1.3f * S)) using (Pen beam = new Pen(Theme.Muted, 2.6f * S))
            using (Pen active = new Pen(Theme.MintBright, 1.6f * S)) using (SolidBrush dot = new SolidBrush(Theme.Muted)) {
                foreach (int[] tg in Groups(m, stems)) {
                    // A group of one stem is drawn unbeamed.
                    int a = tg[0], b = tg[1]; bool beamed = b > a;
                    for (int j = a; j <= b; j++) {      // notes from whole notes down to sixteenths
                        SongNote note = stems[j].Value; float x = stems[j].Key;
                        // Dotted notes draw their base value and add a separate dot right of the
                        // stem.
                        double bd = BaseDur(note);      // flags render a dotted note's base value (dot drawn separately)
                        if (note.Dotted) g.FillEllipse(dot, x + X(4), L.StemBot - X(10), X(3.5f), X(3.5f));
                        // At a nominal four quarters or more, only an open oval is drawn, with no
                        // stem.
                        if (bd >= 3.9) { g.DrawEllipse(line, x - X(4), L.StemBot - X(5), X(8), X(6)); }
                        else {
                            g.DrawLine(IsActive(note) ? active : line, x, L.StemTop, x, L.StemBot);
                            if (bd >= 1.9) g.DrawEllipse(line, x - X(3), L.StemBot - X(2), X(6), X(5));
                        }
                    }
                    if (beamed) {
                        float xa = stems[a].Key, xb = stems[b].Key;
                        g.DrawLine(beam, xa, L.StemBot, xb, L.StemBot);
                        List<float> rx = new List<float>(); List<SongNote> rn = new List<SongNote>();
                        for (int j = a; j <= b; j++) { rx.Add(stems[j].Key); rn.Add(stems[j].Value); }
                        SecondaryBeams(g, beam, rx, rn, L.StemBot, -X(5));
                        if (stems[a].Value.Triplet) {                   // a "3" centred on the group
                            Size t = TextRenderer.MeasureText("3", fTrip);
                            TextRenderer.DrawText(g, "3", fTrip,
                                new Point((int)((xa + xb) / 2 - t.Width / 2), (int)(L.StemBot + X(3))),
                                Theme.Muted, bg, TextFormatFlags.NoPrefix);
                        }
                    } else if (Beams(stems[a].Value) > 0) {
                        float x = stems[a].Key;
                        // One diagonal stroke per beam level, each X(5) above the one before, so a
                        // sixteenth gets two.
                        for (int k = 0; k < Beams(stems[a].Value); k++) g.DrawLine(line, x, L.StemBot - k * X(5), x + X(7), L.StemBot - k * X(5) - X(5));
                    }
                }
            }
        }

        /// <summary>
        /// Six duration bands (at least 3.9, 1.9, 0.9, 0.45 and 0.2 quarters, and anything shorter)
        /// each pick one glyph.
        /// </summary>
        static string RestGlyph(double dur) {       // Unicode musical symbols
            int c = dur >= 3.9 ? 0x1D13B : dur >= 1.9 ? 0x1D13C : dur >= 0.9 ? 0x1D13D :
                    dur >= 0.45 ? 0x1D13E : dur >= 0.2 ? 0x1D13F : 0x1D140;
            return char.ConvertFromUtf32(c);
        }

        /// <summary>
        /// A pixel-sized symbol font is created for each call and disposed right after. The glyph
        /// is centred on (x, cy) using the measured string size.
        /// </summary>
        void DrawRest(Graphics g, double dur, float x, float cy, Color c, float size) {
            string ch = RestGlyph(dur);
            using (Font f = new Font("Segoe UI Symbol", size, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(c)) {
                SizeF s = g.MeasureString(ch, f);
                g.DrawString(ch, f, b, x - s.Width / 2, cy - s.Height / 2);
            }
        }

        // ------------------------------------------------------------------ notes on the stave

        float StaffY(Lay L, int dia) { return L.StaffBot - (dia - 18) * SG / 2; }    // bottom line at dia 18

        /// <summary>
        /// Tie continuations are checked first, so a tied note shows in parentheses even when it is
        /// also dead, harmonic or ghost. Ghost notes use the same parentheses.
        /// </summary>
        static string FretText(SongNote n) {
            if (n.TieCont) return "(" + n.Fret + ")";
            if (n.Dead) return "x";
            if (n.Harmonic) return "<" + n.Fret + ">";
            if (n.Ghost) return "(" + n.Fret + ")";
            return n.Fret.ToString();
        }
        /// <summary>
        /// Half width of the number as drawn, so curves and marks can start at the edge of the same
        /// text.
        /// </summary>
        float FretHalfW(SongNote n) { return TextRenderer.MeasureText(FretText(n), FretFont(n)).Width / 2f; }
        /// <summary>
        /// Tie continuations and grace notes use the smaller annotation font.
        /// </summary>
        Font FretFont(SongNote n) { return n.TieCont || n.Grace ? fAnn : fFret; }   // grace notes read as small numbers like in the print

        // diatonic step of the written pitch
        int WrittenDia(SongNote n, out int step, out int alter) {
            // Song.Spell gives the step and alteration. The step plus seven times (acc + 1) forms
            // one diatonic index on the scale StaffY uses, where 18 is the bottom line; guitar
            // songs subtract 12.
            int acc;
            Song.Spell(n, out step, out alter, out acc);
            return (acc + 1) * 7 + step - (Song.Guitar ? 12 : 0);     // guitar is written an octave up
        }

        // ------------------------------------------------------------------ clef + key glyphs

        void DrawClefAndKey(Graphics g, float x, Lay L) {
            // The guitar clef glyph is placed from StaffY at diatonic step 20 and gets an "8"
            // under the staff. Otherwise a bass clef is drawn from two curves and three dots
            // around step 24.
            if (Song.Guitar) {              // 𝄞 placed around the G line
                using (Font f = new Font("Segoe UI Symbol", SG * 7.2f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush b = new SolidBrush(Theme.Text)) {
                    string ch = char.ConvertFromUtf32(0x1D11E);
                    SizeF sz = g.MeasureString(ch, f, PointF.Empty, StringFormat.GenericTypographic);
                    // Generic typographic format measures the glyph without padding, so the 0.66
                    // height factor positions the glyph itself.
                    g.DrawString(ch, f, b, x - X(3), StaffY(L, 20) - sz.Height * 0.66f, StringFormat.GenericTypographic);
                }
                using (Font f = new Font("Segoe UI Semibold", X(8), FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush b = new SolidBrush(Theme.Text))   // sounding 8 of the octave-down clef
                    g.DrawString("8", f, b, x + X(6), L.StaffBot + X(10));
            } else {
                // 𝄢 curl sits around the F line (dia 24): the two dots straddle it
                float y = StaffY(L, 24);
                using (Pen bowl = new Pen(Theme.Text, 2.2f * S) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (SolidBrush b = new SolidBrush(Theme.Text)) {
                    g.FillEllipse(b, x - X(1), y - X(3.2f), X(6.4f), X(6.4f));
                    g.DrawBezier(bowl, x + X(1), y, x + X(1), y - X(10), x + X(15), y - X(11), x + X(15), y - X(1));
                    g.DrawBezier(bowl, x + X(15), y - X(1), x + X(15), y + X(10), x + X(8), y + X(17), x - X(1), y + X(22));
                    g.FillEllipse(b, x + X(19), y - SG / 2 - X(1.6f), X(3.2f), X(3.2f));
                    g.FillEllipse(b, x + X(19), y + SG / 2 - X(1.6f), X(3.2f), X(3.2f));
                }
            }
            // Staff positions of successive sharps and flats in the key signature, one list per
            // clef. Fifths picks the list and its absolute value, capped at 7, how many are drawn.
            int[] sharps = Song.Guitar ? new[] { 26, 23, 27, 24, 21, 25, 22 } : new[] { 24, 21, 25, 22, 19, 23, 20 };
            int[] flats = Song.Guitar ? new[] { 22, 25, 21, 24, 20, 23, 19 } : new[] { 20, 23, 19, 22, 18, 21, 17 };
            int count = Math.Min(7, Math.Abs(Song.Fifths));
            for (int i = 0; i < count; i++) {
                int dia = Song.Fifths > 0 ? sharps[i] : flats[i];
                // Accidentals start X(31) after x and step X(8), inside the column that ClefW
                // reserves.
                DrawAccidental(g, Song.Fifths > 0 ? 1 : -1, x + X(31 + i * 8), StaffY(L, dia), Theme.Text);
            }
        }

        /// <summary>
        /// Maps the alteration in semitones to a sign; zero, or anything outside ±2, gives a
        /// natural. Flats are raised X(3) so the bowl of the glyph sits on the line or space.
        /// </summary>
        void DrawAccidental(Graphics g, int alter, float cx, float cy, Color c) {
            string sign = alter == 1 ? "♯" : alter == -1 ? "♭" : alter == 2 ? "𝄪" : alter == -2 ? "𝄫" : "♮";
            using (Font f = new Font("Segoe UI Symbol", X(17), FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(c)) {
                SizeF sz = g.MeasureString(sign, f);
                g.DrawString(sign, f, b, cx - sz.Width / 2, cy - sz.Height / 2 - (alter < 0 ? X(3) : 0));
            }
        }

        /// <summary>
        /// Draws one measure on the staff in two passes. The first draws rests, noteheads with
        /// ledger lines, accidentals and marks, and collects one stem per onset plus each head's
        /// diatonic step. The second builds the same beam groups as the tab and uses those steps
        /// for stem direction and length.
        /// </summary>
        void DrawStaff(Graphics g, SongMeasure m, RectangleF r, Lay L, bool inLoop) {
            Color bg = inLoop ? Theme.MintDim : Theme.Card;
            float noteR = X(4.8f), stemF = X(3.6f);
            // Lets the stem pass find each chord's lowest and highest head without spelling the
            // notes again.
            var heads = new Dictionary<SongNote, int>();    // written pitch, reused by the beaming pass
            var stems = new List<KeyValuePair<float, SongNote>>();
            // Alteration in force per staff position for the rest of this measure. Positions not
            // yet set follow the key signature.
            Dictionary<int, int> sig = new Dictionary<int, int>();
            // same is the current onset. lastDia, chord and gapNeeded track the heads and
            // accidentals already placed in that chord.
            double same = -1; int lastDia = -100, chord = 0; bool gapNeeded = false;    // accidentals in the chord, chord seconds
            using (Pen ledger = new Pen(Theme.Muted, 1.1f * S)) {
                foreach (SongNote n in m.Notes) {
                    float x = NX(m, r, n);
                    float bx = x;                                       // unshifted x: accidentals and stems align here
                    // Chord tracking resets whenever the start time changes.
                    if (Math.Abs(n.Start - same) >= 1e-6) { same = n.Start; lastDia = -100; chord = 0; gapNeeded = false; }
                    bool active = IsActive(n);
                    Color nc = active ? Theme.MintBright : Theme.Text;
                    // Rests are centred on the middle line, step 22.
                    if (n.Midi < 0) { DrawRest(g, n.Dur, x, StaffY(L, 22), active ? Theme.MintBright : Theme.Text, X(34)); continue; }
                    int dia = WrittenDia(n, out int step, out int alter);
                    heads[n] = dia;
                    // A head one step above the previous one is a second and moves right by about
                    // one head width. gapNeeded stops the next head from also moving, so stacked
                    // seconds alternate left and right.
                    bool sec = dia - lastDia == 1 && !gapNeeded; gapNeeded = sec;
                    lastDia = dia; if (sec) x += 2 * noteR - X(1);                 // step right past the neighbouring head
                    float y = StaffY(L, dia);
                    // Ledger lines fill every line position from step 16 down to the note below
                    // the staff, or from step 28 up to the note above it. Example: step 14 gets
                    // lines at 16 and 14.
                    for (int ll = 16; ll >= dia; ll -= 2) g.DrawLine(ledger, x - noteR - X(3), StaffY(L, ll), x + noteR + X(3), StaffY(L, ll));
                    for (int ll = 28; ll <= dia; ll += 2) g.DrawLine(ledger, x - noteR - X(3), StaffY(L, ll), x + noteR + X(3), StaffY(L, ll));
                    // Example in a one-sharp key with the sharp on this step: a natural note
                    // expects 1 but has 0, so a natural is drawn and sig remembers 0. A later
                    // natural at the same position in the measure then needs no sign.
                    if (!sig.TryGetValue(dia, out int expected)) expected = Song.KeyAlter(step);
                    // Accidentals are aligned at the unshifted x and, within a chord, stacked X(9)
                    // further left each.
                    if (alter != expected) { DrawAccidental(g, alter, bx - noteR - X(7) - chord * X(9), y, nc); sig[dia] = alter; chord++; }
                    double bd = BaseDur(n);
                    using (Pen fill = new Pen(nc, 1.5f * S))
                    using (SolidBrush sb = new SolidBrush(nc)) {
                        if (n.Dead) {   // percussive hit: an x instead of a notehead
                            g.DrawLine(fill, x - stemF, y - stemF, x + stemF, y + stemF);
                            g.DrawLine(fill, x - stemF, y + stemF, x + stemF, y - stemF);
                        } else {
                            // The head is drawn in a rotated frame (−20°) centred on the note and
                            // restored afterwards, so later drawing is not rotated.
                            GraphicsState noteState = g.Save();
                            g.TranslateTransform(x, y); g.RotateTransform(-20);
                            // Grace heads are 65% size and filled. Half and whole values get an
                            // open head slightly inside the normal outline; shorter values get a
                            // filled head.
                            if (n.Grace) g.FillEllipse(sb, -noteR * 0.65f, -stemF * 0.65f, 2 * noteR * 0.65f, 2 * stemF * 0.65f);
                            else if (bd >= 1.9) g.DrawEllipse(fill, -noteR + X(0.6f), -stemF + X(0.6f), 2 * noteR - X(1.2f), 2 * stemF - X(1.2f));
                            else g.FillEllipse(sb, -noteR, -stemF, 2 * noteR, 2 * stemF);
                            g.Restore(noteState);
                        }
                        // Grace notes get their own small stem and flag and leave the loop here,
                        // so they never join a beam group or affect stem direction.
                        if (n.Grace) {          // a flag where the stem of a normal note would go
                            using (Pen flag = new Pen(nc, 1.1f * S)) {
                                float sxg = x + noteR * 0.65f - X(0.4f), stop = y - X(19);
                                g.DrawLine(flag, sxg, y, sxg, stop);
                                g.DrawBezier(flag, sxg, stop, sxg + X(1.5f), stop + X(4), sxg + X(6), stop + X(6), sxg + X(4.5f), stop + X(11));
                            }
                            continue;
                        }
                        if (n.Ghost) {          // parentheses around the silent notehead
                            using (Font gf = new Font("Segoe UI", X(13), FontStyle.Regular, GraphicsUnit.Pixel)) {
                                SizeF ps = g.MeasureString("(", gf);
                                g.DrawString("(", gf, sb, x - noteR - ps.Width + X(2), y - ps.Height / 2);
                                g.DrawString(")", gf, sb, x + noteR - X(2), y - ps.Height / 2);
                            }
                        }
                        if (n.Dotted) {         // dot after the head
                            // An even step lies on a line (step 18 is the bottom line), so its dot
                            // is raised half a gap into the space above.
                            float dy = dia % 2 == 0 ? -SG / 2 : 0;
                            g.FillEllipse(sb, x + noteR + X(3), y + dy - X(1.8f), X(3.6f), X(3.6f));
                        }
                        if (n.Accent) {             // ">" above the notehead
                            // The accent goes X(10) above the top line, or X(12) above the head
                            // when that is higher.
                            float topY = Math.Min(StaffY(L, Math.Max(dia, 26)) - X(10), y - X(12));
                            g.DrawLines(fill, new[] { new PointF(x - X(5), topY - X(4)), new PointF(x + X(5), topY), new PointF(x - X(5), topY + X(4)) });
                        }
                    }
                    // Only the first note of each onset adds a stem, at the unshifted x, so
                    // shifted seconds do not move the stem.
                    if (stems.Count > 0 && Math.Abs(stems[stems.Count - 1].Value.Start - n.Start) <= 1e-6) continue;
                    stems.Add(new KeyValuePair<float, SongNote>(bx, n));
                }
            }

            using (Pen stemPen = new Pen(Theme.Text, 1.3f * S)) using (Pen beamPen = new Pen(Theme.Text, 3.2f * S)) {   // black like the notes
            // Grouping uses the same rule as the tab, so beams on the staff and under the tab
            // agree.
            foreach (int[] tg in Groups(m, stems)) {     // same beam groups as the tab (2/4 beats etc.)
                int a = tg[0], b = tg[1];
                // Hold the lowest and highest head step for each stem of the group, in stem order,
                // indexed as j - a.
                List<int> lows = new List<int>(), highs = new List<int>();
                for (int j = a; j <= b; j++) {
                    double t = stems[j].Value.Start;
                    // Every sounding note at the stem's onset that got a head counts. Grace notes
                    // are included because they were also recorded in heads.
                    List<int> ds = m.Notes.Where(n => n.Midi >= 0 && Math.Abs(n.Start - t) < 1e-6 && heads.ContainsKey(n))
                        .Select(n => heads[n]).ToList();
                    lows.Add(ds.Min()); highs.Add(ds.Max());   // lowest and highest notehead of the chord
                }
                // Average of the chord centres over the group. At 22 (the middle line) or higher
                // the first case of up applies.
                double avg = 0; for (int j = 0; j < lows.Count; j++) avg += (lows[j] + highs[j]) / 2.0; avg /= lows.Count;
                // When true, stems go on the left of the heads and run down below the lowest head.
                // Otherwise they go on the right and run up above the highest head.
                bool up = avg >= 22;
                // The shared beam line sits X(26) beyond the outermost head in the stem direction.
                float origin = up ? lows.Max(d => StaffY(L, d)) + X(26) : highs.Min(d => StaffY(L, d)) - X(26);
                // the beam reaches at least to the middle line
                if (up) origin = Math.Max(origin, StaffY(L, 22)); else origin = Math.Min(origin, StaffY(L, 22));
                List<float> bx = new List<float>(); List<SongNote> ns = new List<SongNote>();
                for (int j = a; j <= b; j++) {
                    SongNote bn = stems[j].Value;
                    // Whole notes get no stem and drop out of the beam lists, which is why the
                    // beam uses bx rather than every stem in the group.
                    if (BaseDur(bn) >= 3.9) continue;       // whole/double notes stay stemless on the staff too
                    // Stems attach at the head's left edge on the left side and at its right edge
                    // on the right side, X(0.6) inside.
                    float sx = up ? stems[j].Key - noteR + X(0.6f) : stems[j].Key + noteR - X(0.6f);
                    // Each stem starts at the chord's head farthest from the beam, so it runs
                    // through every head of the chord.
                    float headY = up ? StaffY(L, highs[j - a]) : StaffY(L, lows[j - a]);
                    // In a group every stem ends on the shared beam line; a lone stem is X(26)
                    // long.
                    float sy = b > a ? origin : up ? headY + X(26) : headY - X(26);
                    g.DrawLine(stemPen, sx, headY, sx, sy);
                    bx.Add(sx); ns.Add(bn);
                    // A lone stem gets one curved flag per beam level, stacked X(6) apart from the
                    // stem's end back toward the head.
                    if (b == a) for (int k = 0; k < Beams(bn); k++) {           // standalone flags
                        float ty = sy + (up ? -1 : 1) * k * X(6);
                        g.DrawBezier(stemPen, sx, ty, sx + X(2), ty + (up ? -1 : 1) * X(5),
                                        sx + X(8), ty + (up ? -1 : 1) * X(8), sx + X(6), ty + (up ? -1 : 1) * X(15));
                    }
                }
                // Needs at least two stemmed notes, so a group that is left with one after whole
                // notes are dropped gets no beam.
                if (b > a && bx.Count > 1) {
                    // The beam is horizontal at origin. The secondary beams stack toward the heads
                    // and the triplet "3" is placed X(10) beyond the beam.
                    g.DrawLine(beamPen, bx[0], origin, bx[bx.Count - 1], origin);
                    SecondaryBeams(g, beamPen, bx, ns, origin, up ? -X(6) : X(6));
                    if (stems[a].Value.Triplet)          // "3" above/below the group
                        CenterText(g, "3", fTrip, (bx[0] + bx[bx.Count - 1]) / 2, origin + (up ? X(10) : -X(10)), Theme.Text, bg);
                }
            }
            }
        }
    }
}
