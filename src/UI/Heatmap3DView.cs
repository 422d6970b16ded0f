using SolvaLin.Data;

namespace SolvaLin.UI;

/// <summary>
/// 3D (Heatmap) view for datalogs: any signal aggregated over an auto-built RPM (X) by Load (Y)
/// grid, coloured from low (green) to high (red). A raw sample grid below follows the hovered cell.
/// </summary>
public sealed class Heatmap3DView : UserControl
{
    private readonly ComboBox _cboRpm, _cboLoad, _cboVal, _cboAgg;
    private readonly NumericUpDown _nudStep, _nudRows;
    private readonly DataGridView _heat;
    private readonly RawGrid _raw;
    private readonly SplitContainer _split;
    private readonly AppSettings _settings;

    private LogTable? _table;
    /// <summary>
    /// Set while Populate refills the combos so each SelectedIndexChanged does not rebuild and
    /// overwrite the saved settings.
    /// </summary>
    private bool _suspend;

    // grid geometry (display order = highest load first)
    private int _rpmStart, _rpmStep, _rpmCols;
    private int _loadBins;
    private double _loadMin, _loadStepSize;
    /// <summary>
    /// Row index is the display row, not the load bin; _displayToBin maps between them.
    /// </summary>
    private double[,]? _cell;        // [display, rpmBin] aggregated value, NaN = empty
    /// <summary>
    /// -1 marks a cell with no samples.
    /// </summary>
    private int[,]? _firstRow;       // first underlying raw row per cell (hover → raw view)
    private int[]? _displayToBin, _binToDisplay;
    private double _vMin, _vMax;
    private string _valFormat = "0.###";

    private Point _hoverCell = new(-1, -1);  // heat cell under the mouse → row+column cross
    private Point _syncCell = new(-1, -1);   // heat cell of the selected raw row → cross

    public Heatmap3DView(AppSettings settings)
    {
        _settings = settings;
        BackColor = Theme.Bg;

        var tb = Theme.MakeToolbar();
        tb.Controls.Add(Theme.MakeLabel("RPM:"));
        tb.Controls.Add(_cboRpm = Theme.MakeCombo(170));
        tb.Controls.Add(Theme.MakeLabel("Load:"));
        tb.Controls.Add(_cboLoad = Theme.MakeCombo(170));
        tb.Controls.Add(Theme.MakeLabel("Value:"));
        tb.Controls.Add(_cboVal = Theme.MakeCombo(170));
        tb.Controls.Add(Theme.MakeLabel("Show:"));
        tb.Controls.Add(_cboAgg = Theme.MakeCombo(80));
        _cboAgg.Items.AddRange(new object[] { "Max", "Min", "Mean", "Count" });
        tb.Controls.Add(Theme.MakeLabel("RPM step:"));
        tb.Controls.Add(_nudStep = Theme.MakeNumeric(70, 50, 10000, settings.Table3DRpmStep));
        _nudStep.Increment = 50;
        tb.Controls.Add(Theme.MakeLabel("Load rows:"));
        tb.Controls.Add(_nudRows = Theme.MakeNumeric(60, 2, 100, settings.Table3DLoadRows));
        _cboAgg.SelectedItem = _cboAgg.Items.Contains(settings.Table3DAggregate) ? settings.Table3DAggregate : "Max";

        foreach (var cb in new[] { _cboRpm, _cboLoad, _cboVal, _cboAgg })
        {
            cb.SelectedIndexChanged += (s, e) => OnOptionsChanged();
        }

        _nudStep.ValueChanged += (s, e) => OnOptionsChanged();
        _nudRows.ValueChanged += (s, e) => OnOptionsChanged();

        _heat = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
            SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            VirtualMode = true,
        };
        Theme.StyleGrid(_heat);
        Theme.DarkScrollbars(_heat);
        // centered, with headers matching the other grids
        _heat.AlternatingRowsDefaultCellStyle.BackColor = Theme.PlotBg;
        _heat.DefaultCellStyle.BackColor = Theme.PlotBg;
        _heat.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _heat.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _heat.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _heat.DefaultCellStyle.SelectionBackColor = Color.Empty;   // selection is drawn as a full cross below
        _heat.CellValueNeeded += Heat_CellValueNeeded;
        _heat.CellFormatting += Heat_CellFormatting;
        _heat.CellPainting += Heat_CellPainting;
        _heat.MouseMove += Heat_MouseMove;
        _heat.MouseLeave += (s, e) => SetHover(new Point(-1, -1));
        // Clearing every selection leaves the hover cross and sync frame as the only markers.
        _heat.SelectionChanged += (s, e) => _heat.ClearSelection();   // no sticky "selected" blue block

        _raw = new RawGrid();
        _raw.UserRowChanged += SyncCellToRaw;

        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5, BackColor = Theme.Border, Panel1MinSize = 100, Panel2MinSize = 80 };
        _split.Panel1.BackColor = Theme.Bg;
        _split.Panel2.BackColor = Theme.Bg;
        _split.Panel1.Controls.Add(_heat);
        _split.Panel2.Controls.Add(_raw);

        Controls.Add(_split);
        Controls.Add(tb);

        HandleCreated += (s, e) =>
        {
            try
            {
                // Height may be too small for the min panel sizes at this point; setting the
                // distance then throws and the default split is kept.
                _split.SplitterDistance = (int)(Height * 0.50);
            }
            catch
            {
            }
        };
    }

    /// <summary>Source data changed (new/removed file).</summary>
    public void SetTable(LogTable? table)
    {
        _table = table;
        _raw.SetTable(table);
        Populate();
    }

    private void Populate()
    {
        _suspend = true;
        try
        {
            foreach (var cb in new[] { _cboRpm, _cboLoad, _cboVal })
            {
                cb.Items.Clear();
            }

            if (_table is null)
            {
                ClearHeat();
                return;
            }

            var cols = _table.NumericColumns().ToList();
            // Saved names are matched case-insensitively and return the column's current spelling.
            string? Find(string? saved) => cols.FirstOrDefault(c => string.Equals(c, saved, StringComparison.OrdinalIgnoreCase));
            if (cols.Count == 0)
            {
                ClearHeat();
                return;
            }

            foreach (var cb in new[] { _cboRpm, _cboLoad, _cboVal })
            {
                cb.Items.AddRange(cols.Cast<object>().ToArray());
            }

            // Defaults: the RPM column, and a load-axis signal (MAP/boost/load).
            var defRpm = cols.FirstOrDefault(c => c.IndexOf("rpm", StringComparison.OrdinalIgnoreCase) >= 0) ?? cols[0];
            var defLoad = cols.FirstOrDefault(c => c.IndexOf("map", StringComparison.OrdinalIgnoreCase) >= 0
                                                   || c.IndexOf("boost", StringComparison.OrdinalIgnoreCase) >= 0
                                                   || c.IndexOf("load", StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? cols[Math.Min(1, cols.Count - 1)];

            _cboRpm.SelectedItem = Find(_settings.Table3DRpmColumn) ?? defRpm;
            _cboLoad.SelectedItem = Find(_settings.Table3DLoadColumn) ?? defLoad;

            // Value default: the first numeric column that differs from both RPM and Load.
            var defVal = cols.FirstOrDefault(c => c != (string?)_cboRpm.SelectedItem && c != (string?)_cboLoad.SelectedItem) ?? cols[0];
            _cboVal.SelectedItem = Find(_settings.Table3DValueColumn) ?? defVal;
        }
        finally { _suspend = false; }

        // Runs after _suspend is cleared, so the grid is built exactly once for the new table.
        Rebuild();
    }

    private void OnOptionsChanged()
    {
        if (_suspend)
        {
            return;
        }

        _settings.Table3DRpmColumn = _cboRpm.SelectedItem as string ?? "";
        _settings.Table3DLoadColumn = _cboLoad.SelectedItem as string ?? "";
        _settings.Table3DValueColumn = _cboVal.SelectedItem as string ?? "";
        _settings.Table3DRpmStep = (int)_nudStep.Value;
        _settings.Table3DLoadRows = (int)_nudRows.Value;
        _settings.Table3DAggregate = _cboAgg.SelectedItem as string ?? "Max";
        Rebuild();
    }

    private void ClearHeat()
    {
        _heat.RowCount = 0;
        _heat.Columns.Clear();
        _cell = null;
    }

    /// <summary>Recomputes the grid from the current file + options.</summary>
    private void Rebuild()
    {
        if (_table is null || _cboRpm.SelectedItem is null || _cboLoad.SelectedItem is null || _cboVal.SelectedItem is null)
        {
            ClearHeat();
            return;
        }

        var rpm = _table.Get((string)_cboRpm.SelectedItem);
        var load = _table.Get((string)_cboLoad.SelectedItem);
        var val = _table.Get((string)_cboVal.SelectedItem);
        var agg = _cboAgg.SelectedItem as string ?? "Max";
        var n = _table.RowCount;

        var (rpmMin, rpmMax) = _table.Range((string)_cboRpm.SelectedItem);
        var (ldMin, ldMax) = _table.Range((string)_cboLoad.SelectedItem);

        _rpmStep = (int)_nudStep.Value;
        // Bins snap to multiples of the step, e.g. rpmMin 780 with step 500 starts at 500.
        _rpmStart = (int)(Math.Floor(rpmMin / _rpmStep) * _rpmStep);
        var rpmEnd = (int)(Math.Ceiling(rpmMax / _rpmStep) * _rpmStep);
        // A constant RPM makes Floor and Ceiling agree; this forces one bin of width step.
        if (rpmEnd <= _rpmStart)
        {
            rpmEnd = _rpmStart + _rpmStep;
        }

        // If the maximum RPM falls exactly on a bin boundary, include that bin as well.
        if (rpmMax >= rpmEnd)
        {
            rpmEnd += _rpmStep;
        }

        _rpmCols = Math.Max(1, (rpmEnd - _rpmStart) / _rpmStep);

        _loadMin = ldMin;
        // A flat load column would make the step zero and divide by zero in LoadBin; everything
        // goes into one row instead, centred on the constant so its header shows that value.
        if (Math.Abs(ldMax - ldMin) < 1e-9)
        {
            _loadBins = 1;
            _loadStepSize = 1;
            _loadMin = ldMin - 0.5;
        }
        else
        {
            _loadBins = (int)_nudRows.Value;
            // Load bins are equal splits of the observed range, e.g. 20..100 kPa in 8 rows gives a
            // step of 10.
            _loadStepSize = (ldMax - ldMin) / _loadBins;
        }

        // aggregate into [loadBin, rpmCol]
        var sum = new double[_loadBins, _rpmCols];
        var cnt = new int[_loadBins, _rpmCols];
        var vmax = new double[_loadBins, _rpmCols];
        var vmin = new double[_loadBins, _rpmCols];
        var first = new int[_loadBins, _rpmCols];
        for (var b = 0; b < _loadBins; b++)
            for (var c = 0; c < _rpmCols; c++)
            {
                // Infinite seeds make the first sample always win both comparisons.
                vmax[b, c] = double.NegativeInfinity;
                vmin[b, c] = double.PositiveInfinity;
                first[b, c] = -1;
            }

        for (var i = 0; i < n; i++)
        {
            var rp = rpm[i];
            var ld = load[i];
            var vv = val[i];
            // A sample missing any of the three signals cannot be placed or counted.
            if (double.IsNaN(rp) || double.IsNaN(ld) || double.IsNaN(vv))
            {
                continue;
            }

            var cb = RpmBin(rp);
            var lb = LoadBin(ld);
            if (cb < 0 || lb < 0)
            {
                continue;
            }

            cnt[lb, cb]++;
            sum[lb, cb] += vv;
            if (vv > vmax[lb, cb])
            {
                vmax[lb, cb] = vv;
            }

            if (vv < vmin[lb, cb])
            {
                vmin[lb, cb] = vv;
            }

            // Rows are scanned in order, so the first hit is the earliest sample in the cell.
            if (first[lb, cb] < 0)
            {
                first[lb, cb] = i;
            }
        }

        // display order: highest load bin first, keeping only bins that have data
        var disp = new List<int>();
        // Walking bins downward puts the highest load at the top; empty load rows are dropped
        // entirely while empty RPM columns stay.
        for (var b = _loadBins - 1; b >= 0; b--)
        {
            var has = false;
            for (var c = 0; c < _rpmCols && !has; c++)
            {
                has = cnt[b, c] > 0;
            }

            if (has)
            {
                disp.Add(b);
            }
        }

        _displayToBin = disp.ToArray();
        // Bins that were dropped map to -1, which SyncCellToRaw uses to skip them.
        _binToDisplay = Enumerable.Repeat(-1, _loadBins).ToArray();
        for (var di = 0; di < _displayToBin.Length; di++)
        {
            _binToDisplay[_displayToBin[di]] = di;
        }

        _cell = new double[_displayToBin.Length, _rpmCols];
        _firstRow = new int[_displayToBin.Length, _rpmCols];
        _vMin = double.PositiveInfinity;
        _vMax = double.NegativeInfinity;
        for (var di = 0; di < _displayToBin.Length; di++)
        {
            var b = _displayToBin[di];
            for (var c = 0; c < _rpmCols; c++)
            {
                var cellValue = double.NaN;
                if (cnt[b, c] > 0)
                {
                    // Any unrecognised aggregate name falls back to Max.
                    cellValue = agg switch
                    {
                        "Min" => vmin[b, c],
                        "Mean" => sum[b, c] / cnt[b, c],
                        "Count" => cnt[b, c],
                        _ => vmax[b, c],
                    };
                    // The colour range spans only the shown aggregate values, so it changes with
                    // the Show choice.
                    if (cellValue < _vMin)
                    {
                        _vMin = cellValue;
                    }

                    if (cellValue > _vMax)
                    {
                        _vMax = cellValue;
                    }
                }

                _cell[di, c] = cellValue;
                _firstRow[di, c] = first[b, c];
            }
        }

        _valFormat = agg == "Count" ? "0" : "0.###";

        // build the grid
        _heat.SuspendLayout();
        _heat.RowCount = 0;
        _heat.Columns.Clear();
        var cols = new DataGridViewColumn[_rpmCols];
        for (var c = 0; c < _rpmCols; c++)
        {
            // Integer halving: step 250 gives a centre offset of 125, step 75 gives 37.
            var rc = _rpmStart + c * _rpmStep + _rpmStep / 2;   // bin centre
            cols[c] = new DataGridViewTextBoxColumn
            {
                HeaderText = rc.ToString("N0"),
                Width = LogicalToDeviceUnits(64), SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 1f,
            };
        }

        _heat.Columns.AddRange(cols);
        _heat.RowHeadersWidth = LogicalToDeviceUnits(80);
        _heat.ColumnHeadersHeight = LogicalToDeviceUnits(26);
        _heat.RowTemplate.Height = LogicalToDeviceUnits(22);

        _heat.RowCount = _displayToBin.Length;
        // Header precision follows bin width, e.g. a step of 0.4 shows two decimals.
        var lfmt = _loadStepSize >= 5 ? "0" : _loadStepSize >= 1 ? "0.0" : "0.00";
        for (var di = 0; di < _displayToBin.Length; di++)
        {
            var loadCentre = _loadMin + (_displayToBin[di] + 0.5) * _loadStepSize;
            _heat.Rows[di].HeaderCell.Value = loadCentre.ToString(lfmt);
        }

        _heat.ResumeLayout();
        // Old hover and sync positions refer to the previous geometry and would point at wrong or
        // missing cells.
        _hoverCell = _syncCell = new Point(-1, -1);
        _heat.Invalidate();
    }

    private int RpmBin(double rp)
    {
        if (rp < _rpmStart)
        {
            return -1;
        }

        // The step is at least 50 from the numeric control's minimum, so this never divides by
        // zero.
        var b = (int)Math.Floor((rp - _rpmStart) / _rpmStep);
        return b >= 0 && b < _rpmCols ? b : -1;
    }

    private int LoadBin(double ld)
    {
        if (_loadBins == 1)
        {
            return 0;
        }

        var b = (int)Math.Floor((ld - _loadMin) / _loadStepSize);
        // Only the exact maximum gives a value equal to the bin count; it is kept in the top bin.
        if (b == _loadBins)
        {
            b = _loadBins - 1;   // max value lands exactly on the top edge
        }

        return b >= 0 && b < _loadBins ? b : -1;
    }

    // ---- virtual cells -----------------------------------------------------------------------

    private void Heat_CellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // Cell events can arrive while the grid is being rebuilt and the array has a different
        // shape.
        if (_cell is null || e.RowIndex >= _cell.GetLength(0) || e.ColumnIndex >= _cell.GetLength(1))
        {
            return;
        }

        var v = _cell[e.RowIndex, e.ColumnIndex];
        e.Value = double.IsNaN(v) ? "" : v.ToString(_valFormat);
    }

    private void Heat_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (_cell is null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _cell.GetLength(0) || e.ColumnIndex >= _cell.GetLength(1))
        {
            return;
        }

        var v = _cell[e.RowIndex, e.ColumnIndex];
        if (double.IsNaN(v))
        {
            e.CellStyle.BackColor = Theme.PlotBg;
            e.CellStyle.ForeColor = Theme.TextDim;
        }
        else
        {
            // green → yellow → red from the lowest to the highest value
            var t = _vMax > _vMin ? (v - _vMin) / (_vMax - _vMin) : 0.5;
            t = Math.Max(0, Math.Min(1, t));
            e.CellStyle.BackColor = HeatColor(t);
            e.CellStyle.ForeColor = Color.Black;
        }

        // Matching the selection colours stops any brief selection from tinting the cell blue.
        e.CellStyle.SelectionBackColor = e.CellStyle.BackColor;  // the cross, not a color change, marks the cell
        e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
    }

    /// <summary>Highlights the headers of the hovered row and column, draws a dark frame around the
    /// hovered cell and a white frame around the cell of the selected raw row.</summary>
    private void Heat_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Headers have index -1, so the >= 0 checks stop an unhovered state (-1,-1) from matching
        // them.
        var rowHot = e.RowIndex == _hoverCell.Y && _hoverCell.Y >= 0;
        var colHot = e.ColumnIndex == _hoverCell.X && _hoverCell.X >= 0;

        // column header of the hovered column / row header of the hovered row: same cross highlight
        if ((e.RowIndex == -1 && colHot) || (e.ColumnIndex == -1 && rowHot))
        {
            // Paints the normal header first, then overlays translucent accent so the header text
            // stays readable.
            e.PaintBackground(e.CellBounds, false);
            using var crossBrush = new SolidBrush(Color.FromArgb(70, Theme.Accent));
            e.Graphics.FillRectangle(crossBrush, e.CellBounds);
            e.PaintContent(e.CellBounds);
            e.Handled = true;
            return;
        }

        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        var cross = rowHot && colHot;
        var synced = e.RowIndex == _syncCell.Y && e.ColumnIndex == _syncCell.X;
        if (!cross && !synced)
        {
            return;
        }

        // The full cell is painted before the frame is drawn on top.
        e.Paint(e.CellBounds, DataGridViewPaintParts.All);
        var r = e.CellBounds;
        r.Width -= 2;
        r.Height -= 2;
        // When the hovered and synced cell are the same, the white sync frame wins.
        using var pen = new Pen(synced ? Color.White : Color.FromArgb(30, 30, 30), 2);
        e.Graphics.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 1, r.Height - 1);
        e.Handled = true;
    }

    /// <summary>0 → green, 0.5 → yellow, 1 → red.</summary>
    private static Color HeatColor(double t)
    {
        if (t <= 0.5)
        {
            var f = t / 0.5;
            // Red rises 60→255 with green fixed, e.g. t 0.25 gives (157, 220, 60).
            return Color.FromArgb((int)(60 + (255 - 60) * f), 220, 60);
        }

        var f2 = (t - 0.5) / 0.5;
        // Green falls 220→40 and blue 60→40, e.g. t 0.75 gives (255, 130, 50).
        return Color.FromArgb(255, (int)(220 * (1 - f2) + 40 * f2), 60 - (int)(20 * f2));
    }

    // ---- 3D → raw cross-highlight ------------------------------------------------------------

    /// <summary>Hovering a heat cell highlights its row and column headers and jumps the raw grid
    /// below to the first underlying sample for that cell. Runs per cell crossing, not per
    /// mouse-move pixel, so the raw grid stays responsive.</summary>
    private void Heat_MouseMove(object? sender, MouseEventArgs e)
    {
        var hit = _heat.HitTest(e.X, e.Y);
        var cell = hit.Type == DataGridViewHitTestType.Cell ? new Point(hit.ColumnIndex, hit.RowIndex) : new Point(-1, -1);
        // Returning on an unchanged cell keeps repeated moves inside one cell from reselecting the
        // raw row.
        if (cell == _hoverCell)
        {
            return;
        }

        SetHover(cell);
        if (cell.X >= 0 && _firstRow is not null)
        {
            // _firstRow has the same display shape as the grid, so hit-test indices apply
            // directly.
            var row = _firstRow[cell.Y, cell.X];
            if (row >= 0)
            {
                _raw.SelectRowQuiet(row, tileIfPossible: true);
            }
        }
    }

    private void SetHover(Point cell)
    {
        var old = _hoverCell;
        _hoverCell = cell;
        InvalidateCross(old);
        InvalidateCross(cell);
    }

    private void InvalidateCross(Point c)
    {
        if (c.X < 0 || c.Y < 0)
        {
            return;
        }

        try
        {
            // Invalidating cell and both headers repaints the cross without redrawing the whole
            // grid.
            _heat.InvalidateCell(c.X, c.Y);
            _heat.InvalidateCell(c.X, -1);   // column header
            _heat.InvalidateCell(-1, c.Y);   // row header
        }
        catch
        {
        }
    }

    /// <summary>Raw-grid selection changed: marks the matching cell with a frame so you can see
    /// what the chosen sample maps to on the surface.</summary>
    private void SyncCellToRaw(int row)
    {
        if (_table is null || _cell is null)
        {
            return;
        }

        // Values are read from the row again and binned with the current geometry, so this matches
        // how Rebuild placed the sample.
        var rp = _table.Value(row, _cboRpm.SelectedItem as string);
        var ld = _table.Value(row, _cboLoad.SelectedItem as string);
        var old = _syncCell;
        _syncCell = new Point(-1, -1);
        if (!double.IsNaN(rp) && !double.IsNaN(ld))
        {
            var cb = RpmBin(rp);
            var lb = LoadBin(ld);
            // A sample whose load bin has no display row cannot be marked.
            if (cb >= 0 && lb >= 0 && _binToDisplay![lb] >= 0)
            {
                _syncCell = new Point(cb, _binToDisplay[lb]);
                // scroll the heat grid so the synced cell is in view
                try
                {
                    var rect = _heat.GetCellDisplayRectangle(cb, _syncCell.Y, false);
                    // A zero-width display rectangle means the cell is off-screen; scrolling
                    // leaves two rows and columns of context before it.
                    if (rect.Width == 0)
                    {
                        _heat.FirstDisplayedScrollingRowIndex = Math.Max(0, _syncCell.Y - 2);
                        _heat.FirstDisplayedScrollingColumnIndex = Math.Max(0, cb - 2);
                    }
                }
                catch
                {
                }
            }
        }

        // The previous frame is repainted to erase it even when the new sample maps to no cell.
        if (old.X >= 0)
        {
            try
            {
                _heat.InvalidateCell(old.X, old.Y);
            }
            catch
            {
            }
        }

        if (_syncCell.X >= 0)
        {
            try
            {
                _heat.InvalidateCell(_syncCell.X, _syncCell.Y);
            }
            catch
            {
            }
        }
    }
}
