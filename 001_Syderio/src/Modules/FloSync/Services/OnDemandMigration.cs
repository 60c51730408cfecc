using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The decision file of the switch to the two-folder mode.</summary>
public sealed class MigrationState
{
    public int Version { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Idle, Moving, Moved, Done, RolledBack or Reverted.</summary>
    public string Phase { get; set; } = "Idle";
    public string View { get; set; } = "";
    public string Store { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
    public string? LastError { get; set; }
}

/// <summary>How a run of the switch ended, with the switch's id once it is ready.</summary>
public sealed record MigrationResult(MigrationOutcome Outcome, string Message, string? MigrationId = null);

/// <summary>
/// The switch of a plain folder to the two-folder mode: Syncthing's folder is paused, the files
/// move from the view into the store on the same drive, Syncthing is pointed at the store and the
/// view is registered as a sync root. Each step is recorded in the decision file first, so a stop
/// anywhere is carried on, or rolled back, by whoever starts next.
/// </summary>
public sealed class OnDemandMigration
{
    public const string StateFileName = "migration.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _view;
    private readonly string _store;
    private readonly string _stateFile;
    private readonly IMigrationSteps _steps;
    private readonly Func<bool> _healthy;
    private readonly Action<string> _log;

    public OnDemandMigration(string viewFolder, string storeFolder, string stateFile, IMigrationSteps steps,
        Func<bool>? healthy, Action<string>? log, Func<string, long>? freeSpace)
    {
        _view = Path.GetFullPath(viewFolder).TrimEnd('\\', '/');
        _store = Path.GetFullPath(storeFolder).TrimEnd('\\', '/');
        _stateFile = stateFile;
        _steps = steps;
        _healthy = healthy ?? (() => true);
        _log = log ?? (_ => { });
        // The files only change folder on one drive, so the switch itself takes no space.
        _ = freeSpace;
    }

    public static string StateFileIn(string stateFolder) => Path.Combine(stateFolder, StateFileName);

    /// <summary>The recorded switch, or null when there is none or it cannot be read.</summary>
    public MigrationState? ReadState() => Read(_stateFile);

    private static MigrationState? Read(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var st = JsonSerializer.Deserialize<MigrationState>(File.ReadAllText(file));
            return st == null || st.Version != 1 || string.IsNullOrEmpty(st.Id) ? null : st;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static void Save(string file, MigrationState st, string phase, string? error = null)
    {
        st.Phase = phase;
        st.UpdatedUtc = DateTime.UtcNow;
        if (error != null) st.LastError = error;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var tmp = file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(st, Json));
            File.Move(tmp, file, overwrite: true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Marks a finished switch as undone once the folder is plain again, so it is not taken for
    /// a store this PC still uses.
    /// </summary>
    public static void MarkReverted(string stateFile)
    {
        var st = Read(stateFile);
        if (st == null || st.Phase == "Reverted") return;
        Save(stateFile, st, "Reverted");
    }

    private bool Healthy()
    {
        try { return _healthy(); } catch { return false; }
    }

    /// <summary>
    /// Carries the switch as far as it goes now. A switch rolled back earlier starts again only
    /// when <paramref name="retryAfterRollback"/> allows it.
    /// </summary>
    public async Task<MigrationResult> RunAsync(CancellationToken ct, bool retryAfterRollback)
    {
        var st = ReadState();
        switch (st?.Phase)
        {
            case "Done":
                return new MigrationResult(MigrationOutcome.Ready, "the two folders are in use", st.Id);
            case "Reverted":
                return new MigrationResult(MigrationOutcome.NotStarted, "this PC went back to a plain folder");
            case "RolledBack" when !retryAfterRollback:
                return new MigrationResult(MigrationOutcome.RolledBack, "the switch was rolled back (" + st.LastError + ")");
        }
        if (!Healthy()) return new MigrationResult(MigrationOutcome.NotStarted, "the drive is not healthy");

        bool resuming = st?.Phase is "Moving" or "Moved";
        if (!resuming)
        {
            if (!Directory.Exists(_view))
                return new MigrationResult(MigrationOutcome.NotStarted, "the folder " + _view + " is not there yet");
            if (!string.Equals(Path.GetPathRoot(_view), Path.GetPathRoot(_store), StringComparison.OrdinalIgnoreCase))
                return new MigrationResult(MigrationOutcome.Blocked, "the store " + _store + " is not on the drive of " + _view);
            if (Directory.Exists(_store) && Directory.EnumerateFileSystemEntries(_store).Any())
                return new MigrationResult(MigrationOutcome.Blocked, "the store " + _store + " already holds files; nothing was moved");
            st = new MigrationState { View = _view, Store = _store };
        }

        try
        {
            if (st!.Phase is "Idle" or "RolledBack" or "Moving")
            {
                Save(_stateFile, st, "Moving");
                await _steps.PauseFolderAsync(ct).ConfigureAwait(false);
                MoveAll(_view, _store, ct);
                Save(_stateFile, st, "Moved");
            }
            await _steps.PointFolderAtAsync(_store, ct).ConfigureAwait(false);
            _steps.RegisterView(_view);
            Save(_stateFile, st, "Done");
            _log("[FloSync] files on demand: the files moved to the store " + _store + " and " + _view + " shows them.");
            return new MigrationResult(MigrationOutcome.Ready, "the two folders are in use", st.Id);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return await RollBackAsync(st!, ex.Message, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Everything goes back into the plain folder and Syncthing is pointed at it again.</summary>
    private async Task<MigrationResult> RollBackAsync(MigrationState st, string why, CancellationToken ct)
    {
        try
        {
            _steps.UnregisterView(_view);
            MoveAll(_store, _view, ct);
            await _steps.PointFolderAtAsync(_view, ct).ConfigureAwait(false);
            Save(_stateFile, st, "RolledBack", why);
            _log("[FloSync] files on demand: the switch failed (" + why + ") and was rolled back.");
            return new MigrationResult(MigrationOutcome.RolledBack, "the switch failed and was rolled back (" + why + ")");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Neither forward nor back: the recorded phase stays, and the host blocks.
            try { Save(_stateFile, st, st.Phase, why + "; roll back: " + ex.Message); } catch { }
            return new MigrationResult(MigrationOutcome.Blocked, "the switch failed (" + why + ") and could not be rolled back (" + ex.Message + ")");
        }
    }

    /// <summary>Moves every entry of one folder into the other on the same drive; names already there stay.</summary>
    private static void MoveAll(string from, string to, CancellationToken ct)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var entry in Directory.EnumerateFileSystemEntries(from).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(to, Path.GetFileName(entry));
            if (File.Exists(target) || Directory.Exists(target)) continue;
            if (Directory.Exists(entry)) Directory.Move(entry, target);
            else File.Move(entry, target);
        }
    }
}
