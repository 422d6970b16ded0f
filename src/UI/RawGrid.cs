using SolvaLin.Data;

namespace SolvaLin.UI;

/// <summary>
/// The loaded log's raw rows, read cell by cell from the table on demand (virtual mode).
/// Fills its parent by itself.
/// </summary>
public sealed class RawGrid : DataGridView
{
    private LogTable? _table;
    /// <summary>Set while the code, not the user, changes the selection.</summary>
    private bool _quiet;

    /// <summary>Raised with the row index when the user selects a row.</summary>
    public event Action<int>? UserRowChanged;

    public RawGrid()
    {
        Dock = DockStyle.Fill;
        VirtualMode = true;
        ReadOnly = true;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        RowHeadersVisible = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = false;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        ColumnHeadersHeight = LogicalToDeviceUnits(26);
        RowTemplate.Height = LogicalToDeviceUnits(22);
        Theme.StyleGrid(this);
        Theme.DarkScrollbars(this);
        CellValueNeeded += (s, e) => e.Value = _table?.Text(e.RowIndex, e.ColumnIndex);
        SelectionChanged += (s, e) =>
        {
            if (!_quiet && CurrentRow != null) UserRowChanged?.Invoke(CurrentRow.Index);
        };
    }

    public void SetTable(LogTable? table)
    {
        _quiet = true;
        try
        {
            _table = table;
            RowCount = 0;
            Columns.Clear();
            if (table == null) return;
            var font = ColumnHeadersDefaultCellStyle.Font ?? Font;
            Columns.AddRange(table.Columns.Select(name => (DataGridViewColumn)new DataGridViewTextBoxColumn
            {
                HeaderText = name,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                // The sum of fill weights is capped, and logs may have hundreds of columns.
                FillWeight = 1f,
                Width = Math.Max(LogicalToDeviceUnits(60), TextRenderer.MeasureText(name, font).Width + LogicalToDeviceUnits(16)),
            }).ToArray());
            RowCount = table.RowCount;
        }
        finally { _quiet = false; }
    }

    /// <summary>
    /// Selects a row without raising UserRowChanged. bringIntoView scrolls only when the row is
    /// off-screen; tileIfPossible scrolls it to the top as far as the grid can scroll.
    /// </summary>
    public void SelectRowQuiet(int row, bool bringIntoView = false, bool tileIfPossible = false)
    {
        if (row < 0 || row >= RowCount) return;
        _quiet = true;
        try
        {
            if (tileIfPossible || (bringIntoView && !Rows[row].Displayed))
            {
                // Moving the current cell scrolls the grid on every platform (Mono ignores
                // FirstDisplayedScrollingRowIndex): to the top, then down until the row is first.
                int col = CurrentCell?.ColumnIndex ?? 0;
                CurrentCell = this[col, 0];
                CurrentCell = this[col, Math.Min(RowCount - 1, row + DisplayedRowCount(false) - 1)];
                CurrentCell = this[col, row];
            }
            ClearSelection();
            Rows[row].Selected = true;
        }
        finally { _quiet = false; }
    }
}
