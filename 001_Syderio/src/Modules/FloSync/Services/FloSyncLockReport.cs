using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// This computer's open-file lock status, as its lock worker reports it.
/// InactiveSinceUtc is set only while held folders cannot be locked or checked; null while all runs.
/// Shape: {cloudLocksActive, watchedFolders, heldFolders, unwatchedHeldFolders, lastCloudCheckUtc?,
/// lastError?, inactiveSinceUtc?, reportedUtc}, UTC ISO everywhere.
/// </summary>
public sealed record FloSyncLockState(
    bool CloudLocksActive,
    int WatchedFolders,
    int HeldFolders,
    int UnwatchedHeldFolders,
    DateTime? LastCloudCheckUtc,
    string? LastError,
    DateTime? InactiveSinceUtc,
    DateTime ReportedUtc)
{
    /// <summary>The report as FloSync writes it.</summary>
    public JsonObject ToJson()
    {
        // The four counts and reportedUtc are always written; the optional fields below appear
        // only when set, so a reader must treat their absence as null.
        var o = new JsonObject
        {
            ["cloudLocksActive"] = CloudLocksActive,
            ["watchedFolders"] = WatchedFolders,
            ["heldFolders"] = HeldFolders,
            ["unwatchedHeldFolders"] = UnwatchedHeldFolders,
            ["reportedUtc"] = ReportedUtc.ToUniversalTime().ToString("o"),
        };
        if (LastCloudCheckUtc is { } c) o["lastCloudCheckUtc"] = c.ToUniversalTime().ToString("o");
        // The error is cut to its first 200 characters, so a report never carries an unbounded
        // message; FromJson applies the same cut on the way in.
        if (!string.IsNullOrWhiteSpace(LastError))
            o["lastError"] = LastError.Length > 200 ? LastError[..200] : LastError;
        if (InactiveSinceUtc is { } i) o["inactiveSinceUtc"] = i.ToUniversalTime().ToString("o");
        return o;
    }

    /// <summary>Parse one report, or null when absent or unusable.</summary>
    public static FloSyncLockState? FromJson(JsonNode? node)
    {
        // Any malformed value (a string where a bool or number is expected) throws on the cast and
        // lands in the catch, so one bad field drops the whole report rather than half-filling it.
        try
        {
            if (node is not JsonObject o) return null;
            var reported = Timestamp((string?)o["reportedUtc"]);
            // reportedUtc is the one required field; without it the report cannot be aged, so it
            // counts as absent.
            if (reported is null) return null;
            var error = (string?)o["lastError"];
            return new FloSyncLockState(
                CloudLocksActive: (bool?)o["cloudLocksActive"] ?? false,
                WatchedFolders: Count(o, "watchedFolders"),
                HeldFolders: Count(o, "heldFolders"),
                UnwatchedHeldFolders: Count(o, "unwatchedHeldFolders"),
                LastCloudCheckUtc: Timestamp((string?)o["lastCloudCheckUtc"]),
                LastError: error is null ? null : (error.Length > 200 ? error[..200] : error),
                InactiveSinceUtc: Timestamp((string?)o["inactiveSinceUtc"]),
                ReportedUtc: reported.Value);
        }
        catch { return null; }
    }

    /// <summary>
    /// A string without an offset is read as UTC and every result is marked Utc, so
    /// "2024-01-01T10:00:00" and "2024-01-01T10:00:00Z" give the same instant.
    /// </summary>
    private static DateTime? Timestamp(string? s)
        => DateTime.TryParse(s, null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;

    /// <summary>
    /// Missing counts become 0 and out-of-range ones are pinned to 0..100000, so a negative or huge
    /// value never drives the health rule.
    /// </summary>
    private static int Count(JsonObject o, string key)
        => Math.Clamp((int?)o[key] ?? 0, 0, 100_000);

    /// <summary>
    /// A short status key: "active|n" or "inactive|n", n being the held folders.
    /// </summary>
    public string Key => (InactiveSinceUtc is null ? "active" : "inactive") + "|" + HeldFolders;
}

/// <summary>
/// Where this computer's current lock state comes from. The provider is settable and defaults
/// to null, which readers take as nothing, never as an error.
/// </summary>
public static class FloSyncLockStateSource
{
    /// <summary>The current lock state of this computer; null until wired or when nothing reports.</summary>
    public static Func<FloSyncLockState?>? Provider { get; set; }

    /// <summary>The current state, or null when no source is wired or the source failed.</summary>
    public static FloSyncLockState? Current()
    {
        // A throwing provider is reported as no state, the same as an unwired one.
        try { return Provider?.Invoke(); }
        catch { return null; }
    }
}

/// <summary>
/// The health rule for held folders whose locks are not active, shown after a grace.
/// A device that has never reported, holds nothing, or is a server is silence.
/// </summary>
public static class LockWorkerHealthRule
{
    /// <summary>The issue text.</summary>
    public const string Text = "File locks are not active on this computer";

    /// <summary>One issue per computer whose held folders have had no working lock for the grace.</summary>
    public static IEnumerable<(string DeviceId, HealthIssue Issue)> Evaluate(HealthContext c)
    {
        foreach (var device in ComputerHealthRules.Computers(c.Snapshot, c.NowUtc))
        {
            var locks = device.Locks;
            // No report, nothing held here, or a server: silence.
            if (locks is null || locks.HeldFolders <= 0 || FloSyncAppKinds.Of(device) == "server") continue;
            // A connected device's inactive period keeps growing against now; a disconnected
            // remote one is aged only up to its last report, so going offline never makes it look
            // worse.
            var freshAsOf = device.IsThisPc || device.Connected ? c.NowUtc : locks.ReportedUtc;
            // The cloud-check age uses now only for this PC; any other device is measured at its
            // own report time, because its check may have run since without our knowing.
            var workerAsOf = device.IsThisPc ? c.NowUtc : locks.ReportedUtc;
            if (Problem(locks, freshAsOf, workerAsOf) is { } since)
                yield return (device.DeviceId, new HealthIssue("locks-not-active", Text, since,
                    HealthSeverity.Error));
        }
    }

    /// <summary>The needs-attention start on one clock, or null.</summary>
    public static DateTime? Problem(FloSyncLockState s, DateTime asOf)
        => Problem(s, asOf, asOf);

    /// <summary>The needs-attention start, or null: with folders held, either inactive for at
    /// least ShownAfter (measured at asOf), or locks active with a last cloud check at least
    /// ShownAfter old (measured at checkAsOf).</summary>
    public static DateTime? Problem(FloSyncLockState s, DateTime asOf, DateTime checkAsOf)
    {
        // Inactive wins: while InactiveSinceUtc is set, a stale cloud check is never considered.
        // At exactly 15 minutes the issue shows, since the test is >=.
        if (s.HeldFolders > 0 && s.InactiveSinceUtc is { } since
                              && asOf - since >= ShownAfter)
            return since;
        // Active locks whose last cloud check is at least 15 minutes old count as a problem
        // starting at that check; with no check recorded there is no issue.
        if (s.HeldFolders > 0 && s.InactiveSinceUtc is null && s.CloudLocksActive
            && s.LastCloudCheckUtc is { } cc
            && checkAsOf - cc >= ShownAfter)
            return cc;
        return null;
    }

    /// <summary>How long a lock problem must last before it shows.</summary>
    public static readonly TimeSpan ShownAfter = TimeSpan.FromMinutes(15);
}
