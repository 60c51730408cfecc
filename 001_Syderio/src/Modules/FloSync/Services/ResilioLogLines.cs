using System.Globalization;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

public static class ResilioLogLines
{
    /// <summary>
    /// The bracketed stamp has optional milliseconds of one to three digits; Utc accepts both
    /// forms.
    /// </summary>
    const string Time = @"^\[(?<t>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d{1,3})?)\]";
    static readonly Regex TypeChange = new(Time
        + @" FC\[(?<f>[0-9A-Fa-f]+):[0-9A-Fa-f]+\]: entry ""(?<p>[^""]+)"" has state \w+, current/desired entry type: 2/4\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex Older = new(Time
        + @" MC\[(?<f>[0-9A-Fa-f]+):[0-9A-Fa-f]+\] \[(?<peer>[0-9A-Fa-f]+)\]: Local file ""(?<p>[^""]+)"" is older than remote.*?\so:(?<lo>[0-9A-Fa-f]*)/(?<ro>[0-9A-Fa-f]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Cheap ordinal prefilter so only candidate lines reach the regexes; it must stay in step with
    /// the literal text both patterns require.
    /// </summary>
    public static bool MayMatter(string line) =>
        line.Contains("entry type: 2/4", StringComparison.Ordinal)
        || line.Contains("is older than remote", StringComparison.Ordinal);

    /// <summary>
    /// Log stamps are local time. An unparsable stamp falls back to now, which can still pair with
    /// a recent peer line.
    /// </summary>
    static DateTime Utc(string t) =>
        DateTime.TryParseExact(t, ["yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d)
            ? d.ToUniversalTime()
            : DateTime.UtcNow;

    /// <summary>
    /// Strips the long-path prefix: "\\?\UNC\srv\x" becomes "\\srv\x" and "\\?\C:\x" becomes
    /// "C:\x".
    /// </summary>
    public static string CleanPath(string p) =>
        p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + p[8..] :
        p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;

    // A type change arrives as two lines: the "older than remote" line names the peer, a moment later the
    // entry check names the file. "recent" keeps {file tag}|{tail of path} → (peer summary, time)
    // long enough to glue them together. An orphaned type change is still an event, just without
    // a peer.
    public static List<ResilioLogEvent> Parse(IEnumerable<string> lines, Dictionary<string, (string Peer, DateTime At)> recent)
    {
        var events = new List<ResilioLogEvent>();
        foreach (var raw in lines)
        {
            var l = raw.TrimEnd('\r');
            if (!MayMatter(l)) continue;
            var m = Older.Match(l);
            if (m.Success)
            {
                // Key is upper-cased tag plus the path with backslashes and no outer separators,
                // so it can be suffix-matched against the full local path later.
                var key = m.Groups["f"].Value.ToUpperInvariant() + "|" + m.Groups["p"].Value.Replace('/', '\\').Trim('\\').ToUpperInvariant();
                var by = m.Groups["ro"].Value.ToUpperInvariant();
                // An empty "lo" is allowed by the pattern, but only a non-empty "ro" adds the
                // "last changed by" part.
                var blamed = m.Groups["peer"].Value.ToUpperInvariant() + (by.Length > 0 ? ", last changed by " + by : "");
                // Crude size bound: past 2000 keys everything is dropped, so a pairing in flight
                // can lose its peer.
                if (recent.Count > 2000) recent.Clear();
                recent[key] = (blamed, Utc(m.Groups["t"].Value));
                continue;
            }
            m = TypeChange.Match(l);
            if (!m.Success) continue;
            var path = CleanPath(m.Groups["p"].Value);
            var at = Utc(m.Groups["t"].Value);
            var tag = m.Groups["f"].Value.ToUpperInvariant();
            // Tolerance is generous because one file can be offered to several peers in the same
            // minute; the pairing is approximate.
            string? who = null;
            // Longest key first, so the most specific path tail wins when several entries share
            // the tag.
            foreach (var kv in recent.Where(kv => kv.Key.StartsWith(tag + "|", StringComparison.Ordinal))
                                     .OrderByDescending(kv => kv.Key.Length))
            {
                var p = kv.Key[(tag.Length + 1)..];
                // The leading backslash keeps "b.txt" from matching "ab.txt"; Duration makes the
                // window symmetric.
                if (path.ToUpperInvariant().EndsWith("\\" + p, StringComparison.Ordinal)
                    && (at - kv.Value.At).Duration() < TimeSpan.FromMinutes(10))
                { who = kv.Value.Peer; break; }
            }
            events.Add(new ResilioLogEvent(path, at, who));
        }
        return events;
    }
}
