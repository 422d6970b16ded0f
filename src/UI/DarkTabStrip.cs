namespace SolvaLin.UI;

/// <summary>A strip of tabs in the dark theme; the selected tab is underlined in the accent colour.</summary>
public sealed class DarkTabStrip : Control
{
    private readonly string[] _titles;

    public int SelectedIndex { get; private set; }

    public event EventHandler? SelectedIndexChanged;

    public DarkTabStrip(string[] titles)
    {
        _titles = titles;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.BgAlt;
        Font = Theme.UiFont;
    }

    private Rectangle TabBounds(int index)
    {
        int x = LogicalToDeviceUnits(8);
        for (int i = 0; ; i++)
        {
            int w = TextRenderer.MeasureText(_titles[i], Font).Width + LogicalToDeviceUnits(32);
            if (i == index) return new Rectangle(x, 0, w, Height - 1);
            x += w;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using (var line = new Pen(Theme.Border)) e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        for (int i = 0; i < _titles.Length; i++)
        {
            var r = TabBounds(i);
            bool selected = i == SelectedIndex;
            if (selected)
            {
                using var bg = new SolidBrush(Theme.Bg);
                e.Graphics.FillRectangle(bg, r);
                using var mark = new SolidBrush(Theme.Accent);
                e.Graphics.FillRectangle(mark, r.X, r.Bottom - LogicalToDeviceUnits(3), r.Width, LogicalToDeviceUnits(3));
            }
            TextRenderer.DrawText(e.Graphics, _titles[i], Font, r, selected ? Theme.TextBright : Theme.TextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        for (int i = 0; i < _titles.Length; i++)
        {
            if (i == SelectedIndex || !TabBounds(i).Contains(e.Location)) continue;
            SelectedIndex = i;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
    }
}
