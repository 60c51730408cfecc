using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// PURE LOGIC for the block breakdown.
/// Turns an engine <see cref="SlotInsight"/> into the meaning of the bar: one bucket per
/// project, a <c>Could not place</c> bucket for the part of the slot no project, not-counted
/// or idle time accounts for, a <c>Not counted</c> bucket and an <c>Idle</c> bucket. The
/// pixel and animation layer draws these buckets — it does not decide what they are.
/// Nothing here touches the window.
/// </summary>
public static class BlockBreakdown
{
    /// <summary>
    /// The reason the engine gave for colouring a slot, as one plain sentence. It feeds both
    /// the hover text and the amber decision audit row (<see cref="AmberDecisionAudit"/>),
    /// so it is plain words, not the engine's own reason codes.
    /// </summary>
    public static string ReasonText(SlotColourReason reason) => reason switch
    {
        SlotColourReason.GreenOk => "Green: one project is clearly ahead.",
        SlotColourReason.GreenRulesOnly => "Green: the rules alone picked this project.",
        SlotColourReason.AmberLive => "Held amber: the slot is still open.",
        SlotColourReason.AmberFloor => "Held amber: no project got enough of the slot.",
        SlotColourReason.AmberMargin => "Held amber: the top two projects are too close.",
        SlotColourReason.AmberMajority => "Held amber: everything else together is as big as the top project.",
        SlotColourReason.AmberSoft => "Held amber: the lead depends on one AI decision and the runner-up is close.",
        SlotColourReason.AmberUnverified => "Held amber: the AI answer could not be double-checked.",
        SlotColourReason.AmberAiUnavailable => "Held amber: the AI was not available.",
        SlotColourReason.AmberAmbiguous => "Held amber: the work fits more than one project.",
        SlotColourReason.AmberTrialAi => "Held amber: only the AI was sure (trial).",
        SlotColourReason.AmberRemoteDesktopBetween => "Held amber: only Remote Desktop, between two blocks of this project.",
        _ => "Red: nothing in this slot points to a project.",
    };

    /// <summary>A minutes label (<c>45 min</c> / <c>1h 30</c>), same rule as the rest of the screen.</summary>
    public static string Label(double minutes) => SplitBlockPresentation.MinutesLabel(minutes);

    /// <summary>
    /// Split a total number of half-minutes across <paramref name="parts"/>, in proportion,
    /// so the parts add up to the total exactly. Largest-remainder in half-minute units;
    /// if the parts already add up to more than the total, half-minutes are taken back
    /// from the largest part.
    /// </summary>
    public static double[] ApportionHalfMinutes(IReadOnlyList<double> parts, double total)
    {
        // The total is counted in whole half-minutes, so 45 minutes becomes 90 units and 45.25
        // rounds away from zero to 91.
        var want = (int)Math.Round(total * 2, MidpointRounding.AwayFromZero);
        // Negative parts count as zero, so they never take units from the others.
        var raw = parts.Select(p => Math.Max(0, p) * 2).ToArray();
        // The small epsilon keeps a value like 14.9999999 from flooring to 14 when it means 15.
        var floor = raw.Select(r => (int)Math.Floor(r + 1e-9)).ToArray();
        var left = want - floor.Sum();
        // Leftover units go to the parts with the biggest fractional remainder first; parts 10.25,
        // 10.25 and 24.5 against 45 floor to 20, 20 and 49 units, and the one spare unit goes to a
        // part whose remainder is 0.5.
        foreach (var i in Enumerable.Range(0, raw.Length).OrderByDescending(i => raw[i] - floor[i]).ToList())
        {
            if (left <= 0) break;
            floor[i]++;
            left--;
        }
        // The parts can add up to more than the total. Take from the largest part until
        // the whole thing fits again.
        while (left < 0)
        {
            // IndexOf picks the first part among equal largest ones, so ties always lose from the
            // earliest position.
            var largest = Array.IndexOf(floor, floor.Max());
            floor[largest]--;
            left++;
        }
        // Units are halved back to minutes, so every result is a multiple of 0.5.
        return floor.Select(u => u / 2.0).ToArray();
    }

    /// <summary>
    /// The breakdown as an ordered list of buckets: the winner first, then the other
    /// projects by minutes, then <c>Could not place</c>, <c>Not counted</c> and <c>Idle</c>.
    /// <see cref="SlotInsight.Preferred"/> is not used to pick the first project bucket.
    /// <para>
    /// <paramref name="blockProject"/> is the project already on the block — the choice the
    /// screen started with. When it is among the projects of the slot it becomes the winner
    /// bucket, even if another project has more minutes.
    /// </para>
    /// </summary>
    public static IReadOnlyList<BreakdownBucket>? Buckets(SlotInsight? insight, string? blockProject)
    {
        // A missing insight or an empty or negative slot has nothing to split, and callers treat
        // null as no breakdown.
        if (insight is null || insight.SlotMinutes <= 0) return null;

        // Ties in minutes are ordered by name, ignoring case, so the bucket order is stable
        // between redraws.
        var byMinutes = insight.Totals.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();

        /* The winner is normally the biggest bucket; the project already on the block is
           moved to the front so it stays the winner. The other projects keep their order. */
        if (!string.IsNullOrWhiteSpace(blockProject))
        {
            // A block project that matches no slot project leaves the order as it is, and the
            // biggest project stays the winner.
            var o = byMinutes.FindIndex(p => p.Key.Equals(blockProject.Trim(), StringComparison.OrdinalIgnoreCase));
            if (o > 0) { var hit = byMinutes[o]; byMinutes.RemoveAt(o); byMinutes.Insert(0, hit); }
        }

        var other = byMinutes.Sum(p => p.Value);
        // The unplaced share is what the slot has left after projects, not-counted and idle time,
        // and it never goes below zero when they overrun the slot.
        var idle = Math.Max(0, insight.SlotMinutes - other - insight.NotCountedMinutes - insight.IdleMinutes);

        /* One apportionment over everything, so the buckets add up to the slot — a bare
           Math.Round of each can leave 44 minutes where there are 45. */
        var list = byMinutes.Select(p => p.Value)
            .Concat(new[] { idle, insight.NotCountedMinutes, insight.IdleMinutes }).ToList();
        // The list order is projects, then unplaced, not-counted and idle, and the indexes below
        // rely on that order.
        var apportioned = ApportionHalfMinutes(list, insight.SlotMinutes);

        var buckets = new List<BreakdownBucket>();
        for (var i = 0; i < byMinutes.Count; i++)
        {
            // A project whose share rounds to zero gets no bucket, so the winner can drop out and
            // the next project takes index 0 without being labelled winner.
            if (apportioned[i] <= 0) continue;
            // A project with no items still gets a bucket with an empty item list.
            insight.ItemsByProject.TryGetValue(byMinutes[i].Key, out var items);
            buckets.Add(new BreakdownBucket(
                i == 0 ? "winner" : "project",
                byMinutes[i].Key, apportioned[i], items ?? Array.Empty<SplitEvidence>()));
        }

        var unplacedMinutes = apportioned[byMinutes.Count];
        if (unplacedMinutes > 0)
            buckets.Add(new BreakdownBucket("unplaced", "Could not place", unplacedMinutes, Array.Empty<SplitEvidence>()));
        var notCounted = apportioned[byMinutes.Count + 1];
        if (notCounted > 0)
            buckets.Add(new BreakdownBucket("notcounted", "Not counted", notCounted, Array.Empty<SplitEvidence>()));
        var idleMinutes = apportioned[byMinutes.Count + 2];
        if (idleMinutes > 0)
            buckets.Add(new BreakdownBucket("idle", "Idle", idleMinutes, Array.Empty<SplitEvidence>()));
        return buckets;
    }

    /* An item's minutes to the nearest half minute, never below half a minute, so a short
       item still shows a time. */
    private static double RoundHalf(double minutes) => Math.Max(0.5, Math.Round(minutes * 2, MidpointRounding.AwayFromZero) / 2);

    /// <summary>
    /// The hover.
    /// </summary>
    public static string Text(SlotInsight? insight, string? blockProject, bool confirmed, double blockMinutes)
    {
        var sb = new StringBuilder();
        var buckets = Buckets(insight, blockProject);
        // This covers both no insight and a slot of zero minutes.
        if (buckets is null)
        {
            /* A block the person booked outright has no breakdown to show. */
            sb.Append(confirmed
                ? $"Booked by you to {blockProject} ({Label(Math.Round(blockMinutes * 2) / 2)})."
                : "No breakdown is kept for this block.");
            return sb.ToString();
        }
        foreach (var bucket in buckets)
        {
            var head = bucket.Kind == "winner"
                ? $"{bucket.Name} {Label(bucket.Minutes)} (winner)" : $"{bucket.Name} {Label(bucket.Minutes)}";
            sb.AppendLine(head);
            // At most three items are listed per bucket, largest first, and the rest are counted
            // on one line.
            foreach (var item in bucket.Items.OrderByDescending(i => i.Minutes).Take(3))
                sb.AppendLine($"   {item.Label} {Label(RoundHalf(item.Minutes))}");
            if (bucket.Items.Count > 3) sb.AppendLine($"   +{bucket.Items.Count - 3} more");
        }
        // The insight cannot be null here, because Buckets returned a list only for a non-null
        // insight.
        sb.AppendLine($"Slot {Label(insight!.SlotMinutes)}");
        // A confirmation replaces the engine's reason, because the person's choice now settles the
        // block.
        sb.Append(confirmed ? "Confirmed by you." : ReasonText(insight.Reason));
        return sb.ToString();
    }
}
