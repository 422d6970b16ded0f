/*
 * Plots columns of a loaded log table against a chosen X column. Each channel can get its own
 * chart in a vertical stack, or all channels can share one chart, with RPM channels on the left Y
 * axis and the rest on the right when both kinds are present. SetData and SetXColumn drop rows
 * whose X is not finite and remember the surviving table rows; SetChannels then copies each Y
 * column onto those rows with gaps filled, and RebuildPanels recreates the charts. All charts
 * share one X window (_viewMin/_viewMax), and user zoom, pan, scroll and key actions change that
 * window and end in ApplyView, which clamps it, pushes it to every chart, refits the Y axes and
 * syncs the horizontal scrollbar. Hovering moves one crosshair across all charts, shows values in
 * readouts or legend entries and reports the table row through HoverRowChanged.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WinForms;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using ToolStripItem = System.Windows.Forms.ToolStripItem;
using SolvaLin.Data;
using WinFormsLabel = System.Windows.Forms.Label;

namespace SolvaLin.UI;

/// <summary>
/// One ScottPlot FormsPlot per selected channel, stacked vertically with a
/// SHARED time/X axis: zooming or panning any plot drags them all together.
/// In single-plot mode every channel shares one chart. When the stacked plots
/// overflow the control, the mouse wheel scrolls them vertically; otherwise
/// (or with Ctrl/Shift held) it zooms.
/// </summary>
public sealed class TimeSeriesView : UserControl
{
    // ---- data model -------------------------------------------------------

    private sealed class Channel
    {
        public string Name = "";
        /// <summary>
        /// Values aligned one-to-one with _xs, so only rows whose X is finite, with non-finite
        /// samples filled in by SetChannels.
        /// </summary>
        public double[] Ys = [];
        public Color Color;
        /// <summary>
        /// True when the column is the table's detected RPM column or its name contains "rpm"; this
        /// picks the left axis in single-plot mode and the larger flat-range padding in SetY.
        /// </summary>
        public bool IsRpm;
        /// <summary>Full-log value range (for the shared-Y lock).</summary>
        public (double Min, double Max) Full;
    }

    /// <summary>One FormsPlot with its own chart area.</summary>
    private sealed class PlotPanel
    {
        public FormsPlot Fp = null!;
        public VerticalLine VLine = null!;
        public HorizontalSpan Selection = null!;
        /// <summary>
        /// Set only for stacked panels; it stays null on the single-plot panel, whose legend
        /// carries the values instead.
        /// </summary>
        public Annotation? Readout;
        public readonly List<Channel> Channels = new();
        /// <summary>
        /// AddSeries appends to both lists together, so Series[i] always belongs to Channels[i];
        /// UpdateLegendText indexes one list by the other.
        /// </summary>
        public readonly List<IHasLegendText> Series = new();   // parallel to Channels
        /// <summary>
        /// Only the bottom panel shows X tick labels, the axis title and the crosshair's X label,
        /// and it gets the extra gutter height.
        /// </summary>
        public bool IsBottom;
        /// <summary>
        /// Set by AddSeries; when both flags are true the panel splits its channels across two Y
        /// axes (see IsOnRight).
        /// </summary>
        public bool UsesRight;
        public bool UsesLeft;
    }

    // ---- layout constants -------------------------------------------------

    private const int MinPanelHeight = 150;   // logical px per channel panel
    /// <summary>
    /// The horizontal scrollbar maps the full X extent onto 0..ScrollScale, so the thumb position
    /// resolves the extent in steps of 1/10000.
    /// </summary>
    private const int ScrollScale = 10000;    // scrollbar value resolution

    // ---- state ------------------------------------------------------------

    private readonly List<PlotPanel> _panels = new();
    /// <summary>
    /// Channels in the order given to SetChannels; stacked panels follow this order from top to
    /// bottom.
    /// </summary>
    private readonly List<Channel> _channels = new();
    /// <summary>
    /// Entries survive SetChannels and SetXColumn, so a channel keeps its colour when it is
    /// unticked and ticked again; only SetData clears them.
    /// </summary>
    private readonly Dictionary<string, Color> _colors =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Panel _host;       // AutoScroll container holding the plots
    private readonly HScrollBar _hscroll;
    private readonly ContextMenuStrip _menu;
    private readonly WinFormsLabel _empty;

    private LogTable? _table;
    private string? _xCol;
    private bool _xIsTime;
    /// <summary>
    /// X values of the rows whose X is finite, in table order.
    /// </summary>
    private double[] _xs = [];
    /// <summary>
    /// _rows[k] is the table row of _xs[k]; it is ascending because it is filled in table order,
    /// which CenterOnRow's binary search relies on.
    /// </summary>
    private int[]? _rows;
    /// <summary>
    /// True when _xs never decreases; this enables the binary searches, SignalXY series and the
    /// windowed Y fit.
    /// </summary>
    private bool _monotonic;

    private double _fullMin, _fullMax;   // X extent of the loaded data
    private double _viewMin, _viewMax;   // current X view window
    /// <summary>
    /// Starts on, so Y axes initially span each channel's whole-log range.
    /// </summary>
    private bool _lockY = true;
    private bool _singleView;

    /// <summary>
    /// Set while UpdateScrollbar writes the scrollbar, so the ValueChanged handler does not feed
    /// those writes back into the view.
    /// </summary>
    private bool _updatingScroll;
    /// <summary>
    /// Index into _xs of the sample under the crosshair, or -1 when it is hidden; it also lets
    /// ShowCrosshairAt skip repeated moves onto the same sample.
    /// </summary>
    private int _hoverIndex = -1;

    // drag-to-zoom / drag-to-pan state
    private enum Drag { None, Select, Pan }
    private Drag _drag = Drag.None;
    private PlotPanel? _dragPanel;
    private Point _dragStartPx;
    /// <summary>
    /// Data X under the pointer at mouse-down; it is the fixed edge of a drag selection.
    /// </summary>
    private double _dragStartX;
    /// <summary>
    /// View window at mouse-down; panning offsets from these values instead of accumulating small
    /// steps.
    /// </summary>
    private double _dragViewMin, _dragViewMax;
    /// <summary>
    /// Data units per device pixel of the data area, taken at mouse-down so the pan rate stays
    /// fixed while the view moves during the drag.
    /// </summary>
    private double _dragUnitsPerPx;
    /// <summary>
    /// Becomes true once the pointer moves more than 3 pixels horizontally; until then the press
    /// counts as a click.
    /// </summary>
    private bool _dragMoved;

    /// <summary>
    /// Single-plot mode: every channel on ONE chart (RPM on the left Y axis,
    /// the other channels on the right, when both kinds are present).
    /// Toggling it re-lays-out without reloading the data.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public bool SingleView
    {
        get => _singleView;
        // Rebuilds only when the value changes; the loaded channels and the current X window are
        // reused.
        set { if (_singleView != value) { _singleView = value; RebuildPanels(); } }
    }

    /// <summary>
    /// Carries the table row index, not the filtered index, and is raised when the user hovers onto
    /// a new sample; CenterOnRow does not raise it.
    /// </summary>
    public event Action<int>? HoverRowChanged;

    /// <summary>
    /// Shared Y span across all loaded data (on) vs the visible time window
    /// (off).
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public bool LockY
    {
        get => _lockY;
        // A refit is enough here because SetY reads _lockY on every ApplyView.
        set { if (_lockY != value) { _lockY = value; ApplyView(); } }
    }

    /// <summary>
    /// Data counts as present only when at least one row had a finite X; ticked channels alone are
    /// not enough.
    /// </summary>
    public bool HasData => _xs.Length > 0;

    public TimeSeriesView()
    {
        BackColor = Theme.Bg;
        DoubleBuffered = true;

        _host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
        Theme.EnableDoubleBuffer(_host);
        Theme.DarkScrollbars(_host);
        // Plots are positioned by hand in LayoutPanels, so every host resize must run it again.
        _host.Resize += (_, _) => LayoutPanels();

        _hscroll = new HScrollBar
        {
            Dock = DockStyle.Bottom,
            Height = SystemInformation.HorizontalScrollBarHeight,
            Visible = false,
        };
        // Fires for user drags and for programmatic writes alike; OnHScroll ignores the latter
        // through _updatingScroll.
        _hscroll.ValueChanged += (_, _) => OnHScroll();
        Theme.DarkScrollbars(_hscroll);

        _empty = new WinFormsLabel
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.TextDim,
            Font = new Font("Segoe UI", 11f),
            Text = "Open a log (Ctrl+O) or drag a file here.",
        };
        // The placeholder label lives in the same host as the plots; RebuildPanels toggles its
        // visibility and text.
        _host.Controls.Add(_empty);

        Controls.Add(_host);
        Controls.Add(_hscroll);

        _menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
        _menu.Items.Add("Reset zoom", null, (_, _) => ResetView());
        // Factor 0.5 halves the span around the centre and 2 doubles it; ApplyView then clamps the
        // result to the data extent.
        _menu.Items.Add("Zoom in", null, (_, _) => ZoomAround((_viewMin + _viewMax) / 2, 0.5));
        _menu.Items.Add("Zoom out", null, (_, _) => ZoomAround((_viewMin + _viewMax) / 2, 2));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Save chart as PNG…", null, (_, _) => SavePngInteractive());
        _menu.Items.Add("Copy chart image", null, (_, _) => CopyImage());
    }

    // ---- data / series management -----------------------------------------

    /// <summary>Take new data and all channels for the given X; rebuild panels.</summary>
    public void SetData(LogTable table, string xCol, IList<string> yCols)
    {
        // Colours are reset before channels are added, so the first ticked channel gets palette
        // entry 0 again. Clearing _channels first keeps SetXColumn from rebinding the old log's
        // channels against the new table.
        _table = table;
        _colors.Clear();             // new log: fresh, stable colour assignment
        _channels.Clear();
        SetXColumn(xCol, resetView: true);
        SetChannels(yCols);
    }

    /// <summary>Re-derive the X axis (and the NaN-filtered pairs) without touching channels.</summary>
    public void SetXColumn(string xCol, bool resetView = true)
    {
        _xCol = xCol;
        // Cleared up front, so an early return leaves HasData false and RebuildPanels shows the
        // placeholder.
        _xs = [];
        _rows = null;
        if (_table == null || string.IsNullOrEmpty(xCol))
        {
            RebuildPanels();
            return;
        }

        // The table's time column is read through TimeSeconds rather than Get, and it is labelled
        // in seconds.
        _xIsTime = string.Equals(xCol, _table.TimeColumn, StringComparison.OrdinalIgnoreCase);
        double[] raw = _xIsTime ? _table.TimeSeconds : _table.Get(xCol);

        var xs = new List<double>(raw.Length);
        var rows = new List<int>(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            double v = raw[i];
            // Rows with non-finite X are dropped entirely, and _rows keeps the table row of each
            // survivor; X = [0, NaN, 2] gives _xs = [0, 2] and _rows = [0, 2].
            if (double.IsNaN(v) || double.IsInfinity(v)) continue;
            xs.Add(v);
            rows.Add(i);
        }
        _xs = xs.ToArray();
        _rows = rows.ToArray();

        // A single backward step in X turns off the sorted fast paths for the whole data set.
        _monotonic = true;
        for (int i = 1; i < _xs.Length; i++)
            if (_xs[i] < _xs[i - 1]) { _monotonic = false; break; }

        if (_xs.Length > 0)
        {
            _fullMin = _xs.Min();
            _fullMax = _xs.Max();
            // A constant X column would give a zero-width extent, which ApplyView and the
            // scrollbar divide by, so the extent is widened to one unit.
            if (_fullMax <= _fullMin) _fullMax = _fullMin + 1;
        }
        else
        {
            _fullMin = 0; _fullMax = 1;
        }

        // With resetView false the old window is kept as it is; ApplyView clamps it into the new
        // extent later.
        if (resetView || _viewMax <= _viewMin) { _viewMin = _fullMin; _viewMax = _fullMax; }

        // Rebind channels to the new row set (drops rows the new X doesn't have).
        var names = _channels.Select(c => c.Name).ToList();
        // Channel arrays are indexed by the old filtered rows, so they must be rebuilt whenever
        // _rows changes.
        if (names.Count > 0) SetChannels(names);
    }

    /// <summary>
    /// Select the y channels to plot. The panels are rebuilt; the current X
    /// view is kept.
    /// </summary>
    public void SetChannels(IList<string> yCols)
    {
        _channels.Clear();
        if (_table != null && _rows != null)
        {
            string? rpm = _table.FindRpmColumn();
            foreach (string name in yCols)
            {
                // Names that are not columns of the table are skipped without notice.
                if (_table.IndexOf(name) < 0) continue;
                double[] col = _table.Get(name);
                var ys = new double[_rows.Length];
                double last = double.NaN;
                for (int i = 0; i < _rows.Length; i++)
                {
                    double v = col[_rows[i]];
                    // Forward fill: a non-finite sample repeats the last finite one, so [NaN, 5,
                    // NaN, 7] becomes [NaN, 5, 5, 7].
                    if (double.IsNaN(v) || double.IsInfinity(v)) v = last; else last = v;
                    ys[i] = v;
                }
                // Leading gaps have no earlier value, so they take the first finite value, and
                // [NaN, 5, 5, 7] becomes [5, 5, 5, 7]. When no value is finite, FirstOrDefault
                // yields 0 and the channel becomes all zeros.
                double firstValid = ys.FirstOrDefault(v => !double.IsNaN(v));
                for (int i = 0; i < ys.Length && double.IsNaN(ys[i]); i++)
                    ys[i] = double.IsNaN(firstValid) ? 0 : firstValid;

                _channels.Add(new Channel
                {
                    Name = name,
                    Ys = ys,
                    Color = ColorFor(name),
                    IsRpm = string.Equals(name, rpm, StringComparison.OrdinalIgnoreCase)
                            || name.IndexOf("rpm", StringComparison.OrdinalIgnoreCase) >= 0,
                    Full = _table.Range(name),
                });
            }
        }
        RebuildPanels();
    }

    /// <summary>
    /// Gives each name a fixed colour, matched without regard to case, until the next SetData. A
    /// new name takes the next palette entry, and once the palette is used up the colours repeat
    /// from the start.
    /// </summary>
    public Color ColorFor(string name)
    {
        if (!_colors.TryGetValue(name, out var c))
        {
            c = Theme.SeriesPalette[_colors.Count % Theme.SeriesPalette.Length];
            _colors[name] = c;
        }
        return c;
    }

    // ---- panel construction -----------------------------------------------

    private void RebuildPanels()
    {
        // Every FormsPlot is disposed and recreated on each rebuild, so no crosshair state carries
        // over and _hoverIndex is reset.
        _host.SuspendLayout();
        foreach (var p in _panels)
        {
            _host.Controls.Remove(p.Fp);
            p.Fp.Dispose();
        }
        _panels.Clear();
        _hoverIndex = -1;

        bool any = _channels.Count > 0 && HasData;
        _empty.Visible = !any;
        _empty.Text = _table == null
            ? "Open a log (Ctrl+O) or drag a file here."
            : "Tick one or more channels below to plot them.";

        if (any)
        {
            if (_singleView)
            {
                var p = CreatePanel(isBottom: true);
                // Two axes are used only when RPM and non-RPM channels are both present; otherwise
                // all series share the left axis.
                bool mixed = _channels.Any(c => c.IsRpm) && _channels.Any(c => !c.IsRpm);
                foreach (var ch in _channels)
                    AddSeries(p, ch, right: mixed && !ch.IsRpm);
                p.Fp.Plot.ShowLegend(Alignment.UpperLeft);
                StyleLegend(p.Fp.Plot);
                // Row -1 writes plain names, plus any axis marks, into the legend.
                UpdateLegendText(p, -1);
            }
            else
            {
                for (int i = 0; i < _channels.Count; i++)
                {
                    // Only the last stacked panel is the bottom one, which carries the X tick
                    // labels.
                    var p = CreatePanel(isBottom: i == _channels.Count - 1);
                    AddSeries(p, _channels[i], right: false);
                    p.Readout = p.Fp.Plot.Add.Annotation(_channels[i].Name, Alignment.UpperLeft);
                    StyleReadout(p.Readout, _channels[i].Color);
                }
            }
        }

        // Layout runs before ApplyView, so the plots have their final sizes when the view is
        // pushed and rendered.
        LayoutPanels();
        _host.ResumeLayout(performLayout: true);
        ApplyView();
    }

    /// <summary>
    /// Builds one themed FormsPlot, adds its hidden selection span and crosshair line, wires its
    /// mouse events to this control's handlers, then adds it to the host and to _panels.
    /// </summary>
    private PlotPanel CreatePanel(bool isBottom)
    {
        var fp = new FormsPlot
        {
            BackColor = Theme.Bg,
            Margin = Padding.Empty,
            TabStop = true,
        };
        // WinForms mouse handling is done by this control; ScottPlot's own
        // pan/zoom/click processor gets in the way, so it is switched off.
        fp.UserInputProcessor.Disable();
        fp.Menu = null;
        // Matches ScottPlot's drawing scale to the monitor DPI; InDataArea and OnMouseDown
        // multiply the render rectangle by this factor to compare it with mouse pixels.
        fp.Plot.ScaleFactor = fp.DisplayScale;

        var plot = fp.Plot;
        plot.FigureBackground.Color = Sp(Theme.Bg);
        plot.DataBackground.Color = Sp(Theme.PlotBg);
        plot.Axes.Color(Sp(Theme.Text));
        plot.Axes.FrameColor(Sp(Theme.Border));
        plot.Grid.MajorLineColor = Sp(Theme.GridLine);

        var p = new PlotPanel { Fp = fp, IsBottom = isBottom };

        if (!isBottom)
        {
            // Tick numbers only on the bottom plot; the padding stays equal so
            // the whole set shares one X axis.
            plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
            plot.Axes.Bottom.MajorTickStyle.Length = 0;
            plot.Axes.Bottom.MinorTickStyle.Length = 0;
        }
        else
        {
            plot.Axes.Bottom.Label.Text = _xIsTime ? "Time (s)" : _xCol!;
            plot.Axes.Bottom.Label.ForeColor = Sp(Theme.Text);
            plot.Axes.Bottom.Label.FontSize = 12;
        }

        // Fixed padding: the same left gutter on every plot keeps the
        // time axes aligned.
        float top = _singleView ? 70 : 16;
        float bottom = isBottom ? 46 : 4;
        // The padding is fixed rather than sized to the tick labels, so label widths cannot shift
        // one chart's data area against another's. The other values grow in single-plot mode and
        // for the bottom plot, which carries the axis title.
        plot.Layout.Fixed(new PixelPadding(70, top, bottom, 6));

        // Highlight used while drag-selecting a range to zoom into.
        p.Selection = plot.Add.HorizontalSpan(0, 0, Sp(Theme.Accent).WithAlpha(0.25));
        p.Selection.LineColor = Sp(Theme.Accent).WithAlpha(0.8);
        p.Selection.IsVisible = false;

        // The crosshair starts hidden; ShowCrosshairAt moves and shows it on every panel at once.
        p.VLine = plot.Add.VerticalLine(0, 1f, Sp(Color.FromArgb(220, 220, 220)),
            ScottPlot.LinePattern.Dashed);
        p.VLine.IsVisible = false;
        // Only the bottom line is styled for a label, so the X value appears once, below the
        // stack.
        if (isBottom)
        {
            p.VLine.LabelBackgroundColor = Sp(Color.FromArgb(230, 45, 45, 45));
            p.VLine.LabelFontColor = Sp(Theme.TextBright);
            p.VLine.LabelFontSize = 12;
            p.VLine.LabelBorderColor = Sp(Theme.Border);
            p.VLine.LabelBorderWidth = 1;
        }

        // Each handler gets its own panel p through the closure, so one set of handlers serves all
        // panels.
        fp.MouseDown += (_, e) => OnMouseDown(p, e);
        fp.MouseMove += (_, e) => OnMouseMove(p, e);
        fp.MouseUp += (_, e) => OnMouseUp(p, e);
        fp.MouseWheel += (_, e) => OnMouseWheel(p, e);
        // Double-click restores the full X extent.
        fp.DoubleClick += (_, _) => ResetView();
        // Hide the crosshair when the pointer leaves the plot area entirely.
        fp.MouseLeave += (_, _) => OnPlotMouseLeave();

        _host.Controls.Add(fp);
        _panels.Add(p);
        return p;
    }

    private void AddSeries(PlotPanel p, Channel ch, bool right)
    {
        var plot = p.Fp.Plot;
        ScottPlot.IYAxis axis = right ? plot.Axes.Right : plot.Axes.Left;
        // Records which axes the panel uses, which ApplyView and IsOnRight read later.
        if (right) p.UsesRight = true; else p.UsesLeft = true;

        // SignalXY expects ascending X, so it is used only for monotonic data; otherwise each
        // sample is drawn as a 2-pixel point.
        if (_monotonic)
        {
            var sig = plot.Add.SignalXY(_xs, ch.Ys, Sp(ch.Color));
            sig.LineWidth = 1.25f;
            sig.Axes.YAxis = axis;
            p.Series.Add(sig);
        }
        else
        {
            var sc = plot.Add.ScatterPoints(_xs, ch.Ys, Sp(ch.Color));
            sc.MarkerSize = 2;
            sc.Axes.YAxis = axis;
            p.Series.Add(sc);
        }
        // The channel is added right after its series, so both lists grow in step.
        p.Channels.Add(ch);
    }

    private static void StyleReadout(Annotation a, Color color)
    {
        // Readout text in the channel's colour on a dark, semi-transparent box, offset from the
        // plot's upper-left corner.
        a.LabelFontColor = Sp(color);
        a.LabelBackgroundColor = Sp(Color.FromArgb(200, 30, 30, 30));
        a.LabelBorderColor = Sp(Color.FromArgb(70, 70, 70));
        a.LabelBorderWidth = 1;
        a.LabelShadowColor = ScottPlot.Colors.Transparent;
        a.LabelFontSize = 12;
        a.LabelPadding = 4;
        a.OffsetX = 6;
        a.OffsetY = 4;
    }

    private static void StyleLegend(Plot plot)
    {
        // Dark, semi-transparent legend with no shadow, matching the readouts.
        plot.Legend.BackgroundColor = Sp(Color.FromArgb(215, 30, 30, 30));
        plot.Legend.OutlineColor = Sp(Color.FromArgb(70, 70, 70));
        plot.Legend.FontColor = Sp(Theme.TextBright);
        plot.Legend.FontSize = 12;
        plot.Legend.ShadowFillStyle.Color = ScottPlot.Colors.Transparent;
    }

    // ---- layout & scrolling -----------------------------------------------

    private void LayoutPanels()
    {
        if (_panels.Count == 0)
        {
            // With no panels the scroll size is cleared, so the placeholder label fills the host.
            _host.AutoScrollMinSize = Size.Empty;
            return;
        }
        int w = _host.ClientSize.Width;
        int h = _host.ClientSize.Height;

        if (_singleView)
        {
            // Everything fits, so never scroll: one plot across the viewport.
            _host.AutoScrollMinSize = Size.Empty;
            // The 80-pixel minimum keeps the chart drawable when the host is very short.
            _panels[0].Fp.Bounds = new Rectangle(0, 0, w, Math.Max(80, h));
            return;
        }

        // Heights are given in logical pixels and scaled to the monitor DPI.
        int minH = LogicalToDeviceUnits(MinPanelHeight);
        int gutter = LogicalToDeviceUnits(42);        // extra height for the bottom axis
        int n = _panels.Count;
        int available = h - gutter;
        // Panels share the height evenly but never go below the minimum. At 96 DPI with an
        // 800-pixel host and 3 panels, available = 758, ph = 252 and total = 798, so there is no
        // scrolling; with 6 panels ph = 150 and total = 942, so the host scrolls.
        int ph = Math.Max(minH, available / n);
        int total = ph * n + gutter;

        // Reserve the vertical scrollbar's width when it is needed.
        bool needScroll = total > h;
        // Taking off the scrollbar width keeps the plots from sliding under the bar once it
        // appears.
        if (needScroll) w -= SystemInformation.VerticalScrollBarWidth;
        _host.AutoScrollMinSize = needScroll ? new Size(0, total) : Size.Empty;

        // Bounds are set directly, so the scroll offset has to be applied by hand: starting at the
        // negative offset moves the stack up by the scrolled distance.
        int y = _host.AutoScrollPosition.Y;          // negative when scrolled
        for (int i = 0; i < n; i++)
        {
            // The bottom panel gets the gutter on top of its share, so its axis labels do not
            // shrink its data area.
            int panelH = ph + (_panels[i].IsBottom ? gutter : 0);
            _panels[i].Fp.Bounds = new Rectangle(0, y, Math.Max(50, w), panelH);
            y += panelH;
        }
    }

    /// <summary>Push the current X view into every plot and refit the Y axes.</summary>
    private void ApplyView()
    {
        if (!HasData || _panels.Count == 0)
        {
            // With nothing to draw, only the scrollbar is updated, which hides it.
            UpdateScrollbar();
            return;
        }

        double span = _viewMax - _viewMin;
        double full = _fullMax - _fullMin;
        // The smallest allowed span is four average sample spacings, so 100 s over 1000 samples
        // gives 0.4 s. Narrower windows are widened about their centre.
        double minSpan = Math.Max(full / Math.Max(1, _xs.Length) * 4, 1e-9);
        if (span < minSpan)
        {
            double c = (_viewMin + _viewMax) / 2;
            _viewMin = c - minSpan / 2;
            _viewMax = c + minSpan / 2;
            span = minSpan;
        }
        // A window at least as wide as the data snaps to the full extent; otherwise it is slid,
        // not shrunk, back inside, so [-5, 15] within [0, 100] becomes [0, 20].
        if (span >= full)
        {
            _viewMin = _fullMin;
            _viewMax = _fullMax;
        }
        else
        {
            if (_viewMin < _fullMin) { _viewMax += _fullMin - _viewMin; _viewMin = _fullMin; }
            if (_viewMax > _fullMax) { _viewMin -= _viewMax - _fullMax; _viewMax = _fullMax; }
        }

        // Rows inside the view, for fitting the Y axes to the visible slice.
        int i0 = 0, i1 = _xs.Length - 1;
        if (_monotonic && !_lockY)
        {
            i0 = LowerBound(_viewMin);
            // i0 is the first sample at or after _viewMin, and i1 is the last sample before
            // _viewMax plus one, clamped to the end. With _xs = [0, 1, 2, 3, 4] and view [1.5,
            // 3.2] this gives i0 = 2 and i1 = 4.
            i1 = Math.Max(i0, LowerBound(_viewMax) - 1);
            i1 = Math.Min(i1 + 1, _xs.Length - 1);
        }

        foreach (var p in _panels)
        {
            var plot = p.Fp.Plot;
            plot.Axes.SetLimitsX(_viewMin, _viewMax);
            if (p.UsesLeft)
                SetY(plot, plot.Axes.Left, p.Channels.Where(c => !IsOnRight(p, c)), i0, i1);
            if (p.UsesRight)
                SetY(plot, plot.Axes.Right, p.Channels.Where(c => IsOnRight(p, c)), i0, i1);
        }

        // Scrollbar sync and redraw follow every view change, so callers only need to set the
        // window and call ApplyView.
        UpdateScrollbar();
        RenderAll();
    }

    /// <summary>
    /// Single-plot mode with both axes in use: RPM keeps the left axis;
    /// anything else is on the right. Otherwise everything uses the left axis.
    /// </summary>
    private bool IsOnRight(PlotPanel p, Channel c) => p.UsesRight && p.UsesLeft && !c.IsRpm;

    /// <summary>
    /// Fits one Y axis to the given channels. With LockY on it uses the whole-log ranges; otherwise
    /// it uses the visible samples, found by index range for monotonic data or by scanning every X
    /// against the window.
    /// </summary>
    private void SetY(Plot plot, ScottPlot.IYAxis axis, IEnumerable<Channel> chans, int i0, int i1)
    {
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        bool anyRpm = false;
        foreach (var c in chans)
        {
            anyRpm |= c.IsRpm;
            if (_lockY)
            {
                min = Math.Min(min, c.Full.Min);
                max = Math.Max(max, c.Full.Max);
            }
            else if (_monotonic)
            {
                for (int i = i0; i <= i1; i++)
                {
                    double v = c.Ys[i];
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            else
            {
                for (int i = 0; i < _xs.Length; i++)
                    if (_xs[i] >= _viewMin && _xs[i] <= _viewMax)
                    {
                        double v = c.Ys[i];
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }
            }
        }
        // With no channels or no samples in view, min and max are still infinite and are replaced
        // by 0..1.
        if (double.IsInfinity(min) || double.IsNaN(min)) { min = 0; max = 1; }

        double range = max - min;
        // Padding is 8% of the range. A flat trace gets at least 50 units for RPM or 1 otherwise,
        // or 10% of its value if that is larger, so a constant 3000 RPM gives a pad of 300 and
        // limits of 2700..3300.
        double pad = range > 0 ? range * 0.08 : Math.Max(anyRpm ? 50 : 1, Math.Abs(max) * 0.1);
        plot.Axes.SetLimitsY(min - pad, max + pad, axis);
    }

    /// <summary>Index of the first sample with X ≥ x (X sorted ascending).</summary>
    private int LowerBound(double x)
    {
        // Binary search over the half-open range [lo, hi); it returns _xs.Length when every X is
        // below x.
        int lo = 0, hi = _xs.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (_xs[mid] < x) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Index of the sample whose X is nearest to x (-1 if none).</summary>
    private int NearestIndex(double x)
    {
        if (_xs.Length == 0) return -1;
        if (_monotonic)
        {
            int i = LowerBound(x);
            // Clamps at either end, then picks the closer of the two neighbours; a tie goes to the
            // left sample.
            if (i <= 0) return 0;
            if (i >= _xs.Length) return _xs.Length - 1;
            return (x - _xs[i - 1]) <= (_xs[i] - x) ? i - 1 : i;
        }
        // Unsorted X falls back to a linear scan, and among equally close samples the first in
        // table order wins.
        int best = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _xs.Length; i++)
        {
            double d = Math.Abs(_xs[i] - x);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    private void RenderAll()
    {
        foreach (var p in _panels)
        {
            // When FormsPlot exposes an inner SKControl, that is the surface invalidated so it
            // repaints.
            if (p.Fp.SKControl != null) p.Fp.SKControl.Invalidate();
            else p.Fp.Invalidate();
        }
    }

    /// <summary>
    /// Shows the full X extent; the menu, double-click and Escape all call it.
    /// </summary>
    public void ResetView()
    {
        _viewMin = _fullMin;
        _viewMax = _fullMax;
        ApplyView();
    }

    /// <summary>Zoom in/out around an X anchor data value (factor &lt; 1 zooms in).</summary>
    public void ZoomAround(double anchor, double factor)
    {
        if (!HasData) return;
        // A NaN anchor falls back to the centre of the view.
        if (double.IsNaN(anchor)) anchor = (_viewMin + _viewMax) / 2;
        // Each edge's distance from the anchor is scaled, so the anchor keeps its place: view [40,
        // 80], anchor 50 and factor 0.5 give [45, 65].
        double newMin = anchor - (anchor - _viewMin) * factor;
        double newMax = anchor + (_viewMax - anchor) * factor;
        _viewMin = newMin;
        _viewMax = newMax;
        ApplyView();
    }

    /// <summary>Pan the view horizontally by a fraction of the visible span.</summary>
    public void PanBy(double fractionOfView)
    {
        if (!HasData) return;
        // Both edges move by the same amount, and ApplyView stops the window at the data ends;
        // view [20, 40] with fraction 0.1 moves by 2 to [22, 42].
        double shift = (_viewMax - _viewMin) * fractionOfView;
        _viewMin += shift;
        _viewMax += shift;
        ApplyView();
    }

    /// <summary>
    /// Centre the current view on the sample at <paramref name="row"/> (a
    /// dataset row index), keeping the same zoom, and park the crosshair there.
    /// </summary>
    public void CenterOnRow(int row)
    {
        if (!HasData) return;
        // _rows is ascending, so binary search applies. A row dropped for non-finite X yields a
        // complement that points at the next kept row, clamped to the last one: _rows = [0, 1, 3]
        // and row 2 give index 2, which is row 3.
        int i = Array.BinarySearch(_rows!, row);
        if (i < 0) i = Math.Min(~i, _rows!.Length - 1);
        double x = _xs[i];
        double span = _viewMax - _viewMin;
        _viewMin = x - span / 2;
        _viewMax = x + span / 2;
        ApplyView();
        // raiseEvent is false, so HoverRowChanged fires only for the user's own hovering.
        ShowCrosshairAt(i, raiseEvent: false);
    }

    private void UpdateScrollbar()
    {
        // The flag stays set until the finally block, so OnHScroll ignores every write below, even
        // if one of them throws.
        _updatingScroll = true;
        try
        {
            double full = _fullMax - _fullMin;
            double span = _viewMax - _viewMin;
            // A view within 0.01% of the full extent counts as unzoomed and hides the bar.
            bool zoomed = HasData && _panels.Count > 0 && span < full * 0.9999;
            _hscroll.Visible = zoomed;
            if (!zoomed) return;

            // Thumb size is the visible share of ScrollScale, at least 1. With a full extent of
            // 100 and a span of 25, LargeChange is 2500 and SmallChange 250, and a view starting
            // at 30 gives Value 3000.
            int large = (int)Math.Max(1, Math.Min(ScrollScale, Math.Round(ScrollScale * span / full)));
            _hscroll.Minimum = 0;
            _hscroll.Maximum = ScrollScale - 1;
            _hscroll.LargeChange = large;
            _hscroll.SmallChange = Math.Max(1, large / 10);
            int value = (int)Math.Round(ScrollScale * (_viewMin - _fullMin) / full);
            // User scrolling can reach only Maximum - LargeChange + 1, which is ScrollScale -
            // large here, so the value is clamped to the same limit.
            _hscroll.Value = Math.Max(0, Math.Min(ScrollScale - large, value));
        }
        finally { _updatingScroll = false; }
    }

    private void OnHScroll()
    {
        if (_updatingScroll || !HasData) return;
        double full = _fullMax - _fullMin;
        double span = _viewMax - _viewMin;
        // Reverses UpdateScrollbar's mapping while keeping the span: Value 3000 over a 0..100
        // extent puts the left edge at 30.
        double min = _fullMin + full * _hscroll.Value / ScrollScale;
        _viewMin = min;
        _viewMax = min + span;
        ApplyView();
    }

    // ---- crosshair & readout ----------------------------------------------

    /// <summary>Move the shared crosshair to a sample; syncs every plot.</summary>
    private void ShowCrosshairAt(int k, bool raiseEvent)
    {
        // k is an index into _xs, not a table row; -1 from NearestIndex is ignored.
        if (k < 0 || !HasData) return;
        if (k == _hoverIndex) return;
        _hoverIndex = k;

        double x = _xs[k];
        int row = _rows![k];
        // A time X shows seconds to 3 decimals; any other X shows the column name and its
        // formatted value.
        string xLabel = _xIsTime
            ? $"{x:0.###} s"
            : $"{_xCol} = " + FormatValue(_xCol!, x);

        foreach (var p in _panels)
        {
            p.VLine.X = x;
            p.VLine.IsVisible = true;
            if (p.IsBottom) p.VLine.LabelText = xLabel;

            if (p.Readout != null && p.Channels.Count > 0)
            {
                var ch = p.Channels[0];
                // The value comes from the table's row lookup, not from the gap-filled Ys array.
                p.Readout.Text = ch.Name + "   " + FormatValue(ch.Name, _table!.Value(row, ch.Name));
            }
            else UpdateLegendText(p, row);
        }
        RenderAll();
        // Raised only after every panel has been updated and rendered.
        if (raiseEvent) HoverRowChanged?.Invoke(row);
    }

    /// <summary>Legend entries get a ▸ (right axis) or ◂ (left axis) mark when both axes are used.</summary>
    private void UpdateLegendText(PlotPanel p, int row)
    {
        for (int i = 0; i < p.Series.Count; i++)
        {
            var ch = p.Channels[i];
            // Marks appear only when the panel uses both axes: ▸ for right and ◂ for left.
            string axisMark = p.UsesLeft && p.UsesRight
                ? (IsOnRight(p, ch) ? "  ▸" : "  ◂")
                : "";
            // Row -1 means no hover and shows names only; otherwise the entry reads "name: value"
            // followed by the mark.
            p.Series[i].LegendText = row < 0
                ? ch.Name + axisMark
                : ch.Name + ": " + FormatValue(ch.Name, _table!.Value(row, ch.Name)) + axisMark;
        }
    }

    /// <summary>Hide the crosshair overlay (mouse left the plot area).</summary>
    public void HideCrosshair()
    {
        // Already hidden, so the redraw is skipped.
        if (_hoverIndex < 0) return;
        _hoverIndex = -1;
        foreach (var p in _panels)
        {
            p.VLine.IsVisible = false;
            // Readouts go back to the bare channel name, and legends drop their values.
            if (p.Readout != null && p.Channels.Count > 0) p.Readout.Text = p.Channels[0].Name;
            else UpdateLegendText(p, -1);
        }
        RenderAll();
    }

    private void OnPlotMouseLeave()
    {
        if (_drag != Drag.None) return;                  // keep it while dragging
        // Moving from one stacked plot to the next raises MouseLeave on the first, so the cursor
        // is checked against the whole host before hiding.
        var pt = _host.PointToClient(System.Windows.Forms.Cursor.Position);
        if (_host.ClientRectangle.Contains(pt)) return;  // still inside the host
        HideCrosshair();
    }

    /// <summary>Human-friendly value: integers for RPM, else up to 3 decimals.</summary>
    public static string FormatValue(string col, double v)
    {
        // Non-finite values show as a dash.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
        // Any column whose name contains RPM, in any case, is rounded to a whole number, so 2999.6
        // gives 3000.
        if (col != null && col.IndexOf("RPM", StringComparison.OrdinalIgnoreCase) >= 0)
            return v.ToString("0");
        // Values of magnitude 100 or more keep one decimal (1234.56 gives 1234.6); smaller ones
        // keep up to three (3.14159 gives 3.142), and trailing zeros are dropped.
        if (Math.Abs(v) >= 100) return v.ToString("0.#");
        return v.ToString("0.###");
    }

    // ---- mouse handling (zoom / pan / hover / context menu) ----------------

    /// <summary>X data value under a pixel x-coordinate (via this plot's own axes).</summary>
    private double XAt(PlotPanel p, int px) => p.Fp.Plot.GetCoordinates(px, 0).X;

    private bool InDataArea(PlotPanel p, Point pt)
    {
        // DataRect is in ScottPlot units; multiplying by ScaleFactor converts it to the device
        // pixels of the mouse position.
        var r = p.Fp.Plot.LastRender.DataRect;
        float scale = (float)p.Fp.Plot.ScaleFactor;
        return pt.X >= r.Left * scale && pt.X <= r.Right * scale
            && pt.Y >= r.Top * scale && pt.Y <= r.Bottom * scale;
    }

    private void OnMouseDown(PlotPanel p, MouseEventArgs e)
    {
        if (!HasData) return;
        p.Fp.Focus();                                   // own keyboard shortcuts
        _dragPanel = p;
        // Start point, start X and the view are recorded for every button; the button then decides
        // which drag mode starts.
        _dragStartPx = e.Location;
        _dragStartX = XAt(p, e.X);
        _dragMoved = false;
        _dragViewMin = _viewMin;
        _dragViewMax = _viewMax;

        var r = p.Fp.Plot.LastRender.DataRect;
        double panelPx = Math.Max(1, r.Width * p.Fp.Plot.ScaleFactor);
        // The rate is fixed for the whole drag: a 10 s view over an 800-pixel data area pans
        // 0.0125 s per pixel.
        _dragUnitsPerPx = (_viewMax - _viewMin) / panelPx;

        // A left drag selects a range to zoom into, and a right or middle drag pans; any other
        // button leaves _drag at None.
        if (e.Button == MouseButtons.Left) _drag = Drag.Select;
        else if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle) _drag = Drag.Pan;
    }

    private void OnMouseMove(PlotPanel p, MouseEventArgs e)
    {
        if (!HasData) return;

        if (_drag != Drag.None && _dragPanel != null)
        {
            // A 3-pixel dead zone keeps small jitter from starting a selection or a pan.
            if (Math.Abs(e.X - _dragStartPx.X) > 3)
                _dragMoved = true;
            if (!_dragMoved) return;

            if (_drag == Drag.Select)
            {
                // The highlight is drawn on every panel, so the chosen range spans the whole
                // stack.
                double x = XAt(_dragPanel, e.X);
                foreach (var pp in _panels)
                {
                    pp.Selection.X1 = Math.Min(_dragStartX, x);
                    pp.Selection.X2 = Math.Max(_dragStartX, x);
                    pp.Selection.IsVisible = true;
                }
                RenderAll();
            }
            else
            {
                // Offsets from the drag origin: dragging 100 pixels right at 0.0125 units per
                // pixel moves the view 1.25 units left, so the data follows the pointer.
                double shift = (e.X - _dragStartPx.X) * _dragUnitsPerPx;
                _viewMin = _dragViewMin - shift;
                _viewMax = _dragViewMax - shift;
                ApplyView();
            }
            return;
        }

        // plain hover: crosshair follows the pointer
        if (!InDataArea(p, e.Location)) return;
        ShowCrosshairAt(NearestIndex(XAt(p, e.X)), raiseEvent: true);
    }

    private void OnMouseUp(PlotPanel p, MouseEventArgs e)
    {
        // The mode is captured and then cleared, so later moves count as hover.
        var drag = _drag;
        _drag = Drag.None;

        if (drag == Drag.Select)
        {
            foreach (var pp in _panels) pp.Selection.IsVisible = false;
            if (_dragMoved && _dragPanel != null)
            {
                double x = XAt(_dragPanel, e.X);
                double lo = Math.Min(_dragStartX, x), hi = Math.Max(_dragStartX, x);
                // A zero-width selection keeps the old window; ApplyView still widens any
                // too-narrow range to the minimum span.
                if (hi > lo) { _viewMin = lo; _viewMax = hi; }
                ApplyView();
            }
            else RenderAll();                            // just clear the highlight
        }
        else if (drag == Drag.Pan && !_dragMoved && e.Button == MouseButtons.Right)
        {
            // A right-click without dragging opens the context menu.
            _menu.Show(p.Fp, e.Location);
        }
        // Cleared for every button, so the next drag never reuses an old panel.
        _dragPanel = null;
    }

    private void OnMouseWheel(PlotPanel p, MouseEventArgs e)
    {
        if (!HasData) return;

        // Ctrl or Shift forces zoom even when the stack overflows.
        bool horizontal = (ModifierKeys & (Keys.Control | Keys.Shift)) != 0;
        bool vScroll = !_singleView && _host.VerticalScroll.Visible;

        // Without Ctrl/Shift the wheel scrolls the stacked plots vertically
        // when they overflow the control; otherwise it zooms.
        if (!horizontal && vScroll)
        {
            int step = LogicalToDeviceUnits(60);
            // AutoScrollPosition reads back negative but is set with positive values, so it is
            // negated first. Each 120-unit wheel notch moves 60 logical pixels, upward for a
            // positive Delta, and a partial notch truncates to no movement.
            int y = -_host.AutoScrollPosition.Y - (e.Delta / 120) * step;
            _host.AutoScrollPosition = new Point(0, Math.Max(0, y));
            // Plots are placed by hand, so they must be laid out again at the new offset.
            LayoutPanels();
            return;
        }

        // Horizontal zoom anchored on the data point under the cursor.
        double factor = e.Delta > 0 ? 0.8 : 1.25;
        // The anchor is the data X under the cursor, which stays in place while zooming.
        ZoomAround(XAt(p, e.X), factor);
    }

    /// <summary>
    /// With data loaded: arrows pan 10% of the view (50% with Shift), Page keys pan 90%, Home and
    /// End jump to the data ends keeping the span, plus and minus zoom by 2, and Escape resets.
    /// Handled keys return true, so they go no further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (HasData)
        {
            bool shift = (keyData & Keys.Shift) != 0;
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: PanBy(shift ? -0.5 : -0.1); return true;
                case Keys.Right: PanBy(shift ? +0.5 : +0.1); return true;
                case Keys.PageUp: PanBy(-0.9); return true;
                case Keys.PageDown: PanBy(+0.9); return true;
                case Keys.Home:
                {
                    double span = _viewMax - _viewMin;
                    _viewMin = _fullMin;
                    // The span is kept; ApplyView clamps it if it is wider than the data.
                    _viewMax = _fullMin + span;
                    ApplyView();
                    return true;
                }
                case Keys.End:
                {
                    double span = _viewMax - _viewMin;
                    _viewMax = _fullMax;
                    _viewMin = _fullMax - span;
                    ApplyView();
                    return true;
                }
                case Keys.Add:
                case Keys.Oemplus:
                    ZoomAround((_viewMin + _viewMax) / 2, 0.5); return true;
                case Keys.Subtract:
                case Keys.OemMinus:
                    ZoomAround((_viewMin + _viewMax) / 2, 2.0); return true;
                case Keys.Escape:
                    ResetView(); return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- export -----------------------------------------------------------

    /// <summary>Render every plot panel to one bitmap; null if no data.</summary>
    public Bitmap? RenderToBitmap()
    {
        if (_panels.Count == 0) return null;
        // The bitmap is as wide as the widest panel and as tall as all panels together, gutter
        // included.
        int width = _panels.Max(p => p.Fp.Width);
        int height = _panels.Sum(p => p.Fp.Height);
        var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Theme.Bg);
            int y = 0;
            foreach (var p in _panels)
            {
                // Each plot is rendered afresh at its on-screen size and drawn below the previous
                // one.
                byte[] data = p.Fp.Plot.GetImageBytes(p.Fp.Width, p.Fp.Height, ImageFormat.Png);
                using var ms = new MemoryStream(data);
                using var img = System.Drawing.Image.FromStream(ms);
                g.DrawImage(img, 0, y, img.Width, img.Height);
                y += p.Fp.Height;
            }
        }
        RenderAll();                                     // restore on-screen look
        return bmp;
    }

    public void SavePngInteractive()
    {
        if (_panels.Count == 0) return;
        using var dlg = new SaveFileDialog
        {
            Title = "Save Chart as PNG",
            Filter = "PNG Image (*.png)|*.png",
            FileName = _table != null ? Path.GetFileNameWithoutExtension(_table.SourcePath) + ".png" : "chart.png",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // A failure in rendering or writing is shown in a message box instead of being thrown.
            using var bmp = RenderToBitmap();
            bmp?.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex)
        {
            MessageBox.Show(FindForm(), "Failed to save PNG:\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void CopyImage()
    {
        try
        {
            // Nothing is copied when there are no panels.
            var bmp = RenderToBitmap();
            if (bmp != null) Clipboard.SetImage(bmp);
        }
        catch { /* clipboard can be transiently locked */ }
    }

    // ---- helpers ----------------------------------------------------------

    private static ScottPlot.Color Sp(Color c) => ScottPlot.Color.FromColor(c);
}
