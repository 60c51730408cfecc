/*
 * Builds one summary row per date from positional capture and decision string arrays. Each row
 * counts how captures were classified, then compares each item's latest user save with the earlier
 * decision it points to. Dates come from capture column 5 and decision column 13 and are sorted as
 * strings.
 */
using System.Globalization;

namespace Syderio.Services;

/// <summary>Per-date quality summary: how captures were originally classified and how the
/// user's latest save actions changed them.</summary>
internal static class TimesheetQualitySummary
{
    internal static List<string[]> Build(IEnumerable<string[]> captures, IEnumerable<string[]> decisions)
    {
        var captureRows = captures.ToList();
        var decisionRows = decisions.ToList();
        var decisionsById = decisionRows.GroupBy(r => r[3]).ToDictionary(g => g.Key, g => g.First());
        var dates = captureRows.Select(r => r[5]).Concat(decisionRows.Select(r => r[13])).Distinct().OrderBy(d => d);
        var result = new List<string[]>();
        foreach (string date in dates)
        {
            // counts[i] fills the Header column at i + 1, so counts[0] is OriginalCaptures.
            var counts = new long[Header.Length - 1];
            var lastCaptureByKey = new Dictionary<string, DateTime>();
            foreach (var capture in captureRows.Where(r => r[5] == date).OrderBy(r => r[4]))
            {
                counts[0]++;
                // Classification checks in order: a status other than "captured" is unavailable,
                // an empty column 9 is unknown, and "Uncertain" in column 10 is uncertain.
                // Anything else counts as matched.
                if (capture[14] != "captured") counts[4]++;
                else if (capture[9].Length == 0) counts[3]++;
                else if (capture[10] == "Uncertain") counts[2]++;
                else counts[1]++;

                bool officeFallback = (capture[6].ToLowerInvariant() is "winword" or "excel" or "powerpnt")
                    && (capture[13] is "com-unavailable" or "caption-unavailable" or "caption-mismatch" or "path-unavailable" or "office-busy");
                if (officeFallback) counts[5]++;

                // Unparsable timestamps neither count nor update the per-key last time. Two
                // captures with the same column 12 key 4 seconds apart count once; a 10-second gap
                // does not count.
                if (DateTime.TryParse(capture[4], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
                {
                    if (lastCaptureByKey.TryGetValue(capture[12], out var previous))
                    {
                        double gap = (at - previous).TotalSeconds;
                        if (gap >= 0 && gap < 10) counts[6]++;
                    }
                    lastCaptureByKey[capture[12]] = at;
                }
            }

            // Per column 7 and column 4 pair, only the user decision with the largest numeric id
            // counts; long.Parse throws on a non-numeric id.
            var userDecisions = decisionRows
                .Where(r => r[13] == date && r[11] == "user")
                .GroupBy(r => r[7] + "|" + r[4])
                .Select(g => g.OrderBy(r => long.Parse(r[3], CultureInfo.InvariantCulture)).Last());
            foreach (var decision in userDecisions)
            {
                counts[7]++;
                // The first matching test wins. A missing or legacy_snapshot earlier decision
                // comes first, then a delete or changed columns 14/15, then a filled empty
                // project, then a case-insensitive project change. Anything else counts as
                // accepted.
                if (!decisionsById.TryGetValue(decision[6], out var earlier) || earlier[12] == "legacy_snapshot") counts[12]++;
                else if (decision[9] == "delete" || decision[14] != earlier[14] || decision[15] != earlier[15]) counts[11]++;
                else if (earlier[16].Length == 0 && decision[16].Length > 0) counts[9]++;
                else if (!decision[16].Equals(earlier[16], StringComparison.OrdinalIgnoreCase)) counts[10]++;
                else counts[8]++;
            }

            result.Add(new[] { date }.Concat(counts.Select(v => v.ToString(CultureInfo.InvariantCulture))).ToArray());
        }
        return result;
    }

    internal static readonly string[] Header =
    {
        "Date", "OriginalCaptures", "OriginallyMatched", "OriginallyUncertain", "OriginallyUnknown",
        "OriginalResultUnavailable", "OfficeTitleFallbacks", "CapturesLessThan10SecondsApart", "UserSaveActions",
        "AcceptedSameProject", "FilledPreviouslyUnknown", "ChangedProject", "ChangedTimesOrDeleted", "EarlierDecisionUnavailable"
    };
}
