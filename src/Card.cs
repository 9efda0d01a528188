using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // One rounded card of the Metronome tab with its title; an empty title draws none.
    internal class Card : Control
    {
        public string Title = "";
        float s = 1f;
        Font fTitle = Theme.Pt("Segoe UI Semibold", 8.5f);

        public float S { get { return s; } set { s = value; fTitle = Theme.Pt("Segoe UI Semibold", 8.5f); Invalidate(); } }

        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Gfx.FillRR(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f * s, Theme.Card, Theme.Border);
            if (Title != "")
                TextRenderer.DrawText(g, Title.ToUpperInvariant(), fTitle, new Point((int)(18 * s), (int)(12 * s)),
                    Theme.Mint, Theme.Card, TextFormatFlags.NoPrefix);
        }
    }
}
