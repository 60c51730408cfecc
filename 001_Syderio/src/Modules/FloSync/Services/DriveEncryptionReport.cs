namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The whole-disk encryption status of C: and the backup drive.
/// It is read again every six hours, never on load.
/// </summary>
public sealed class DriveEncryptionReport(
    Func<string?> qBackingPath,
    Func<DateTime>? now = null,
    Func<IReadOnlyList<(string Drive, bool IsBackup)>, List<DriveEncryptionEntry>>? read = null)
{
    public static readonly TimeSpan Refresh = TimeSpan.FromHours(6);
    private readonly Func<DateTime> _now = now ?? (() => DateTime.UtcNow);
    private readonly Func<IReadOnlyList<(string Drive, bool IsBackup)>, List<DriveEncryptionEntry>> _read = read ?? (d => DriveEncryptionReader.Read(d));
    private readonly object _lock = new();
    private IReadOnlyList<DriveEncryptionEntry>? _last;
    private DateTime _lastReadUtc = DateTime.MinValue;
    private bool _reading, _haveRead;

    /// <summary>Returns the cached value, and starts a background read when the cache has expired.</summary>
    public IReadOnlyList<DriveEncryptionEntry>? Current()
    {
        try
        {
            lock (_lock)
            {
                // Only one read is in flight at a time. Until the first read has finished, every
                // call returns null while the read runs.
                if (!_reading && (!_haveRead || _now() - _lastReadUtc >= Refresh))
                {
                    _reading = true;
                    // The read runs on the thread pool, so a caller gets the cached value at once
                    // and never waits on the shell.
                    ThreadPool.QueueUserWorkItem(_ => ReadNow());
                }
                return _last;
            }
        }
        catch { return _last; }
    }

    public IReadOnlyList<DriveEncryptionEntry>? ReadNow()
    {
        try
        {
            string? qBacking = null;
            try { qBacking = qBackingPath(); } catch { }
            string? sys = null;
            // If the Windows folder's root cannot be found, C: is used as the system drive.
            try { sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } catch { }
            // Enumerate first: an empty list of drives reads nothing and claims nothing.
            var drives = DriveEncryptionReader.DrivesFor(string.IsNullOrEmpty(sys) ? "C:" : sys, qBacking);
            var reading = drives.Count > 0 ? _read(drives) : [];
            lock (_lock)
            {
                // An empty result is stored as null, so a failed enumeration does not look like a
                // report with zero drives.
                _last = reading.Count > 0 ? reading : null;
                // The timestamp moves forward even when nothing was read, so the next attempt
                // waits the full six hours.
                _lastReadUtc = _now();
                _reading = false;
                _haveRead = true;
            }
            return _last;
        }
        catch { lock (_lock) { _lastReadUtc = _now(); _reading = false; _haveRead = true; } return _last; }
    }
}

/// <summary>
/// The drive-encryption row the fleet window shows for each machine, built from that machine's drive entries.
/// It shows the Windows edition, whether a TPM is present, and the encryption summary.
/// </summary>
public static class DriveEncryptionFleet
{
    /// <summary>The row one machine shows in the fleet window.</summary>
    public sealed record Row(string Name, string Windows, string Tpm, string Encryption, bool CanSwitchOnLater, bool IsServer);

    /// <summary>An empty list gives a quiet "not reported". "CanSwitchOnLater" is true only for a workstation that is
    /// Pro or better, has a TPM, and has a known state on every drive.</summary>
    public static Row RowFor(string name, IReadOnlyList<DriveEncryptionEntry>? list, bool isServer = false)
    {
        if (list is not { Count: > 0 })
            return new Row(name, "unknown", "unknown", "not reported (older Syderio)", false, isServer);

        // Edition/TPM are machine facts: prefer the first drive that carries them.
        var fact = list.FirstOrDefault(x => x.Edition is not null || x.Tpm is not null) ?? list[0];
        var win = WindowsEditionInfo.Short(fact.Edition);
        var tpm = fact.Tpm is null ? "unknown" : fact.Tpm.Value ? "yes" : "no";
        // The fleet shows Windows in its own column, so that part of the line is cut off.
        var enc = DriveEncryptionJson.Line(list).Replace("Drive encryption: ", "");
        // Example: "C: on · Windows Pro" becomes "C: on".
        var windowsAt = enc.IndexOf(" · Windows", StringComparison.Ordinal);
        if (windowsAt >= 0) enc = enc[..windowsAt];
        // "off" still counts here. The check asks only that every state is known, so BitLocker
        // could be switched on later.
        var protectedSoFar = list.All(x => DriveEncryptionStates.Normalize(x.State) is "off" or "on" or "suspended" or "encrypting");
        var verdict = !isServer && fact.Edition is not null && !WindowsEditionInfo.IsHome(fact.Edition) && fact.Tpm == true && protectedSoFar;
        return new Row(name, win, tpm, enc, CanSwitchOnLater: verdict, IsServer: isServer);
    }

    /// <summary>Workstations first, then alphabetical by name.</summary>
    public static List<string> Lines(IEnumerable<Row> rows) =>
        rows.OrderBy(r => r.IsServer)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Name + ": Windows " + r.Windows + ", TPM " + r.Tpm + ", encryption " + r.Encryption +
                (r.CanSwitchOnLater ? ", can be switched on later"
                 : r.IsServer ? ""
                 : r.Windows == "Home" ? ", needs Windows Pro for BitLocker" : ""))
            .ToList();
}
