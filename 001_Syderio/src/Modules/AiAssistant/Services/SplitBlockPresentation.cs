namespace Syderio.Modules.AiAssistant.Services;

using System.Globalization;

public sealed record SplitCandidate(string Project, double Minutes, IReadOnlyList<SplitEvidence> Items);
public sealed record SplitEvidence(string Label, double Minutes);

/// <summary>
/// Pure decisions and strings for the Amber split slot. No UI types, so every
/// rule here is unit-testable without a window or a database.
/// </summary>
public static class SplitBlockPresentation
{
    public const double MinHeightForDetail = 44;
    public const double MinWidthForSplit = 150;

    public static bool ShouldSplit(SlotColourReason reason, double runnerUpMinutes, double slotMinutes, int candidateCount)
    {
        // A single candidate, or none, never splits, whatever the reason.
        if (candidateCount < 2) return false;
        if (reason == SlotColourReason.AmberAmbiguous) return true;
        var trial = reason is SlotColourReason.AmberTrialRule or SlotColourReason.AmberTrialCorrection
                                  or SlotColourReason.AmberTrialMemory or SlotColourReason.AmberTrialAi;
        // Trial grades split only when the runner-up holds at least a tenth of the slot; the 1e-6
        // keeps an exact tenth, e.g. 6m of 60m, from failing on rounding.
        return trial && runnerUpMinutes + 1e-6 >= 0.10 * slotMinutes;
    }

    public static IReadOnlyList<SplitCandidate> TopTwo(
        IReadOnlyDictionary<string, double> totals,
        IReadOnlyDictionary<string, IReadOnlyList<SplitEvidence>> itemsByProject)
    {
        return totals
            .OrderByDescending(p => p.Value)
            .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Select(p => new SplitCandidate(
                p.Key,
                p.Value,
                (itemsByProject.TryGetValue(p.Key, out var items) ? items : Array.Empty<SplitEvidence>())
                    .OrderByDescending(i => i.Minutes).ToList()))
            .ToList();
    }

    public static string MinutesLabel(double minutes) =>
        minutes.ToString("0.#", CultureInfo.InvariantCulture) + "m";

    /// <summary>Title on the left half — reserves room for the minutes so it stays readable.</summary>
    public static string TitleLabel(string project, double minutes, int maxChars)
    {
        var time = " " + MinutesLabel(minutes);
        // Room never drops below 1, so a tiny maxChars still keeps one character of the name plus
        // the minutes.
        var room = Math.Max(1, maxChars - time.Length);
        // One character is kept for the ellipsis, e.g. maxChars 12 with " 45m" leaves room 8, so a
        // longer name shows 7 characters then "…".
        return (project.Length <= room ? project : project[..Math.Max(1, room - 1)].TrimEnd() + "…") + time;
    }

    /// <summary>Lead items for the right half, e.g. "Traffic 45m · Form 10m".</summary>
    public static string ItemsLabel(IReadOnlyList<SplitEvidence> items)
    {
        if (items.Count == 0) return "";
        var top = string.Join(" · ", items.Take(2).Select(i => $"{i.Label} {MinutesLabel(i.Minutes)}"));
        // Items past the first two are shown only as a count, e.g. four items end with "+2".
        return items.Count > 2 ? $"{top} +{items.Count - 2}" : top;
    }

    /// <summary>0 = left half, 1 = right half, -1 = outside the block.</summary>
    public static int HitHalf(double x, double blockLeft, double blockWidth)
    {
        if (blockWidth <= 0 || x < blockLeft || x > blockLeft + blockWidth) return -1;
        // A click exactly on the midpoint counts as the right half.
        return x < blockLeft + blockWidth / 2 ? 0 : 1;
    }

    public static bool FitsDetail(double blockWidth, double blockHeight, bool overlapColumn) =>
        !overlapColumn && blockWidth >= MinWidthForSplit && blockHeight >= MinHeightForDetail;

    /// <summary>Tooltip / accessibility line — always reachable even when the split collapses.</summary>
    public static string FallbackLine(IReadOnlyList<SplitCandidate> candidates) =>
        string.Join(" | ", candidates.Select(c => $"{c.Project} {MinutesLabel(c.Minutes)}"));

    public static string ConfirmNote(IReadOnlyList<SplitCandidate> candidates) =>
        "Confirm: " + string.Join(" or ", candidates.Select(c => $"{c.Project} {MinutesLabel(c.Minutes)}")) + "?";

    /// <summary>
    /// Any half other than 0 is recorded as a change, including -1.
    /// </summary>
    public static string AuditAction(int half) => half == 0 ? "AMBER_CONFIRM" : "AMBER_CHANGE";
}
