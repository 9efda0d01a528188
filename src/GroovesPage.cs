/*
 * Paints a drum-groove browser by hand and turns mouse input into style changes, groove picks and
 * fill settings. Each paint rebuilds three hit lists from the rectangles it just drew: style rows,
 * visible tiles and enabled segment buttons. The mouse handlers test against those lists, so they
 * always reflect the last paint. Grooves come from Engine and are filtered by the current Style. A
 * tile click raises GroovePicked with the 1-based groove number instead of changing Selected,
 * while segment clicks set FillEvery or FillLength and raise their events. Layout constants are
 * design units multiplied by S through X.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // The drum-groove picker: a style column on the left, a grid of groove tiles
    // (scrollable) on the right and the fill options along the bottom.
    internal class GroovesPage : Control
    {
        /// <summary>
        /// Scale factor applied through X to every layout constant, pen width and corner radius.
        /// </summary>
        float S;
        /// <summary>
        /// Used unscaled in every rectangle, so the caller supplies it already in device pixels;
        /// the banner box itself stops X(8) short of it.
        /// </summary>
        public int HeaderH;                    // where the page's own banner ends
        public const int OptH = 92;
        public const int SideW = 180;
        /// <summary>
        /// Indexes Engine.GrooveNames as Selected - 1, and is highlighted on tiles only while
        /// DrumsOn is true.
        /// </summary>
        public int Selected;                   // 1-based groove in the engine
        public bool DrumsOn;
        public string Style = "Funk";
        /// <summary>
        /// FillEvery takes 0, 2, 4 or 8 from the buttons, and 0 greys out the length buttons;
        /// FillLength is a 0 to 2 button index, not a beat count.
        /// </summary>
        public int FillEvery = 4, FillLength = 1;
        public event Action<int> GroovePicked;
        public event Action<int> FillEveryChanged, FillLengthChanged;

        Font fHeader, fTitle, fSmall, fStyle, fSeg;
        /// <summary>
        /// scroll is a pixel offset into the tile grid; hoverTile is a position in the current
        /// StyleGrooves list, not a groove number.
        /// </summary>
        int scroll = 0, hoverTile = -1, hoverStyle = -1;
        /// <summary>
        /// Each visible tile rectangle is paired with its position in StyleGrooves, which
        /// OnMouseDown maps back to a groove number.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, int>> tileHits = new List<KeyValuePair<RectangleF, int>>();
        readonly List<KeyValuePair<RectangleF, int>> styleHits = new List<KeyValuePair<RectangleF, int>>();
        /// <summary>
        /// Keys are ids such as "fe4" or "fl1", whose digits after the two-letter prefix
        /// OnMouseDown parses.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, string>> segHits = new List<KeyValuePair<RectangleF, string>>();
        string hoverSeg;

        public GroovesPage(float s)
        {
            S = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            MakeFonts();
        }

        void MakeFonts()
        {
            fHeader = Theme.Pt("Segoe UI Semibold", 8.5f);
            fTitle = Theme.Pt("Segoe UI Semibold", 9f);
            fSmall = Theme.Pt("Segoe UI", 7.5f);
            fStyle = Theme.Pt("Segoe UI Semibold", 9.5f);
            fSeg = Theme.Pt("Segoe UI", 8.5f);
        }
        /// <summary>
        /// Disposes the five current fonts before MakeFonts replaces them, then repaints at the new
        /// scale.
        /// </summary>
        public void Rescale(float s) { S = s; foreach (var f in new[] { fHeader, fTitle, fSmall, fStyle, fSeg }) f.Dispose(); MakeFonts(); Invalidate(); }
        float X(float v) { return v * S; }

        /// <summary>
        /// Scans every groove number from 1 to GrooveNames.Length in ascending order, so the tile
        /// order is stable between paint and click. Returns an empty list when no groove has this
        /// style.
        /// </summary>
        List<int> StyleGrooves()
        {
            List<int> l = new List<int>();
            for (int g = 1; g <= Engine.GrooveNames.Length; g++)
                if (Engine.GrooveStyle(g) == Style) l.Add(g);
            return l;
        }

        RectangleF TileArea
        {
            // Starts 12 design units right of the style column and ends 10 above the fill band.
            // For example, at S = 1 and Width 1000 it spans x 192 with width 808.
            get { return new RectangleF(X(SideW + 12), HeaderH, Width - X(SideW + 12), Height - HeaderH - X(OptH + 10)); }
        }
        RectangleF OptArea
        {
            // The -1 on width and height keeps the rounded border inside the control.
            get { return new RectangleF(X(SideW + 12), Height - X(OptH), Width - X(SideW + 12) - 1, X(OptH) - 1); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Page header.
            Gfx.FillRR(g, new RectangleF(0, 0, Width - 1, HeaderH - X(8)), 10 * S, Theme.Card, Theme.Border);
            TextRenderer.DrawText(g, "GROOVES", fHeader, new Point((int)X(18), (int)X(14)),
                Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);

            // ---------------- Left: style column -----------------
            styleHits.Clear();
            // The style column runs from the header down to the bottom edge, alongside both the
            // tiles and the fill band.
            RectangleF side = new RectangleF(0, HeaderH, X(SideW), Height - HeaderH - 1);
            Gfx.FillRR(g, side, 10 * S, Theme.Card, Theme.Border);
            float sy = side.Y + X(10);
            for (int st = 0; st < Engine.GrooveStyles.Length; st++)
            {
                string name = Engine.GrooveStyles[st];
                // Rows are 38 high but advance by 44, which leaves a 6-unit gap.
                RectangleF r = new RectangleF(side.X + X(8), sy, side.Width - X(16), X(38));
                bool on = name == Style, hot = st == hoverStyle;
                if (on || hot)
                {
                    // The selected style gets a mint border, while a merely hovered row gets fill
                    // only.
                    Gfx.FillRR(g, r, 7 * S, on ? Theme.MintDim : Theme.InputHover, on ? (Color?)Theme.Mint : null);
                }
                // The row colour is passed as the text background so the text cells match the fill
                // behind them.
                Color rowCol = on ? Theme.MintDim : (hot ? Theme.InputHover : Theme.Card);
                // The count is recomputed for each row on every paint by scanning all grooves.
                int count = 0;
                for (int gi = 1; gi <= Engine.GrooveNames.Length; gi++)
                    if (Engine.GrooveStyle(gi) == name) count++;
                TextRenderer.DrawText(g, name, fStyle, new Rectangle((int)(r.X + X(12)), (int)r.Y,
                    (int)(r.Width - X(40)), (int)r.Height), on ? Theme.MintBright : Theme.Text, rowCol,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, count.ToString(), fSmall,
                    new Rectangle((int)(r.Right - X(34)), (int)r.Y, (int)X(24), (int)r.Height),
                    Theme.Muted, rowCol, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                // The dot marks the style that holds the active groove while a different style is
                // being browsed.
                if (DrumsOn && Engine.GrooveStyle(Selected) == name && !on)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Mint))
                        g.FillEllipse(b, r.X + X(3), r.Y + r.Height / 2 - X(2.5f), X(5), X(5));
                }
                styleHits.Add(new KeyValuePair<RectangleF, int>(r, st));
                sy += X(44);
            }

            // ---------------- Right: groove tiles ----------------
            tileHits.Clear();
            RectangleF area = TileArea;
            List<int> grooves = StyleGrooves();
            int cols = 5;
            float gap = X(10), tw = (area.Width - gap * (cols - 1)) / cols, th = X(96);
            // The row count is a ceiling division. For example, 12 grooves give (12 + 4) / 5 = 3
            // rows, and totalH at S = 1 is 3 * 106 - 10 = 308.
            int rows = (grooves.Count + cols - 1) / cols;
            float totalH = rows * (th + gap) - gap;
            // Clamps to the range 0 to totalH - area.Height. This is the only upper bound, because
            // the wheel handler clamps only at 0. When the content fits, the negative bound
            // collapses scroll to 0.
            scroll = (int)Math.Max(0, Math.Min(scroll, totalH - area.Height));
            // The clip is saved so the fill band and scrollbar can be drawn outside the tile area
            // afterwards; the saved Region is then disposed.
            Region oldClip = g.Clip;
            g.SetClip(new RectangleF(area.X, area.Y, area.Width, area.Height));
            for (int i = 0; i < grooves.Count; i++)
            {
                int c = i % cols, rr = i / cols;
                RectangleF r = new RectangleF(area.X + c * (tw + gap), area.Y + rr * (th + gap) - scroll, tw - 1, th - 1);
                // Only tiles lying wholly outside are skipped. Partly visible ones are drawn and
                // registered, so their hit rectangles can reach past the clip, which is why the
                // mouse handlers also test TileArea.
                if (r.Bottom < area.Y || r.Y > area.Bottom) continue;
                DrawTile(g, r, grooves[i], i == hoverTile);
                tileHits.Add(new KeyValuePair<RectangleF, int>(r, i));
            }
            g.Clip = oldClip;
            oldClip.Dispose();
            // Scrollbar.
            if (totalH > area.Height)
            {
                // The thumb length is proportional to the visible fraction. With area 250 and
                // totalH 308, bh is about 203 and its top moves across the remaining 47 px as
                // scroll goes from 0 to 58.
                float bh = area.Height * area.Height / totalH;
                float by = area.Y + (area.Height - bh) * scroll / (totalH - area.Height);
                using (SolidBrush b = new SolidBrush(Theme.Border))
                    g.FillRectangle(b, area.Right - X(3), by, X(3), bh);
            }

            // ---------------- Bottom: fills ----------------
            segHits.Clear();
            RectangleF op = OptArea;
            Gfx.FillRR(g, op, 10 * S, Theme.Card, Theme.Border);
            // ly is the first row of controls in the band and vy the second.
            float ly = op.Y + X(14), vy = op.Y + X(54);
            Label(g, "FILLS", op.X + X(18), ly);
            string[] feNames = { "Off", "Every 2", "Every 4", "Every 8" };
            int[] feVals = { 0, 2, 4, 8 };
            // Each id carries the interval itself ("fe0", "fe2", "fe4", "fe8"), so a click stores
            // that number directly in FillEvery.
            for (int i = 0; i < 4; i++)
                Seg(g, "fe" + feVals[i], feNames[i], op.X + X(130 + i * 92), ly, X(88), FillEvery == feVals[i], true);
            Label(g, "FILL LENGTH", op.X + X(520), ly);
            string[] flNames = { "1 beat", "2 beats", "Full bar" };
            // These ids carry the button index, 0 to 2. While FillEvery is 0 they are drawn
            // disabled and are never added to segHits, so they cannot be clicked.
            for (int i = 0; i < 3; i++)
                Seg(g, "fl" + i, flNames[i], op.X + X(636 + i * 80), ly, X(76), FillLength == i, FillEvery > 0);
            Label(g, "VARIATION", op.X + X(18), vy);
        }

        void Label(Graphics g, string t, float x, float y)
        {
            TextRenderer.DrawText(g, t, fHeader, new Rectangle((int)x, (int)y, (int)X(120), (int)X(26)),
                Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws one segment button. Hover highlighting and hit registration happen only when it is
        /// enabled.
        /// </summary>
        void Seg(Graphics g, string id, string text, float x, float y, float w, bool on, bool enabled)
        {
            RectangleF r = new RectangleF(x, y, w, X(26));
            bool hot = enabled && hoverSeg == id;
            Color fill = on ? Theme.MintDim : (hot ? Theme.InputHover : Theme.Input);
            Gfx.FillRR(g, r, 6 * S, fill, on ? Theme.Mint : Theme.Border);
            Color fg = !enabled ? Theme.Muted : (on ? Theme.MintBright : Theme.Text);
            TextRenderer.DrawText(g, text, fSeg, Rectangle.Round(r), fg, fill,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (enabled) segHits.Add(new KeyValuePair<RectangleF, string>(r, id));
        }

        void DrawTile(Graphics g, RectangleF r, int gi, bool hot)
        {
            bool on = DrumsOn && gi == Selected;
            Color fill = on ? Theme.MintDim : (hot ? Theme.InputHover : Theme.Card);
            Gfx.FillRR(g, r, 9 * S, fill, on ? Theme.Mint : Theme.Border);
            string name = Engine.GrooveNames[gi - 1];
            string title = name, sub = "";
            // Splits a name of the form "Title (sub)". For example, "Basic Rock (straight)" gives
            // po = 10, so the title is "Basic Rock" and the sub is Substring(12, 8) = "straight".
            // Requiring po > 0 keeps a name that starts with " (" whole.
            int po = name.IndexOf(" ("); if (po > 0 && name.EndsWith(")")) { title = name.Substring(0, po); sub = name.Substring(po + 2, name.Length - po - 3); }
            TextRenderer.DrawText(g, title, fTitle, new Rectangle((int)(r.X + X(10)), (int)(r.Y + X(6)), (int)(r.Width - X(50)), (int)X(20)),
                on ? Theme.MintBright : Theme.Text, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (sub != "")
                TextRenderer.DrawText(g, sub, fSmall, new Rectangle((int)(r.X + X(10)), (int)(r.Y + X(25)), (int)(r.Width - X(16)), (int)X(16)),
                    Theme.Muted, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            int grid = Engine.GrooveGrid(gi), beats = Engine.GrooveBeats(gi);
            // time-signature badge
            int mn = Engine.GrooveMeterNum(gi);
            // A positive meter numerator shows "num/den". Otherwise the badge falls back to the
            // grid value: 4 shows "16ths", 3 shows "triplet" and any other value shows "8ths".
            string badge = mn > 0 ? mn + "/" + Engine.GrooveMeterDen(gi) : (grid == 4 ? "16ths" : grid == 3 ? "triplet" : "8ths");
            // The measured width right-aligns the badge 8 units from the tile edge.
            Size bs = TextRenderer.MeasureText(badge, fSmall);
            TextRenderer.DrawText(g, badge, fSmall,
                new Point((int)(r.Right - X(8) - bs.Width), (int)(r.Y + X(8))), Theme.Muted, fill, TextFormatFlags.NoPrefix);

            DrawPattern(g, new RectangleF(r.X + X(10), r.Y + X(46), r.Width - X(20), r.Height - X(54)), gi, grid, beats, on || hot);
        }

        void DrawPattern(Graphics g, RectangleF r, int gi, int grid, int beats, bool bright)
        {
            // Lane keys are compared against characters in Find. A null lane list leaves the tile
            // without a pattern.
            List<KeyValuePair<int, string>> lanes = Engine.GrooveMain(gi);
            if (lanes == null) return;
            // Each of the three rows takes the first lane found in its key order. Absent rows are
            // dropped, so 0 to 3 rows are drawn.
            string hh = Find(lanes, "HRZJP"), sn = Find(lanes, "SXQOWV"), kk = Find(lanes, "KUL");
            List<string> rows = new List<string>();
            foreach (string x in new string[] { hh, sn, kk }) if (x != null) rows.Add(x);
            // There is one column per step. For example, grid 4 and beats 4 give 16 columns, and
            // bar lines fall after steps 4, 8 and 12.
            int total = grid * beats;
            // Row height is capped at 12 units, and Math.Max(1, ...) avoids dividing by zero when
            // no rows exist.
            float cw = r.Width / total, rh = Math.Min(X(12), r.Height / Math.Max(1, rows.Count));
            // Centres the block of rows vertically in the pattern area.
            float top = r.Y + (r.Height - rh * rows.Count) / 2f;
            // bar lines
            using (Pen barP = new Pen(Theme.Border, 1))
                for (int b = 1; b < beats; b++)
                    g.DrawLine(barP, r.X + b * grid * cw, top - X(2), r.X + b * grid * cw, top + rh * rows.Count + X(2));
            Color hit = bright ? Theme.MintBright : Theme.Mint;
            Color ghost = Theme.Blend(Theme.Mint, Theme.Card, 0.25f);
            Color dim = Theme.Muted;
            for (int ro = 0; ro < rows.Count; ro++)
            {
                string row = rows[ro];
                float cy = top + ro * rh + rh / 2f;
                // Stops at the shorter of the step count and the string, so extra characters are
                // ignored and short rows leave blank columns.
                for (int i = 0; i < total && i < row.Length; i++)
                {
                    char ch = row[i];
                    float cx = r.X + i * cw + cw / 2f;
                    // The mark size is limited by both the step width and the row height so marks
                    // never overlap.
                    float size = Math.Min(cw * 0.7f, rh * 0.75f);
                    // '-' draws a tiny border-coloured dot, 'g'/'m' a half-size muted dot, 'o'/'h'
                    // an outlined ring, 'X'/'b' a filled bright mark, and any other character a
                    // filled faint mark.
                    if (ch == '-')
                    {
                        using (SolidBrush b = new SolidBrush(Theme.Border))
                            g.FillEllipse(b, cx - X(1), cy - X(1), X(2), X(2));
                    }
                    else if (ch == 'g' || ch == 'm')
                    {
                        using (SolidBrush b = new SolidBrush(dim))
                            g.FillEllipse(b, cx - size * 0.25f, cy - size * 0.25f, size * 0.5f, size * 0.5f);
                    }
                    else if (ch == 'o' || ch == 'h')
                    {
                        using (Pen p = new Pen(hit, 1.3f * S))
                            g.DrawEllipse(p, cx - size / 2, cy - size / 2, size, size);
                    }
                    else if (ch == 'X' || ch == 'b')
                    {
                        using (SolidBrush b = new SolidBrush(hit))
                            g.FillEllipse(b, cx - size / 2, cy - size / 2, size, size);
                    }
                    else
                    {
                        using (SolidBrush b = new SolidBrush(ghost))
                            g.FillEllipse(b, cx - size / 2, cy - size / 2, size, size);
                    }
                }
            }
        }

        // Pick the first lane present, in the order of the given keys.
        static string Find(List<KeyValuePair<int, string>> lanes, string keys)
        {
            // The outer loop over keys gives priority by key order rather than by lane order. Each
            // char is compared with the int key by its character code.
            foreach (char k in keys)
                foreach (KeyValuePair<int, string> p in lanes)
                    if (p.Key == k) return p.Value;
            return null;
        }

        // --- mouse -------------------------------------------------
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int nt = -1, ns = -1; string nseg = null;
            foreach (KeyValuePair<RectangleF, int> h in tileHits)
                if (h.Key.Contains(e.Location) && TileArea.Contains(e.Location)) nt = h.Value;
            foreach (KeyValuePair<RectangleF, int> h in styleHits)
                if (h.Key.Contains(e.Location)) ns = h.Value;
            foreach (KeyValuePair<RectangleF, string> h in segHits)
                if (h.Key.Contains(e.Location)) nseg = h.Value;
            // Repaints only when some hover target actually changed, not on every mouse move.
            if (nt != hoverTile || ns != hoverStyle || nseg != hoverSeg)
            { hoverTile = nt; hoverStyle = ns; hoverSeg = nseg; Invalidate(); }
            Cursor = (nt >= 0 || ns >= 0 || nseg != null) ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e)
        { base.OnMouseLeave(e); hoverTile = hoverStyle = -1; hoverSeg = null; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any button takes focus before the left-button check.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            // Styles are checked first, then tiles, then segments, and the first hit ends the
            // handler.
            foreach (KeyValuePair<RectangleF, int> h in styleHits)
                if (h.Key.Contains(e.Location))
                {
                    // Scroll and tile hover are reset because tile positions now index a different
                    // groove list.
                    Style = Engine.GrooveStyles[h.Value]; scroll = 0; hoverTile = -1; Invalidate();
                    return;
                }
            foreach (KeyValuePair<RectangleF, int> h in tileHits)
                if (h.Key.Contains(e.Location) && TileArea.Contains(e.Location))
                {
                    // The list is rebuilt because tileHits holds positions, not groove numbers.
                    // Selected is left for the event handler to update.
                    List<int> g = StyleGrooves();
                    if (h.Value < g.Count && GroovePicked != null) GroovePicked(g[h.Value]);
                    return;
                }
            foreach (KeyValuePair<RectangleF, string> h in segHits)
                if (h.Key.Contains(e.Location))
                {
                    // The digits after the two-letter prefix are the value: "fe8" sets FillEvery
                    // to 8 and "fl2" sets FillLength to 2.
                    int val = int.Parse(h.Value.Substring(2));
                    if (h.Value.StartsWith("fe")) { FillEvery = val; if (FillEveryChanged != null) FillEveryChanged(val); }
                    else { FillLength = val; if (FillLengthChanged != null) FillLengthChanged(val); }
                    Invalidate();
                    return;
                }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves 60 scaled pixels in the sign of Delta, whatever its size; the
            // upper bound is applied at the next paint.
            scroll -= Math.Sign(e.Delta) * (int)X(60);
            if (scroll < 0) scroll = 0;
            Invalidate();
        }

        // Jump to the style of the selected groove.
        public void ShowSelectedStyle()
        {
            // The style switches only when the groove has a non-empty style different from the
            // current one. A repaint happens in every case.
            string s = Engine.GrooveStyle(Selected);
            if (!string.IsNullOrEmpty(s) && s != Style) { Style = s; scroll = 0; }
            Invalidate();
        }
    }
}
