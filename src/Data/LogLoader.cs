/*
 * Turns a delimited text log into a LogTable. Load reads the whole file into lines and picks one
 * of three parsers: one for a first line carrying both pipes and commas, one for a Time or Frame
 * header line, and a generic fallback driven by delimiter statistics. Each parser returns the
 * column names, the raw data lines it keeps, and the delimiter. Build then widens the header where
 * needed, parses every cell into per-column arrays and flags the numeric columns. SplitLine and
 * CleanField are public because LogTable re-splits stored lines with them to show cell text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SolvaLin.Data;

/// <summary>
/// Loads ECU datalog CSV exports (Honda-style logs with a "Time"/"Frame" header, generic ECU
/// loggers) and the VCM scanner format whose header cells carry a "|" suffix.
///
/// The untouched source lines are kept so cell text can be split again on demand; numeric
/// values are parsed once while building the table.
/// </summary>
public static class LogLoader
{
    /// <summary>Loads a datalog file into a LogTable. Detects the file style automatically.</summary>
    public static LogTable Load(string path)
    {
        string[] raw = ReadAllLinesSmart(path);
        // A zero-byte file splits into one empty string and so also fails here; every parser below
        // reads lines[0] or a found header line.
        if (raw.All(string.IsNullOrWhiteSpace)) throw new InvalidDataException("The file is empty.");
        string[] header;
        List<string> data;
        char delim;
        // Order matters: IsHonda rejects any file with a pipe in its first 100 non-blank lines, so
        // files claimed by neither check go to the generic parser.
        if (IsVcmScanner(raw)) ParseVcm(raw, out header, out data, out delim);
        else if (IsHonda(raw)) ParseHonda(raw, out header, out data, out delim);
        else ParseGeneric(raw, out header, out data, out delim);
        return Build(path, header, data, delim);
    }

    // ---------- reading ----------

    /// <summary>
    /// Reads a text file into memory while sharing read, write and delete access (so a datalog
    /// currently open in the ECU software still loads), then splits it into lines.
    /// Strict UTF-8 first, Latin-1 fallback.
    /// </summary>
    private static string[] ReadAllLinesSmart(string path)
    {
        byte[] bytes;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        using (var ms = new MemoryStream())
        {
            fs.CopyTo(ms);
            bytes = ms.ToArray();
        }
        string text;
        // The second argument makes invalid byte sequences throw instead of becoming replacement
        // characters, which triggers the code page 28591 (Latin-1) fallback; Latin-1 maps every
        // byte, so that decode cannot fail.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(28591).GetString(bytes); }
        // GetString keeps a leading byte order mark as U+FEFF, which would otherwise stick to the
        // first header name.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        // CRLF is listed first so it counts as one break; a trailing newline leaves a final empty
        // entry that the parsers skip as blank.
        return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
    }

    /// <summary>Fixes moji-bake ("Â°", "Âµ", stray "Â"), trims, and removes surrounding quotes.</summary>
    public static string CleanField(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // UTF-8 text read as Latin-1 turns ° into Â° and µ into Âµ; those pairs are repaired
        // first, then any remaining Â is removed.
        if (s.IndexOf('Â') >= 0) s = s.Replace("Â°", "°").Replace("Âµ", "µ").Replace("Â", "");
        s = s.Trim().Trim('\uFEFF');
        // Only quotes wrapping the whole trimmed value are stripped, after which doubled quotes
        // collapse: "x""y" becomes x"y.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1].Replace("\"\"", "\"");
        return s;
    }

    /// <summary>Fast split for unquoted lines; quote aware state machine otherwise.</summary>
    public static string[] SplitLine(string line, char delim)
    {
        if (string.IsNullOrEmpty(line)) return Array.Empty<string>();
        if (line.IndexOf('"') < 0) return line.Split(delim);
        var parts = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Quote characters never reach the output; inside quotes a doubled quote emits one
                // literal quote. With a comma delimiter, a,"b,c","d""e" gives three cells: a, b,c
                // and d"e.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == delim && !quoted) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Uses the same quote rules as SplitLine without building strings, so an empty line counts as
    /// one field.
    /// </summary>
    private static int CountFields(string line, char delim)
    {
        bool quoted = false;
        int n = 0;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') i++;
                else quoted = !quoted;
            }
            else if (c == delim && !quoted) n++;
        }
        return n + 1;
    }

    /// <summary>
    /// Counts quoted and unquoted occurrences alike; because the comparison is strict, the earlier
    /// candidate wins a tie, and a line with none of the four returns '\0'.
    /// </summary>
    private static char BestDelimiter(string line)
    {
        char best = '\0';
        int bestCount = 0;
        foreach (char d in new[] { '\t', ',', ';', '|' })
        {
            int count = 0;
            foreach (char ch in line) if (ch == d) count++;
            if (count > bestCount) { bestCount = count; best = d; }
        }
        return best;
    }

    /// <summary>
    /// Clean, de-duplicate and fill gaps in a header: blank names become "Column n" and
    /// repeated names get a numeric suffix so every column name is unique.
    /// </summary>
    private static string[] Dedupe(IEnumerable<string> names, bool parenStyle)
    {
        // Case-insensitive, so RPM and rpm collide; for a repeated base name the value is the last
        // suffix number used.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        int i = 0;
        foreach (string name in names)
        {
            i++;
            string clean = CleanField(name);
            if (string.IsNullOrWhiteSpace(clean)) clean = parenStyle ? $"Column {i}" : $"Column{i}";
            string baseName = clean;
            if (seen.TryGetValue(baseName, out int n))
            {
                // Three cells named RPM give RPM, then RPM (2) or RPM_1, then RPM (3) or RPM_2.
                // The loop keeps counting past a generated name that a real column already uses.
                do { n++; clean = parenStyle ? $"{baseName} ({n})" : $"{baseName}_{n - 1}"; }
                while (seen.ContainsKey(clean));
                seen[baseName] = n;
            }
            else seen[baseName] = 1;
            seen[clean] = 1;
            output.Add(clean);
        }
        return output.ToArray();
    }

    // ---------- row heuristics ----------

    private static bool LooksLikeDataRow(string[] cells)
    {
        int numeric = 0;
        foreach (var c in cells)
            if (LogTable.TryParseLooseDouble(CleanField(c), out _)) numeric++;
        // With 10 cells, 5 must parse; with 4 cells, 3 must parse. Rows of fewer than three cells
        // never count as data.
        return numeric >= Math.Max(3, cells.Length / 2);
    }

    private static bool LooksLikeUnitsRow(string[] cells)
    {
        // Units row: empty, °C, -, %, (N*M), ... Mostly non-numeric punctuation.
        int nonEmpty = 0, unitLike = 0;
        foreach (var c in cells)
        {
            string t = CleanField(c);
            if (t.Length == 0) continue;
            nonEmpty++;
            // Cells over 8 characters, or containing digits, never count as unit-like. With 10
            // non-empty cells 7 must match.
            if (t.Length <= 8 && Regex.IsMatch(t, @"^[A-Za-z°%/\.µμ\-\(\)\[\]: ]+$"))
                unitLike++;
        }
        // At least 70% of the non-empty cells (and at least two) must be unit-like.
        return nonEmpty > 0 && unitLike >= Math.Max(2, (int)Math.Round(nonEmpty * 0.7));
    }

    // ---------- Honda VCM scanner ----------

    private static bool IsVcmScanner(string[] lines)
    {
        string l0 = lines[0];
        return l0.Contains("|") && l0.Contains(",");
    }

    private static void ParseVcm(string[] lines, out string[] header, out List<string> data, out char delim)
    {
        delim = ',';
        // The header is split on plain commas without quote handling; blank names left by trailing
        // commas are dropped.
        var names = lines[0].Split(',').ToList();
        while (names.Count > 0 && string.IsNullOrWhiteSpace(names[^1])) names.RemoveAt(names.Count - 1);
        // "Intake Air Temp|..." -> "Intake Air Temp": everything from the pipe on is dropped.
        header = Dedupe(names.Select(n => { int p = n.IndexOf('|'); return p > 0 ? n[..p] : n; }), true);
        data = new List<string>();
        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            data.Add(lines[i]);
        }
    }

    // ---------- Honda-style header / generic ECU logger / CSV ----------

    /// <summary>A Honda-style log has a "Time"/"Frame" column-header line within the first 100
    /// lines; files with "|" or a "[Channel Information]" section are handled elsewhere.</summary>
    private static bool IsHonda(string[] lines)
    {
        var head = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(100).ToList();
        if (head.Any(l => l.Contains("|"))) return false; // that's the VCM scanner job
        if (head.Any(l => l.StartsWith("[Channel Information]", StringComparison.OrdinalIgnoreCase))) return false;
        return FindHondaHeader(lines, out _) >= 0;
    }

    private static int FindHondaHeader(string[] lines, out char delim)
    {
        delim = ',';
        // Blank lines count toward the 100 scanned here. A header needs a delimiter other than
        // pipe, at least five fields, and a cell starting with Time or Frame, compared without
        // regard to case.
        for (int i = 0; i < Math.Min(lines.Length, 100); i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            char d = BestDelimiter(line);
            if (d is '\0' or '|') continue;
            string[] f = SplitLine(line, d);
            if (f.Length < 5) continue;
            if (!f.Any(c => CleanField(c).StartsWith("Time", StringComparison.OrdinalIgnoreCase)
                            || CleanField(c).StartsWith("Frame", StringComparison.OrdinalIgnoreCase)))
                continue;
            delim = d;
            return i;
        }
        return -1;
    }

    private static void ParseHonda(string[] lines, out string[] header, out List<string> data, out char delim)
    {
        // Relies on the header being found, which Load ensures by calling IsHonda first.
        int hi = FindHondaHeader(lines, out delim);
        header = Dedupe(SplitLine(lines[hi], delim), true);
        int start = hi + 1;
        if (start < lines.Length)
        {
            var c = SplitLine(lines[start], delim);
            // The line after the header is skipped only if it fails the data test and passes the
            // units test, so a real first data row is kept.
            if (!LooksLikeDataRow(c) && LooksLikeUnitsRow(c)) start++;
        }
        data = new List<string>();
        for (int i = start; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            // Every later line must pass the data test, so text-heavy lines such as a repeated
            // header are dropped.
            if (LooksLikeDataRow(SplitLine(lines[i], delim))) data.Add(lines[i]);
        }
    }

    private static void ParseGeneric(string[] lines, out string[] header, out List<string> data, out char delim)
    {
        // "[Channel Data]" style logger with an "Offset" header line.
        int hi = -1, bodyStart = -1;
        // The search stops at [Channel Data], so an Offset line is only found before that marker.
        for (int i = 0; i < lines.Length; i++)
        {
            if (bodyStart < 0 && lines[i].StartsWith("Offset", StringComparison.OrdinalIgnoreCase)) bodyStart = i;
            if (lines[i].StartsWith("[Channel Data]", StringComparison.OrdinalIgnoreCase))
            {
                hi = i + 1;
                break;
            }
        }
        var nonEmpty = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(500).ToList();

        delim = ',';
        int best = 1;
        int skip = 0;
        // A first non-blank line such as sep=; gives the delimiter directly as its fifth
        // character.
        if (nonEmpty.Count > 0 && nonEmpty[0].StartsWith("sep=", StringComparison.OrdinalIgnoreCase) && nonEmpty[0].Length >= 5)
        {
            delim = nonEmpty[0][4];
            skip = 1;
        }
        else
        {
            // Otherwise each candidate is scored by the median field count over up to 500
            // non-blank lines, ignoring one-field lines. Counts 3,5,5,5,7 give 5; an even count
            // takes the upper middle. Since best starts at 1 and the comparison is strict, comma
            // stays the default when nothing splits.
            foreach (char d in new[] { ',', '\t', ';', '|' })
            {
                var counts = nonEmpty.Select(l => CountFields(l, d)).Where(n => n > 1).OrderBy(n => n).ToList();
                if (counts.Count == 0) continue;
                int median = counts[counts.Count / 2];
                if (median > best) { best = median; delim = d; }
            }
        }

        int headerIdx, dataStart;
        if (hi >= 0 && bodyStart >= 0)
        {
            headerIdx = bodyStart;
            dataStart = hi;
        }
        else
        {
            headerIdx = 0;
            for (int i = skip; i < lines.Length; i++)
                if (!string.IsNullOrWhiteSpace(lines[i]) && CountFields(lines[i], delim) >= Math.Max(2, best))
                {
                    headerIdx = i;
                    break;
                }
            dataStart = headerIdx + 1;
            if (dataStart < lines.Length)
            {
                var next = SplitLine(lines[dataStart], delim);
                if (!LooksLikeDataRow(next) && LooksLikeUnitsRow(next)) dataStart++;
            }
        }
        header = Dedupe(SplitLine(lines[headerIdx], delim), false);
        data = new List<string>();
        for (int i = dataStart; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("[", StringComparison.Ordinal)) continue;
            var cells = SplitLine(line, delim);
            int nonEmptyCells = 0;
            foreach (var c in cells) if (!string.IsNullOrWhiteSpace(c)) nonEmptyCells++;
            // A row with at most one non-empty cell is dropped only when the header has several
            // columns.
            if (nonEmptyCells <= 1 && header.Length > 1) continue;
            data.Add(line);
        }
    }

    // ---------- shared build ----------

    private static LogTable Build(string path, string[] header, List<string> data, char delim)
    {
        // Widens the table to the largest field count of any kept line: a 3-name header with a
        // 5-field row adds Extra_4 and Extra_5.
        int n = header.Length;
        foreach (var line in data)
        {
            int c = CountFields(line, delim);
            if (c > n) n = c;
        }
        var names = header.ToList();
        for (int i = names.Count; i < n; i++) names.Add("Extra_" + (i + 1));

        // If the cells beyond the header are blank in the first 200 rows (trailing delimiters),
        // drop the extra columns again and keep only the header's names.
        if (names.Count > header.Length && data.Count > 0)
        {
            // Only the first 200 rows are inspected; if they are all blank past the header, the
            // extra names go away and cells past the header are ignored in every row.
            bool hasExtra = false;
            foreach (var line in data.Take(200))
            {
                var cells = SplitLine(line, delim);
                for (int i = header.Length; i < cells.Length; i++)
                    if (!string.IsNullOrWhiteSpace(cells[i])) { hasExtra = true; break; }
                if (hasExtra) break;
            }
            if (!hasExtra)
                names = header.ToList();
        }

        int cols = names.Count;
        int rows = data.Count;
        // Stored column-major, values[col][row]; missing cells in short rows parse as empty and
        // become NaN.
        var values = new double[cols][];
        for (int c = 0; c < cols; c++) values[c] = new double[rows];
        var numericHits = new int[cols];
        var hasText = new bool[cols];

        for (int r = 0; r < rows; r++)
        {
            var f = SplitLine(data[r], delim);
            for (int c = 0; c < cols; c++)
            {
                string cell = c < f.Length ? CleanField(f[c]) : "";
                if (LogTable.TryParseLooseDouble(cell, out double v))
                {
                    values[c][r] = v;
                    if (numericHits[c] < 10) numericHits[c]++;
                }
                else
                {
                    values[c][r] = double.NaN;
                    if (cell.Length > 0 && numericHits[c] < 10)
                    {
                        hasText[c] = true;
                        numericHits[c]++;
                    }
                }
            }
        }
        var isNumeric = new bool[cols];
        for (int c = 0; c < cols; c++)
            isNumeric[c] = numericHits[c] > 0 && !hasText[c];
        return new LogTable(path, names.ToArray(), data, delim, values, isNumeric);
    }
}
