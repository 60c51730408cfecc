using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What one take-over pass knows about this computer and the company: the folder lists, this
/// computer, the other computers, what the sync engine has configured here, and how to ask it.
/// </summary>
public sealed class TakeoverContext
{
    /// <summary>The folders this computer works on.</summary>
    public IReadOnlyList<FloSyncFolder> List { get; init; } = Array.Empty<FloSyncFolder>();

    /// <summary>Every folder of the company list, or null when only <see cref="List"/> is known.</summary>
    public IReadOnlyList<FloSyncFolder>? AllFolders { get; init; }

    /// <summary>The folders moved from Resilio in the whole list, one computer's own folders left out.</summary>
    public IEnumerable<FloSyncFolder> AllTakeovers =>
        (AllFolders ?? Array.Empty<FloSyncFolder>()).Where(f => f.Takeover && !f.IsDeviceEntry);

    public bool ListReadOk { get; init; }
    public string MyDeviceId { get; init; } = "";
    public string MyName { get; init; } = "";
    public string MyUserName { get; init; } = "";
    public string Machine { get; init; } = Environment.MachineName;
    public string UserLabel { get; init; } = "";

    /// <summary>The computers in the picture: device id, name, whether it is this one, whether it is online.</summary>
    public IReadOnlyList<(string DeviceId, string Name, bool Self, bool Online)> Devices { get; init; } =
        Array.Empty<(string, string, bool, bool)>();

    /// <summary>The folders this computer is a member of, or null when that is not known.</summary>
    public IReadOnlySet<string>? MemberIds { get; init; }

    /// <summary>Whether a folder goes to a computer (folder id, device id), or null when not known.</summary>
    public Func<string, string, bool>? GetsFolder { get; init; }

    /// <summary>A device's name by its id.</summary>
    public Func<string, string?>? NameOfDevice { get; init; }

    /// <summary>The folders the sync engine has configured here: id to path, and id to type.</summary>
    public IReadOnlyDictionary<string, string> Configured { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> ConfiguredTypes { get; init; } = new Dictionary<string, string>();

    public ITakeoverApi? Api { get; init; }

    /// <summary>Top folder names taken off the list, which are not offered again.</summary>
    public IReadOnlyCollection<string> RemovedNames { get; init; } = Array.Empty<string>();

    public string? ServerId { get; init; }
    public SharedDiskInfo? SharedDisk { get; init; }
    public SyderioSystemReadiness? SystemReadiness { get; init; }
    public IReadOnlyList<string> CompanyNeverMove { get; init; } = Array.Empty<string>();
}

/// <summary>What one take-over pass decided for the folder setup that follows it.</summary>
public sealed class TakeoverPass
{
    /// <summary>Folders that must not be set up or changed this pass.</summary>
    public HashSet<string> Held { get; } = new(StringComparer.Ordinal);

    /// <summary>Folders set up to receive only for now.</summary>
    public HashSet<string> ReceiveOnly { get; } = new(StringComparer.Ordinal);

    /// <summary>Old copies cleared on this computer during the pass.</summary>
    public List<StaleCopyOutcome> StaleCopies { get; } = new();
}

/// <summary>Where the take-over engine keeps things and what it may do; every value has a plain default.</summary>
public sealed class TakeoverOptions
{
    public string? StateFile { get; init; }
    public string? RootFolder { get; init; }
    public Func<string, string?>? StatusFolderOf { get; init; }
    public Func<DateTime>? Now { get; init; }
    public Func<FloSyncFolder, string>? PathOf { get; init; }

    /// <summary>Where kept copies are held; null derives it from the root.</summary>
    public string? HoldingRoot { get; init; }

    /// <summary>Free and total bytes of the holding place's disk, or null when not known.</summary>
    public Func<(long, long)?>? HoldingSpace { get; init; }

    public Func<IReadOnlyList<RunningProcess>>? Processes { get; init; }
    public TimeSpan BuildBusyLimit { get; init; } = TimeSpan.FromMinutes(30);
    public string? RemovedCopiesRoot { get; init; }
    public string? ResilioSettingsFile { get; init; }
    public bool? ServerSite { get; init; }
    public bool? StaleCopies { get; init; }
    public IStaleCopyBin? StaleCopyBin { get; init; }
    public TimeSpan StaleCopyPassBudget { get; init; } = TimeSpan.FromMinutes(2);
    public Action<string, TakeoverStatusFile>? WriteStatus { get; init; }
    public TimeSpan StatusRetryPause { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Looks through a folder's names instead of the disk walk.</summary>
    public Func<string, TakeoverReservedNames.ScanResult>? NameScan { get; init; }

    /// <summary>This PC's device id while Syncthing has not said it yet.</summary>
    public string? DeviceId { get; init; }

    /// <summary>Where the old sync program's removal requests, their state, reports and logs are read; null uses their usual places.</summary>
    public string? ResilioRemoveFolder { get; init; }
    public string? ResilioRemoveStateFile { get; init; }
    public string? ResilioReportFolder { get; init; }
    public string? ResilioLogFolder { get; init; }
}

/// <summary>A clash the join renamed away: the file's place, the copy's place, and whether the newer version is swapped back.</summary>
public sealed record TakeoverClash(string Original, string Renamed, TakeoverClashSwap Swap = TakeoverClashSwap.Before);
