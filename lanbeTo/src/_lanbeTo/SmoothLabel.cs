/*
 * Paints its text anti-aliased at the top-left of a double-buffered control and sets its size and
 * bold Tahoma font from one scale factor.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace _lanbeTo
{
    // a label drawn anti-aliased, white on black, that scales like SmoothTextBox.
    public class SmoothLabel : Control
    {
        public SmoothLabel(string pText)
        {
            this.Text = pText;
            this.ForeColor = Color.White;
            this.BackColor = Color.Black;
            this.SetStyle(ControlStyles.UserPaint |
                          ControlStyles.AllPaintingInWmPaint |
                          ControlStyles.OptimizedDoubleBuffer, true);
            Resize(1f);
        }

        // sets size and font from the factor, as SmoothTextBox.Resize does.
        public void Resize(float pSizePercentage)
        {
            // At factor 1.5 the label is 165 by 25 (17 × 1.5 = 25.5, truncated), with a
            // 12.375-point font.
            this.Size = new Size((int)(110 * pSizePercentage),
                                 (int)(17 * pSizePercentage));
            this.Font = new Font("Tahoma", 8.25f * pSizePercentage, FontStyle.Bold);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (SolidBrush lBrush = new SolidBrush(ForeColor))
            {
                // The text is drawn from a point, so it does not wrap, and whatever passes the
                // control's bounds is clipped.
                e.Graphics.DrawString(Text, Font, lBrush, 0, 0);
            }
        }
    }
}
