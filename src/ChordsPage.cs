/*
 * A WinForms control that paints a grid of chord cards, one per entry in Types, for the current
 * Key, and turns clicks on the fret diagrams into ChordClicked events. For each chord type,
 * Voicings picks up to two fret arrays: a hand-written open shape, or barre shapes moved by Place.
 * DrawChord lays out the card and DrawDiagram draws each fret array, recording its rectangle and
 * MIDI notes in hits as it paints. The mouse handlers then read hits to set hover and to raise the
 * event, so hit testing always reflects the last paint. The Symbols button toggles a legend
 * overlay that clears hits, so diagrams under it cannot be clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace GrooveMetronom {
/// <summary>Chords page: the common chord types in the current key drawn as fretboard diagrams – an open
/// shape for the keys that have one, plus barre shapes with the root on E and on A that move to every key.
/// Clicking a diagram raises ChordClicked with its notes.</summary>
class ChordsPage : Control {
    /// <summary>
    /// Sentinel for a muted string; it is far below any real fret because shapes may hold -1, and
    /// every use checks equality with it before doing fret arithmetic.
    /// </summary>
    const int X_ = -99; // string not played
    /// <summary>
    /// Scale factor; X() multiplies layout sizes by it, and Rescale replaces it.
    /// </summary>
    float S;
    /// <summary>
    /// Used both as an index into Music.KeyNames and as a pitch class in Mod12 arithmetic against
    /// MIDI notes, where E2 = 40 gives 4.
    /// </summary>
    public int Key = 4;              // 0–11, the same start as the page's Key box (E)
    public bool ShowNotes;           // note names instead of intervals
    public bool German;              // H instead of B
    /// <summary>
    /// The chord grid starts at this y, and the legend overlay is placed just below it.
    /// </summary>
    public int HeaderH;              // height of the title row
    /// <summary>
    /// Receives the MIDI notes of the clicked diagram, low string first, with muted strings left
    /// out.
    /// </summary>
    public event Action<int[]> ChordClicked;

    // standard tuning E A D G B e as MIDI note numbers
    static readonly int[] Tune = { 40, 45, 50, 55, 59, 64 }; // E2 A2 D3 G3 B3 E4

    /// <summary>
    /// Frets in every array run from the low E string to the high e string; EShape is written for
    /// root E (shifted by 0) and AShape for root A.
    /// </summary>
    class ChordType {
        public string Suffix, Name;
        public int[] Iv;                       // semitones above the root, 0 = root
        /// <summary>
        /// Root indices use the same 0–11 numbering as Key; for example, root 0 with x32010 is the
        /// C shape.
        /// </summary>
        public Dictionary<int, int[]> Open = new Dictionary<int, int[]>(); // root index → fret per string (X_ = muted)
        public int[] EShape, AShape;           // barre shape with root on low E / on A string
        public ChordType(string suf, string name, int[] iv, int[] e, int[] a) { Suffix=suf; Name=name; Iv=iv; EShape=e; AShape=a; }
        /// <summary>
        /// Returns the same instance so open shapes can be chained in the Types initializer; giving
        /// a root twice keeps the later frets.
        /// </summary>
        public ChordType O(int root, params int[] frets) { Open[root] = frets; return this; }
    }

    /// <summary>
    /// Twelve entries, matching the 3 × 4 grid in OnPaint; array order decides the cell, with
    /// column i % 3 and row i / 3.
    /// </summary>
    static readonly ChordType[] Types = {
        new ChordType("", "major", new[]{0,4,7}, new[]{0,2,2,1,0,0}, new[]{X_,0,2,2,2,0})
            .O(0, X_,3,2,0,1,0).O(7, 3,2,0,0,0,3).O(2, X_,X_,0,2,3,2),
        new ChordType("m", "minor", new[]{0,3,7}, new[]{0,2,2,0,0,0}, new[]{X_,0,2,2,1,0})
            .O(2, X_,X_,0,2,3,1),
        new ChordType("7", "dominant 7th", new[]{0,4,7,10}, new[]{0,2,0,1,0,0}, new[]{X_,0,2,0,2,0})
            .O(0, X_,3,2,3,1,0).O(7, 3,2,0,0,0,1).O(2, X_,X_,0,2,1,2).O(11, X_,2,1,2,0,2),
        new ChordType("maj7", "major 7th", new[]{0,4,7,11}, new[]{0,X_,1,1,0,X_}, new[]{X_,0,2,1,2,0})
            .O(0, X_,3,2,0,0,0).O(2, X_,X_,0,2,2,2).O(5, X_,X_,3,2,1,0),
        new ChordType("m7", "minor 7th", new[]{0,3,7,10}, new[]{0,2,0,0,0,0}, new[]{X_,0,2,0,1,0})
            .O(2, X_,X_,0,2,1,1),
        new ChordType("sus2", "suspended 2nd", new[]{0,2,7}, new[]{0,2,4,4,X_,X_}, new[]{X_,0,2,2,0,0})
            .O(2, X_,X_,0,2,3,0),
        new ChordType("sus4", "suspended 4th", new[]{0,5,7}, new[]{0,2,2,2,0,0}, new[]{X_,0,2,2,3,0})
            .O(2, X_,X_,0,2,3,3),
        new ChordType("5", "power chord", new[]{0,7}, new[]{0,2,2,X_,X_,X_}, new[]{X_,0,2,2,X_,X_}),
        new ChordType("add9", "add 9", new[]{0,4,7,14}, new[]{0,2,4,1,0,0}, new[]{X_,0,2,4,2,0})
            .O(0, X_,3,2,0,3,0).O(7, 3,0,0,2,0,3),
        new ChordType("9", "dominant 9th", new[]{0,4,7,10,14}, new[]{0,2,0,1,0,2}, new[]{X_,0,-1,0,0,0}),
        new ChordType("dim", "diminished", new[]{0,3,6}, new[]{0,1,2,0,X_,X_}, new[]{X_,0,1,2,1,X_}),
        new ChordType("m7♭5", "half-diminished", new[]{0,3,6,10}, new[]{0,X_,0,0,-1,X_}, new[]{X_,0,1,0,1,X_}),
    };

    // chord symbol note names need the key's own spelling (flat or sharp series)
    bool UseFlats(ChordType t) {
        // True when the key's plain (non-German) name contains a flat sign; the chord type
        // argument does not affect the result.
        return Music.KeyNames(false)[Key].Contains("♭");
    }
    /// <summary>
    /// Spells a note letter by scale degree, then adds whatever accidental makes the pitch come out
    /// right. Example with Key 4 (E): iv 4 gives degree offset 2, so G; then am = Mod12(4 + 4 − 7)
    /// = 1, giving G♯. For iv 14, the offset is 1, so F, and am = Mod12(18 − 5) = 1, giving F♯.
    /// </summary>
    string Spell(int iv) {
        int[] degL = {0,2,4,5,7,9,11};
        string tonic = Music.KeyNames(false)[Key];
        // Relies on the key name starting with one of the letters C–B.
        int tonDeg = "CDEFGAB".IndexOf(tonic[0]);
        int d;
        // Maps semitones to a degree offset: 1–2 give a second, 3–4 a third, 6 and 7 a fifth (so
        // ♭5 is spelled as a lowered fifth), 8–9 a sixth, and 10–11 a seventh.
        switch (iv % 12) {
            case 0: d = 0; break;
            case 1: case 2: d = 1; break;
            case 3: case 4: d = 2; break;
            case 5: d = 3; break;
            case 6: d = 4; break;
            case 7: d = 4; break;
            case 8: case 9: d = 5; break;
            default: d = 6; break;
        }
        // The letter index wraps around the seven letters, so the spelled note's letter is always
        // tonDeg + d steps above the tonic.
        int det = (tonDeg + d) % 7;
        int am = Music.Mod12(Key + iv - degL[det]);
        // Offsets above 6 are treated as downward, so 11 becomes −1 (one flat) instead of eleven
        // sharps.
        if (am > 6) am -= 12;
        string s = "CDEFGAB"[det].ToString();
        if (am >= 2) s += "𝄪"; else if (am == 1) s += "♯"; else if (am == -1) s += "♭"; else if (am <= -2) s += "𝄫";
        // German naming only swaps plain B to H and B♭ to B; other B spellings keep their letter.
        if (German && s == "B") s = "H"; else if (German && s == "B♭") s = "B";
        return s;
    }

    public ChordsPage(float s) {
        S = s;
        // ResizeRedraw makes the whole grid re-lay out on every size change; double buffering
        // keeps repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        MakeFonts();
    }
    void MakeFonts() {
        fTitle = Theme.Pt("Segoe UI Semibold", 12f, FontStyle.Regular);
        fFormula = Theme.Pt("Segoe UI Semibold", 8.5f, FontStyle.Regular);
        fDot = Theme.Pt("Segoe UI Semibold", 7f, FontStyle.Regular);
        fDotSmall = Theme.Pt("Segoe UI Semibold", 6f, FontStyle.Regular);
        fSmall = Theme.Pt("Segoe UI", 8f, FontStyle.Regular);
        fHeader = Theme.Pt("Segoe UI Semibold", 8.5f, FontStyle.Regular);
        fFret = Theme.Pt("Segoe UI", 7.5f, FontStyle.Regular);
    }
    /// <summary>
    /// The old fonts are disposed before MakeFonts builds new ones, so Theme.Pt fonts are created
    /// afresh after the scale change, and the control repaints.
    /// </summary>
    public void Rescale(float s) { S = s; foreach (var f in new[] { fTitle, fFormula, fDot, fDotSmall, fSmall, fHeader, fFret }) f.Dispose(); MakeFonts(); Invalidate(); }

    Font fTitle, fFormula, fDot, fDotSmall, fSmall, fHeader, fFret;

    /// <summary>
    /// Converts an unscaled layout length into pixels at the current scale.
    /// </summary>
    float X(float v) { return v * S; }

    /// <summary>
    /// Returns an empty string for any semitone count not listed, such as a fretted note that is
    /// not in the chord formula.
    /// </summary>
    static string IntervalName(int semis) {
        switch (semis) {
            case 0: return "1"; case 2: return "2"; case 3: return "♭3"; case 4: return "3";
            case 5: return "4"; case 6: return "♭5"; case 7: return "5"; case 10: return "♭7";
            case 11: return "7"; case 14: return "9";
        }
        return "";
    }

    /// <summary>Up to two shapes to show: the hand-made open chord (if the key has one) then the barre shapes
    /// anchored on the low E string and on the A string, lowest position first.</summary>
    List<int[]> Voicings(ChordType t) {
        var outp = new List<int[]>();
        int[] open;
        // When the key has no open shape, `open` stays null, and Same then never treats a barre
        // shape as a duplicate.
        if (t.Open.TryGetValue(Key, out open)) outp.Add(open);
        var cand = new List<int[]>();
        // EShape is written for root E (4), so it moves by Key − 4. For Key 0 (C), r = Mod12(−4) =
        // 8, giving 8,10,10,9,8,8.
        if (t.EShape != null) cand.Add(Place(t.EShape, Music.Mod12(Key - 4))); // E = 4
        // AShape is written for root A (9). For Key 0, r = 3, giving x,3,5,5,5,3.
        if (t.AShape != null) cand.Add(Place(t.AShape, Music.Mod12(Key - 9))); // A = 9
        // Lowest played fret first; open strings count as 0, so a shape at the nut sorts ahead.
        // For C, the A shape (3) comes before the E shape (8).
        cand.Sort(delegate(int[] a, int[] b){ return MinFret(a).CompareTo(MinFret(b)); });
        // Adds barre shapes only until two diagrams exist, and skips one identical to the open
        // shape.
        foreach (var c in cand) if (outp.Count < 2 && !Same(c, open)) outp.Add(c);
        return outp;
    }
    /// <summary>Move a shape up the neck by r frets (an octave higher if a fret would fall below the nut).</summary>
    static int[] Place(int[] shape, int r) {
        int[] outp = new int[6]; bool low = false;
        for (int i = 0; i < 6; i++) { outp[i] = shape[i] == X_ ? X_ : shape[i] + r; if (outp[i] != X_ && outp[i] < 0) low = true; }
        if (low) for (int i = 0; i < 6; i++) if (outp[i] != X_) outp[i] += 12;
        return outp;
    }
    /// <summary>
    /// Open strings count as fret 0; a shape with every string muted yields 99.
    /// </summary>
    static int MinFret(int[] f) { int m = 99; foreach (int x in f) if (x != X_) m = Math.Min(m, x); return m; }
    /// <summary>
    /// A null on either side counts as different; both arrays are assumed to hold six strings.
    /// </summary>
    static bool Same(int[] a, int[] b) { if (a == null || b == null) return false; for (int i = 0; i < 6; i++) if (a[i] != b[i]) return false; return true; }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Theme.Bg); g.SmoothingMode = SmoothingMode.AntiAlias;
        // hits is rebuilt from scratch during this paint, in drawing order, so hover indices match
        // only when the drawing order stays the same.
        hits.Clear();
        // The header card stops 8 units above HeaderH, leaving a gap before the grid.
        Gfx.FillRR(g, new RectangleF(0, 0, Width - 1, HeaderH - X(8)), 10 * S, Theme.Card, Theme.Border);
        TextRenderer.DrawText(g, "GUITAR CHORDS", fHeader, new Point((int)X(18), (int)X(14)), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
        RectangleF sym = SymbolsRect();
        Gfx.FillRR(g, sym, X(6), legendOpen ? Theme.MintDim : Theme.Input, Theme.Border);
        TextRenderer.DrawText(g, legendOpen ? "✕  Symbols" : "?  Symbols", fSmall, Rectangle.Round(sym), legendOpen ? Theme.MintBright : Theme.Muted,
            legendOpen ? Theme.MintDim : Theme.Input, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        // The layout is fixed at three columns by four rows; more than twelve chord types would be
        // drawn below the control.
        int cols = 3, rows = 4; float top = HeaderH, gap = X(10);
        // Solving Width = 3·cw + 2·gap for cw; at Width 900 and S 1, cw = (900 − 20) / 3 ≈ 293.
        float cw = (Width - gap * (cols - 1)) / cols;
        float ch = (Height - top - gap * (rows - 1)) / rows;
        for (int i = 0; i < Types.Length; i++) {
            var card = new RectangleF((i % cols) * (cw + gap), top + (i / cols) * (ch + gap), cw - 1, ch - 1);
            DrawChord(g, card, Types[i]);
        }
        if (legendOpen) {
            // The overlay covers the diagrams, so their click targets are dropped and clicks
            // cannot reach chords beneath it.
            hits.Clear();
            DrawLegend(g, new RectangleF(X(14), HeaderH + X(4), Width - X(28), Height - HeaderH - X(18)));
        }
    }

    /// <summary>Symbol explainer panel: a small picture on a tiny fretboard, then the matching term,
    /// for anyone new to fretted instruments and chord theory.</summary>
    public bool LegendOpen {
        // Exposes the overlay state; the setter repaints so the change is visible at once.
        get { return legendOpen; }
        set { legendOpen = value; Invalidate(); }
    }
    /// <summary>
    /// Shared by painting and the mouse handlers, so the clickable area always matches the drawn
    /// button.
    /// </summary>
    RectangleF SymbolsRect() { return new RectangleF(Width - X(114), X(9), X(96), X(26)); }

    // each: [title, explanation]; the sample is drawn by index
    static readonly string[][] Legend = {
        new[]{ "Root", "The note the chord is named after. Square box = root (\"1\")." },
        new[]{ "Chord note", "The other notes of the chord: interval (3, 5, ♭7 …) or note name with \"Notes\"." },
        new[]{ "Barre", "Lay one finger (usually the index) flat across all these strings at this fret." },
        new[]{ "Open string", "Play this string open, without pressing a fret. It belongs to the chord." },
        new[]{ "Don't play", "Skip or mute this string – it must not sound." },
        new[]{ "Nut", "Thick line = start of the neck. The chord is played in the first frets." },
        new[]{ "Fret numbers", "The fret of each column. Bright = frets with a dot on the neck (3, 5, 7, 9, 12)." },
        new[]{ "Strings", "Like tab: high e on top, low E at the bottom." },
        new[]{ "Strum", "Hit all strings with a dot or ○ in one motion, from low to high. Click a chord to hear it." },
        new[]{ "Two shapes", "Open chord if there is one, otherwise the barre shapes with the root on E or on A. Move them up or down the neck for other keys." },
    };
    bool legendOpen;
    /// <summary>
    /// Each entry pairs a diagram rectangle with its MIDI notes; the position in the list is what
    /// hover stores.
    /// </summary>
    readonly List<KeyValuePair<RectangleF, int[]>> hits = new List<KeyValuePair<RectangleF, int[]>>();

    void DrawLegend(Graphics g, RectangleF area) {
        // dim the app behind, then a solid rounded card
        using (var dim = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(dim, 0, HeaderH - X(4), Width, Height);
        Gfx.FillRR(g, area, X(10), Theme.Card, Theme.MintDim);
        TextRenderer.DrawText(g, "CHORD SYMBOLS", fHeader, new Point((int)(area.X + X(18)), (int)(area.Y + X(12))), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "click anywhere to close", fSmall, new Point((int)(area.Right - X(170)), (int)(area.Y + X(12))), Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);

        // Rows per column, rounded up: ten entries give five rows, with items 0–4 on the left and
        // 5–9 on the right.
        int n = (Legend.Length + 1) / 2;
        float top = area.Y + X(40), colW = (area.Width - X(24)) / 2;
        // Rows share the available height but are capped at 96 units each.
        float rowH = Math.Min(X(96), (area.Bottom - top - X(8)) / n);
        for (int i = 0; i < Legend.Length; i++) {
            int c = i / n, r = i % n;
            var box = new RectangleF(area.X + X(12) + c * colW, top + r * rowH, colW - X(8), rowH - X(6));
            // Even rows get a blended background card; the same colour is passed to the text and
            // sample so their backgrounds match.
            Color bg = r % 2 == 0 ? Theme.Blend(Theme.Card, Theme.Input, 0.6f) : Theme.Card;
            if (r % 2 == 0) Gfx.FillRR(g, box, 6 * S, bg, null);
            DrawLegendSample(g, i, new RectangleF(box.X + X(8), box.Y + X(6), X(120), box.Height - X(12)), bg);
            float tx = box.X + X(144);
            TextRenderer.DrawText(g, Legend[i][0], fTitle, new Point((int)tx, (int)(box.Y + X(8))), Theme.MintBright, bg, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Legend[i][1], fFormula, Rectangle.Round(new RectangleF(tx, box.Y + X(34), box.Right - tx - X(10), box.Height - X(36))), Theme.Text, bg, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// Draws the same root square or note circle that DrawDiagram uses, so legend samples look like
    /// the real diagrams; labels longer than one character use the smaller font.
    /// </summary>
    void Dot(Graphics g, float cx, float cy, float dr, string label, bool root) {
        var box = new RectangleF(cx - dr, cy - dr, dr * 2, dr * 2);
        if (root) Gfx.FillRR(g, box, dr * 0.35f, Theme.Mint, Theme.MintBright);
        else { using (var fb = new SolidBrush(Theme.MintDim)) g.FillEllipse(fb, box);
               using (var p = new Pen(Theme.Mint, 1.3f * S)) g.DrawEllipse(p, box); }
        TextRenderer.DrawText(g, label, label.Length > 1 ? fDotSmall : fDot, Rectangle.Round(box), root ? Theme.Bg : Theme.Text,
            root ? Theme.Mint : Theme.MintDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>Tiny pictures: a miniature fretboard with one thing marked, matching the chord diagram.</summary>
    void DrawLegendSample(Graphics g, int i, RectangleF r, Color bg) {
        float cy = r.Y + r.Height / 2;
        float dr = X(11);
        using (var stringP = new Pen(Theme.Muted, 1.1f * S))
        using (var wire = new Pen(Theme.Border, 1.4f * S)) {
            // Three strings, with spacing capped by the sample's height.
            float sp = Math.Min(X(22), r.Height / 3.2f);
            float left = r.X + X(14), right = r.Right - X(6);
            for (int s = -1; s <= 1; s++) g.DrawLine(stringP, left, cy + s * sp, right, cy + s * sp);
            float fw = (right - left) / 2;
            // Fret wires are left out for the nut sample's first line (a thick nut replaces it)
            // and for the open, muted and string-name samples entirely.
            for (int f = 0; f <= 2; f++)
                if ((f != 0 || i != 5) && i != 3 && i != 4 && i != 7)
                    g.DrawLine(wire, left + f * fw, cy - sp - X(5), left + f * fw, cy + sp + X(5));
            float cx = left + fw / 2;
            switch (i) {
                case 0: Dot(g, cx, cy, dr, "1", true); break;                       // root
                case 1: Dot(g, cx, cy - sp, dr, "3", false); Dot(g, cx + fw, cy + sp, dr, "♭7", false); break; // chord notes
                case 2: // Barre
                    float barW = dr * 0.8f; using (var b = new SolidBrush(Theme.MintDim)) g.FillRectangle(b, cx - barW, cy - sp, barW * 2, sp * 2);
                    using (var e = new Pen(Theme.Mint, 1.3f * S)) { g.DrawLine(e, cx - barW, cy - sp, cx - barW, cy + sp); g.DrawLine(e, cx + barW, cy - sp, cx + barW, cy + sp); }
                    Dot(g, cx, cy - sp, dr, "5", false); Dot(g, cx, cy + sp, dr, "1", true);
                    break;
                case 3: case 4: { // open string / don't play
                    float s = X(6), xx = left - X(2);
                    using (var m = new Pen(i == 3 ? Theme.Text : Theme.Muted, 1.6f * S)) {
                        if (i == 3) g.DrawEllipse(m, xx - s, cy - s, s * 2, s * 2);
                        else { g.DrawLine(m, xx - s, cy - s, xx + s, cy + s); g.DrawLine(m, xx - s, cy + s, xx + s, cy - s); }
                    }
                    // A thick nut line to the right of the marker shows the marker sits before the
                    // neck.
                    using (var nn = new Pen(Theme.Text, 4f * S)) g.DrawLine(nn, left + X(14), cy - sp - X(5), left + X(14), cy + sp + X(5));
                    break; }
                case 5: using (var nn = new Pen(Theme.Text, 4f * S)) g.DrawLine(nn, left, cy - sp - X(5), left, cy + sp + X(5)); break; // nut = thick
                case 6: { string[] lb = { "4", "5" }; for (int f = 0; f < 2; f++) { var sz = TextRenderer.MeasureText(lb[f], fTitle);
                    TextRenderer.DrawText(g, lb[f], fTitle, new Point((int)(left + f * fw + fw / 2 - sz.Width / 2), (int)(cy + sp + X(6))), f == 1 ? Theme.Text : Theme.Muted, bg, TextFormatFlags.NoPrefix); } break; } // frets
                case 7: { string[] nm = { "e", "B", "G" }; for (int s = 0; s < 3; s++) TextRenderer.DrawText(g, nm[s], fTitle, new Point((int)(r.X - X(2)), (int)(cy + (s - 1) * sp - X(10))), Theme.Muted, bg, TextFormatFlags.NoPrefix); break; } // strings
                case 8: // strum: arrow across all strings, then a root dot
                    using (var arr = new Pen(Theme.MintBright, 2f * S) { EndCap = LineCap.ArrowAnchor })
                        g.DrawLine(arr, cx + fw * 0.6f, cy + sp + X(4), cx + fw * 0.6f, cy - sp - X(4));
                    Dot(g, cx, cy, dr, "1", true);
                    break;
                case 9: // roots of the two shapes
                    Dot(g, cx, cy + sp, dr, "1", true); Dot(g, cx + fw, cy, dr, "1", true);
                    break;
            }
        }
    }

    void DrawChord(Graphics g, RectangleF r, ChordType t) {
        Gfx.FillRR(g, r, 10 * S, Theme.Card, Theme.Border);
        // Computed once per card and passed to each diagram.
        bool flats = UseFlats(t);

        // header: chord name + quality, formula on the right
        float tx = r.X + X(14);
        // The chord symbol uses KeyNames with the German flag, while Spell uses the plain names
        // and swaps B itself.
        string name = Music.KeyNames(German)[Key] + t.Suffix;
        TextRenderer.DrawText(g, name, fTitle, new Point((int)tx, (int)(r.Y + X(7))), Theme.Text, Theme.Card, TextFormatFlags.NoPrefix);
        var nsz = TextRenderer.MeasureText(name, fTitle);
        TextRenderer.DrawText(g, t.Name, fSmall, new Point((int)(tx + nsz.Width + X(2)), (int)(r.Y + X(12))), Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);
        var ivs = new List<string>();
        // Formula entries follow the order of t.Iv, shown as intervals or, with ShowNotes, as
        // spelled notes.
        foreach (int iv in t.Iv) ivs.Add(ShowNotes ? Spell(iv) : IntervalName(iv));
        string formula = string.Join("  ", ivs.ToArray());
        var fsz = TextRenderer.MeasureText(formula, fFormula);
        TextRenderer.DrawText(g, formula, fFormula, new Point((int)(r.Right - X(14) - fsz.Width), (int)(r.Y + X(11))), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);

        // fretboards: open chord first (if the current key has one), then the barre shapes over E and A
        var vs = Voicings(t);
        float fy = r.Y + X(36), fh = r.Bottom - X(6);
        // Each card holds at most two diagrams side by side, so each gets half the inner width.
        float fw = (r.Width - X(12)) / 2;
        for (int i = 0; i < vs.Count; i++) {
            var slot = new RectangleF(r.X + X(6) + i * fw, fy, fw, fh - fy);
            DrawDiagram(g, slot, vs[i], t, flats);
        }
    }

    /// <summary>One fretboard: horizontal strings (low E at the bottom) and vertical frets (low frets sit at the nut),
    /// the root at its fret as a square, the other chord notes dotted with their interval or name, and the fret
    /// number under each column. The whole diagram is a click target that reports its notes.</summary>
    void DrawDiagram(Graphics g, RectangleF slot, int[] f, ChordType t, bool flats) {
        // Only fretted strings count; open and muted strings are ignored, so an all-open or
        // all-muted shape leaves minOn at 99.
        int maxF = 0, minOn = 99;
        foreach (int x in f) if (x != X_ && x > 0) { maxF = Math.Max(maxF, x); minOn = Math.Min(minOn, x); }
        bool open = Array.IndexOf(f, 0) >= 0;
        // Example: open C x32010 has an open string and maxF 3, so it is drawn at the nut with
        // columns for frets 1–5. The A-shape C x,3,5,5,5,3 has no open string and maxF 5 > 3, so
        // shift becomes 3 and the columns show frets 3–7.
        bool inNut = open ? maxF <= 5 : maxF <= 3;   // region ending at 5th fret (or 3rd without open strings) fits at the nut
        int shift = inNut ? 1 : minOn;               // else: play on frets from minOn up

        var r = new RectangleF(slot.X + X(2), slot.Y, slot.Width - X(4), slot.Height);
        // hi is the index this diagram gets in hits; comparing it with hover decides the
        // highlight.
        int hi = hits.Count; var midis = new List<int>();
        // The MIDI note is the open-string pitch plus the fret; x32010 gives 48, 52, 55, 60, 64.
        for (int i = 0; i < 6; i++) if (f[i] != X_) midis.Add(Tune[i] + f[i]);
        hits.Add(new KeyValuePair<RectangleF, int[]>(r, midis.ToArray()));
        Color cardBg = hi == hover ? Theme.Input : Theme.Card;
        if (hi == hover) Gfx.FillRR(g, r, 6 * S, Theme.Input, null);

        // The grid has five fret columns between six vertical lines and six strings with five
        // gaps; the left margin holds the string names and the open/mute markers.
        float gl = slot.X + X(36), gr = slot.Right - X(10), gt = slot.Y + X(6), gb = slot.Bottom - X(20);
        float sSp = (gb - gt) / 5, fSp = (gr - gl) / 5;
        string[] nm = { "E", "A", "D", "G", "B", "e" };

        using (var fretP = new Pen(Theme.Border, 1.4f * S))
        using (var strP = new Pen(Theme.Muted, 1.1f * S))
        using (var nutP = new Pen(Theme.Text, 4f * S)) {
            // The first vertical line is the thick nut only when the diagram sits at the nut.
            for (int c = 0; c <= 5; c++) g.DrawLine(c == 0 && inNut ? nutP : fretP, gl + c * fSp, gt - X(5), gl + c * fSp, gb + X(5));
            for (int s = 0; s < 6; s++) {
                // String 0 (low E) is drawn at the bottom, the high e at the top.
                float cy = gb - s * sSp;
                g.DrawLine(strP, gl, cy, gr, cy);
                var sz = TextRenderer.MeasureText(nm[s], fFret);
                TextRenderer.DrawText(g, nm[s], fFret, new Point((int)(slot.X + X(12) - sz.Width / 2), (int)(cy - sz.Height / 2)),
                    Theme.Muted, cardBg, TextFormatFlags.NoPrefix);
                if (f[s] == X_ || f[s] == 0) {                   // play / don't play marker before the nut
                    float mx = gl - X(11), mr = X(3.5f);
                    using (var p = new Pen(f[s] == 0 ? Theme.Text : Theme.Muted, 1.3f * S)) {
                        if (f[s] == 0) g.DrawEllipse(p, mx - mr, cy - mr, mr * 2, mr * 2);
                        else { g.DrawLine(p, mx - mr, cy - mr, mx + mr, cy + mr); g.DrawLine(p, mx - mr, cy + mr, mx + mr, cy - mr); }
                    }
                }
            }
        }
        for (int k = 0; k < 5; k++) {
            // Column k shows fret shift + k, which is also the fret that DrawDiagram's dot
            // placement assumes.
            int fretNo = shift + k; string label = fretNo.ToString();
            // These are the usual inlay positions, listed up to fret 19.
            bool bright = fretNo == 3 || fretNo == 5 || fretNo == 7 || fretNo == 9 || fretNo == 12 || fretNo == 15 || fretNo == 17 || fretNo == 19;
            var sz = TextRenderer.MeasureText(label, fSmall);
            TextRenderer.DrawText(g, label, fSmall, new Point((int)(gl + k * fSp + fSp / 2 - sz.Width / 2), (int)(gb + X(6))),
                bright ? Theme.Text : Theme.Muted, cardBg, TextFormatFlags.NoPrefix);
        }

        // barre underneath: one bar from the first to the last played string at fret `shift`.
        // Only for shapes up the neck.
        if (!inNut) {
            int i1 = -1, i2 = -1;
            // i1 and i2 are the lowest and highest strings fretted exactly at shift.
            for (int i = 0; i < 6; i++) if (f[i] == shift) { if (i1 < 0) i1 = i; i2 = i; }
            // A bar needs at least four strings from i1 to i2.
            bool barre = i1 >= 0 && (i2 - i1) >= 3;
            // Any muted string, or one fretted below shift, between them cancels the bar. For
            // x,3,5,5,5,3 the bar covers strings A to e at fret 3.
            for (int i = i1; barre && i <= i2; i++) if (f[i] == X_ || f[i] < shift) barre = false;
            if (barre) {
                // The bar sits in the first column, which is fret shift.
                float bx = gl + 0.5f * fSp, bh = Math.Min(sSp, fSp) * 0.36f;
                // Higher string indices sit higher on screen, so i2 gives the top of the bar.
                float top = gb - i2 * sSp, bot = gb - i1 * sSp;
                using (var br = new SolidBrush(Theme.MintDim)) g.FillRectangle(br, bx - bh, top, bh * 2, bot - top);
                using (var e = new Pen(Theme.Mint, 1.3f * S)) { g.DrawLine(e, bx - bh, top, bx - bh, bot); g.DrawLine(e, bx + bh, top, bx + bh, bot); }
            }
        }

        // The dot radius fits both the string spacing and the column width, so dots do not overlap
        // in either direction.
        float dr = Math.Min(sSp * 0.46f, fSp * 0.34f);
        for (int i = 0; i < 6; i++) {
            if (f[i] == X_ || f[i] == 0) continue;          // muted before the nut / open string: no dot
            // Semitones above the key's root, from 0 to 11, for the note this string sounds.
            int relRoot = Music.Mod12(Tune[i] + f[i] - Key);
            int iv = relRoot;
            // Maps the pitch class back to the chord's own interval, so 2 becomes 14 and is
            // labelled "9" in a ninth chord; if several match, the last wins, and a note outside
            // the formula keeps its raw value.
            foreach (int x in t.Iv) if (x % 12 == relRoot) iv = x;
            // A fret of shift lands in the middle of the first column.
            float cx = gl + (f[i] - shift + 0.5f) * fSp, cy = gb - i * sSp;
            var box = new RectangleF(cx - dr, cy - dr, dr * 2, dr * 2);
            bool root = relRoot == 0;
            if (root) {
                Gfx.FillRR(g, box, dr * 0.35f, Theme.Mint, Theme.MintBright);
            } else {
                using (var fb = new SolidBrush(Theme.MintDim)) g.FillEllipse(fb, box);
                using (var p = new Pen(Theme.Mint, 1.3f * S)) g.DrawEllipse(p, box);
            }
            string lab = ShowNotes ? Spell(iv) : IntervalName(iv);
            var f2 = lab.Length > 1 ? fDotSmall : fDot;
            TextRenderer.DrawText(g, lab, f2, Rectangle.Round(box), root ? Theme.Bg : Theme.Text,
                root ? Theme.Mint : Theme.MintDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    int hover = -1;
    /// <summary>
    /// Returns the first stored rectangle containing the point, using the layout from the last
    /// paint, or −1.
    /// </summary>
    int HitAt(Point p) { for (int i = 0; i < hits.Count; i++) if (hits[i].Key.Contains(p)) return i; return -1; }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e); int h = HitAt(e.Location);
        // While the legend is open, hits is empty, so only the Symbols button shows the hand
        // cursor.
        Cursor = h >= 0 || SymbolsRect().Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        // Repaints only when the hovered diagram changes, not on every mouse move.
        if (h != hover) { hover = h; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover >= 0) { hover = -1; Invalidate(); } }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Any click while the legend is open closes it, and a click on the button toggles it; in
        // both cases no chord event is raised.
        if (SymbolsRect().Contains(e.Location) || legendOpen) { legendOpen = !legendOpen; hover = -1; Invalidate(); return; }
        int i = HitAt(e.Location);
        // Sends the note array stored at paint time for that diagram.
        if (i >= 0 && ChordClicked != null) ChordClicked(hits[i].Value);
    }
}
}
