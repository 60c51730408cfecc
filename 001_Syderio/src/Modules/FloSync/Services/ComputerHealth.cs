using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a computer is running, how long it has been running it, and the
/// problems found on it.
/// </summary>
public sealed record ComputerHealth(
    string DeviceId,
    string Kind,
    string? Version,
    DateTime? VersionSinceUtc,
    IReadOnlyList<HealthIssue> Issues)
{
    /// <summary>What the computer is busy with, one line each, as
    /// <see cref="ComputerHealthRules.ActivityOf"/> gives them.</summary>
    public IReadOnlyList<string> Activity { get; init; } = Array.Empty<string>();

    /// <summary>The program's name and the version it is running, or
    /// "version unknown".</summary>
    public string VersionLine =>
        FloSyncAppKinds.ProgramName(Kind) + " " + (Version ?? "version unknown");

    /// <summary>How long this version has been running ("Running it since
    /// ..."); <see langword="null"/> when the time is not known. A computer
    /// that does not report its version says so instead.</summary>
    public string? VersionDetail
    {
        get
        {
            if (Version is not null)
            {
                // A known version with no start time gives no detail line at all.
                return VersionSinceUtc is { } since
                    ? "Running it since " + FloSyncText.When(since)
                    : null;
            }

            // With no version reported, the text names the first version that would have reported
            // it, where the kind has one.
            var first = ComputerHealthRules.FirstReportingVersion(Kind);
            return first is null
                ? "This computer does not report its version."
                : "Older than " + first + ", it does not report its version.";
        }
    }

    public bool HasIssues => Issues.Count > 0;

    /// <summary>Each issue as the single line it shows as, with when it
    /// began added where the text does not already say it.</summary>
    public IReadOnlyList<string> IssueLines => Issues.Select(ComputerHealthRules.LineOf).ToList();
}

/// <summary>
/// What a rule is given. The snapshot, and the time it was asked, so a rule
/// never has to read the clock itself.
/// </summary>
public sealed record HealthContext(FloSyncSnapshot Snapshot, DateTime NowUtc);

/// <summary>
/// Works out what is wrong with each computer in FloSync's own cloud view.
/// </summary>
public static class ComputerHealthRules
{
    /// <summary>The first desktop and server versions that report their
    /// version.</summary>
    public const string FirstReportingDesktopVersion = "4.0.29";
    public const string FirstReportingServerVersion = "1.0.37";

    public static readonly TimeSpan OutOfDateAfter = TimeSpan.FromHours(24);
    public static readonly TimeSpan OfflineLeftOutAfter = TimeSpan.FromDays(30);

    /// <summary>Every rule, in the order its issues read.</summary>
    public static IReadOnlyList<HealthRule> All { get; } =
    [
        new HealthRule(OutOfDate),
        new HealthRule(TakeoverProblem),
        new HealthRule(CloudNotSyncing),
        new HealthRule(LettingGo),
        new HealthRule(NoFoldersYet),
        new HealthRule(SyderioSystemHealth.NotOnSystemRelease),
        new HealthRule(LockWorkerHealthRule.Evaluate),
        new HealthRule(ReportedProblemsRule.Evaluate),
    ];

    /// <summary>
    /// How long a folder has to be waiting before it is reported for it.
    /// </summary>
    public static readonly TimeSpan LettingGoShownAfter = TimeSpan.FromMinutes(5);

    /// <summary>The page names the folder by its id; reported as its name.</summary>
    public static IEnumerable<(string DeviceId, HealthIssue Issue)> LettingGo(HealthContext c)
    {
        if (c.Snapshot.LettingGo is not { } lettingGo)
        {
            yield break;
        }

        foreach (var (device, held) in lettingGo)
        {
            // Folders are taken in ordinal id order so a device's letting-go lines come out in a
            // stable order.
            foreach (var (folderId, wait) in held.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                // A wait of under 5 minutes is normal release time and is not shown; from exactly
                // 5 minutes on it is.
                if (c.NowUtc - wait.SinceUtc < LettingGoShownAfter)
                {
                    continue;
                }

                // Falls back to the raw folder id when the snapshot has no folder with that id.
                var folder = c.Snapshot.Folders
                    .FirstOrDefault(f => string.Equals(f.Id, folderId, StringComparison.Ordinal))
                    ?.Name ?? folderId;

                yield return (device, new HealthIssue(
                    "letting-go",
                    "Still letting go of " + folder + ": " + wait.Reason,
                    wait.SinceUtc,
                    HealthSeverity.Warning));
            }
        }
    }

    /// <summary>Every PC that reports a problem while a folder is moved over
    /// from Resilio.</summary>
    public static IEnumerable<(string DeviceId, HealthIssue Issue)> TakeoverProblem(HealthContext c)
    {
        if (c.Snapshot.Takeover is not { } takeover)
        {
            yield break;
        }

        foreach (var folder in takeover.Folders)
        {
            foreach (var pc in folder.Pcs)
            {
                // A problem with no device id cannot be placed on any row, so it is skipped.
                if (!pc.IsProblem || string.IsNullOrEmpty(pc.DeviceId))
                {
                    continue;
                }

                // A leading "problem:" in any case is cut off so the line does not say it twice;
                // an empty reason reads "there is a problem".
                var reason = pc.Text.StartsWith("problem:", StringComparison.OrdinalIgnoreCase)
                    ? pc.Text.Substring("problem:".Length).Trim()
                    : pc.Text.Trim();

                yield return (pc.DeviceId, new HealthIssue(
                    "takeover-problem",
                    "Moving " + folder.Name + " from Resilio: "
                        + (reason.Length > 0 ? reason : "there is a problem"),
                    pc.ReportedUtc,
                    HealthSeverity.Error));
            }
        }
    }

    public static IEnumerable<(string DeviceId, HealthIssue Issue)> CloudNotSyncing(HealthContext c)
    {
        foreach (var cloud in c.Snapshot.Cloud)
        {
            // A mirror with no allocation, a hand-over in progress or a run going now is not
            // judged as stalled.
            if (cloud.State == CloudCopyState.NotInstalled
                || cloud.Allocation is not { } alloc
                || alloc.HandoverPending
                || cloud.RunInProgress)
            {
                continue;
            }

            // A mirror that reports a status age is left to whatever reads that age; this rule
            // only judges mirrors that report none.
            if (cloud.StatusAgeMinutes is not null)
            {
                continue;
            }

            // The runner named on the mirror comes first; the allocation's runner is the fallback.
            // With neither there is no computer to blame, so nothing is reported.
            var runner = cloud.RunnerDeviceId ?? alloc.Allocation.RunnerDeviceId;
            if (string.IsNullOrEmpty(runner))
            {
                continue;
            }

            // Overdue only counts from when the runner last did anything:
            // the allocation or the last recorded sync.
            var since = alloc.Allocation.AllocatedUtc;
            // Example: allocated 10 days ago and last synced 2 days ago counts from 2 days ago; a
            // last sync older than the allocation is ignored.
            if (cloud.LastSyncUtc is { } last && last > since)
            {
                since = last;
            }

            if (c.NowUtc - since > CloudRunnerPolicy.StaleAfter)
            {
                yield return (runner, new HealthIssue(
                    "cloud-not-syncing",
                    cloud.Name + " has not synced since " + FloSyncText.When(since),
                    since,
                    HealthSeverity.Error));
            }
        }
    }

    /// <summary>
    /// One row per computer, with its issues and what it is running. Only
    /// computers FloSync itself knows about are reported - a device on the
    /// account that FloSync never meets shows nothing of its own.
    /// </summary>
    public static IReadOnlyDictionary<string, ComputerHealth> Evaluate(
        FloSyncSnapshot s,
        DateTime nowUtc,
        IEnumerable<HealthRule>? rules = null)
    {
        // Keys ignore case, so "ab12" and "AB12" land on one row; the row's own DeviceId is
        // upper-cased, so callers may look up with either casing.
        var result = new Dictionary<string, ComputerHealth>(StringComparer.OrdinalIgnoreCase);
        if (s is null)
        {
            return result;
        }

        var computers = Computers(s, nowUtc).ToList();
        var issues = new Dictionary<string, List<HealthIssue>>(StringComparer.OrdinalIgnoreCase);
        var context = new HealthContext(s, nowUtc);

        foreach (var rule in rules ?? All)
        {
            IEnumerable<(string DeviceId, HealthIssue Issue)> found;
            try
            {
                // ToList runs the lazy rule here, inside the try, so an exception thrown halfway
                // through a yield loop is caught too; without it the throw would surface later in
                // the foreach below, outside the catch.
                found = rule(context).ToList();
            }
            catch
            {
                // One rule's bug does not take the page down with it.
                continue;
            }

            // Issues for a device not in Computers are collected but never reach a row, since only
            // the loop over computers builds the result.
            foreach (var (deviceId, issue) in found)
            {
                if (string.IsNullOrEmpty(deviceId) || issue is null)
                {
                    continue;
                }

                if (!issues.TryGetValue(deviceId, out var list))
                {
                    issues[deviceId] = list = new List<HealthIssue>();
                }

                // The same code and text from two rules, or twice from one, shows once; the same
                // code with different text is kept, so one computer can carry two out-of-date
                // lines only if their wording differs.
                if (!list.Any(x => x.Code == issue.Code && x.Text == issue.Text))
                {
                    list.Add(issue);
                }
            }
        }

        foreach (var d in computers)
        {
            // Two device entries whose ids differ only in case would both pass Computers; the
            // first one listed wins and later ones are skipped.
            if (result.ContainsKey(d.DeviceId))
            {
                continue;
            }

            issues.TryGetValue(d.DeviceId, out var onThis);
            var activity = ActivityOf(s, d.DeviceId, nowUtc);

            // A paused computer naturally falls behind, holds folders and stops syncing, so those
            // codes are dropped from its row; no-folders and the other rules' issues still show.
            if (FloSyncPausedPcs.UntilOf(d, nowUtc) is not null)
            {
                // The filter builds a new list, so the shared list in issues is not changed.
                onThis = onThis?.Where(i => !PauseCausedCodes.Contains(i.Code)).ToList();
            }

            result[d.DeviceId] = new ComputerHealth(
                d.DeviceId.ToUpperInvariant(),
                FloSyncAppKinds.Of(d),
                FloSyncAppVersion.Normalize(d.AppVersion),
                d.AppVersionSinceUtc,
                onThis is null ? Array.Empty<HealthIssue>() : (IReadOnlyList<HealthIssue>)onThis)
            {
                Activity = activity,
            };
        }

        return result;
    }

    /// <summary>
    /// What a computer is busy removing, fresh entries only, sorted by name.
    /// </summary>
    public static IReadOnlyList<string> ActivityOf(FloSyncSnapshot s, string deviceId, DateTime nowUtc)
    {
        if (s.Removing is not { Count: > 0 } removing)
        {
            return Array.Empty<string>();
        }

        // The device's entry is found ignoring case; a device with no entry, or only stale
        // entries, gives an empty list.
        return removing
            .FirstOrDefault(kv => string.Equals(kv.Key, deviceId, StringComparison.OrdinalIgnoreCase))
            .Value?
            .Where(r => r.IsFresh(nowUtc))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Text())
            .ToList()
            ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>
    /// The health of one computer, or <see langword="null"/> when the map
    /// does not hold it.
    /// </summary>
    public static ComputerHealth? Of(IReadOnlyDictionary<string, ComputerHealth>? map, string? deviceId)
        => map is not null && deviceId is not null && map.TryGetValue(deviceId, out var h) ? h : null;

    /// <summary>
    /// The start time is added only when the text does not already hold it in the same format, as
    /// the out-of-date and cloud lines do.
    /// </summary>
    public static string LineOf(HealthIssue i)
        => i.SinceUtc is { } since && !i.Text.Contains(FloSyncText.When(since), StringComparison.Ordinal)
            ? i.Text + " (" + FloSyncText.When(since) + ")"
            : i.Text;

    /// <summary>The problems a paused computer is not reported for.</summary>
    public static readonly IReadOnlySet<string> PauseCausedCodes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "out-of-date",
            "letting-go",
            "cloud-not-syncing",
        };

    public static IEnumerable<(string DeviceId, HealthIssue Issue)> NoFoldersYet(HealthContext c)
    {
        if (c.Snapshot.NoFoldersYet is not { } ids)
        {
            yield break;
        }

        if (ids.Count == 0)
        {
            yield break;
        }

        foreach (var d in c.Snapshot.Devices)
        {
            // The id list is matched in upper case, so it must hold upper-case ids; a lower-case
            // entry there never matches.
            if (!ids.Contains(d.DeviceId.ToUpperInvariant()))
            {
                continue;
            }

            // A server has no folders to tick, so it never shows this.
            if (FloSyncAppKinds.Of(d) == "server")
            {
                continue;
            }

            yield return (d.DeviceId, new HealthIssue(
                "no-folders",
                NoFoldersYetText,
                SinceUtc: null,
                HealthSeverity.Warning));
        }
    }

    public const string NoFoldersYetText = "No folders yet - tick them";

    /// <summary>
    /// The computers the health rules apply to: ones with an id that are this
    /// PC, connected, or in the registry, that are not left out - see
    /// <see cref="LeftOut"/> - and that have not been removed.
    /// </summary>
    public static IEnumerable<FloSyncDeviceView> Computers(FloSyncSnapshot s, DateTime nowUtc)
        => s.Devices.Where(d => d.DeviceId.Length > 0
                                && (d.IsThisPc
                                    || d.Connected
                                    || (d.InRegistry && !LeftOut(d, nowUtc)))
                                && !RemovedPcs.IsRemoved(s.RemovedPcs, d.DeviceId));

    /// <summary>
    /// A machine that is neither this one nor connected and has not been seen
    /// for more than <see cref="OfflineLeftOutAfter"/>, or was never seen at all.
    /// </summary>
    public static bool LeftOut(FloSyncDeviceView d, DateTime nowUtc)
        => !d.IsThisPc
           && !d.Connected
           && (d.LastSeenUtc is not { } seen || nowUtc - seen > OfflineLeftOutAfter);

    /// <summary>
    /// A computer whose version is behind the latest release for its kind,
    /// once that release is more than <see cref="OutOfDateAfter"/> old.
    /// </summary>
    public static IEnumerable<(string DeviceId, HealthIssue Issue)> OutOfDate(HealthContext c)
    {
        var latest = c.Snapshot.Latest;
        if (latest is null)
        {
            yield break;
        }

        // Checks only the computers that get a row, so left-out and removed machines raise
        // nothing.
        foreach (var d in Computers(c.Snapshot, c.NowUtc))
        {
            var kind = FloSyncAppKinds.Of(d);
            var release = latest.For(kind);
            // Within 24 hours of a release nobody is flagged, giving computers a day to update;
            // exactly 24 hours still counts as within.
            if (release is null || c.NowUtc - release.ReleasedUtc <= OutOfDateAfter)
            {
                continue;
            }

            var reported = FloSyncAppVersion.Normalize(d.AppVersion);

            // An unknown version counts as out of date only where that kind
            // has a version that reports it, and never on this PC.
            if (reported is null)
            {
                var first = FirstReportingVersion(kind);
                // This PC is always skipped when its version is unknown, and so is a kind with no
                // version that reports it.
                if (d.IsThisPc || first is null)
                {
                    continue;
                }

                // A release made before that version could not have said it -
                // do not accuse a computer of being behind a release that
                // could never reach it.
                if (FloSyncAppVersion.Compare(release.Version, first) is not ( >= 0))
                {
                    continue;
                }

                yield return (d.DeviceId, new HealthIssue(
                    "out-of-date",
                    "Not on the latest version (older than " + first + ", latest "
                        + release.Version + " since " + FloSyncText.When(release.ReleasedUtc) + ")",
                    release.ReleasedUtc,
                    HealthSeverity.Error));

                continue;
            }

            // A version that cannot be compared, or is equal to or newer than the release, is not
            // reported.
            if (FloSyncAppVersion.Compare(reported, release.Version) is not ( < 0))
            {
                continue;
            }

            yield return (d.DeviceId, new HealthIssue(
                "out-of-date",
                "Not on the latest version (" + reported + ", latest " + release.Version
                    + " since " + FloSyncText.When(release.ReleasedUtc) + ")",
                release.ReleasedUtc,
                HealthSeverity.Error));
        }
    }

    /// <summary>
    /// The first version of each kind that reports its version;
    /// <see langword="null"/> for a kind that has none.
    /// </summary>
    public static string? FirstReportingVersion(string? kind) => FloSyncAppKinds.Normalize(kind) switch
    {
        "desktop" => FirstReportingDesktopVersion,
        "server" => FirstReportingServerVersion,
        _ => null,
    };
}
