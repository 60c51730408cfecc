using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One pass's decisions for a folder, as <see cref="InPlacePlanner"/> works them out from the disk,
/// the global list and the known records; the engine carries them out in its own order.
/// </summary>
public sealed class InPlacePlan
{
    /// <summary>Warnings worth a person's attention, logged once each.</summary>
    public List<string> Notes { get; } = new();
    /// <summary>Explanations that are logged once each, not as warnings.</summary>
    public List<string> InfoNotes { get; } = new();

    /// <summary>The kept-on-this-device top folders found on disk.</summary>
    public List<string> PinnedTop { get; } = new();

    /// <summary>Files that become wanted (kept on this PC) and files that no longer are.</summary>
    public List<string> AddWanted { get; } = new();
    public List<string> DropWanted { get; } = new();
    public List<string> AddWantedDirs { get; } = new();

    /// <summary>Placeholders and folders already in place that are recorded as known.</summary>
    public List<GlobalEntry> AdoptStubs { get; } = new();
    public List<string> AdoptDirs { get; } = new();

    /// <summary>Known records that are dropped without any change on disk.</summary>
    public List<string> ForgetKnown { get; } = new();
    public List<string> ForgetKnownDirs { get; } = new();
    /// <summary>Known files that the server lists under a folder deleted elsewhere and that are gone here.</summary>
    public List<string> OrphanVanished { get; } = new();

    /// <summary>Hydrated files that go back to plain files.</summary>
    public List<string> RevertHydrated { get; } = new();
    /// <summary>Plain files put over a known placeholder with another size or time.</summary>
    public List<string> PlainCopies { get; } = new();

    /// <summary>Placeholders to remove, and pinned placeholders given back to their data.</summary>
    public List<string> RemoveStubs { get; } = new();
    public List<string> ReleaseStubs { get; } = new();
    /// <summary>Placeholders made for another path with nothing behind them here.</summary>
    public List<string> NoCopyBehind { get; } = new();

    /// <summary>Deletes made on this PC that are announced to Syncthing.</summary>
    public List<string> DeleteFiles { get; } = new();
    public List<string> DeleteDirs { get; } = new();
    /// <summary>Placeholders renamed on this PC: the old name and the new one.</summary>
    public List<(string OldRel, string NewRel)> Renames { get; } = new();

    /// <summary>New placeholders, stale ones made again, folders made and empty folders removed.</summary>
    public List<GlobalEntry> Create { get; } = new();
    public List<GlobalEntry> Refresh { get; } = new();
    public List<string> MakeDirs { get; } = new();
    public List<string> RemoveEmptyDirs { get; } = new();
    /// <summary>Pinned placeholders whose content is fetched on this pass.</summary>
    public List<string> PinFetch { get; } = new();

    /// <summary>Most of what was known vanished at once: not read as deletes.</summary>
    public bool LostView { get; set; }
    public List<string> Vanished { get; } = new();
    /// <summary>Many placeholders would be removed at once; the engine waits for a second pass to say the same.</summary>
    public bool MassRemoval { get; set; }
}
