/*
 * Gives a button a flat dark look drawn by hand: the constructor sets the colors and paint styles,
 * mouse enter and leave set a hover flag and repaint, and OnPaint draws the background, border and
 * centered text from that flag and from Enabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Solrovik {
sealed class InstallerButton : Button {
    private bool hover;
    public InstallerButton() {
        // UserPaint sends all drawing through OnPaint below, and double buffering keeps each hover
        // repaint from flickering.
        SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Color.FromArgb(76, 140, 180);
        BackColor = Color.FromArgb(12, 31, 47);
        ForeColor = Color.FromArgb(215, 240, 255);
        Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Enabled ? BackColor : Color.FromArgb(21, 41, 57));
        // The bright border shows only while hovered and enabled, so a disabled button keeps its
        // normal border color under the mouse.
        using (Pen pen = new Pen(hover && Enabled ? Color.FromArgb(90, 218, 255) : FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(129, 165, 190), TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
    }
}
}
