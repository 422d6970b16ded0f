/*
 * Hosts the viewer window: it loads a delimited log on a background task, then fills the X-axis
 * combo, the channel checklist, the time-series chart, the raw grid and the 3D table from the
 * resulting LogTable. Every way of opening a file (dialog, drag-drop, recent list, startup
 * argument, watch prompt) goes through OpenLog, which calls ApplyTable and then watches that
 * file's folder. Watch mode collects create and rename events into a pending set and debounces
 * them with a 700 ms UI timer. It then waits for the newest file to stop growing and asks before
 * opening it. The flags _suppressChecks and _syncingSettings stop programmatic control updates
 * from feeding back into the handlers, and the checked channel names live in a case-insensitive
 * set that outlives each table and is saved on close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using SolvaLin.Data;

namespace SolvaLin.UI;

/// <summary>
/// Main window: menu bar, open/drag-drop, channel checkboxes, the stacked
/// time-series chart, the raw data grid, and a watch-folder mode for live logs.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared text used for the window title, the recent-files manager and the help dialog caption.
    /// </summary>
    public const string AppName = "TN Log Viewer";

    /// <summary>
    /// Extensions accepted by QueueWatched; they are compared ignoring case, so ".CSV" also
    /// qualifies.
    /// </summary>
    private static readonly string[] WatchExts = { ".csv", ".tsv", ".txt" };
    /// <summary>
    /// Per-user file holding the round-trip ("o") UTC timestamp of the last browser launch made on
    /// close.
    /// </summary>
    private static readonly string LastSiteOpenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolvaLin", "last_site_open.txt");

    /// <summary>
    /// Loaded once before BuildUi because several controls take their initial state from it; the
    /// option setters and ChannelsChanged change it in memory, and it is written to disk only in
    /// FormClosing.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Opened in the Shown handler, and only if the file exists at that moment.
    /// </summary>
    private readonly string? _startupFile;
    /// <summary>
    /// Checked channel names, case-insensitive; kept across loads, so it can hold names that the
    /// current table lacks.
    /// </summary>
    private readonly HashSet<string> _checked;

    /// <summary>
    /// Null until the first successful load; most handlers return early while it is null.
    /// </summary>
    private LogTable? _table;

    // ---- controls ----
    private MenuStrip _menu = null!;
    /// <summary>
    /// The three option items mirror the option checkboxes; SyncViewOptionUi writes both from
    /// _settings.
    /// </summary>
    private ToolStripMenuItem _miSingle = null!, _miLockY = null!, _miHover = null!, _miWatch = null!, _miOpenRecent = null!;
    private DarkTabStrip _tabs = null!;
    private Panel _pageStandard = null!;
    private Heatmap3DView _page3D = null!;
    private SplitContainer _split = null!;
    private TimeSeriesView _chart = null!;
    private RawGrid _grid = null!;
    private ComboBox _cboX = null!;
    private CheckBox _chkSingle = null!, _chkLockY = null!, _chkHover = null!;
    private TextBox _txtFilter = null!;
    private CheckedListBox _clbY = null!;
    private StatusStrip _status = null!;
    private ToolStripStatusLabel _stFile = null!, _stRows = null!, _stWatch = null!;
    private RecentFilesManager _mru = null!;
    /// <summary>
    /// _suppressChecks makes ItemCheck and the X combo handler ignore list and combo changes made
    /// by code; _syncingSettings makes the option setters ignore the CheckedChanged events that
    /// SyncViewOptionUi triggers.
    /// </summary>
    private bool _suppressChecks, _syncingSettings;

    // ---- watch folder state ----
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can touch controls and
    /// _pendingFiles without locking.
    /// </summary>
    private System.Windows.Forms.Timer? _watchDebounce;
    /// <summary>
    /// Full paths seen since the last tick; as a set, repeated events for the same file count once.
    /// </summary>
    private readonly HashSet<string> _pendingFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while HandleWatchTick waits on a file or shows its prompt.
    /// </summary>
    private bool _promptOpen;
    /// <summary>
    /// Allows one OpenLog at a time; a request made during a load is dropped, not queued.
    /// </summary>
    private bool _loading;

    public MainForm(string? startupFile = null)
    {
        _settings = AppSettings.Load();
        _checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _startupFile = startupFile;

        Text = AppName;
        Icon = Theme.AppIcon() ?? Icon;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.UiFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Scales with the display's DPI (96 = 100%) so spacing matches the UI.
        ClientSize = new Size(1300, 820);
        MinimumSize = new Size(800, 500);
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;
        KeyPreview = true;

        // Restores the saved channel choice before any table exists; it takes effect when the
        // first table is applied.
        foreach (string c in _settings.LastCheckedY) _checked.Add(c);

        BuildUi();

        // Accepts only file drops; any other data gets the no-drop cursor.
        DragEnter += (s, e) =>
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (s, e) =>
        {
            var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
            // Only the first dropped file is opened; the rest are ignored.
            if (files != null && files.Length > 0 && File.Exists(files[0])) OpenLog(files[0]);
        };
        // Once the native handle exists, switch the title bar to the dark theme.
        HandleCreated += (s, e) => Theme.UseDarkTitleBar(this);

        Shown += (s, e) =>
        {
            // Runs in Shown, when the real height is known. The ratio is clamped to 0.2–0.85, so a
            // saved 0.9 on a 600 px split gives 510. The catch absorbs the exception
            // SplitterDistance throws when the value breaks the panel minimum sizes.
            try { _split.SplitterDistance = (int)(_split.Height * Math.Max(0.2, Math.Min(0.85, _settings.SplitRatio))); }
            catch { }

            if (!string.IsNullOrEmpty(_startupFile) && File.Exists(_startupFile))
                OpenLog(_startupFile!);
        };

        FormClosing += (s, e) =>
        {
            // A zero height is skipped so no infinite or NaN ratio is stored.
            try { if (_split.Height > 0) _settings.SplitRatio = (double)_split.SplitterDistance / _split.Height; }
            catch { }
            // Stores table column order first, then names from other logs, so a selection not
            // present in this file still persists.
            _settings.LastCheckedY = OrderedChecked();
            _settings.Save();
        };

        FormClosed += (s, e) =>
        {
            // Disposes the watcher and timer before the form goes away, so no event reaches a
            // closed form.
            StopWatching();
            // At most once per 24 hours, as tracked by LastSiteOpenPath, this opens a web page in
            // the default browser.
            TryOpenMelroNixOncePerDay();
        };
    }

    // ===================================================================
    #region UI construction

    private void BuildUi()
    {
        // Layout is suspended while the control tree is built and resumed with a full layout pass
        // at the end.
        SuspendLayout();

        // ---- menu ----
        _menu = new MenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = Theme.Panel,
            ForeColor = Theme.Text,
            Dock = DockStyle.Fill,
            AutoSize = false,
            Height = LogicalToDeviceUnits(36),
            Padding = new Padding(10, 5, 4, 3),
            GripStyle = ToolStripGripStyle.Hidden,
            Font = new Font("Segoe UI", 11),
        };

        var mFile = new ToolStripMenuItem("&File");
        mFile.DropDownItems.Add(new ToolStripMenuItem("&Open…", null, (s, e) => OpenViaDialog()) { ShortcutKeys = Keys.Control | Keys.O });
        _miOpenRecent = new ToolStripMenuItem("Open &Recent");
        mFile.DropDownItems.Add(_miOpenRecent);
        _miWatch = new ToolStripMenuItem("&Watch Folder…", null, (s, e) => ToggleWatchFolder());
        mFile.DropDownItems.Add(_miWatch);
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add(new ToolStripMenuItem("Save Chart as &PNG…", null, (s, e) => _chart.SavePngInteractive())
            { ShortcutKeys = Keys.Control | Keys.S });
        mFile.DropDownItems.Add(new ToolStripMenuItem("&Copy Chart Image", null, (s, e) => _chart.CopyImage())
            { ShortcutKeys = Keys.Control | Keys.Shift | Keys.C });
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (s, e) => Close()));

        var mView = new ToolStripMenuItem("&View");
        _miSingle = new ToolStripMenuItem("&Single View", null, (s, e) => SetSingleView(!_settings.SingleView))
            { ShortcutKeys = Keys.Control | Keys.D1 };
        _miLockY = new ToolStripMenuItem("&Lock Y Range", null, (s, e) => SetLockY(!_settings.LockYAxis))
            { ShortcutKeys = Keys.Control | Keys.L };
        _miHover = new ToolStripMenuItem("&Hover Selects Row", null, (s, e) => SetHover(!_settings.HoverSelectsRow));
        mView.DropDownItems.Add(_miSingle);
        mView.DropDownItems.Add(_miLockY);
        mView.DropDownItems.Add(_miHover);
        mView.DropDownItems.Add(new ToolStripSeparator());
        mView.DropDownItems.Add(new ToolStripMenuItem("&Reset Zoom", null, (s, e) => _chart.ResetView())
            { ShortcutKeys = Keys.Control | Keys.D0 });

        var mHelp = new ToolStripMenuItem("&Help");
        mHelp.DropDownItems.Add(new ToolStripMenuItem("Chart &Controls…", null, (s, e) => ShowControlsHelp())
            { ShortcutKeys = Keys.F1 });

        _menu.Items.AddRange(new ToolStripItem[] { mFile, mView, mHelp });
        // Registering the strip as MainMenuStrip lets the form route Alt-key menu access to it.
        MainMenuStrip = _menu;

        // Index 0 shows the standard page and index 1 the 3D view; both pages sit in one panel and
        // only their Visible flags are switched.
        _tabs = new DarkTabStrip(new[] { "Standard View", "3D Table" })
        {
            Dock = DockStyle.Fill,
            Height = LogicalToDeviceUnits(40),
            Margin = Padding.Empty
        };

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = Padding.Empty };

        _pageStandard = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = Padding.Empty };
        _page3D = new Heatmap3DView(_settings) { Dock = DockStyle.Fill, Visible = false, Margin = Padding.Empty };

        content.Controls.Add(_pageStandard);
        content.Controls.Add(_page3D);

        _tabs.SelectedIndexChanged += (s, e) =>
        {
            _pageStandard.Visible = _tabs.SelectedIndex == 0;
            _page3D.Visible = _tabs.SelectedIndex == 1;
        };

        BuildStandardPage();

        // ---- status bar ----
        _status = new StatusStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = Theme.BgAlt,
            SizingGrip = true,
            Dock = DockStyle.Fill,
            AutoSize = false,
            Height = LogicalToDeviceUnits(28)
        };
        // Spring makes the file label take the leftover width, pushing the row count and watch
        // labels to the right.
        _stFile = new ToolStripStatusLabel("No file loaded") { ForeColor = Theme.Text, Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _stRows = new ToolStripStatusLabel("") { ForeColor = Theme.TextDim };
        _stWatch = new ToolStripStatusLabel("Not watching") { ForeColor = Theme.TextDim, IsLink = false };
        // Clicking the watch label behaves like the menu item: it stops an active watch or asks
        // for a folder.
        _stWatch.Click += (s, e) => ToggleWatchFolder();
        _status.Items.AddRange(new ToolStripItem[] { _stFile, _stRows, _stWatch });

        // ---- root layout ----
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Theme.Bg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The fixed rows use the already DPI-scaled control heights; the content row takes
        // whatever remains.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, _menu.Height));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, _tabs.Height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, _status.Height));
        root.Controls.Add(_menu, 0, 0);
        root.Controls.Add(_tabs, 0, 1);
        root.Controls.Add(content, 0, 2);
        root.Controls.Add(_status, 0, 3);
        Controls.Add(root);

        _mru = new RecentFilesManager(AppName);
        // Entries in the recent list are opened through the same OpenLog path as every other
        // source.
        _mru.Attach(_miOpenRecent, OpenLog);
        // The checkboxes were created with settings values; this also brings the menu items'
        // Checked state in line.
        SyncViewOptionUi();

        ResumeLayout(true);
    }

    private void BuildStandardPage()
    {
        // Heights are given in 96-DPI units and scaled, so 64 becomes 96 px at 150%.
        int barH = LogicalToDeviceUnits(64), optionsH = LogicalToDeviceUnits(40);

        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Bg,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, barH));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, optionsH));
        col.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // X-axis row (controls are placed side by side and vertically centred).
        var barTop = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BgAlt, Margin = Padding.Empty };
        var xLabel = Theme.MakeLabel("X axis:");
        xLabel.AutoSize = true;
        barTop.Controls.Add(xLabel);

        _cboX = Theme.MakeCombo(220);
        // Keeps the current zoom (resetView: false). It rebuilds the list because the new X column
        // must drop out of it, then resends the plotted channels. Skipped while ApplyTable refills
        // the combo.
        _cboX.SelectedIndexChanged += (s, e) =>
        {
            if (_suppressChecks || _table == null || _cboX.SelectedItem == null) return;
            _chart.SetXColumn((string)_cboX.SelectedItem, resetView: false);
            FillChannelList();
            ChannelsChanged();
        };
        barTop.Controls.Add(_cboX);

        var btnReset = Theme.MakeButton("Reset View", 116); btnReset.Click += (s, e) => _chart.ResetView();
        // The factors are 0.5 for zooming in and 2 for zooming out.
        var btnIn = Theme.MakeButton("Zoom +", 88); btnIn.Click += (s, e) => _chart.ZoomAround(double.NaN, 0.5);
        var btnOut = Theme.MakeButton("Zoom −", 88); btnOut.Click += (s, e) => _chart.ZoomAround(double.NaN, 2);
        barTop.Controls.Add(btnReset); barTop.Controls.Add(btnIn); barTop.Controls.Add(btnOut);
        // Re-centres the bar's controls whenever its size or font changes, including the first
        // layout pass.
        barTop.Resize += (s, e) => LayoutTopBar();
        barTop.FontChanged += (s, e) => LayoutTopBar();

        // Options row
        var optionsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            AutoScroll = true,
            Padding = new Padding(6, 4, 6, 3),
            BackColor = Theme.BgAlt,
            Margin = Padding.Empty
        };
        _chkSingle = Theme.MakeCheck("Single view", _settings.SingleView);
        // The checkboxes go through the same setters as the View menu, so both stay in step.
        _chkSingle.CheckedChanged += (s, e) => SetSingleView(_chkSingle.Checked);
        _chkLockY = Theme.MakeCheck("Lock Y range", _settings.LockYAxis);
        _chkLockY.CheckedChanged += (s, e) => SetLockY(_chkLockY.Checked);
        _chkHover = Theme.MakeCheck("Hover selects row", _settings.HoverSelectsRow);
        _chkHover.CheckedChanged += (s, e) => SetHover(_chkHover.Checked);
        optionsRow.Controls.Add(_chkSingle);
        optionsRow.Controls.Add(_chkLockY);
        optionsRow.Controls.Add(_chkHover);
        // Hint: keyboard help lives behind F1 so the strip stays uncluttered.
        var hint = Theme.MakeLabel("Ctrl+wheel zoom · drag to zoom · right-drag pan · dbl-click reset · F1 help");
        hint.ForeColor = Theme.TextDim;
        hint.Margin = new Padding(16, 7, 3, 3);
        optionsRow.Controls.Add(hint);

        // split: chart (top) / grid (bottom)
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 5,
            BackColor = Theme.Border,
            Panel1MinSize = 150,
            Panel2MinSize = 90,
            Margin = Padding.Empty
        };
        _split.Panel1.BackColor = Theme.Bg;
        _split.Panel2.BackColor = Theme.Bg;

        _chart = new TimeSeriesView
        {
            Dock = DockStyle.Fill,
            SingleView = _settings.SingleView,
            LockY = _settings.LockYAxis
        };
        // Hover moves the grid selection only while the option is on; the option is read on each
        // event, so toggling needs no rewiring.
        _chart.HoverRowChanged += row =>
        {
            if (!_settings.HoverSelectsRow) return;
            _grid.SelectRowQuiet(row, bringIntoView: true);
        };
        _split.Panel1.Controls.Add(_chart);

        // ---- lower half: channel list ----
        var lower = new Panel { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(110), BackColor = Theme.BgAlt, Padding = new Padding(6, 6, 6, 6) };

        var leftCol = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = LogicalToDeviceUnits(190),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.BgAlt,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        var channelsHeader = Theme.MakeLabel("Channels");
        channelsHeader.Margin = new Padding(2, 2, 2, 4);
        _txtFilter = new TextBox
        {
            Width = LogicalToDeviceUnits(170),
            BackColor = Theme.Input,
            ForeColor = Theme.TextBright,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(2, 2, 2, 6)
        };
        _txtFilter.TextChanged += (s, e) => FillChannelList();
        var btnAll = Theme.MakeButton("Clear all", 96); btnAll.Margin = new Padding(2);
        // Clears every remembered name, including names not in the current table, then rebuilds
        // and replots.
        btnAll.Click += (s, e) => { _checked.Clear(); FillChannelList(); ChannelsChanged(); };
        leftCol.Controls.Add(channelsHeader);
        leftCol.Controls.Add(_txtFilter);
        leftCol.Controls.Add(btnAll);

        _clbY = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            MultiColumn = true,
            ColumnWidth = LogicalToDeviceUnits(200),
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(0x22, 0x22, 0x22),
            ForeColor = Theme.TextBright,
        };
        Theme.DarkScrollbars(_clbY);
        // ItemCheck fires before the item's state changes, so the new state is read from
        // e.NewValue rather than from the list.
        _clbY.ItemCheck += (s, e) =>
        {
            if (_suppressChecks) return;
            string name = (string)_clbY.Items[e.Index];
            if (e.NewValue == CheckState.Checked) _checked.Add(name);
            else _checked.Remove(name);
            // Apply after the item check completes so CheckedItems is current.
            BeginInvoke(new Action(ChannelsChanged));
        };

        lower.Controls.Add(_clbY); // fill first
        lower.Controls.Add(leftCol); // dock left on top

        _grid = new RawGrid();
        // Choosing a grid row centres the chart on it; hover goes the other way, from chart to
        // grid.
        _grid.UserRowChanged += row => _chart.CenterOnRow(row);
        _split.Panel2.Controls.Add(_grid);
        _split.Panel2.Controls.Add(lower);

        // Assemble the column: controls row, then split fills the rest.
        col.Controls.Add(barTop, 0, 0);
        col.Controls.Add(optionsRow, 0, 1);
        col.Controls.Add(_split, 0, 2);
        _pageStandard.Controls.Add(col);

        // Places the label, combo and buttons left to right, starting 12 units in with 8-unit
        // gaps, each centred vertically. Buttons grow to at least 40 units high (or font height +
        // 18) and to text width + 22. Example: a 64 px bar and a 40 px button give top = 12. It
        // does nothing while the bar has no height.
        void LayoutTopBar()
        {
            int gap = LogicalToDeviceUnits(8);
            int x = LogicalToDeviceUnits(12);
            int h = barTop.ClientSize.Height;
            if (h < 1) return;
            foreach (Control ctl in new Control[] { xLabel, _cboX, btnReset, btnIn, btnOut })
            {
                if (ctl is Button)
                {
                    ctl.Height = Math.Max(LogicalToDeviceUnits(40), ctl.Font.Height + LogicalToDeviceUnits(18));
                    ctl.Width = Math.Max(ctl.Width, TextRenderer.MeasureText(ctl.Text, ctl.Font).Width + LogicalToDeviceUnits(22));
                }
                ctl.Location = new Point(x, Math.Max(0, (h - ctl.Height) / 2));
                x += ctl.Width + gap;
            }
        }
    }

    #endregion

    // ===================================================================
    #region View options

    private void SetSingleView(bool on)
    {
        // When SyncViewOptionUi sets _chkSingle.Checked, the resulting CheckedChanged calls back
        // here and returns at once, which prevents recursion.
        if (_syncingSettings) return;
        _settings.SingleView = on;
        _chart.SingleView = on;
        SyncViewOptionUi();
    }

    private void SetLockY(bool on)
    {
        if (_syncingSettings) return;
        _settings.LockYAxis = on;
        _chart.LockY = on;
        SyncViewOptionUi();
    }

    private void SetHover(bool on)
    {
        if (_syncingSettings) return;
        _settings.HoverSelectsRow = on;
        SyncViewOptionUi();
    }

    /// <summary>
    /// Each chained assignment sets the menu item and the checkbox to the same setting; the finally
    /// clears the flag even if a setter throws.
    /// </summary>
    private void SyncViewOptionUi()
    {
        _syncingSettings = true;
        try
        {
            _miSingle.Checked = _chkSingle.Checked = _settings.SingleView;
            _miLockY.Checked = _chkLockY.Checked = _settings.LockYAxis;
            _miHover.Checked = _chkHover.Checked = _settings.HoverSelectsRow;
        }
        finally { _syncingSettings = false; }
    }

    #endregion

    // ===================================================================
    #region Channel list

    private List<string> OrderedChecked()
    {
        // Without a table this is the set's own enumeration order. Example with a table: checked
        // {B, Z} and numeric columns A, B, C give [B, Z], table order first and then names the
        // table lacks.
        if (_table == null) return _checked.ToList();
        var ordered = _table.NumericColumns().Where(c => _checked.Contains(c)).ToList();
        ordered.AddRange(_checked.Where(c => !ordered.Contains(c, StringComparer.OrdinalIgnoreCase)));
        return ordered;
    }

    private void FillChannelList()
    {
        // Rebuilds the checklist from the numeric columns. It skips the X column and names not
        // containing the filter text (case-insensitive), and takes each check state from _checked.
        // Filtering only hides items, so hidden channels stay checked and plotted. The early
        // return still runs the finally block.
        _suppressChecks = true;
        _clbY.BeginUpdate();
        try
        {
            _clbY.Items.Clear();
            if (_table == null) return;
            string filter = _txtFilter.Text.Trim();
            string? xCol = _cboX.SelectedItem as string;
            foreach (string name in _table.NumericColumns())
            {
                if (string.Equals(name, xCol, StringComparison.OrdinalIgnoreCase)) continue;
                if (filter.Length > 0 && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                _clbY.Items.Add(name, _checked.Contains(name));
            }
        }
        finally
        {
            _clbY.EndUpdate();
            _suppressChecks = false;
        }
    }

    /// <summary>
    /// Unlike OrderedChecked, only channels in the current table are passed to the chart. The X
    /// column is excluded just as FillChannelList excludes it from the list, so a channel is never
    /// plotted against itself.
    /// </summary>
    private List<string> PlottedChannels() => _table!.NumericColumns().Where(c => _checked.Contains(c)
        && !string.Equals(c, _cboX.SelectedItem as string, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Pushes the plotted channels to the chart and records the selection in memory; nothing is
    /// saved until the form closes.
    /// </summary>
    private void ChannelsChanged()
    {
        if (_table == null) return;
        _chart.SetChannels(PlottedChannels());
        _settings.LastCheckedY = OrderedChecked();
    }

    #endregion

    // ===================================================================
    #region Open / load

    private void OpenViaDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Log files (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|All files (*.*)|*.*",
            Title = "Open Log"
        };
        if (_table != null)
        {
            // Starts the dialog in the current file's folder; a path error leaves the dialog's
            // default.
            try { dlg.InitialDirectory = Path.GetDirectoryName(_table.SourcePath); }
            catch { }
        }
        if (dlg.ShowDialog(this) == DialogResult.OK) OpenLog(dlg.FileName);
    }

    /// <summary>
    /// Declared async void so it can serve directly as an event callback. Parsing runs on the
    /// thread pool; after the await, execution resumes on the UI thread, so ApplyTable can touch
    /// controls. On success it also retargets the folder watch to this file's folder, replacing any
    /// folder chosen before. On failure the status bar goes back to the previous file.
    /// </summary>
    private async void OpenLog(string path)
    {
        if (_loading) return;
        _loading = true;
        UseWaitCursor = true;
        _stFile.Text = "Loading " + Path.GetFileName(path) + "…";
        try
        {
            LogTable table = await Task.Run(() => LogLoader.Load(path));
            ApplyTable(table);
            _mru.Add(path);
            // GetFullPath makes a bare relative name from the command line still yield a
            // directory.
            StartWatching(Path.GetDirectoryName(Path.GetFullPath(path))!);
        }
        catch (Exception ex)
        {
            _stFile.Text = _table != null ? FileStatus(_table.SourcePath) : "No file loaded";
            MessageBox.Show(this, "Failed to load log:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _loading = false;
        }
    }

    /// <summary>
    /// The combo is filled under _suppressChecks, so its SelectedIndexChanged handler does not
    /// replot against a half-built state. The channel defaults, list, grid, chart and 3D view
    /// follow.
    /// </summary>
    private void ApplyTable(LogTable table)
    {
        _table = table;

        _suppressChecks = true;
        try
        {
            _cboX.Items.Clear();
            foreach (string c in table.Columns) _cboX.Items.Add(c);
            int xi = table.TimeColumn != null ? _cboX.Items.IndexOf(table.TimeColumn) : -1;
            // Defaults X to the time column when present, otherwise to the first column, or to no
            // selection when the table has no columns.
            _cboX.SelectedIndex = xi >= 0 ? xi : (_cboX.Items.Count > 0 ? 0 : -1);
        }
        finally { _suppressChecks = false; }

        // Auto-check RPM if nothing checked yet.
        if (_checked.Count == 0 || !table.NumericColumns().Any(c => _checked.Contains(c)))
        {
            foreach (string c in table.NumericColumns())
                if (c.IndexOf("rpm", StringComparison.OrdinalIgnoreCase) >= 0) _checked.Add(c);
        }

        FillChannelList();
        _grid.SetTable(table);

        _chart.SetData(table, _cboX.SelectedItem as string, PlottedChannels());
        _page3D.SetTable(table);

        Text = $"{AppName} — {Path.GetFileName(table.SourcePath)}";
        _stFile.Text = FileStatus(table.SourcePath);
        // N0 adds group separators, e.g. 12345 rows shows as "12,345 rows" in an English culture.
        _stRows.Text = $"{table.RowCount:N0} rows · {table.ColumnCount} columns";
    }

    /// <summary>File name plus when it was created, e.g. "log.csv   ·   Created 2/26/2026 5:59:26 PM (3 days ago)".</summary>
    private static string FileStatus(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            DateTime created = fi.CreationTime;
            TimeSpan age = DateTime.Now - created;
            string rel = age.TotalDays >= 1 ? $"{Math.Floor(age.TotalDays)} day{(age.TotalDays >= 2 ? "s" : "")} ago"
                       : age.TotalHours >= 1 ? $"{Math.Floor(age.TotalHours)} hour{(age.TotalHours >= 2 ? "s" : "")} ago"
                       : age.TotalMinutes >= 1 ? $"{Math.Floor(age.TotalMinutes)} minute{(age.TotalMinutes >= 2 ? "s" : "")} ago"
                       : "just now";
            return $"{fi.Name}   ·   Created {created:G} ({rel})";
        }
        catch { return Path.GetFileName(path); }
    }

    #endregion

    // ===================================================================
    #region Watch folder

    private void ToggleWatchFolder()
    {
        // Acts as a toggle: an active watch is stopped without asking; otherwise the user picks a
        // folder, defaulting to the current file's folder.
        if (_watcher != null)
        {
            StopWatching();
            return;
        }
        using var dlg = new FolderBrowserDialog { Description = "Select a folder to watch for new logs (*.csv, *.tsv, *.txt)" };
        if (_table != null)
        {
            try { dlg.SelectedPath = Path.GetDirectoryName(_table.SourcePath); }
            catch { }
        }
        if (dlg.ShowDialog(this) == DialogResult.OK && Directory.Exists(dlg.SelectedPath))
            StartWatching(dlg.SelectedPath);
    }

    private void StartWatching(string folder)
    {
        // Tears down any previous watcher first, so at most one watcher and one timer exist.
        StopWatching();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

        try
        {
            // Each event restarts this 700 ms timer, so a burst of events yields one tick 700 ms
            // after the last.
            _watchDebounce = new System.Windows.Forms.Timer { Interval = 700 };
            // Stopping first keeps the timer from ticking again while HandleWatchTick is awaiting.
            _watchDebounce.Tick += async (s, e) => { _watchDebounce!.Stop(); await HandleWatchTick(); };

            _watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                Filter = "*.*",
                SynchronizingObject = this // callbacks are already on the UI thread
            };
            _watcher.Created += (s, e) => QueueWatched(e.FullPath);
            _watcher.Renamed += (s, e) => QueueWatched(e.FullPath);
            // Raising is enabled only after both handlers are attached.
            _watcher.EnableRaisingEvents = true;
            _stWatch.Text = "Watching: " + new DirectoryInfo(folder).Name;
            _stWatch.ToolTipText = folder + "\n(click to stop)";
            _stWatch.ForeColor = Color.FromArgb(0x78, 0xC8, 0x78);
            _miWatch.Text = "Stop &Watching Folder";
        }
        catch
        {
            // If the watcher cannot be created, any partial state is torn down and the status goes
            // back to "Not watching".
            StopWatching();
        }
    }

    private void StopWatching()
    {
        try
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }
            _watchDebounce?.Stop();
            _watchDebounce?.Dispose();
        }
        catch { }
        // Fields are reset outside the try, so state clears even if Dispose throws. The IsDisposed
        // check matters because this also runs from FormClosed.
        _watcher = null;
        _watchDebounce = null;
        _pendingFiles.Clear();
        if (_stWatch != null && !IsDisposed)
        {
            _stWatch.Text = "Not watching";
            _stWatch.ToolTipText = "Click to watch a folder";
            _stWatch.ForeColor = Theme.TextDim;
            _miWatch.Text = "&Watch Folder…";
        }
    }

    private void QueueWatched(string path)
    {
        // The watcher filter is "*.*", so extensions are checked here; a file with no extension is
        // rejected.
        if (!WatchExts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) return;
        _pendingFiles.Add(path);
        // Stop followed by Start restarts the interval rather than letting an earlier countdown
        // finish.
        _watchDebounce?.Stop();
        _watchDebounce?.Start();
    }

    private async Task HandleWatchTick()
    {
        // _promptOpen stops a second prompt from stacking while a file is awaited or its prompt is
        // open. Anything queued in the meantime stays in _pendingFiles until a later event
        // restarts the timer.
        if (_promptOpen || _pendingFiles.Count == 0) return;

        // Files deleted before the tick are dropped. Of the rest, only the one written most
        // recently is considered, and the others are discarded, so each tick leads to at most one
        // prompt.
        FileInfo? newest = _pendingFiles.Where(File.Exists).Select(p => new FileInfo(p))
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        _pendingFiles.Clear();
        if (newest == null) return;

        // Ignore the file we're already showing.
        if (_table != null && string.Equals(Path.GetFullPath(_table.SourcePath), newest.FullName, StringComparison.OrdinalIgnoreCase))
            return;

        _promptOpen = true;
        try
        {
            // Wait until the writer releases it. A file still being written is queued again, so a
            // live log is offered once its writer stops.
            if (!await WaitForFileReady(newest.FullName, TimeSpan.FromSeconds(6))) { QueueWatched(newest.FullName); return; }
            var ans = MessageBox.Show(this,
                "New log detected:\n\n" + newest.Name + "\n\nOpen it now?",
                "New file found", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Not awaited; OpenLog's own _loading guard ignores it if another load is still
            // running.
            if (ans == DialogResult.Yes) OpenLog(newest.FullName);
        }
        finally { _promptOpen = false; }
    }

    /// <summary>
    /// Polls every 250 ms. Opening with FileShare.Read fails while another process holds write
    /// access. The file counts as ready when two successive opens see the same nonzero length.
    /// Example: 1000 then 1200 then 1200 returns true on the third poll. A file that stays empty
    /// never counts as ready, and the method returns false after the timeout.
    /// </summary>
    private static async Task<bool> WaitForFileReady(string path, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        long lastLen = -1;
        while (sw.Elapsed < timeout)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (fs.Length == lastLen && fs.Length > 0) return true;
                lastLen = fs.Length;
            }
            catch { /* still locked */ }
            await Task.Delay(250);
        }
        return false;
    }

    #endregion

    // ===================================================================
    #region Help

    private void ShowControlsHelp()
    {
        // Tabs in the text line the key names up with their descriptions in the message box.
        MessageBox.Show(this,
            "Chart controls\n\n" +
            "Mouse wheel\tScroll stacked panels (zooms if nothing to scroll)\n" +
            "Ctrl/Shift + wheel\tZoom time axis at the cursor\n" +
            "Left-drag\tZoom to the selected range\n" +
            "Right/Middle-drag\tPan\n" +
            "Double-click\tReset zoom\n" +
            "Right-click\tMenu (reset, save/copy image)\n\n" +
            "Keyboard (click a chart first)\n\n" +
            "← / →\t\tPan (Shift = half a screen)\n" +
            "PgUp / PgDn\tPan a full screen\n" +
            "Home / End\tJump to start / end\n" +
            "+ / −\t\tZoom in / out\n" +
            "Esc\t\tReset zoom\n\n" +
            "Selecting a row in the table centres the chart on it.",
            AppName + " — Controls", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    #endregion

    // ===================================================================
    #region Scheduled tuner-site visit (once per 24h)

    private static void TryOpenMelroNixOncePerDay()
    {
        // A missing or unparsable stamp leaves last at DateTime.MinValue, which lets the page
        // open. If the launch throws, the stamp is still written, so no retry happens for 24
        // hours. If the directory or file write fails, the outer catch hides it and the next close
        // tries again.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastSiteOpenPath)!);
            DateTime last = DateTime.MinValue;
            if (File.Exists(LastSiteOpenPath))
                DateTime.TryParseExact(File.ReadAllText(LastSiteOpenPath).Trim(), "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out last);

            if (DateTime.UtcNow - last < TimeSpan.FromHours(24)) return;

            try { Process.Start(new ProcessStartInfo("https://melronix.com?utm_source=logger") { UseShellExecute = true }); }
            catch { }
            File.WriteAllText(LastSiteOpenPath, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    #endregion
}
