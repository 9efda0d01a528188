/*
 * Draws a scrollable list of strings and lets the user click a row or drag a movable row to a new
 * place. Mouse down records the pressed row and captures the mouse. Mouse move tracks hover, or
 * turns into a drag once a movable row is pulled more than 4 pixels vertically; the drag then
 * scrolls and places an insertion line. Mouse up either moves the item and raises Reordered, or
 * raises Picked when released on the pressed row. The top field is the scroll offset shared by
 * painting, hit testing and dropping.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO.Compression;
using System.Collections.Generic;

namespace GrooveMetronom
{
    // 行を自前で描き、ドラッグで並べ替えできるリスト
    //  押して離すと Picked、動かせる品をドラッグして離すと Reordered を返す
    internal class ExList : Control
    {
        public event Action<string> Picked;
        public event Action<List<string>> Reordered;        // 並べ替えた後、動かせる品だけの順を返す

        /// <summary>
        /// Edited in place when a drag ends, so callers see the new order here as well as through
        /// Reordered.
        /// </summary>
        public List<string> Items = new List<string>();
        public Func<string, bool> IsMovable = s => true;
        public Func<string, string> Display = s => s;
        public Func<string, bool> IsSeparator = s => false;
        public int RowH = 20;
        public int MaxRows = 18;

        private int hover = -1;
        private int pressIdx = -1;
        /// <summary>
        /// An insertion index: the line sits before Items[dropAt], and Items.Count means after the
        /// last row.
        /// </summary>
        private int dropAt = -1;                            // 差し込み線の場所
        private int top;                                    // 画面にある行の先頭
        private Point pressPt;
        private bool dragging;

        public ExList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Input;
        }

        public int VisibleRows { get { return Math.Min(Items.Count, MaxRows); } }
        private int MaxTop { get { return Math.Max(0, Items.Count - VisibleRows); } }

        /// <summary>
        /// Scrolls only as far as needed to show idx, with no repaint. With 18 visible rows, top 0
        /// and idx 20, top becomes 3 so that row 20 is the last one shown.
        /// </summary>
        public void ScrollTo(int idx)
        {
            if (idx < top) top = idx;
            else if (idx >= top + VisibleRows) top = idx - VisibleRows + 1;
            top = Math.Max(0, Math.Min(MaxTop, top));
        }

        private int IndexAt(int y)
        {
            // Floor keeps negative y negative: with y -5, top 0 and RowH 20, this gives -1 and so
            // no row.
            int i = top + (int)Math.Floor(y / (double)RowH);
            return (i < 0 || i >= Items.Count) ? -1 : i;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Input);
            for (int r = 0; r < VisibleRows; r++)
            {
                int idx = top + r;
                if (idx >= Items.Count) break;
                Rectangle row = new Rectangle(0, r * RowH, Width, RowH);
                string item = Items[idx];
                if (IsSeparator(item))
                {
                    using (Pen pen = new Pen(Theme.Muted, 1f) { DashStyle = DashStyle.Dash })
                        g.DrawLine(pen, row.X + 6, row.Y + row.Height / 2, row.Right - 6, row.Y + row.Height / 2);
                    continue;
                }
                // The pressed row is highlighted only while dragging, and hover only when not
                // dragging.
                bool pressed = dragging && idx == pressIdx, over = !dragging && idx == hover;
                Color bg = (pressed || over) ? Theme.MintDim : Theme.Input;
                using (SolidBrush br = new SolidBrush(bg)) g.FillRectangle(br, row);
                // The 22 trimmed pixels leave room for the grip dots and the scroll bar on the
                // right.
                Rectangle tr = row; tr.X += 4; tr.Width -= 22;
                string txt = Display(item);
                // Text starting with "+" is always drawn bright, even when the row is not hovered.
                bool strong = over || pressed || txt.StartsWith("+");
                TextRenderer.DrawText(g, txt, Font, tr, strong ? Theme.MintBright : Theme.Text, bg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if ((over || pressed) && IsMovable(item))
                    using (SolidBrush gr = new SolidBrush(Theme.Muted))
                        for (int d = 0; d < 3; d++) for (int c = 0; c < 2; c++)
                            g.FillRectangle(gr, row.Right - 14 + c * 4, row.Y + row.Height / 2 - 5 + d * 4, 2, 2);
            }
            if (dragging && dropAt >= 0)
            {
                // The line is skipped when dropAt is scrolled out of view; the clamp keeps the 2
                // pixel pen inside the border at either edge.
                int ypos = (dropAt - top) * RowH;
                if (ypos >= 0 && ypos <= VisibleRows * RowH)
                    using (Pen pen = new Pen(Theme.MintBright, 2f))
                        g.DrawLine(pen, 2, Math.Max(1, Math.Min(Height - 1, ypos)), Width - 2, Math.Max(1, Math.Min(Height - 1, ypos)));
            }
            if (Items.Count > VisibleRows)
            {
                // With 36 items, 18 visible rows, Height 360 and top 9, the thumb is 180 high and
                // starts at 90.
                float bh = Height * (float)VisibleRows / Items.Count, by = Height * (float)top / Items.Count;
                using (SolidBrush sb = new SolidBrush(Theme.Border)) g.FillRectangle(sb, Width - 4, by, 3, bh);
            }
            using (Pen pen = new Pen(Theme.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        // 差し込み線は動かせる品の範囲に収める。動かせる品が無ければ -1
        private int ClampDrop(int pos)
        {
            int first = -1, last = -1;
            for (int i = 0; i < Items.Count; i++) if (IsMovable(Items[i])) { if (first < 0) first = i; last = i; }
            if (first < 0) return -1;
            // If the movable rows are 2 to 5, pos 0 becomes 2 and pos 9 becomes 6, so fixed rows
            // at either end cannot be crossed.
            return Math.Max(first, Math.Min(last + 1, pos));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressIdx = IndexAt(e.Y); pressPt = e.Location; dragging = false;
            // Capturing the mouse keeps moves and the release coming here even when the pointer
            // leaves the control during a drag.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressIdx >= 0 && e.Button == MouseButtons.Left)      // 押しながら動かしているとき
            {
                // The 4 pixel threshold separates a click from a drag; rows that are not movable
                // never start one.
                if (!dragging && IsMovable(Items[pressIdx]) && Math.Abs(e.Y - pressPt.Y) > 4) dragging = true;
                if (dragging)
                {
                    // Scrolls one row for each move event while the pointer is above or below the
                    // control.
                    if (e.Y < 0 && top > 0) top--;                             // 外に出たら1行ずつスクロールする
                    else if (e.Y > Height && top < MaxTop) top++;
                    // Round snaps to the nearest row boundary: y 25 with RowH 20 gives 1, the gap
                    // between rows top and top+1.
                    int target = top + (int)Math.Round(e.Y / (double)RowH);
                    dropAt = ClampDrop(target);
                    Invalidate();
                }
                return;
            }
            int h = IndexAt(e.Y);
            if (h >= 0 && IsSeparator(Items[h])) h = -1;
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Capture = false;
            int p = pressIdx; pressIdx = -1;
            if (dragging)
            {
                dragging = false;
                // Dropping at p or p+1 leaves the item where it was, so no event is raised.
                if (dropAt >= 0 && p >= 0 && dropAt != p && dropAt != p + 1)
                {
                    string moved = Items[p];
                    Items.RemoveAt(p);
                    // Removing first shifts later rows up by one: with p 2 and dropAt 5, the item
                    // is inserted at 4, between the rows that were at 4 and 5.
                    Items.Insert(dropAt > p ? dropAt - 1 : dropAt, moved);
                    var ordered = new List<string>();
                    // Only movable items are reported, so separators and fixed rows are left out
                    // of the order.
                    foreach (string s in Items) if (IsMovable(s)) ordered.Add(s);
                    if (Reordered != null) Reordered(ordered);
                }
                dropAt = -1;
                Invalidate();
                return;
            }
            // A pick needs the release to land on the same row that was pressed.
            int u = IndexAt(e.Y);
            if (u >= 0 && u == p && !IsSeparator(Items[u]) && Picked != null)
                Picked(Items[u]);
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (!dragging && hover >= 0) { hover = -1; Invalidate(); } }
        /// <summary>
        /// Each wheel notch scrolls three rows, upward for a positive delta, clamped to the valid
        /// range.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); top = Math.Max(0, Math.Min(MaxTop, top - Math.Sign(e.Delta) * 3)); Invalidate(); }
    }
}
