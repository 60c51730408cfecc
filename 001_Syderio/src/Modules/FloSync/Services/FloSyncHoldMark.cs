using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// The FloSync sync pause for one (user, computer) pair, as the three facts that carry it: that it is on
// (the switch), from when, and until when. The card's switch and the link's switch are one fact written
// to two documents, so whichever was decided later is the truth.
public sealed record FloSyncHoldMark(DateTime SinceUtc, DateTime UntilUtc)
{
    // The keys the switch writes into the card and the link.
    public const string HoldKey = "hold";
    public const string SinceKey = "holdSinceUtc";
    public const string UntilKey = "holdUntilUtc";

    // A pause as the two documents carry it: the two stamps made whole (FloSyncPauseRules.Whole).
    // Null is machine cleared.
    public static FloSyncHoldMark? Of(FloSyncPause? p) =>
        p is null ? null : new FloSyncHoldMark(FloSyncPauseRules.Whole(p.SinceUtc), FloSyncPauseRules.Whole(p.UntilUtc));

    // The pause to lean on now. While it runs, it. The instant it ends the device carries nothing,
    // whatever the two records still hold.
    public static FloSyncHoldMark? Effective(FloSyncHoldMark? m, DateTime nowUtc)
    {
        // A missing mark stays missing; Effective below decides whether a present one still runs.
        if (m is null) return null;
        // The pause text is left empty because only the two stamps matter to whether the pause
        // still runs.
        var until = FloSyncPauseRules.Effective(new FloSyncPause(m.SinceUtc, m.UntilUtc, ""), nowUtc);
        return until is null ? null : new FloSyncHoldMark(until.SinceUtc, until.UntilUtc);
    }

    public static void Write(JsonObject o, FloSyncHoldMark? m)
    {
        // A cleared machine writes nothing, so keys already in the object are left as they were.
        if (m is null) return;
        o[HoldKey] = true;
        o[SinceKey] = Stamp(m.SinceUtc);
        o[UntilKey] = Stamp(m.UntilUtc);
    }

    // What a record carries, or none when the record does not plainly carry one.
    public static FloSyncHoldMark? Read(JsonObject o)
    {
        try
        {
            // Anything but a literal true under the switch key, including a string "true", reads
            // as no pause.
            if (o is null || o[HoldKey] is not JsonValue v || !v.TryGetValue<bool>(out var on) || !on) return null;
            if (!TryTime(o[SinceKey], out var since) || !TryTime(o[UntilKey], out var until)) return null;
            // A zero or backward span is not a pause, so equal stamps read as none.
            return until > since ? new FloSyncHoldMark(since, until) : null;
        }
        catch
        {
            // A record that throws while being read counts as carrying no pause, never as an
            // error.
            return null;
        }
    }

    // What stands now: the record written last in time, run out to the end.
    // The instant it runs out, the device carries nothing, whatever the two records still hold.
    public static FloSyncHoldMark? Latest(DateTime? cardUtc, FloSyncHoldMark? card,
        DateTime? linkUtc, FloSyncHoldMark? link, DateTime nowUtc)
    {
        // A tie between the two decision times goes to the link; with neither time known the link
        // is taken as is.
        var s = cardUtc is null ? link
            : linkUtc is null ? card
            : linkUtc.Value >= cardUtc.Value ? link : card;
        return Effective(s, nowUtc);
    }

    /// <summary>
    /// Compared after truncation, so two marks differing only below whole stamps count as the same.
    /// </summary>
    public static bool Same(FloSyncHoldMark? a, FloSyncHoldMark? b) =>
        a is null ? b is null
        : b is not null && FloSyncPauseRules.Whole(a.SinceUtc) == FloSyncPauseRules.Whole(b.SinceUtc) &&
          FloSyncPauseRules.Whole(a.UntilUtc) == FloSyncPauseRules.Whole(b.UntilUtc);

    private static string Stamp(DateTime utc) => FloSyncPauseRules.Whole(utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static bool TryTime(JsonNode? n, out DateTime utc)
    {
        utc = default;
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s) || s is null) return false;
        // A stamp without an offset is taken as UTC, so "2024-01-01T10:00:00" reads the same as
        // with a trailing Z.
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto)) return false;
        utc = DateTime.SpecifyKind(dto.UtcDateTime, DateTimeKind.Utc);
        return true;
    }
}
