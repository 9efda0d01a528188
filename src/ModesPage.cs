/*
 * Draws a scale reference chart in which OnPaint lays out the header strip and a 4×3 grid and
 * hands each cell to DrawScale with the same root fret. DrawScale draws the name, feel and
 * formula, a fretboard of 6 or 4 strings, then asks Layout for the (row, fret, semitone) triples
 * that become dots. The public fields ShowNotes, German, Guitar, Key and HeaderH are only read at
 * paint time, so changes to them show on the next repaint. S and the fonts are scale-dependent,
 * and Rescale rebuilds both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // SCALES & MODES — 12 panels in a 4×3 grid. Each panel shows the scale name, its feel, the formula
    // (intervals or note names) and a 5-fret box on guitar (6 strings) or bass (4 strings).
    // The root is drawn as a rounded square, all other scale notes as circles.
    class ModesPage : Control
    {
        /// <summary>
        /// Display scale factor, which X and every pen width multiply by; Rescale replaces it.
        /// </summary>
        float S;
        public bool ShowNotes;
        public bool German, Guitar;
        public int Key = 4;
        public int HeaderH;

        Font fTitle, fFormula, fDot, fDotSmall, fSmall, fString, fHeader;

        class Scale
        {
            public string Name; public int[] Iv; public bool MajorFamily;
            public Scale(string n, bool maj, params int[] iv) { Name = n; MajorFamily = maj; Iv = iv; }
        }

        /// <summary>
        /// Scales and Feel are parallel arrays read by the same index in OnPaint, so they must keep
        /// the same length and order.
        /// </summary>
        static readonly Scale[] Scales =
        {
            new Scale("Major", true, 0, 2, 4, 5, 7, 9, 11),
            new Scale("Minor", false, 0, 2, 3, 5, 7, 8, 10),
            new Scale("Major Pentatonic", true, 0, 2, 4, 7, 9),
            new Scale("Minor Pentatonic", false, 0, 3, 5, 7, 10),
            new Scale("Blues", false, 0, 3, 5, 6, 7, 10),
            new Scale("Mixolydian", true, 0, 2, 4, 5, 7, 9, 10),
            new Scale("Dorian", false, 0, 2, 3, 5, 7, 9, 10),
            new Scale("Lydian", true, 0, 2, 4, 6, 7, 9, 11),
            new Scale("Phrygian", false, 0, 1, 3, 5, 7, 8, 10),
            new Scale("Locrian", false, 0, 1, 3, 5, 6, 8, 10),
            new Scale("Harmonic Minor", false, 0, 2, 3, 5, 7, 8, 11),
            new Scale("Melodic Minor", false, 0, 2, 3, 5, 7, 9, 11),
        };

        static readonly string[] Feel =
        {
            "happy, bright", "sad, dark", "open, country/soul", "THE funk & rock scale",
            "minor pent + blue note", "dominant, funk & blues", "minor funk, jazz", "dreamy, fusion",
            "Spanish, dark", "very dark, tense", "exotic minor, V7", "jazz minor, fusion"
        };

        public ModesPage(float s)
        {
            S = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            MakeFonts();
        }

        void MakeFonts()
        {
            fTitle = Theme.Pt("Segoe UI Semibold", 10.5f, FontStyle.Regular);
            fFormula = Theme.Pt("Segoe UI Semibold", 8.5f, FontStyle.Regular);
            fDot = Theme.Pt("Segoe UI Semibold", 7.5f, FontStyle.Regular);
            fDotSmall = Theme.Pt("Segoe UI Semibold", 6.5f, FontStyle.Regular);
            fSmall = Theme.Pt("Segoe UI", 8f, FontStyle.Regular);
            fString = Theme.Pt("Segoe UI Semibold", 8f, FontStyle.Regular);
            fHeader = Theme.Pt("Segoe UI Semibold", 8.5f, FontStyle.Regular);
        }

        /// <summary>
        /// The old fonts are disposed before MakeFonts builds new ones at the new size, and
        /// Invalidate repaints with them.
        /// </summary>
        public void Rescale(float s) { S = s; foreach (var f in new[] { fTitle, fFormula, fDot, fDotSmall, fSmall, fString, fHeader }) f.Dispose(); MakeFonts(); Invalidate(); }
        float X(float v) { return v * S; }

        // Interval-function labels (degrees of the major scale).
        static string IntervalName(int semis, Scale sc)
        {
            // Normalises any integer into 0..11, so negative offsets and offsets of an octave or
            // more get the same label as their pitch class, e.g. -1 → 11 → "7" and 15 → 3 → "♭3".
            switch (((semis % 12) + 12) % 12)
            {
                case 0:  return "1";
                case 1:  return "♭2";
                case 2:  return "2";
                case 3:  return "♭3";
                case 4:  return "3";
                case 5:  return "4";
                // The tritone is labelled ♯4 only for the scale named exactly "Lydian" and ♭5 for
                // all others.
                case 6:  return sc.Name == "Lydian" ? "♯4" : "♭5";
                case 7:  return "5";
                case 8:  return "♭6";
                case 9:  return "6";
                case 10: return "♭7";
                default: return "7";
            }
        }

        // GUITAR: semitone offsets of E A D G B e relative to the low E, rows 0..5 (row 0 = low E at the bottom).
        static readonly int[] GuitarTune = { 0, 5, 10, 15, 19, 24 };

        // All (row, fret, semi) positions for scale sc using fret span f0-1..f0+3.
        List<int[]> Layout(Scale sc, int f0)
        {
            var res = new List<int[]>();
            if (Guitar)
            {
                // Only pitch classes matter on guitar, so every fret in the box whose note belongs
                // to the scale gets a dot, across all six strings.
                var inScale = new bool[12]; foreach (int v in sc.Iv) inScale[v % 12] = true;
                for (int r = 0; r < 6; r++)
                    for (int fn = f0 - 1; fn <= f0 + 3; fn++)
                    {
                        // Gives the semitone distance from the root at fret f0 on the low string,
                        // e.g. with f0 = 5, row 1 fret 5 gives 5 (a fourth) and row 0 fret 4 gives
                        // -1, which the modulo maps to 11.
                        int semi = fn + GuitarTune[r] - f0;
                        if (inScale[((semi % 12) + 12) % 12]) res.Add(new int[] { r, fn, semi });
                    }
            }
            else
            {
                // BASS: strings tuned in fourths; each interval (plus the octave root) goes on the lowest
                // string where it fits inside the box.
                var outs = new List<int>(sc.Iv); outs.Add(12);
                // Each interval, plus the octave, gets exactly one position on bass: k = 0 covers
                // intervals 0..3, k = 1 covers 4..8 and k = 2 covers 9..13, so none of 0..12 is
                // dropped and k = 3 is never reached.
                foreach (int iv in outs)
                    for (int k = 0; k < 4; k++)
                    {
                        // Moving up k strings lowers the fret by 5k, e.g. f0 = 5 and iv = 10 gives
                        // frets 15, 10, then 5 on k = 2, which is inside 4..8.
                        int semi = f0 + iv - 5 * k;
                        if (semi >= f0 - 1 && semi <= f0 + 3) { res.Add(new int[] { k, semi, iv }); break; }
                    }
            }
            return res;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The header card stops 8 scaled pixels short of HeaderH, which leaves the gap above
            // the grid.
            Gfx.FillRR(g, new RectangleF(0, 0, Width - 1, HeaderH - X(8)), 10f * S, Theme.Card, Theme.Border);
            TextRenderer.DrawText(g, "SCALES & MODES", fHeader, new Point((int)X(18), (int)X(14)),
                Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Guitar
                    ? "Root (square) on the low E  ·  high e on top  ·  all scale notes in a 5-fret box"
                    : "Root (square) on the E string  ·  G on top, E at the bottom",
                fSmall, new Point((int)X(680), (int)X(15)), Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);

            int cols = 4, rows = 3;
            float gridTop = HeaderH, gap = X(10);
            // Cell width and height share out what the gaps leave, so the 12 cells always fill the
            // control and shrink with it.
            float colW = (Width - gap * (cols - 1)) / cols, rowH = (Height - gridTop - gap * (rows - 1)) / rows;
            // Turns Key into the fret of the root on the low string, counted from 4. A result
            // below 2 is moved up an octave so the box's first fret, f0 - 1, is at least 1. For
            // example, Key 4 → 0 → 12 gives frets 11..15, and Key 7 → 3 gives frets 2..6.
            int key = ((Key - 4) % 12 + 12) % 12; if (key < 2) key += 12;
            for (int i = 0; i < Scales.Length; i++)
                DrawScale(g, new RectangleF((i % cols) * (colW + gap), gridTop + (i / cols) * (rowH + gap), colW - 1, rowH - 1),
                    Scales[i], Feel[i], key);
        }

        void DrawScale(Graphics g, RectangleF r, Scale sc, string feel, int f0)
        {
            Gfx.FillRR(g, r, 10f * S, Theme.Card, Theme.Border);
            float tx = r.X + X(14);
            // Scales in the major family pass 0 and all others pass 1, so the same key can be
            // spelled differently for major and minor panels.
            bool flats = Music.KeyUsesFlats(Key, sc.MajorFamily ? 0 : 1);

            TextRenderer.DrawText(g, sc.Name, fTitle, new Point((int)tx, (int)(r.Y + X(8))), Theme.Text, Theme.Card, TextFormatFlags.NoPrefix);
            Size ts = TextRenderer.MeasureText(sc.Name, fTitle);
            TextRenderer.DrawText(g, feel, fSmall, new Point((int)(tx + ts.Width + X(4)), (int)(r.Y + X(11))), Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);
            var formula = new List<string>();
            foreach (int iv in sc.Iv)
                formula.Add(ShowNotes ? Music.NoteName(Key + iv, flats, German) : IntervalName(iv, sc));
            TextRenderer.DrawText(g, string.Join("  ", formula.ToArray()), fFormula, new Point((int)tx, (int)(r.Y + X(30))),
                Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);

            float xLeft = r.X + X(30), xRight = r.Right - X(14);
            float yTop = r.Y + X(60), yBot = r.Bottom - X(34);
            int strings = Guitar ? 6 : 4;
            // There are always at least 4 strings, so the divisor is never zero.
            float rowSp = (yBot - yTop) / (strings - 1);
            int firstFret = f0 - 1;
            int frets = 5;
            float fretW = (xRight - xLeft) / frets;
            string[] slbl = { "E", "A", "D", "G", "B", "e" };

            using (Pen fretPen = new Pen(Theme.Border, 1.4f * S))
            using (Pen strPen = new Pen(Theme.Muted, 1.1f * S))
            {
                for (int k = 0; k <= frets; k++)
                    g.DrawLine(fretPen, xLeft + k * fretW, yTop - X(6), xLeft + k * fretW, yBot + X(6));
                for (int i = 0; i < strings; i++)
                {
                    // Rows count upward from yBot, so row 0 (E) sits at the bottom. Bass uses only
                    // the first four labels.
                    float y = yBot - i * rowSp;
                    g.DrawLine(strPen, xLeft, y, xRight, y);
                    Size ls = TextRenderer.MeasureText(slbl[i], fString);
                    TextRenderer.DrawText(g, slbl[i], fString, new Point((int)(xLeft - X(10) - ls.Width / 2), (int)(y - ls.Height / 2)),
                        Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);
                }
            }

            for (int i = 0; i < frets; i++)           // fret numbers centred below each fret, inlay frets highlighted
            {
                int fo = firstFret + i; string fl = fo.ToString();
                bool marker = fo == 3 || fo == 5 || fo == 7 || fo == 9 || fo == 12 || fo == 15 || fo == 17 || fo == 19;
                Size ls = TextRenderer.MeasureText(fl, fSmall);
                TextRenderer.DrawText(g, fl, fSmall, new Point((int)(xLeft + i * fretW + fretW / 2f - ls.Width / 2), (int)(yBot + X(17))),
                    marker ? Theme.Text : Theme.Muted, Theme.Card, TextFormatFlags.NoPrefix);
            }

            // Scale dots.
            float rad = Math.Min(rowSp * (Guitar ? 0.46f : 0.36f), fretW * 0.3f);
            foreach (int[] a in Layout(sc, f0))
            {
                int row = a[0], fn = a[1], semi = a[2];
                // Dots sit in the middle of a fret column rather than on a fret line, so fret
                // firstFret lands in the first column.
                float cx = xLeft + (fn - firstFret) * fretW + fretW / 2f, cy = yBot - row * rowSp;
                // Catches the root in every octave (semi 0, 12 or 24 on guitar, iv 12 on bass), so
                // each one is drawn as a rounded square.
                bool root = ((semi % 12) + 12) % 12 == 0;
                RectangleF rr = new RectangleF(cx - rad, cy - rad, rad * 2f, rad * 2f);
                if (root)
                    Gfx.FillRR(g, rr, rad * 0.35f, Theme.Mint, Theme.MintBright);
                else
                {
                    using (SolidBrush b = new SolidBrush(Theme.MintDim)) g.FillEllipse(b, rr);
                    using (Pen ring = new Pen(Theme.Mint, 1.3f * S)) g.DrawEllipse(ring, rr);
                }
                string nm = ShowNotes ? Music.NoteName(Key + semi, flats, German) : IntervalName(semi, sc);
                // Labels of two or more characters, such as "♭3" or note names with accidentals,
                // use the smaller font to fit inside the dot.
                Font lf = nm.Length > 1 ? fDotSmall : fDot;
                // The text background matches the dot fill so the label blends into the square or
                // circle.
                TextRenderer.DrawText(g, nm, lf, Rectangle.Round(rr), root ? Theme.Bg : Theme.Text, root ? Theme.Mint : Theme.MintDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
