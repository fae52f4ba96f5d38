using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrariTia
{
    /// <summary>
    /// A flat button painted as a rounded rectangle in BackColor. Outside the corners it shows
    /// the parent's BackColor.
    /// </summary>
    internal sealed class RoundedButton : Button
    {
        /// <summary>
        /// With AutoSize, the button fits its text plus Padding.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            var text = TextRenderer.MeasureText(Text, Font);
            return new Size(text.Width + Padding.Horizontal, text.Height + Padding.Vertical);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(BackColor))
            using (var outline = WindowShape.Outline(new RectangleF(0, 0, Width - 1, Height - 1), 10 * WindowShape.Dpi(this) / 96f))
                e.Graphics.FillPath(fill, outline);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, BackColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
