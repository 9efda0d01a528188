/*
 * Paints a fixed music-theory reference sheet as a custom WinForms control: note and rest values,
 * dots, ties and triplets, a bass-clef staff, time signature and accidentals, and every one-beat
 * sixteenth pattern. OnPaint splits the width into two columns and hands each Draw method its own
 * rectangle. Each Draw method opens with Panel, then places text through T and music glyphs
 * through Sym. Every position and size passes through X, so the scale S drives the whole layout.
 * The six UI fonts are built by MakeFonts and rebuilt by Rescale, while glyph fonts are made per
 * call from the Segoe UI Symbol family.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom {
  class TheoryPage : Control {
    float S;
    Font fTitle, fHead, fText, fSmall, fBig, fCount;
    /// <summary>
    /// The codepoints used here lie above U+FFFF in the Musical Symbols block, so each returned
    /// string is a surrogate pair of two chars rather than one.
    /// </summary>
    static string G(int cp) { return char.ConvertFromUtf32(cp); }
    static readonly string WholeN = G(0x1D15D), HalfN = G(0x1D15E), QuarterN = G(0x1D15F),
      EighthN = G(0x1D160), SixteenthN = G(0x1D161);
    static readonly string WholeR = G(0x1D13B), HalfR = G(0x1D13C), QuarterR = G(0x1D13D),
      EighthR = G(0x1D13E), SixteenthR = G(0x1D13F);
    static readonly string BassClef = G(0x1D122);
    readonly FontFamily music;

    public TheoryPage(float s) {
      S = s;
      // Layout depends on Width and Height, so ResizeRedraw repaints on every resize; the
      // double-buffer and WM_PAINT-only flags keep those repaints from flickering.
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      MakeFonts();
      music = new FontFamily("Segoe UI Symbol");
    }
    void MakeFonts() {
      fTitle = Theme.Pt("Segoe UI Semibold", 8.5f);
      fHead = Theme.Pt("Segoe UI Semibold", 9f);
      fText = Theme.Pt("Segoe UI", 10f);
      fSmall = Theme.Pt("Segoe UI", 8.5f);
      fBig = Theme.Pt("Segoe UI Semibold", 11f);
      fCount = Theme.Pt("Segoe UI Semibold", 9.5f);
    }
    /// <summary>
    /// The old fonts are disposed before new ones are made, so the six font fields never leak
    /// handles across rescales; the music family is untouched because Sym sizes its fonts from X at
    /// draw time.
    /// </summary>
    public void Rescale(float s) { S = s; foreach (var f in new[] { fTitle, fHead, fText, fSmall, fBig, fCount }) f.Dispose(); MakeFonts(); Invalidate(); }
    /// <summary>
    /// Converts design units to pixels; with S = 1.5, X(12) gives 18.
    /// </summary>
    float X(float v) { return v * S; }

    void Panel(Graphics g, RectangleF r, string title) {
      Gfx.FillRR(g, r, 10 * S, Theme.Card, Theme.Border);
      TextRenderer.DrawText(g, title.ToUpperInvariant(), fTitle,
        new Point((int)(r.X + X(18)), (int)(r.Y + X(12))), Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
    }
    void T(Graphics g, string s, Font f, float x, float y, Color c) {
      // The card colour is passed as background, so text is meant to sit on a card; NoPadding
      // keeps the left edge exactly at x.
      TextRenderer.DrawText(g, s, f, new Point((int)x, (int)y), c, Theme.Card, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
    // Segoe UI Symbol glyph, centered horizontally on cx and placed relative to baseY
    void Sym(Graphics g, string s, float size, float cx, float baseY, Color c) {
      // A pixel-unit font is created and disposed on each call, so the glyph size follows X()
      // directly and does not depend on screen DPI.
      using (var f = new Font(music, size, FontStyle.Regular, GraphicsUnit.Pixel))
      using (var b = new SolidBrush(c)) {
        var sz = g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic);
        // Typographic measuring leaves out GDI+ padding, which makes the half-width centering
        // exact; the glyph's top is placed 0.62 of its measured height above baseY.
        g.DrawString(s, f, b, cx - sz.Width / 2, baseY - sz.Height * 0.62f, StringFormat.GenericTypographic);
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.Clear(Theme.Bg);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
      float W = Width;
      float gap = X(12);
      // Left column takes 49% of the width left after the gap; for W = 1000 and S = 1 that gives
      // colA ≈ 484, so the right column starts at ≈ 496 and is ≈ 504 wide.
      float colA = (W - gap) * 0.49f;
      float colB = colA + gap;
      float colBW = W - colB;

      // Fixed panel heights in design units, with 12 units between stacked panels; the lower panel
      // in each column takes the rest of the control's height.
      DrawNotesRests(g, new RectangleF(0, 0, colA, X(338)));
      DrawDotsTies(g, new RectangleF(0, X(350), colA, Height - X(350) - 1));
      DrawBassClef(g, new RectangleF(colB, 0, colBW - 1, X(250)));
      DrawMeter(g, new RectangleF(colB, X(262), colBW - 1, X(118)));
      DrawSixteenths(g, new RectangleF(colB, X(392), colBW - 1, Height - X(392) - 1));
    }

    void DrawNotesRests(Graphics g, RectangleF r) {
      Panel(g, r, "Notes & rests (in 4/4)");
      float x0 = r.X + X(18);
      float headY = r.Y + X(40);
      float cSym = x0;            // symbol x
      float cGlyph = x0 + X(118);  // note glyph x
      float cRest = x0 + X(182);   // rest glyph x
      float cBeats = x0 + X(240);  // duration number
      float cCount = x0 + X(318);  // how to count
      T(g, "Value", fHead, cSym, headY, Theme.Muted);
      T(g, "Note", fHead, cGlyph - X(16), headY, Theme.Muted);
      T(g, "Rest", fHead, cRest - X(14), headY, Theme.Muted);
      T(g, "Beats", fHead, cBeats, headY, Theme.Muted);
      T(g, "Counting  ( – = hold )", fHead, cCount, headY, Theme.Muted);

      string[] names = { "Whole", "Half", "Quarter", "Eighth", "Sixteenth" };
      string[] glyphs = { WholeN, HalfN, QuarterN, EighthN, SixteenthN };
      string[] rests = { WholeR, HalfR, QuarterR, EighthR, SixteenthR };
      string[] nums = { "4", "2", "1", "½", "¼" };
      string[] counts = { "1  –  –  –", "1  –   3  –", "1   2   3   4", "1 +  2 +  3 +  4 +", "1e+a 2e+a 3e+a 4e+a" };
      string[] per = { "1 per bar", "2 per bar", "4 per bar", "8 per bar", "16 per bar" };
      float rowH = X(55);
      // Five rows, 55 units apart; even rows get a tinted band so the rows alternate.
      for (int i = 0; i < 5; i++) {
        float ry = headY + X(24) + i * rowH;
        if (i % 2 == 0) Gfx.FillRR(g, new RectangleF(r.X + X(8), ry - X(4), r.Width - X(16), rowH - X(4)),
          6 * S, Theme.Blend(Theme.Card, Theme.Input, 0.6f), null);
        // Vertical centre of the row, lifted 6 units; the name, glyph and count are offset from
        // it.
        float cy = ry + rowH / 2 - X(6);
        T(g, names[i], fBig, cSym, cy - X(10), Theme.Text);
        T(g, per[i], fSmall, cSym, cy + X(10), Theme.Muted);
        Sym(g, glyphs[i], X(42), cGlyph, cy + X(10), Theme.Text);
        Sym(g, rests[i], X(38), cRest, cy + X(8), Theme.MintBright);
        T(g, nums[i], fBig, cBeats + X(8), cy - X(4), Theme.MintBright);
        T(g, counts[i], fCount, cCount, cy - X(4), Theme.Text);
      }
    }

    void DrawDotsTies(Graphics g, RectangleF r) {
      Panel(g, r, "Dots, ties & triplets");
      float x0 = r.X + X(18);
      float y = r.Y + X(42);
      float cSym = x0 + X(20), cTxt = x0 + X(64);

      // Draws one text row at index i, 46 units below the previous one; a null symbol skips the
      // glyph.
      Action<string, string, string, int> item = (sym, title, text, i) => {
        float ry = y + i * X(46);
        if (sym != null) Sym(g, sym, X(30), cSym, ry + X(20), Theme.Text);
        T(g, title, fBig, cTxt, ry, Theme.Text);
        T(g, text, fSmall, cTxt, ry + X(20), Theme.Muted);
      };
      item(HalfN, "Dotted half = 3 beats", "A dot adds half of the value:  2 + 1 = 3", 0);
      // Each dot uses its row's y plus 14 units so it lands just right of the glyph drawn by item.
      DotAfter(g, cSym, y + X(14));
      item(QuarterN, "Dotted quarter = 1½ beats", "1 + ½ = 1½   → count  \"1 + 2\"  (held through the 2)", 1);
      DotAfter(g, cSym, y + X(46) + X(14));
      item(EighthN, "Dotted eighth = ¾ beat", "½ + ¼ = ¾   → usually followed by a 16th: \"1 e + [a]\"", 2);
      DotAfter(g, cSym, y + X(92) + X(14));
      // tie
      {
        // The tie is row 3 (3 × 46 = 138); two heads are offset left and right of the symbol
        // column, and the arc spans them.
        float ry = y + X(138);
        Sym(g, QuarterN, X(26), cSym - X(10), ry + X(20), Theme.Text);
        Sym(g, EighthN, X(26), cSym + X(12), ry + X(20), Theme.Text);
        // With y pointing down, angles from 20° sweeping 140° trace the lower part of the ellipse,
        // giving an upward-curving arc under the two notes.
        using (var pen = new Pen(Theme.MintBright, 1.6f * S))
          g.DrawArc(pen, cSym - X(14), ry + X(22), X(26), X(10), 20, 140);
        T(g, "Tie = one long note", fBig, cTxt, ry, Theme.Text);
        T(g, "Tied notes are played once and held:  1 + ½ = 1½ beats", fSmall, cTxt, ry + X(20), Theme.Muted);
      }
      // triplet
      {
        // Row 4 (4 × 46 = 184) shows a single eighth glyph with a small "3" above it.
        float ry = y + X(184);
        T(g, "3", fHead, cSym - X(4), ry - X(4), Theme.MintBright);
        Sym(g, EighthN, X(22), cSym, ry + X(24), Theme.Text);
        T(g, "Triplet = 3 notes in the time of 2", fBig, cTxt, ry, Theme.Text);
        T(g, "Eighth triplets: 3 per beat → count \"1 trip let\".  Quarter triplets: 3 in 2 beats", fSmall, cTxt, ry + X(20), Theme.Muted);
      }
      // rest info
      float infoY = y + X(230) + X(4);
      Gfx.FillRR(g, new RectangleF(r.X + X(10), infoY - X(6), r.Width - X(20), X(52)), 6 * S, Theme.MintDim, null);
      TextRenderer.DrawText(g, "Rest tip:  the WHOLE rest hangs below the line (heavy, like a hole),",
        fSmall, new Point((int)x0, (int)infoY), Theme.MintBright, Theme.MintDim, TextFormatFlags.NoPrefix);
      TextRenderer.DrawText(g, "the HALF rest sits on the line (like a hat).  A dot works on rests too!",
        fSmall, new Point((int)x0, (int)(infoY + X(20))), Theme.MintBright, Theme.MintDim, TextFormatFlags.NoPrefix);
    }
    void DotAfter(Graphics g, float cx, float cy) {
      // Dot of 5 units diameter, 11 units right and 4 units below the given point.
      using (var b = new SolidBrush(Theme.MintBright)) g.FillEllipse(b, cx + X(11), cy + X(4), X(5), X(5));
    }

    void DrawBassClef(Graphics g, RectangleF r) {
      Panel(g, r, "Bass clef – reading notes");
      // Five staff lines, one staff space (13 units) apart, starting 62 units below the panel top.
      float sp = X(13);   // staff space
      float topY = r.Y + X(62);
      float x1 = r.X + X(20), x2 = r.Right - X(20);
      using (var pen = new Pen(Theme.Muted, 1.2f * S)) {
        for (int i = 0; i < 5; i++) g.DrawLine(pen, x1, topY + i * sp, x2, topY + i * sp);
      }
      Sym(g, BassClef, X(50), x1 + X(22), topY + sp * 2.2f, Theme.Text);

      // notes E2..A3 — positions relative to the staff
      float bot = topY + 4 * sp;   // bottom line (G2)
      string[] names = { "E", "F", "G", "A", "B", "C", "D", "E", "F", "G", "A" };
      bool[] mint = { true, false, false, true, false, false, true, false, false, true, false }; // open-string notes
      float startX = x1 + X(70);
      // The width after the clef is split into 11 equal slots, and each head is centred in its
      // slot.
      float gapn = (x2 - startX - X(10)) / names.Length;
      for (int i = 0; i < names.Length; i++) {
        // Each index is one staff step (half a space); i = 2 (G) sits on the bottom line. For i =
        // 0 (E), step = −2, so y = bot + sp, one full space below the staff; for i = 10 (A), step
        // = 8, so y = bot − 4·sp, the top line.
        int step = i - 2;   // offset from the bottom line
        float y = bot - step * sp / 2f;
        float nx = startX + gapn * i + gapn / 2f;
        // Only step −2 (the first E) reaches this, so a single ledger line is drawn at bot + sp.
        if (step <= -2) {  // ledger line below the staff
          using (var pen = new Pen(Theme.Muted, 1.2f * S)) g.DrawLine(pen, nx - X(11), bot + sp, nx + X(11), bot + sp);
        }
        var col = mint[i] ? Theme.MintBright : Theme.Text;
        using (var b = new SolidBrush(col)) {
          var st = g.Save();
          // Save and Restore keep the translate and −20° rotate from leaking into the labels and
          // later panels.
          g.TranslateTransform(nx, y); g.RotateTransform(-20);   // oval note head
          g.FillEllipse(b, -X(7), -X(5), X(14), X(10));
          g.Restore(st);
        }
        var sz = TextRenderer.MeasureText(names[i], fBig);
        // Labels sit 1.8 spaces below the bottom line, clear of the ledger line at 1 space.
        TextRenderer.DrawText(g, names[i], fBig, new Point((int)(nx - sz.Width / 2), (int)(bot + sp * 1.8f)),
          col, Theme.Card, TextFormatFlags.NoPrefix);
      }
      float infoY = bot + sp * 3.4f;
      T(g, "Lines (bottom → top):  G  B  D  F  A   –  \"Good Boys Do Fine Always\"", fSmall, x1, infoY, Theme.Text);
      T(g, "Spaces:  A  C  E  G   –  \"All Cows Eat Grass\"", fSmall, x1, infoY + X(19), Theme.Text);
      T(g, "Mint = open strings of the bass:  E  A  D  G   (bass sounds one octave lower than written)",
        fSmall, x1, infoY + X(38), Theme.MintBright);
    }

    void DrawMeter(Graphics g, RectangleF r) {
      Panel(g, r, "Time signature & accidentals");
      float x0 = r.X + X(18);
      float y0 = r.Y + X(38);
      // A larger temporary font for the stacked 4 over 4, disposed once both digits are drawn.
      using (var f = Theme.Pt("Segoe UI Semibold", 15)) {
        T(g, "4", f, x0 + X(4), y0 - X(4), Theme.MintBright);
        T(g, "4", f, x0 + X(4), y0 + X(22), Theme.MintBright);
      }
      T(g, "Top = beats per bar", fText, x0 + X(34), y0 + X(2), Theme.Text);
      T(g, "Bottom = note value of 1 beat (4 = quarter)", fSmall, x0 + X(34), y0 + X(26), Theme.Muted);
      // The accidentals column starts at 66% of the panel width, to the right of the meter text.
      float cx = r.X + r.Width * 0.66f;
      T(g, "♯  sharp = ½ step up", fText, cx, y0 - X(2), Theme.Text);
      T(g, "♭  flat = ½ step down", fText, cx, y0 + X(20), Theme.Text);
      T(g, "♮  natural = cancels ♯/♭", fText, cx, y0 + X(42), Theme.Text);
      T(g, "6/8 = 6 eighths per bar, felt in 2 groups of 3",
        fSmall, x0 + X(34), y0 + X(48), Theme.Muted);
    }

    // all 16 one-beat sixteenth patterns, bits 3..0 = 1,e,+,a
    static readonly int[] Patterns = { 15, 8, 12, 10, 9, 14, 13, 11, 6, 5, 7, 3, 4, 2, 1, 0 };
    /// <summary>
    /// Each Patterns entry is a 4-bit mask tested with 8 &gt;&gt; s, so s = 0..3 maps to 1, e, +,
    /// a; for example 10 (binary 1010) lights 1 and +. The array holds each value 0–15 exactly
    /// once, and entry i goes to column i % 4, row i / 4 of a 4×4 grid.
    /// </summary>
    void DrawSixteenths(Graphics g, RectangleF r) {
      Panel(g, r, "All 16th rhythms in one beat (funk!)");
      float x0 = r.X + X(16), y0 = r.Y + X(40);
      int cols = 4, rows = 4;
      float bw = (r.Width - X(32)) / cols, bh = (r.Height - X(52)) / rows;
      string[] sub = { "1", "e", "+", "a" };
      for (int i = 0; i < Patterns.Length; i++) {
        int p = Patterns[i];
        float bx = x0 + (i % cols) * bw, by = y0 + (i / cols) * bh;
        var cell = new RectangleF(bx + X(3), by + X(2), bw - X(6), bh - X(6));
        Gfx.FillRR(g, cell, 6 * S, Theme.Blend(Theme.Card, Theme.Input, 0.6f), null);
        float cw = (cell.Width - X(20)) / 4f;
        for (int s = 0; s < 4; s++) {
          bool hit = (p & (8 >> s)) != 0;
          var tile = new RectangleF(cell.X + X(10) + s * cw + X(2), cell.Y + X(8), cw - X(4), bh * 0.32f);
          // Hit tiles are filled mint with no border; rests use the input colour with a border.
          Gfx.FillRR(g, tile, 3 * S, hit ? Theme.Mint : Theme.Input, hit ? (Color?)null : Theme.Border);
          var sz = TextRenderer.MeasureText(sub[s], fCount);
          // The syllable is centred under its tile, and its background matches the cell tint.
          TextRenderer.DrawText(g, sub[s], fCount,
            new Point((int)(tile.X + tile.Width / 2 - sz.Width / 2), (int)(tile.Bottom + X(3))),
            hit ? Theme.MintBright : Theme.Muted, Theme.Blend(Theme.Card, Theme.Input, 0.6f), TextFormatFlags.NoPrefix);
        }
      }
    }
  }
}
