using System.Globalization;
using System.Text.RegularExpressions;

namespace SolvaLin.Data;

/// <summary>
/// A loaded datalog. The rows are kept as raw text and a cell's text is split out on demand;
/// the parsed numeric values of every column are held as double[] arrays, with a one-off
/// min/max per column computed here.
/// </summary>
public sealed class LogTable
{
    private readonly List<string> _lines;
    private readonly char _delim;
    private readonly double[][] _values;
    private readonly bool[] _isNumeric;
    private readonly (double min, double max)[] _ranges;
    private readonly Dictionary<string, int> _index;
    /// <summary>
    /// Holds the split fields of _cachedRow; it is null until Text first loads a row, which always
    /// happens before it is read.
    /// </summary>
    private string[]? _cachedFields;

    public string SourcePath { get; }
    public string[] Columns { get; }
    public int RowCount => _lines.Count;
    public int ColumnCount => Columns.Length;

    /// <summary>First column whose name starts with "time" ("Time", "Time ms"); otherwise the first column.</summary>
    public string? TimeColumn { get; }
    public double[] TimeSeconds { get; }

    internal LogTable(string path, string[] columns, List<string> lines, char delim, double[][] values, bool[] isNumeric)
    {
        SourcePath = path;
        Columns = columns;
        _lines = lines;
        _delim = delim;
        _values = values;
        _isNumeric = isNumeric;
        _index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < columns.Length; i++)
            if (!_index.ContainsKey(columns[i])) _index[columns[i]] = i;

        _ranges = new (double, double)[columns.Length];
        for (int c = 0; c < columns.Length; c++)
        {
            double mn = double.PositiveInfinity, mx = double.NegativeInfinity;
            foreach (var v in values[c])
            {
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (v < mn) mn = v;
                if (v > mx) mx = v;
            }
            // A column without any finite value gets the range (0, 1) so axis scaling never
            // receives infinities.
            _ranges[c] = double.IsInfinity(mn) ? (0, 1) : (mn, mx);
        }

        TimeColumn = columns.Length > 0 ? columns[0] : null;
        // "\b" needs a word boundary after "time", so "Time ms" matches but "Timestamp" does not.
        var timeRx = new Regex(@"^time\b", RegexOptions.IgnoreCase);
        foreach (var c in columns)
            if (timeRx.IsMatch(c.Trim())) { TimeColumn = c; break; }
        TimeSeconds = new double[RowCount];
        if (TimeColumn != null)
        {
            var t = Get(TimeColumn);
            // Any "ms" in the name means milliseconds: 2500 in "Time ms" gives 2.5 s. A name that
            // merely contains "ms" is scaled the same way.
            bool ms = TimeColumn.IndexOf("ms", StringComparison.OrdinalIgnoreCase) >= 0;
            for (int i = 0; i < t.Length; i++) TimeSeconds[i] = ms ? t[i] / 1000.0 : t[i];
        }
    }

    public int IndexOf(string column) => column != null && _index.TryGetValue(column, out int i) ? i : -1;

    public bool IsNumeric(int col) => col >= 0 && col < _isNumeric.Length && _isNumeric[col];
    public bool IsNumeric(string col) => IsNumeric(IndexOf(col));

    /// <summary>
    /// An unknown column yields a new all-zero array of RowCount length rather than null; it is not
    /// stored in the table.
    /// </summary>
    public double[] Get(string column) => IndexOf(column) is { } i && i >= 0 ? _values[i] : new double[RowCount];
    /// <summary>
    /// No bounds check; an invalid index throws.
    /// </summary>
    public double[] Get(int col) => _values[col];

    public double Value(int row, string column)
    {
        int c = IndexOf(column);
        return c < 0 || row < 0 || row >= RowCount ? double.NaN : _values[c][row];
    }

    public (double min, double max) Range(string column) => IndexOf(column) is { } i && i >= 0 ? _ranges[i] : (0, 1);

    /// <summary>Raw text of one cell. Consecutive calls usually ask for cells of the same row,
    /// so the split of the last requested row is cached.</summary>
    private int _cachedRow = -1;
    public string Text(int row, int col)
    {
        if (row < 0 || row >= RowCount) return "";
        // Re-splitting happens only when the row changes, so reading all columns of one row splits
        // once.
        if (row != _cachedRow)
        {
            _cachedFields = LogLoader.SplitLine(_lines[row], _delim);
            _cachedRow = row;
        }
        return col >= _cachedFields!.Length ? "" : LogLoader.CleanField(_cachedFields[col]);
    }

    public IEnumerable<string> NumericColumns()
    {
        for (int i = 0; i < Columns.Length; i++)
            if (_isNumeric[i]) yield return Columns[i];
    }

    /// <summary>Returns a sensible default RPM x-axis: exact "RPM" header first, then anything containing RPM.</summary>
    public string? FindRpmColumn()
    {
        foreach (var c in NumericColumns())
            if (string.Equals(c, "RPM", StringComparison.OrdinalIgnoreCase)) return c;
        foreach (var c in NumericColumns())
            if (c.IndexOf("RPM", StringComparison.OrdinalIgnoreCase) >= 0) return c;
        return null;
    }

    /// <summary>Loose double parse: accepts culture style, invariant and comma/point swaps.</summary>
    public static bool TryParseLooseDouble(string s, out double v)
    {
        v = double.NaN;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // The invariant culture is tried first so "1.5" parses the same on any machine.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return true;
        // A lone comma without a point is read as a decimal comma: "1,5" gives 1.5. "1,234" gives
        // 1.234 as well, since a cell alone cannot tell a thousands group from three decimals.
        if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0
            && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return true;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return true;
        v = double.NaN;
        return false;
    }
}
