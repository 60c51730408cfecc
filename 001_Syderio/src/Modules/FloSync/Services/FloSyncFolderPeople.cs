using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One computer, for one folder. <see cref="Status"/> is whether it has the folder
/// (real, or still being let go of); the rest decides where it goes on the page.
/// Constructed by <see cref="FloSyncFolderPeople"/>.
/// </summary>
public sealed record FolderPerson(
    FloSyncDeviceView Device,
    bool IsServer,
    bool Online,
    FolderComputerStatus Status,
    string? Problem,
    IReadOnlyList<string>? Parts = null)
{
    /// Has it either way: a real tick, or one it is still letting go of.
    public bool HasIt => Status.Ticked || Status.Holding;

    /// Only part of it - some of its sub-folders, but not ticked for the whole.
    public bool HasPart => !Status.Ticked && Parts is { Count: > 0 };

    /// Who it is - the computer this runs on gets a name that says so.
    public string Name => Device.IsThisPc ? Device.Name + " (this PC)" : Device.Name;
}

/// <summary>
/// Where every computer stands on one folder: the summary line, the ones with a problem,
/// the servers and everyone else, how many have it, and whether the company is small.
/// </summary>
public sealed record FolderPeopleView(
    string Summary,
    IReadOnlyList<FolderPerson> Problems,
    IReadOnlyList<FolderPerson> Servers,
    IReadOnlyList<FolderPerson> People,
    int HaveIt,
    int Total,
    bool Small);

/// <summary>
/// The view-model behind "Who has this folder?" - given a folder and the store, where
/// each computer stands. Builds nothing and talks to no one.
///
/// A small company gets the whole list at a glance. A larger one gets the problems and
/// the servers, and its people only once a filter or a search asks for them.
/// </summary>
public static class FloSyncFolderPeople
{
    /// How long a computer can be away before "Problems" calls it out.
    public static readonly TimeSpan NotSeenFor = TimeSpan.FromDays(3);

    /// At or under this count gets the whole list; past it gets the short one.
    public const int SmallCompany = 25;

    /// A server: another computer labelled "Server". The computer this runs on
    /// is never counted as one.
    public static bool IsServer(FloSyncDeviceView d) => !d.IsThisPc &&
        string.Equals(d.UserLabel, "Server", StringComparison.OrdinalIgnoreCase);

    /// Every computer you share with, and where it stands on the whole folder.
    /// <paramref name="removingOf"/> / <paramref name="waitReasonOf"/> are the store's own answers.
    /// <paramref name="partsOf"/> is which sub-folders a computer has right now - that is how it
    /// knows "part of it". Only asked for a computer that is not ticked in full.
    public static FolderPeopleView Build(
        FloSyncSnapshot s, FloSyncFolderView folder, DateTime nowUtc,
        Func<string, AccessHolds.HoldRemoving?> removingOf,
        Func<string, string?> waitReasonOf,
        Func<string, IReadOnlyList<string>?>? partsOf = null)
    {
        var all = new List<FolderPerson>();
        foreach (var d in s.Devices)
        {
            // A removed computer is left out of everything below, so it counts towards no total,
            // problem or list.
            if (RemovedPcs.IsRemoved(s.RemovedPcs, d.DeviceId)) continue; // took it off - gone
            bool online = d.IsThisPc || d.Connected;
            // A null list of ids means the folder is shared with every computer; this computer
            // always counts as shared.
            bool shared = folder.DeviceIds is null || d.IsThisPc ||
                          folder.DeviceIds.Contains(d.DeviceId, StringComparer.OrdinalIgnoreCase);
            var removing = removingOf(d.DeviceId);
            var wait = waitReasonOf(d.DeviceId);
            var pausedUntil = FloSyncPausedPcs.UntilOf(d, nowUtc); // paused - until when, if it is
            // A null tick list passes null through, so the rules decide what "unknown" means
            // rather than treating it as not ticked.
            var status = FolderComputerStatusRules.For(folder.TickedDeviceIds?.Contains(d.DeviceId, StringComparer.OrdinalIgnoreCase),
                shared, online, removing, wait, d.AppVersion, d.AppKind, pausedUntil, nowUtc);
            // Not ticked - does it have a part of the shared tree?
            IReadOnlyList<string>? parts = null;
            // Parts are only looked up for a computer that is not ticked in full; a ticked one
            // keeps parts null.
            if (!status.Ticked && partsOf is not null)
            {
                // A failing lookup is treated as having no parts, so one bad computer cannot stop
                // the whole page from building.
                try { parts = partsOf(d.DeviceId); } catch { parts = null; }
                // Has some of it and is not mid-letting go - shown as part of it,
                // not as not having it.
                if (parts is { Count: > 0 } && !status.Holding && removing is null)
                    status = new FolderComputerStatus(false, false,
                        SubFolderTicks.PartText(folder.RelativePath, parts),
                        SubFolderTicks.PartTip(folder.RelativePath, parts));
            }
            // A paused computer never has a problem, even when it is being removed or has been
            // away for days.
            all.Add(new FolderPerson(
                d,
                IsServer(d),
                online,
                status,
                // Paused - not a problem.
                pausedUntil is not null ? null : ProblemOf(d, status, online, removing, wait, nowUtc),
                parts is { Count: > 0 } ? parts : null));
        }

        // Servers are sorted only by name; online or having it does not move them.
        var servers = all.Where(p => p.IsServer).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var people = Order(all.Where(p => !p.IsServer));
        // A server with a problem shows in both this list and the servers list.
        var problems = all.Where(p => p.Problem is not null)
                          .OrderBy(p => p.IsServer ? 0 : 1)            // the Server first
                          .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                          .ToList();
        // Servers are left out of both counts, so a summary of "3 of 10" counts people only.
        int have = people.Count(p => p.Status.Ticked);
        int partsCount = people.Count(p => p.HasPart);
        // Small is judged on people alone, servers not counted: 25 people is small, 26 is not.
        return new FolderPeopleView(
            SummaryText(have, people.Count, problems.Count, partsCount),
            problems,  // have a problem, the Server first
            servers,
            people,
            have,
            people.Count,
            people.Count <= SmallCompany);
    }

    /// Has it first (online, then not), then part of it (online, then not), then the rest; each by name.
    public static List<FolderPerson> Order(IEnumerable<FolderPerson> people) =>
        people.OrderBy(p => p.HasIt ? (p.Online ? 0 : 1) : (p.HasPart ? (p.Online ? 2 : 3) : 4))
              .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
              .ToList();

    /// One line for the top of the folder - how many have it, how many have a problem,
    /// and (only when there is any) how many have part of it.
    public static string SummaryText(int have, int total, int problems, int parts = 0)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // With no people the have-count is dropped entirely, so "No people yet" can still be
        // followed by parts or problems.
        string s = total == 0
            ? "No people yet"
            : have.ToString("N0", inv) + " of " + total.ToString("N0", inv)
                + (total == 1 ? " person has it" : " people have it");
        if (parts > 0)
            s += " · " + parts.ToString("N0", inv) + (parts == 1 ? " has part of it" : " have part of it");
        return problems == 0
            ? s
            : s + " · " + problems.ToString("N0", inv) + (problems == 1 ? " problem" : " problems");
    }

    /// What is the matter with it - being removed, still letting go, or not seen for a while.
    /// Null when nothing is. Pausing is handled by the caller before this.
    static string? ProblemOf(FloSyncDeviceView d, FolderComputerStatus st, bool online,
        AccessHolds.HoldRemoving? removing, string? wait, DateTime nowUtc)
    {
        // Removal outranks everything else; a computer being removed never shows as away or
        // letting go.
        if (removing is not null) return removing.ShortText();
        // Still letting go - the store's wait reason when there is one, else a plain line.
        if (st.Holding)
        {
            // The reason is trimmed and loses trailing full stops, so "Disk busy." reads "Still
            // letting go: Disk busy".
            if (!string.IsNullOrWhiteSpace(wait)) return "Still letting go: " + wait!.Trim().TrimEnd('.');
            return "Still letting go of it";
        }
        // A computer that has it and is not here - how long away, once it is
        // past a few days. Short breaks are normal and say nothing.
        if (st.Ticked && !online && d.LastSeenUtc is DateTime seen && nowUtc - seen >= NotSeenFor)
        {
            // Days round down: 3 days 20 hours away shows "Not seen for 3 days".
            int days = (int)Math.Floor((nowUtc - seen).TotalDays);
            return "Not seen for " + days + (days == 1 ? " day" : " days");
        }
        return null;
    }

    /// Which people the tile panel shows: all of them for a small company; for a larger
    /// one, none until a filter or a search asks. Narrowed by the filter and searched.
    public static IReadOnlyList<FolderPerson> Visible(FolderPeopleView v, PeopleFilter? filter, string? search)
    {
        string q = (search ?? "").Trim();
        // A larger company shows nothing until asked, but any filter, even one that maps to all,
        // counts as asking.
        if (!v.Small && filter is null && q.Length == 0) return Array.Empty<FolderPerson>();
        IEnumerable<FolderPerson> people = v.People;
        // No filter falls through to the last arm, so every person is kept.
        people = filter.GetValueOrDefault() switch
        {
            PeopleFilter.HasIt => people.Where(p => p.HasIt || p.HasPart), // part of it counts as having it
            PeopleFilter.DoesNotHaveIt => people.Where(p => !p.HasIt && !p.HasPart),
            PeopleFilter.Offline => people.Where(p => (p.HasIt || p.HasPart) && !p.Online),
            _ => people,
        };
        // CustomName may be null and then never matches; the other three fields are searched as
        // they are.
        if (q.Length > 0)
            people = people.Where(p =>
                p.Device.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.Device.Machine.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.Device.UserLabel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (p.Device.CustomName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        return people.ToList();
    }

    public static string FilterText(PeopleFilter f) => f switch
    {
        PeopleFilter.HasIt => "Has it",
        PeopleFilter.DoesNotHaveIt => "Doesn't have it",
        PeopleFilter.Offline => "Offline",
        _ => "All",
    };
}
