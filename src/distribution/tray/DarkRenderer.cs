/*
 * Paints tool strips and menus in a dark palette by overriding the professional renderer's
 * background, border, hover, separator and text steps. The colors are shared static fields, and
 * each brush or pen is created and disposed within a single paint call.
 */
using System.Drawing;
using System.Windows.Forms;

internal class DarkRenderer : ToolStripProfessionalRenderer {
    private static readonly Color Back = Color.FromArgb(32, 32, 32);
    private static readonly Color Hover = Color.FromArgb(62, 62, 62);
    private static readonly Color Line = Color.FromArgb(70, 70, 70);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
        using (SolidBrush brush = new SolidBrush(Back)) e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        // Subtracting one keeps the right and bottom edges inside the strip, because a one-pixel
        // pen draws one pixel past the given width and height.
        using (Pen pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
        // Only enabled, selected items get the hover fill; the rest keep the strip background.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        using (SolidBrush brush = new SolidBrush(Hover)) e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        // The line is inset 8 pixels on each side, at the item's vertical middle.
        using (Pen pen = new Pen(Line)) e.Graphics.DrawLine(pen, 8, e.Item.Height / 2, e.Item.Width - 8, e.Item.Height / 2);
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextColor = e.Item.Enabled ? e.Item.ForeColor : Color.FromArgb(160, 160, 160);
        base.OnRenderItemText(e);
    }
}
