using System.IO;
using System.Text.Json;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>Tracks which files were seen open by a holder and which pushes
/// the user chose to park until the file is free again. The parked set can
/// be persisted between runs.</summary>
internal sealed class FileInUseNoticeTracker
{
    /// <summary>Consecutive closed observations before a file counts as
    /// closed - so a file that is still being closed adds no wait.</summary>
    public const int ClosedAfterMisses = 2;

    /// <summary>How long a parked push is kept before it is dropped.</summary>
    public static readonly TimeSpan WaitingFor = TimeSpan.FromHours(24);

    private readonly Dictionary<string, int> _open =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, WaitingEntry> _waiting =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records one observation of the file. Returns true when a
    /// holder has just appeared.</summary>
    public bool Observe(string path, bool openNow)
    {
        if (openNow)
        {
            // Only a path with no tracked entry counts as a new holder; being seen open again
            // merely resets its miss count.
            var holderAppeared = !_open.ContainsKey(path);
            _open[path] = 0;
            return holderAppeared;
        }
        if (_open.TryGetValue(path, out var misses))
        {
            // With ClosedAfterMisses at 2, a file stays open through one closed observation and is
            // removed on the second in a row.
            if (misses + 1 >= ClosedAfterMisses) _open.Remove(path);
            else _open[path] = misses + 1;
        }
        return false;
    }

    public bool IsOpen(string path) => _open.ContainsKey(path);

    /// <summary>Records the client's answer. "Recheck" forgets the parked
    /// push and returns whether one was parked; any other answer parks it and
    /// returns true. "Cancel" also forgets the open state.</summary>
    public bool Chose(string path, string owner, FileInUseChoice choice, DateTimeOffset nowUtc)
    {
        // Cancel clears the open state before falling into the default branch, so a cancelled push
        // is still parked.
        if (choice == FileInUseChoice.Cancel) _open.Remove(path);

        switch (choice)
        {
            case FileInUseChoice.Recheck:
                // Recheck returns false when nothing was parked for this path.
                return _waiting.Remove(path);

            default:
                _waiting[path] = new WaitingEntry(path, owner, nowUtc);
                return true;
        }
    }

    public bool IsWaiting(string path) => _waiting.ContainsKey(path);

    /// <summary>
    /// A copy is returned, so callers may change the tracker while iterating it.
    /// </summary>
    public IReadOnlyList<WaitingEntry> Waiting => _waiting.Values.ToList();

    /// <summary>Drops entries older than <see cref="WaitingFor"/>, and entries
    /// stamped more than five minutes in the future. Returns whether anything
    /// was dropped.</summary>
    public bool Expire(DateTimeOffset nowUtc)
    {
        // A five minute tolerance for future stamps allows some clock skew; anything beyond it is
        // treated as invalid and dropped.
        var overdue = _waiting.Values.Where(e =>
                nowUtc - e.SinceUtc > WaitingFor ||
                e.SinceUtc - nowUtc > TimeSpan.FromMinutes(5))
            .Select(e => e.Path).ToList();
        // Paths are collected first because a dictionary cannot be changed while its values are
        // being enumerated.
        foreach (var path in overdue) _waiting.Remove(path);
        return overdue.Count > 0;
    }

    /// <summary>Entries whose file is no longer locked. Removes and returns
    /// them so the caller can retry each one exactly once; entries whose file
    /// is still locked are left in place.</summary>
    public IReadOnlyList<WaitingEntry> TakeAvailable(Func<string, bool> stillLocked,
        bool lockKnown, DateTimeOffset nowUtc)
    {
        Expire(nowUtc);
        // When the lock state is unknown nothing is released, so a failed lookup never counts as
        // the file being free.
        if (!lockKnown) return Array.Empty<WaitingEntry>();

        var available = _waiting.Values.Where(e => !stillLocked(e.Path)).ToList();
        foreach (var entry in available)
        {
            _waiting.Remove(entry.Path);
            // The open state is cleared too, so the next observation of the same file reports a
            // new holder.
            _open.Remove(entry.Path);
        }
        return available;
    }

    /// <summary>Forgets the open state of a file.</summary>
    public void Forget(string path) => _open.Remove(path);

    /// <summary>The waiting set as it is persisted between runs.</summary>
    public string SerializeWaiting()
    {
        var dtos = _waiting.Values.Select(e => new WaitingDto
        {
            Path = e.Path, Owner = e.Owner, SinceUtc = e.SinceUtc,
        }).ToList();
        return JsonSerializer.Serialize(dtos);
    }

    public void LoadWaiting(string json, DateTimeOffset nowUtc)
    {
        // Clearing first means invalid JSON or a whitespace string leaves an empty set rather than
        // stale entries.
        _waiting.Clear();
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            foreach (var dto in JsonSerializer.Deserialize<List<WaitingDto>>(json) ?? new())
            {
                // Paths that are not rooted are skipped; duplicate paths keep the last entry.
                if (string.IsNullOrWhiteSpace(dto.Path) || !Path.IsPathRooted(dto.Path)) continue;
                _waiting[dto.Path] = new WaitingEntry(dto.Path, dto.Owner ?? "", dto.SinceUtc);
            }
        }
        catch
        {
            // A malformed file discards any entries already loaded, so it never yields a partial
            // set.
            _waiting.Clear();
        }
        // Loaded entries that are too old or too far in the future are dropped immediately.
        Expire(nowUtc);
    }

    private sealed class WaitingDto
    {
        public string Path { get; set; } = "";
        public string? Owner { get; set; }
        public DateTimeOffset SinceUtc { get; set; }
    }

    public sealed record WaitingEntry(string Path, string Owner, DateTimeOffset SinceUtc);
}
