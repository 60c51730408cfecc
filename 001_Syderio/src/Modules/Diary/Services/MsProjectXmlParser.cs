/*
 * Turns MS Project XML text into activity rows. It parses the document and checks the root, then
 * walks every namespaced Task element. Tasks with UID 0, summary tasks and tasks lacking a
 * parseable start or finish are dropped. Each remaining task gets its duration in days, a
 * predecessor list and critical and milestone flags.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Syderio.Modules.Diary.Models;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Pure parser for MSProject XML programme files. Kept here so the parse
/// logic is unit-testable without needing a DB context.
/// </summary>
public static class MsProjectXmlParser
{
    /// <summary>
    /// The root check ignores the namespace, but task lookups require it, so a file whose elements
    /// carry no namespace parses to an empty list.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/project";

    /// <summary>
    /// Parses an MSProject XML export and returns the non-summary, non-UID-0
    /// tasks as fresh <see cref="ProjectProgrammeActivity"/> rows. Ids are left as
    /// <see cref="Guid.Empty"/>; the caller assigns new ids.
    /// </summary>
    public static List<ProjectProgrammeActivity> Parse(string xmlContent)
    {
        XDocument xdoc;
        try { xdoc = XDocument.Parse(xmlContent); }
        catch (Exception ex) { throw new InvalidOperationException("Could not parse file as XML: " + ex.Message, ex); }

        var root = xdoc.Root;
        if (root == null || !root.Name.LocalName.Equals("Project", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The selected file does not appear to be an MSProject XML export (expected root element <Project>).");

        _ = root.Descendants(Ns + "Task")
                 .Where(t => t.Element(Ns + "UID") != null)
                 .ToDictionary(t => t.Element(Ns + "UID")!.Value, t => t.Element(Ns + "WBS")?.Value ?? "");

        var result = new List<ProjectProgrammeActivity>();
        foreach (var taskEl in root.Descendants(Ns + "Task"))
        {
            var uid = taskEl.Element(Ns + "UID")?.Value ?? "";
            if (uid == "0") continue;
            if ((taskEl.Element(Ns + "Summary")?.Value ?? "0") == "1") continue;

            var startStr  = taskEl.Element(Ns + "Start")?.Value;
            var finishStr = taskEl.Element(Ns + "Finish")?.Value;
            // A missing or unparseable date drops the task silently, not with an error.
            if (string.IsNullOrWhiteSpace(startStr) || string.IsNullOrWhiteSpace(finishStr)) continue;
            if (!TryParseDate(startStr, out var start) || !TryParseDate(finishStr, out var finish)) continue;

            int? durationDays = ParseDurationDays(taskEl.Element(Ns + "Duration")?.Value);

            var preds = taskEl.Elements(Ns + "PredecessorLink")
                              .Select(pl => pl.Element(Ns + "PredecessorUID")?.Value ?? "")
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .ToList();
            // Predecessor UIDs 3 and 5 become {"3","5"}; a task with none stores null.
            string? predsRaw = preds.Count > 0 ? "{" + string.Join(",", preds.Select(p => $"\"{p}\"")) + "}" : null;

            // Only the exact text "1" sets a flag; any other value, or no element, gives false.
            bool critical  = taskEl.Element(Ns + "Critical")?.Value == "1";
            bool milestone = taskEl.Element(Ns + "Milestone")?.Value == "1";
            var  name      = taskEl.Element(Ns + "Name")?.Value ?? "(unnamed)";
            var  wbs       = taskEl.Element(Ns + "WBS")?.Value ?? "";

            result.Add(new ProjectProgrammeActivity
            {
                Id               = Guid.Empty,
                ActivityId       = uid,
                Name             = name,
                StartDate        = start,
                FinishDate       = finish,
                IsCritical       = critical,
                IsMilestone      = milestone,
                PredecessorsRaw  = predsRaw,
                DurationDays     = durationDays,
                WbsCode          = wbs,
            });
        }
        return result;
    }

    private static bool TryParseDate(string s, out DateTime result)
    {
        // Invariant-culture parsing is tried first, and the compact digits-T-digits form is the
        // fallback.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;
        return DateTime.TryParseExact(s, "yyyyMMdd'T'HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    private static int? ParseDurationDays(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            // The value is an ISO 8601 duration such as PT16H0M0S.
            var span = XmlConvert.ToTimeSpan(s);
            if (span.TotalMinutes <= 0) return 0;
            // Minutes are divided by an 8-hour day and rounded up: 960 minutes gives 2 days, and
            // 1200 minutes (2.5) gives 3.
            return (int)Math.Ceiling(span.TotalMinutes / (8.0 * 60.0));
        }
        catch
        {
            // A malformed duration leaves the activity with no duration, while zero or negative
            // spans give 0.
            return null;
        }
    }
}
