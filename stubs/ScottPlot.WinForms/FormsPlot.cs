// Stand-in for the FormsPlot control of ScottPlot.WinForms, which NuGet does not serve here.
// It is not ScottPlot's code: a plain Windows Forms control that renders its ScottPlot.Plot
// (the real ScottPlot package) with SkiaSharp into a bitmap of its own size on every paint,
// so Plot.LastRender and Plot.GetCoordinates match what is on screen.
using System.Drawing.Imaging;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.WinForms;

public class FormsPlot : System.Windows.Forms.Control, IPlotControl
{
    private Bitmap? _frame;

    public Plot Plot { get; private set; } = new();
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; }

    /// <summary>The real control draws through a SkiaSharp view; this one paints itself, so there is none.</summary>
    public System.Windows.Forms.Control? SKControl => null;

    public FormsPlot()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        DisplayScale = DetectDisplayScale();
    }

    public float DetectDisplayScale()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 1 || Height < 1) return;
        if (_frame == null || _frame.Width != Width || _frame.Height != Height)
        {
            _frame?.Dispose();
            _frame = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        var bits = _frame.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, _frame.PixelFormat);
        try
        {
            var info = new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info, bits.Scan0, bits.Stride);
            Plot.Render(surface);
        }
        finally { _frame.UnlockBits(bits); }
        e.Graphics.DrawImageUnscaled(_frame, 0, 0);
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        var old = Plot;
        Plot = plot;
        Multiplot = new Multiplot(plot);
        if (!ReferenceEquals(old, plot)) old.Dispose();
        Invalidate();
    }

    public void SetCursor(ScottPlot.Cursor cursor) => Cursor = cursor switch
    {
        ScottPlot.Cursor.No => Cursors.No,
        ScottPlot.Cursor.Wait => Cursors.WaitCursor,
        ScottPlot.Cursor.Hand => Cursors.Hand,
        ScottPlot.Cursor.Cross => Cursors.Cross,
        ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
        ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
        ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
        _ => Cursors.Default,
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing) _frame?.Dispose();
        base.Dispose(disposing);
    }
}
