/*
 * Draws an anti-aliased cross in a double-buffered control and repaints on each mouse enter and
 * leave, so the cross can appear only while the mouse is over the button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace _lanbeTo
{
    // the window's corner close button: a cross in ForeColor. With ShowWhenMouseOver set the cross
    // is drawn only while the mouse is over the button.
    public class CloseButton2 : Control
    {
        private bool mShowWhenMouseOver;
        private bool mMouseOver;

        public CloseButton2()
        {
            // With AllPaintingInWmPaint the background is not erased separately, so OnPaint has to
            // clear it itself; double buffering keeps the hover repaints from flickering.
            this.SetStyle(ControlStyles.UserPaint |
                          ControlStyles.AllPaintingInWmPaint |
                          ControlStyles.OptimizedDoubleBuffer, true);
        }

        public bool ShowWhenMouseOver
        {
            get { return mShowWhenMouseOver; }
            set
            {
                mShowWhenMouseOver = value;
                // Repaints at once, so the cross hides or shows without waiting for the next mouse
                // move.
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            mMouseOver = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            mMouseOver = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing comes before the early return, so a hidden cross still leaves a clean,
            // empty button.
            e.Graphics.Clear(BackColor);
            if (mShowWhenMouseOver && !mMouseOver)
                return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // One margin, Width / 4, is used on both axes; a 20 by 20 button gets lines from (5,5)
            // to (15,15) and from (15,5) to (5,15).
            int lMargin = Width / 4;
            using (Pen lPen = new Pen(ForeColor, 3))
            {
                e.Graphics.DrawLine(lPen, lMargin, lMargin, Width - lMargin, Height - lMargin);
                e.Graphics.DrawLine(lPen, Width - lMargin, lMargin, lMargin, Height - lMargin);
            }
        }
    }
}
