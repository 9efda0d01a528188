/*
 * Custom-painted metronome controls. BeatPanel lays out one circle per entry in States, with a "+"
 * marker in the gap after each beat and a syllable strip underneath. It reports clicks on a circle
 * through BeatClicked. ChordDisplay paints a card with NOW and NEXT chords, an optional status
 * pill, beat pips and wrapping timeline chips. Both controls read their public fields on every
 * paint and size everything from the scale factor S, which Rescale replaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom {
    // Beat states: 2 = accent (MINT), 1 = normal, 0 = mute (slash)
    internal class BeatPanel : Control {
        /// <summary>
        /// One entry per beat; the length sets how many circles are drawn. Entry 2 and entry 1 get
        /// their own colours, and any other value is painted as a muted beat with a slash.
        /// </summary>
        public int[] States = new int[] { 2, 1, 1, 1 };
        /// <summary>
        /// Index of the highlighted beat; -1 matches no index, so nothing is highlighted.
        /// </summary>
        public int Active = -1;
        public int ActiveAnd = -1;
        public float Glow, AndGlow, SubGlow;  // beat / "&" / subdivision pulse (0..1)
        public int Grid = 2;                 // subdivision strip: 2 and-of (+), 3 triplet (trip let)
        /// <summary>
        /// Offsets of each subdivision inside a beat, as fractions of the distance between beat
        /// centres. Positions past its length fall back to evenly spaced k / Grid.
        /// </summary>
        public double[] SubPos = new double[] { 0d, 0.5 };
        /// <summary>
        /// Flattened strip index, beat * Grid + subdivision, compared in DrawStrip.
        /// </summary>
        public int ActiveSub = -1;

        float S;                             // DPI scale
        /// <summary>
        /// Height reserved at the bottom for the syllable strip; Cells keeps circles above it.
        /// </summary>
        float StripH { get { return 25f * S; } }
        public void Rescale(float s) { S = s; Invalidate(); }

        public BeatPanel(float s) {
            S = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Also stores the gap in gapW, so AndCell and DrawStrip are only correct after Cells has
        /// run for the current size. For example, Width 400, Height 100, S 1 and four beats give h
        /// = 71, d = min(65, 46, 62) = 46, gap = max(14, min(84, 98 - 46)) = 52, total = 392, x0 =
        /// 4 and y0 = 14.5.
        /// </summary>
        List<RectangleF> Cells() {
            var r = new List<RectangleF>();
            int n = States.Length;
            if (n == 0) return r;
            float h = Height - StripH - 4f * S;
            // The diameter is capped by the available height, by 46 scaled pixels and by 62% of
            // each beat's share of the width.
            float d = Math.Min(h - 6f * S, Math.Min(46f * S, (Width / (float)n) * 0.62f));
            float gap = Math.Max(14f * S, Math.Min(84f * S, (Width - 8f * S) / n - d));
            gapW = gap;
            // The total includes a gap after the last beat, so centring leaves room for the last
            // marker.
            float total = n * (d + gap);
            float x0 = (Width - total) / 2f, y0 = (h - d) / 2f + 2f * S;
            for (int i = 0; i < n; i++) r.Add(new RectangleF(x0 + i * (d + gap), y0, d, d));
            return r;
        }
        float gapW;
        // "&" marker floats in the middle of the gap after its beat.
        RectangleF AndCell(RectangleF beat) {
            // The marker is the smaller of 80% of the gap and half the circle: with gap 52 and d
            // 46, it is min(41.6, 23) = 23.
            float ce = Math.Min(gapW * 0.8f, beat.Height * 0.5f);
            float cx = beat.Right + gapW / 2f;
            return new RectangleF(cx - ce / 2, beat.Top + beat.Height / 2 - ce / 2, ce, ce);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rs = Cells();
            int n = rs.Count;
            // With no beats, only the cleared background is shown.
            if (n <= 0) return;
            float d = rs[0].Width;
            using (var bf = new Font("Segoe UI Semibold", d * 0.34f, FontStyle.Regular, GraphicsUnit.Pixel)) {
                for (int i = 0; i < n; i++) {
                    RectangleF r = rs[i];
                    int st = States[i];
                    Color fill, ring, txt;
                    if (st == 2) { fill = Theme.Mint; ring = Theme.MintBright; txt = Theme.Bg; }
                    else if (st == 1) { fill = Theme.MintDim; ring = Theme.Mint; txt = Theme.Text; }
                    else { fill = Theme.Input; ring = Theme.Border; txt = Theme.Muted; }

                    // Even at Glow 0 the fill is tinted 25% and the ring drawn at alpha 89, so the
                    // active beat stays visible between pulses.
                    if (i == Active) {	// emphasize: bright ring + lighter fill, breathing with the beat
                        fill = Theme.Blend(fill, st == 0 ? Theme.InputHover : Theme.MintBright, 0.25f + 0.75f * Glow);
                        RectangleF rr = RectangleF.Inflate(r, 4f * S, 4f * S);
                        using (var p = new Pen(Color.FromArgb((int)(255f * (0.35f + 0.65f * Glow)), st == 0 ? Theme.Muted : Theme.MintBright), 2f * S)) g.DrawEllipse(p, rr);
                        // Past half glow the fill is close to MintBright, so light text would
                        // vanish. Accents already use dark text; a muted beat turns grey and keeps its own.
                        if (st == 1 && Glow > 0.5f) txt = Theme.Bg;
                    }
                    using (var b = new SolidBrush(fill)) g.FillEllipse(b, r);
                    using (var p = new Pen(ring, 1.5f * S)) g.DrawEllipse(p, r);
                    var rc = Rectangle.Round(r);
                    TextRenderer.DrawText(g, (i + 1).ToString(), bf, rc, txt,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    if (st == 0)	// mute slash
                        using (var p = new Pen(Theme.Muted, 1.5f * S))
                            g.DrawLine(p, r.Left + d * 0.25f, r.Bottom - d * 0.25f, r.Right - d * 0.25f, r.Top + d * 0.25f);
                }
                // the "&" marker between beats
                RectangleF ar = AndCell(rs[0]);
                using (var af = new Font("Segoe UI Semibold", ar.Height * 0.62f, FontStyle.Regular, GraphicsUnit.Pixel))
                    for (int i = 0; i < n; i++) {
                        // A marker follows every beat, including the last, which sits in the
                        // trailing gap.
                        RectangleF k = AndCell(rs[i]);
                        bool ia = i == ActiveAnd;
                        float g2 = ia ? AndGlow : 0f;
                        Color f2 = ia ? Theme.Blend(Theme.MintDim, Theme.MintBright, 0.2f + 0.8f * g2) : Theme.Input;
                        Color rg = ia ? Theme.MintBright : Theme.Border;
                        // The "+" turns dark once AndGlow passes 0.45, when the fill has become
                        // bright.
                        Color tx = ia ? (g2 > 0.45f ? Theme.Bg : Theme.MintBright) : Theme.Muted;
                        if (ia) {
                            RectangleF rr = RectangleF.Inflate(k, 3f * S, 3f * S);
                            using (var p = new Pen(Color.FromArgb((int)(255f * (0.30f + 0.70f * g2)), Theme.MintBright), 1.5f * S)) g.DrawEllipse(p, rr);
                        }
                        using (var b = new SolidBrush(f2)) g.FillEllipse(b, k);
                        using (var p = new Pen(rg, 1.2f * S)) g.DrawEllipse(p, k);
                        // drawn as a plus
                        float ax = k.X + k.Width / 2f, ay = k.Y + k.Height / 2f, arm = k.Width * 0.24f;
                        using (var p = new Pen(tx, Math.Max(1.5f, 1.6f * S))) {
                            p.StartCap = p.EndCap = LineCap.Round;
                            g.DrawLine(p, ax - arm, ay, ax + arm, ay);
                            g.DrawLine(p, ax, ay - arm, ax, ay + arm);
                        }
                    }
                // Relies on gapW set by the Cells call at the start of OnPaint.
                DrawStrip(g, rs);
            }
        }

        // subdivision syllable at grid position k of a cell (beatNumber only for k=0)
        static string Syllable(int grid, int k, int beat) {
            // The beat number is 1-based. Grid 4 gives "e", "+", "a" and grid 3 gives "trip",
            // "let"; every other grid uses "+" for each k above 0.
            if (k == 0) return (beat + 1).ToString();
            if (grid == 4) return k == 2 ? "+" : k == 1 ? "e" : "a";
            if (grid == 3) return k == 1 ? "trip" : "let";     // "let" = under the 3rd triplet note
            return "+";                                         // eighth: single "+"
        }

        void DrawStrip(Graphics g, List<RectangleF> rects) {
            int n = rects.Count;
            int gd = Math.Max(1, Grid);
            float step;
            // A single beat has no neighbour to measure, so the step is rebuilt from the width and
            // the stored gap.
            if (n <= 1) step = rects[0].Width + gapW;
            else step = rects[1].X - rects[0].X;
            float top = Height - StripH;
            float segTextW = step / gd;
            // Example: step 98 with Grid 4 gives 24.5 per segment, which is not small at S 1, so
            // all syllables are drawn.
            bool small = segTextW < 13f * S;
            using (var f = new Font("Segoe UI Semibold", 14f * S, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var fs = new Font("Segoe UI Semibold", (gd == 3 ? 11f : 13f) * S, FontStyle.Regular, GraphicsUnit.Pixel)) {
                for (int j = 0; j < n; j++) {
                    RectangleF r = rects[j];
                    float mid = r.X + rects[j].Width / 2f;
                    for (int k = 0; k < gd; k++) {
                        if (small && k > 0) continue; // too narrow: beat numbers only
                        // With the default {0, 0.5} and Grid 2, the "+" lands halfway between beat
                        // centres, below the "&" marker.
                        double p = k < SubPos.Length ? SubPos[k] : (double)k / gd;  // actual position (may be swung)
                        // The offset is measured from the beat's centre, not its left edge.
                        float x = mid + (float)p * step;
                        int idx = j * gd + k;
                        bool a = idx == ActiveSub;
                        string s = Syllable(gd, k, j);
                        // A minimum width keeps "trip" and "let" (26) and other labels (18)
                        // readable when segments are narrow.
                        float segw = Math.Max(segTextW * 0.86f, (gd == 3 && k > 0 ? 26 : 18) * S);
                        RectangleF seg = new RectangleF(x - segw / 2, top + 1f * S, segw, StripH - 3f * S);
                        // The middle subdivision (k == Grid / 2) is drawn in mint except on the
                        // triplet grid, so for Grid 2 that is the "+", and for Grid 4 it is the
                        // "+" between "e" and "a".
                        Color fg = k == 0 ? Theme.Text : (k == gd / 2 && gd != 3 ? Theme.Mint : Theme.Muted);
                        if (a) {
                            Color fill = Theme.Blend(Theme.MintDim, Theme.Mint, 0.35f + 0.65f * SubGlow);
                            Gfx.FillRR(g, seg, seg.Height / 2f, fill);
                            fg = SubGlow > 0.4f ? Theme.Bg : Theme.MintBright;
                        }
                        TextRenderer.DrawText(g, s, k == 0 ? f : fs, Rectangle.Round(seg), fg,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            var rs = Cells();
            for (int i = 0; i < rs.Count; i++)
                if (RectangleF.Inflate(rs[i], 4f, 4f).Contains(e.Location)) {
                    if (BeatClicked != null) BeatClicked(i);
                    return;
                }
        }
        /// <summary>
        /// Carries the zero-based beat index; with no handler attached, a click does nothing.
        /// </summary>
        public event Action<int> BeatClicked;
    }

    // "NOW / NEXT" chord display with beats-per-bar pips
    internal class ChordDisplay : Control {
        /// <summary>
        /// Strings are drawn as given, so the empty defaults leave their slots blank.
        /// </summary>
        public string Now = "", NowDeg = "", Next = "", NextDeg = "", Info = "", Status = "";
        public bool StatusWarn;
        public bool NextSoon;  // highlight NEXT
        public string[] Chips = new string[0];   // timeline chips
        public int ChipIdx = -1;
        public int Beats = 4, Beat = -1;
        /// <summary>
        /// Pulse tints the card border and the NOW text toward mint; Glow brightens only the
        /// current pip.
        /// </summary>
        public float Pulse, Glow;                // 0..1 card tint + beat pip flash

        float S;
        /// <summary>
        /// Built by MakeFonts and replaced as a set on Rescale.
        /// </summary>
        Font fBig, fNext, fDeg, fSmall, fInfo, fChip;
        void MakeFonts() {
            fBig = Theme.Pt("Segoe UI Semibold", 46f, FontStyle.Regular);
            fNext = Theme.Pt("Segoe UI Semibold", 26f, FontStyle.Regular);
            fDeg = Theme.Pt("Segoe UI Semibold", 15f, FontStyle.Regular);
            fSmall = Theme.Pt("Segoe UI Semibold", 8.5f, FontStyle.Regular);
            fInfo = Theme.Pt("Segoe UI", 10f, FontStyle.Regular);
            fChip = Theme.Pt("Segoe UI Semibold", 10f, FontStyle.Regular);
        }
        /// <summary>
        /// Old fonts are disposed before new ones are created, so no font is referenced after
        /// disposal.
        /// </summary>
        public void Rescale(float s) { S = s; foreach (var f in new[] { fBig, fNext, fDeg, fSmall, fInfo, fChip }) f.Dispose(); MakeFonts(); Invalidate(); }

        public ChordDisplay(float s) {
            S = s;
            MakeFonts();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        void T(Graphics g, string s, Font f, float x, float y, Color c) {
            // Coordinates are truncated to whole pixels, and the text is drawn against the card
            // colour.
            TextRenderer.DrawText(g, s, f, new Point((int)x, (int)y), c, Theme.Card, TextFormatFlags.NoPadding);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // card
            Gfx.FillRR(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f * S, Theme.Card, Theme.Blend(Theme.Border, Theme.Mint, Pulse));
            float l = 22f * S;
            T(g, "NOW", fSmall, l, 16f * S, Theme.Muted);
            T(g, Now, fBig, l - 4f * S, 36f * S, Theme.Blend(Theme.Text, Theme.MintBright, Pulse));
            T(g, NowDeg, fDeg, l, 124f * S, Theme.Mint);
            T(g, Info, fInfo, l, 158f * S, Theme.Muted);

            // The NEXT column starts at 62% of the width, independent of the NOW chord's length.
            float cx = Width * 0.62f;
            T(g, "NEXT", fSmall, cx, 16f * S, Theme.Muted);
            T(g, Next, fNext, cx - 2f * S, 40f * S, NextSoon ? Theme.MintBright : Theme.Blend(Theme.Muted, Theme.Text, 0.4f));
            T(g, NextDeg, fInfo, cx, 92f * S, NextSoon ? Theme.Mint : Theme.Muted);

            // status pill
            if (!string.IsNullOrEmpty(Status)) {
                var sz = TextRenderer.MeasureText(Status, fSmall);
                float pw = sz.Width + 22f * S, ph = 24f * S;
                // The pill is right-aligned with the same margin l used on the left.
                var pr = new RectangleF(Width - l - pw, 12f * S, pw, ph);
                Color bg = StatusWarn ? Color.FromArgb(70, 52, 22) : Theme.MintDim;
                Color fg = StatusWarn ? Theme.Warn : Theme.MintBright;
                Gfx.FillRR(g, pr, ph / 2f, bg);
                TextRenderer.DrawText(g, Status, fSmall, Rectangle.Round(pr), fg, bg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // beat pips
            float pipY = 196f * S, dot = 11f * S, gap = 9f * S;
            // The first pip is always outlined and tinted as the downbeat; a Beat of -1 flashes
            // none.
            for (int i = 0; i < Beats; i++) {
                RectangleF r = new RectangleF(l + i * (dot + gap), pipY, dot, dot);
                Color c = i == Beat ? Theme.Blend(Theme.Mint, Theme.MintBright, Glow) : (i == 0 ? Theme.MintDim : Theme.Input);
                using (var b = new SolidBrush(c)) g.FillEllipse(b, r);
                if (i == 0) using (var p = new Pen(Theme.Mint, 1.2f * S)) g.DrawEllipse(p, r);
            }

            // chord timeline chips (wrap to additional rows)
            float cxp = l, cyp = 222f * S, ch = 28f * S;
            for (int i = 0; i < Chips.Length; i++) {
                var sz = TextRenderer.MeasureText(Chips[i], fChip);
                float w = sz.Width + 18f * S;
                // A chip wraps only when it is not first on its row, so a chip wider than the card
                // still gets a row of its own instead of looping.
                if (cxp + w > Width - l && cxp > l) { cxp = l; cyp += ch + 6f * S; }
                // Chips that would pass the bottom edge, and all chips after them, are not drawn.
                if (cyp + ch > Height - 6f * S) break;
                var seg = new RectangleF(cxp, cyp, w, ch);
                bool a = i == ChipIdx;
                Color bg = a ? Theme.Mint : Theme.Input, fg = a ? Theme.Bg : Theme.Text;
                // The active chip gets no border, so its solid mint fill stands alone.
                Gfx.FillRR(g, seg, 7f * S, bg, a ? (Color?)null : Theme.Border);
                TextRenderer.DrawText(g, Chips[i], fChip, Rectangle.Round(seg), fg, bg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                cxp += w + 6f * S;
            }
        }
    }
}
