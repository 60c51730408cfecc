using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Syderio.Services;

/// Record-level repair for the monthly CSV mirrors. A quote left open at the end of a record is
/// closed and its missing columns defaulted, a dated row continued onto an open-quoted following
/// line is joined, and anything that still cannot form a row is skipped and counted.
internal static class TimesheetCsvRecords
{
    /// <summary>
    /// Only the ten-character date prefix and comma; IsRealDate also rejects impossible dates like
    /// 2025-13-40.
    /// </summary>
    private static readonly Regex DateStart = new(@"^\d{4}-\d{2}-\d{2},", RegexOptions.Compiled);

    // A monthly mirror file name starts with YYYY-MM and ends in .csv.
    private static readonly Regex MonthFileName = new(@"^\d{4}-\d{2}.*\.csv$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Breaks = new(@"\r\n|\r|\n", RegexOptions.Compiled);

    /// Column defaults for a row that ends with a quote still open.
    private static readonly string[] ColumnDefaults =
        ["", "", "", "", "", "Uncertain", "No", "0", "", "", "", "", ""];

    /// <summary>
    /// Width of a full row; must match ColumnDefaults.Length, as CloseOpenRow indexes it up to
    /// here.
    /// </summary>
    private const int FullColumns = 13;

    internal sealed record Result(
        List<string> Records,
        int Skipped,
        int ClosedOpen,
        int Joined)
    {
        /// <summary>
        /// True if any line was skipped, closed or joined.
        /// </summary>
        internal bool NeedsRepair => Skipped > 0 || ClosedOpen > 0 || Joined > 0;
    }

    internal static bool IsDatedLine(string line)
        => DateStart.IsMatch(line) && IsRealDate(line[..10]);

    private static bool IsRealDate(string text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);

    /// Carriage returns and line feeds inside a cell become "; ".
    internal static string FlattenBreaks(string value)
        => value.IndexOfAny(['\r', '\n']) >= 0 ? Breaks.Replace(value, "; ") : value;

    internal static bool IsMonthFile(string path)
        => MonthFileName.IsMatch(Path.GetFileName(path));

    /// <summary>
    /// Counts every quote, escaped ones included; an odd total means a quoted cell is still open.
    /// </summary>
    private static bool QuoteOpen(string line)
    {
        var quotes = 0;
        foreach (var c in line)
        {
            if (c == '"') quotes++;
        }
        return quotes % 2 == 1;
    }

    /// Splits file text into usable records. A dated record with an open quote is joined with the
    /// next line when that line is undated and also leaves a quote open; otherwise the open quote is
    /// closed and the missing columns are defaulted.
    internal static Result Parse(string text)
    {
        var lines = Breaks.Split(text);
        var records = new List<string>();
        var skipped = 0;
        var closedOpen = 0;
        var joined = 0;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Blank lines are dropped without counting as skipped.
            if (string.IsNullOrWhiteSpace(line)) continue;

            if (!IsDatedLine(line))
            {
                // The first undated line is the header; any later undated line is skipped.
                if (records.Count == 0) records.Add(line); else skipped++;
                continue;
            }

            if (QuoteOpen(line))
            {
                // Joins only when the next line is undated and also has an odd quote count, so the
                // pair closes the quote.
                if (i + 1 < lines.Length
                    && !IsDatedLine(lines[i + 1])
                    && QuoteOpen(lines[i + 1]))
                {
                    // The row continues on the next line; the join is bounded to two lines.
                    line += "; " + lines[i + 1];
                    i++;
                    joined++;
                }
                else
                {
                    // Close the open quote and default the columns that never arrived.
                    line = CloseOpenRow(line);
                    closedOpen++;
                }
            }

            // Rows with fewer than six columns are skipped even after repair.
            if (TimesheetSync.ParseCsvLine(line).Length < 6) { skipped++; continue; }
            records.Add(line);
        }

        return new Result(records, skipped, closedOpen, joined);
    }

    private static string CloseOpenRow(string line)
    {
        line += "\"";
        // Defaults fill only the missing tail: a row closed at 7 columns gets defaults for columns
        // 8 to 13.
        var width = TimesheetSync.ParseCsvLine(line).Length;
        for (var i = width; i < FullColumns; i++) line += "," + ColumnDefaults[i];
        return line;
    }

    /// One warning is written per path and damage count, so a damaged file read repeatedly does not
    /// repeat its warning.
    private static readonly ConcurrentDictionary<string, string> Logged = new(StringComparer.OrdinalIgnoreCase);

    internal static void LogOnce(string path, Result r)
    {
        if (!r.NeedsRepair)
        {
            // A file that reads clean again forgets its last counts, so new damage warns again.
            Logged.TryRemove(path, out _);
            return;
        }

        // Counts are keyed as skipped/closed/joined; any change in them gives a new warning.
        var counts = $"{r.Skipped}/{r.ClosedOpen}/{r.Joined}";
        if (Logged.TryGetValue(path, out var previous) && previous == counts) return;

        Logged[path] = counts;
        Syderio.Helpers.Logger.Warn(
            $"[TimesheetCsv] {Path.GetFileName(path)}: skipped {r.Skipped} unreadable line(s), " +
            $"closed {r.ClosedOpen} unclosed-quote row(s), joined {r.Joined} multi-line row(s). " +
            "The rows were still read.");
    }
}
