using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // Horizontal slider drawn in the theme colours; ValueChanged is raised only on a real change.
    internal class Slider : Control
    {
        int min = 0, max = 100, val = 0;
        public event EventHandler ValueChanged;

        public Slider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
        }

        public int Minimum { get { return min; } set { min = value; if (max < min) max = min; Value = val; } }
        public int Maximum { get { return max; } set { max = value; if (min > max) min = max; Value = val; } }
        public int Value
        {
            get { return val; }
            set
            {
                int v = Math.Max(min, Math.Min(max, value));
                if (v == val) return;
                val = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        float Pad { get { return Height / 2f; } }

        void SetFromX(int x)
        {
            float w = Math.Max(1f, Width - 2 * Pad);
            Value = min + (int)Math.Round((x - Pad) / w * (max - min));
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Capture = true; SetFromX(e.X); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) SetFromX(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Value += Math.Sign(e.Delta); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float h = Math.Max(2f, Height / 6f), y = Height / 2f;
            float x0 = Pad, x1 = Width - Pad;
            float x = max > min ? x0 + (x1 - x0) * (val - min) / (max - min) : x0;
            Gfx.FillRR(g, new RectangleF(x0, y - h / 2, x1 - x0, h), h / 2, Theme.Input);
            Gfx.FillRR(g, new RectangleF(x0, y - h / 2, x - x0, h), h / 2, Theme.Mint);
            float r = Height * 0.3f;
            using (SolidBrush b = new SolidBrush(Theme.MintBright)) g.FillEllipse(b, x - r, y - r, 2 * r, 2 * r);
        }
    }
}
