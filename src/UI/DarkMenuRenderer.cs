namespace SolvaLin.UI;

/// <summary>ToolStrip renderer for the menu bar, status bar and chart menu in the dark theme.</summary>
public sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color Highlight = Color.FromArgb(62, 62, 64);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // The drop-down menus are handed this renderer here, as Mono does not pass it on by itself.
        foreach (ToolStripItem item in e.ToolStrip.Items)
            if (item is ToolStripDropDownItem d && d.DropDown.Renderer != this) d.DropDown.Renderer = this;
        using var b = new SolidBrush(e.ToolStrip is ToolStripDropDown ? Theme.Panel : e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not ToolStripDropDown) return;
        using var p = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var b = new SolidBrush(Theme.Panel);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Enabled || !(e.Item.Selected || e.Item.Pressed)) return;
        using var b = new SolidBrush(Highlight);
        e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Status labels keep their own colours; menu items are light on dark.
        if (!e.Item.Enabled) e.TextColor = Theme.TextDim;
        else if (e.Item is ToolStripMenuItem) e.TextColor = e.Item.Selected ? Theme.TextBright : Theme.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Text;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var p = new Pen(Theme.Border);
        int y = e.Item.Height / 2;
        e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        using var p = new Pen(Theme.TextBright, 2);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.DrawLines(p, new[]
        {
            new Point(r.Left + r.Width / 5, r.Top + r.Height / 2),
            new Point(r.Left + r.Width * 2 / 5, r.Bottom - r.Height / 4),
            new Point(r.Right - r.Width / 5, r.Top + r.Height / 4),
        });
    }
}
