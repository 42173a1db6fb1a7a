/*
 * Draws a flat progress bar: setting Value repaints it, and painting fills a gradient strip whose
 * width follows Value on a 0–1000 scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Solrovik {
sealed class InstallProgress : Control {
    private int value;
    public int Value { get { return value; } set { this.value = value; Invalidate(); } }
    public InstallProgress() { DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Color.FromArgb(14, 33, 49));
        // Value is clamped to 0..1000, so a 300-pixel-wide control with value 250 fills 75 pixels,
        // and negative or larger values draw empty or full.
        int width = (int)(Width * Math.Max(0, Math.Min(1000, value)) / 1000.0);
        if (width > 0) {
            // The gradient spans the whole control width, so a partial fill shows only the left
            // part of the color ramp.
            using (LinearGradientBrush brush = new LinearGradientBrush(new Point(0, 0), new Point(Width, 0), Color.FromArgb(15, 105, 166), Color.FromArgb(100, 232, 255)))
                e.Graphics.FillRectangle(brush, 0, 0, width, Height);
        }
        using (Pen pen = new Pen(Color.FromArgb(80, 155, 195))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
}
