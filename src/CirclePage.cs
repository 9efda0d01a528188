using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // CIRCLE OF FIFTHS — twelve positions clockwise from C at the top: the major keys on the outer ring,
    // their relative minors on the inner ring. A click selects a key; the column on the right, from
    // InfoLeft, tells its signature, scale, chords and neighbours.
    class CirclePage : Control
    {
        float S;
        public int Selected;                  // position 0..11 on the circle
        public bool MinorFocus;               // the inner (minor) ring was picked
        public bool German;
        public event EventHandler SelectionChanged;

        Font fTitle, fKey, fMinor, fSig, fHead, fText, fBig;

        static readonly string[] SharpOrder = { "F", "C", "G", "D", "A", "E", "B" };
        static readonly string[] FlatOrder = { "B", "E", "A", "D", "G", "C", "F" };

        public CirclePage(float s)
        {
            S = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            MakeFonts();
        }

        void MakeFonts()
        {
            fTitle = Theme.Pt("Segoe UI Semibold", 8.5f);
            fKey = Theme.Pt("Segoe UI Semibold", 13f);
            fMinor = Theme.Pt("Segoe UI Semibold", 10f);
            fSig = Theme.Pt("Segoe UI", 7.5f);
            fHead = Theme.Pt("Segoe UI Semibold", 9f);
            fText = Theme.Pt("Segoe UI", 10f);
            fBig = Theme.Pt("Segoe UI Semibold", 18f);
        }
        public void Rescale(float s) { S = s; foreach (var f in new[] { fTitle, fKey, fMinor, fSig, fHead, fText, fBig }) f.Dispose(); MakeFonts(); Invalidate(); }
        float X(float v) { return v * S; }

        // Position i holds the major key 7·i (a fifth per step) and its relative minor a minor third below.
        public static int MajorPc(int pos) { return Music.Mod12(7 * pos); }
        public static int MinorPc(int pos) { return Music.Mod12(MajorPc(pos) + 9); }

        // Sharps for positions 0..6, flats (as a negative count) for 7..11.
        static int Signature(int pos) { return pos <= 6 ? pos : pos - 12; }

        float Side { get { return Math.Min(Height, Width * 0.56f); } }
        /// <summary>
        /// The x where the information column starts; MainForm places the two "Use" buttons from here.
        /// </summary>
        public int InfoLeft { get { return (int)(Side + X(12)); } }

        PointF Centre { get { return new PointF(Side / 2f, Height / 2f + X(12)); } }
        float ROut { get { return Math.Min(Side, Height - X(40)) / 2f - X(14); } }
        float RMid { get { return ROut * 0.66f; } }
        float RIn { get { return ROut * 0.36f; } }

        string Major(int pos) { return Music.NoteName(MajorPc(pos), pos > 6, German); }
        string Minor(int pos) { return Music.NoteName(MinorPc(pos), pos > 6, German); }

        void T(Graphics g, string s, Font f, float x, float y, Color c)
        {
            TextRenderer.DrawText(g, s, f, new Point((int)x, (int)y), c, Theme.Card, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
        void Centred(Graphics g, string s, Font f, PointF p, Color c, Color bg)
        {
            Size sz = TextRenderer.MeasureText(s, f, Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, s, f, new Point((int)(p.X - sz.Width / 2f), (int)(p.Y - sz.Height / 2f)), c, bg,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        static GraphicsPath Segment(PointF c, float r0, float r1, int pos)
        {
            float a = -90f + 30f * pos - 15f;
            var p = new GraphicsPath();
            p.AddArc(c.X - r1, c.Y - r1, 2 * r1, 2 * r1, a, 30f);
            p.AddArc(c.X - r0, c.Y - r0, 2 * r0, 2 * r0, a + 30f, -30f);
            p.CloseFigure();
            return p;
        }

        static PointF At(PointF c, float r, int pos)
        {
            double a = (-90 + 30 * pos) * Math.PI / 180;
            return new PointF(c.X + r * (float)Math.Cos(a), c.Y + r * (float)Math.Sin(a));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Gfx.FillRR(g, new RectangleF(0, 0, Side - 1, Height - 1), 10 * S, Theme.Card, Theme.Border);
            TextRenderer.DrawText(g, "CIRCLE OF FIFTHS", fTitle, new Point((int)X(18), (int)X(12)), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);

            PointF c = Centre;
            int next = (Selected + 1) % 12, prev = (Selected + 11) % 12;
            using (Pen edge = new Pen(Theme.Card, 2f * S))
                for (int i = 0; i < 12; i++)
                {
                    bool near = i == next || i == prev;
                    Color outer = i == Selected && !MinorFocus ? Theme.Mint : i == Selected ? Theme.MintDim : near ? Theme.InputHover : Theme.Input;
                    Color inner = i == Selected && MinorFocus ? Theme.Mint : i == Selected ? Theme.MintDim : near ? Theme.Blend(Theme.Input, Theme.InputHover, 0.6f) : Theme.Blend(Theme.Card, Theme.Input, 0.5f);
                    using (GraphicsPath po = Segment(c, RMid, ROut, i))
                    using (GraphicsPath pi = Segment(c, RIn, RMid, i))
                    using (SolidBrush bo = new SolidBrush(outer))
                    using (SolidBrush bi = new SolidBrush(inner))
                    {
                        g.FillPath(bo, po); g.DrawPath(edge, po);
                        g.FillPath(bi, pi); g.DrawPath(edge, pi);
                    }
                    bool selO = i == Selected && !MinorFocus, selI = i == Selected && MinorFocus;
                    float rk = RMid + (ROut - RMid) * 0.55f;
                    Centred(g, Major(i), fKey, At(c, rk, i), selO ? Theme.Bg : Theme.Text, outer);
                    int sig = Signature(i);
                    Centred(g, sig == 0 ? "–" : Math.Abs(sig) + (sig > 0 ? "♯" : "♭"), fSig, At(c, RMid + (ROut - RMid) * 0.2f, i),
                        selO ? Theme.Bg : Theme.Muted, outer);
                    Centred(g, Minor(i) + "m", fMinor, At(c, (RIn + RMid) / 2f, i), selI ? Theme.Bg : Theme.Text, inner);
                }
            Centred(g, "major", fSig, new PointF(c.X, c.Y - X(10)), Theme.Muted, Theme.Card);
            Centred(g, "minor", fSig, new PointF(c.X, c.Y + X(10)), Theme.Muted, Theme.Card);

            DrawInfo(g, new RectangleF(InfoLeft, 0, Width - InfoLeft - 1, Height - 1));
        }

        void DrawInfo(Graphics g, RectangleF r)
        {
            Gfx.FillRR(g, r, 10 * S, Theme.Card, Theme.Border);
            TextRenderer.DrawText(g, "KEY", fTitle, new Point((int)(r.X + X(18)), (int)X(12)), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
            int p = Selected;
            int sig = Signature(p);
            int key = MinorFocus ? MinorPc(p) : MajorPc(p), mode = MinorFocus ? 1 : 0;
            string major = Major(p) + " major", minor = Minor(p) + " minor";
            float x = r.X + X(18), y = X(40), w = r.Width - X(36);

            T(g, MinorFocus ? minor : major, fBig, x, y, Theme.MintBright);
            y += X(36);
            T(g, (MinorFocus ? "Relative major: " + major : "Relative minor: " + minor), fText, x, y, Theme.Text);
            y += X(30);

            var acc = new List<string>();
            for (int i = 0; i < Math.Abs(sig); i++)
            {
                string n = sig > 0 ? SharpOrder[i] + "♯" : FlatOrder[i] + "♭";
                acc.Add(German && n == "B♭" ? "B" : n);
            }
            Row(g, "Key signature", sig == 0 ? "no sharps or flats"
                : Math.Abs(sig) + (sig > 0 ? " sharp" : " flat") + (Math.Abs(sig) > 1 ? "s" : "") + ":  " + string.Join("  ", acc.ToArray()),
                x, ref y, w);
            string scale = Music.ScaleText(key, mode, German);
            Row(g, "Scale", scale.Substring(scale.IndexOf(':') + 1).Trim().Replace(" ", "  "), x, ref y, w);

            string err;
            foreach (bool seventh in new[] { false, true })
            {
                var steps = Music.Parse("1 2 3 4 5 6 7", key, mode, seventh, German, 1, out err);
                Row(g, seventh ? "Seventh chords" : "Chords", string.Join("   ", steps.Select(s => s.Degree + " " + s.Symbol).ToArray()), x, ref y, w);
            }
            int up = (p + 1) % 12, down = (p + 11) % 12;
            Row(g, "Neighbours", "a fifth up: " + (MinorFocus ? Minor(up) + " minor" : Major(up) + " major")
                + "   ·   a fourth up: " + (MinorFocus ? Minor(down) + " minor" : Major(down) + " major"), x, ref y, w);
        }

        // A muted heading and its text, wrapped to the column width.
        void Row(Graphics g, string head, string text, float x, ref float y, float w)
        {
            T(g, head.ToUpperInvariant(), fSig, x, y, Theme.Muted);
            y += X(16);
            var rect = new Rectangle((int)x, (int)y, (int)w, (int)X(200));
            Size sz = TextRenderer.MeasureText(g, text, fText, new Size(rect.Width, rect.Height), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, text, fText, rect, Theme.Text, Theme.Card, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            y += sz.Height + X(12);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            PointF c = Centre;
            float dx = e.X - c.X, dy = e.Y - c.Y, d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d < RIn || d > ROut) return;
            double a = Math.Atan2(dy, dx) * 180 / Math.PI + 90;
            Selected = ((int)Math.Round(a / 30) % 12 + 12) % 12;
            MinorFocus = d < RMid;
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
    }
}
