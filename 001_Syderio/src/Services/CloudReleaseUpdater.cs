using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Keeps the installed copy current by reading release manifests: every source in
/// order, first shortly after start-up and then every 4 hours. A downloaded installer
/// is only handed over once its byte size and SHA-256 match the manifest.
/// </summary>
public sealed class CloudReleaseUpdater : IDisposable
{
    /// <summary>
    /// The state file lives in the updates folder next to the staged installer.
    /// </summary>
    private const string StateFileName = "cloud-update-state.json";
    /// <summary>
    /// Downloads are written under this suffix and renamed only after they verify, so InstallerPath
    /// never holds a partial file.
    /// </summary>
    private const string PartialSuffix = ".download";

    private readonly IReadOnlyList<ReleaseSource> _sources;
    private readonly Func<CloudReleaseManifest, string, ReleaseSource, Task<CloudHandOffResult>> _handOff;
    private readonly Func<ReleaseSource, bool>? _installedByService;
    private readonly string _folder;
    private readonly string? _runningVersion;
    private readonly CancellationTokenSource _stop = new();

    private Timer? _timer;
    /// <summary>
    /// This is 0 when idle and 1 while a check runs. It is swapped atomically so a timer tick and a
    /// manual call cannot overlap.
    /// </summary>
    private int _running;
    private string? _lastHeldLogged;
    /// <summary>
    /// This holds the last reader failure that was logged, so repeats of the same reason stay
    /// quiet.
    /// </summary>
    private string? _lastFallbackLogged;

    /// <summary>
    /// The version the first reader offered on its last check; null when it offered none.
    /// </summary>
    private volatile string? _primaryVersion;

    /// <summary>
    /// With a single bucket source there is no service-owned source, so every new release goes to
    /// the hand-off.
    /// </summary>
    public CloudReleaseUpdater(
        Func<SupabaseClient?> client,
        Func<CloudReleaseManifest, string, Task<CloudHandOffResult>> handOff,
        string updatesFolder,
        string? runningVersion)
        : this(new[] { ReleaseSource.Bucket(client) }, (manifest, path, _) => handOff(manifest, path), updatesFolder, runningVersion)
    {
    }

    /// <summary>
    /// Readers are asked in the order given. The first that answers is the one worth
    /// reading; a later one is only tried when every earlier one failed.
    /// <paramref name="installedByService"/> names the readers whose releases the silent
    /// update service already installs, so only those may be skipped.
    /// </summary>
    public CloudReleaseUpdater(
        IReadOnlyList<ReleaseSource> sources,
        Func<CloudReleaseManifest, string, ReleaseSource, Task<CloudHandOffResult>> handOff,
        string updatesFolder,
        string? runningVersion,
        Func<ReleaseSource, bool>? installedByService = null)
    {
        // An empty list is refused because _sources[0] is read on every check.
        if (sources == null || sources.Count == 0)
        {
            throw new ArgumentException("At least one release source is needed.", nameof(sources));
        }
        _sources = sources;
        _handOff = handOff;
        _installedByService = installedByService;
        _folder = updatesFolder;
        _runningVersion = runningVersion;
    }

    public IReadOnlyList<ReleaseSource> Sources => _sources;

    /// <summary>
    /// The version the first reader offered on its last check, or null when it offered none.
    /// </summary>
    public string? PrimaryVersion => _primaryVersion;

    public string InstallerPath => Path.Combine(_folder, CloudReleasePolicy.InstallerName);

    public void Start()
    {
        // The ??= makes a second Start keep the existing timer instead of adding another. Timer
        // callbacks discard the task because CheckAsync handles its own exceptions.
        _timer ??= new Timer(_ => _ = CheckAsync(), null, CloudReleasePolicy.FirstCheckDelay, CloudReleasePolicy.CheckInterval);
        Logger.Info($"[CloudUpdate] online updates on: first check in {CloudReleasePolicy.FirstCheckDelay.TotalMinutes:0} minutes, then every {CloudReleasePolicy.CheckInterval.TotalHours:0} hours.");
    }

    public async Task CheckAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) != 0)
        {
            return; // Never two checks over the same staging file.
        }

        try
        {
            await CheckOnceAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Closing the app.
        }
        catch (Exception ex)
        {
            // An update check must never take the start-up page down with it.
            Logger.Warn($"[CloudUpdate] check failed, trying again later: {ex.Message}");
        }
        finally
        {
            // The flag is released even after a failure or cancellation; otherwise no later check
            // could ever run.
            Volatile.Write(ref _running, 0);
        }
    }

    private async Task CheckOnceAsync(CancellationToken cancel)
    {
        Directory.CreateDirectory(_folder);
        // A leftover partial download from an interrupted run is never resumed.
        DeleteQuietly(InstallerPath + PartialSuffix);

        var state = LoadState();
        // Settling happens before the manifest is read, so a hold set here applies to the IsHeld
        // check below within this same check.
        var settled = CloudReleasePolicy.SettleAttempt(state, _runningVersion);
        if (!string.IsNullOrWhiteSpace(state.AttemptVersion))
        {
            SaveState(settled);
            if (settled.HeldAtUtc is null)
            {
                Logger.Info($"[CloudUpdate] the update to {state.AttemptVersion} worked (running {_runningVersion}).");
            }
            else
            {
                Logger.Warn($"[CloudUpdate] the update to {state.AttemptVersion} did not finish (still running {_runningVersion}). That installer waits 24 hours.");
            }
        }

        // Readers are asked in order: the first one that answers is the one worth
        // reading. A reader that could not answer is only logged when its reason
        // changes, so the same outage is not repeated on every check.
        CloudReleaseManifest? manifest = null;
        ReleaseSource? source = null;
        for (var i = 0; i < _sources.Count; i++)
        {
            var candidate = _sources[i];
            var read = await candidate.ReadManifestAsync(CloudReleasePolicy.ManifestTimeout, cancel).ConfigureAwait(false);
            // PrimaryVersion reflects only the first reader, even when a later reader supplies the
            // manifest.
            if (i == 0)
            {
                // What the first reader had to say, whether or not it offered anything.
                _primaryVersion = read.Outcome == ManifestReadOutcome.Read ? read.Manifest!.Version : null;
            }
            if (read.Outcome == ManifestReadOutcome.Read)
            {
                manifest = read.Manifest;
                source = candidate;
                if (i == 0)
                {
                    _lastFallbackLogged = null; // Back on the first reader: the next fall-back speaks again.
                }
                break;
            }
            // NotAvailable means the reader answered and had nothing to offer. That is not logged,
            // and the loop still moves on to the next reader.
            if (read.Outcome != ManifestReadOutcome.NotAvailable)
            {
                var next = i + 1 < _sources.Count ? $" Trying {_sources[i + 1].Name} instead." : " Trying again later.";
                if (_lastFallbackLogged != read.Detail)
                {
                    _lastFallbackLogged = read.Detail;
                    Logger.Warn($"[CloudUpdate] {read.Detail}{next}");
                }
            }
        }

        if (manifest == null || source == null)
        {
            return;
        }

        if (!CloudReleasePolicy.IsNewer(manifest.Version, _runningVersion))
        {
            // A staged installer for a version that is not newer would never be used, so it is
            // removed.
            DeleteQuietly(InstallerPath); // Already current, or the file it staged is no longer needed.
            return;
        }

        // The settled state is used here, not the state as loaded, so an attempt that failed just
        // now is held right away.
        if (CloudReleasePolicy.IsHeld(settled, manifest, DateTime.UtcNow))
        {
            var sign = manifest.Version + "|" + manifest.Sha256;
            if (_lastHeldLogged != sign)
            {
                _lastHeldLogged = sign;
                Logger.Info($"[CloudUpdate] version {manifest.Version} is waiting out its 24 hour hold ({settled.HeldReason}).");
            }
            return;
        }

        Logger.Info($"[CloudUpdate] version {manifest.Version} is available on {source.Name} (running {_runningVersion}).");

        bool serviceOwns;
        try
        {
            // A throwing callback counts as "not owned", so this process still installs the update
            // itself.
            serviceOwns = _installedByService?.Invoke(source) == true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudUpdate] the silent update service could not be asked: {ex.Message}");
            serviceOwns = false;
        }
        if (serviceOwns)
        {
            Logger.Info($"[CloudUpdate] version {manifest.Version} is left to the silent update service, which reads {source.Name} too.");
            return;
        }

        if (!await EnsureVerifiedInstallerAsync(source, manifest, cancel).ConfigureAwait(false))
        {
            return;
        }

        // A new attempt, recorded before the dialog so a crash between here and the next
        // check still counts as a failed version.
        SaveState(CloudReleasePolicy.BeginAttempt(manifest, DateTime.UtcNow));

        CloudHandOffResult outcome;
        try
        {
            // If this throws, no AfterHandOff state is saved and the attempt saved above stays.
            // The next check therefore settles it as failed unless the new version is running.
            outcome = await _handOff(manifest, InstallerPath, source).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudUpdate] the installer could not be started: {ex.Message}");
            return;
        }

        // Postponed and Unverified produce an empty state, which also clears the recorded attempt.
        // No hold follows from them.
        SaveState(CloudReleasePolicy.AfterHandOff(outcome, manifest, DateTime.UtcNow));
        switch (outcome)
        {
            case CloudHandOffResult.Declined:
                Logger.Info($"[CloudUpdate] the administrator prompt for {manifest.Version} was declined. Asking again in 24 hours.");
                break;
            case CloudHandOffResult.Unverified:
                Logger.Warn("[CloudUpdate] the downloaded installer changed before it could start. It was deleted and will be downloaded again.");
                DeleteQuietly(InstallerPath);
                break;
            case CloudHandOffResult.Rejected:
                Logger.Warn($"[CloudUpdate] version {manifest.Version} was not started because it does not carry a Syderio release signature. It was deleted and that installer waits 24 hours.");
                DeleteQuietly(InstallerPath);
                break;
            case CloudHandOffResult.Postponed:
                Logger.Info("[CloudUpdate] update postponed. The next check tries again.");
                break;
            case CloudHandOffResult.PostponedForUnsavedEntry:
                Logger.Info("[CloudUpdate] update postponed until the FarmGent entry is saved. Checking again shortly.");
                break;
        }

        // A postponement caused by someone typing is about to clear, and four hours of
        // waiting for the next chance wastes exactly that window.
        if (CloudReleasePolicy.NextCheckAfter(outcome) is { } sooner)
        {
            try
            {
                // The period stays at CheckInterval, so after the short retry the schedule returns
                // to four-hourly ticks. Dispose may have disposed the timer in the meantime.
                _timer?.Change(sooner, CloudReleasePolicy.CheckInterval);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// A staged installer is reused only while its size and hash still match the copy the
    /// source vouches for; otherwise it is downloaded afresh.
    /// </summary>
    private async Task<bool> EnsureVerifiedInstallerAsync(ReleaseSource source, CloudReleaseManifest manifest, CancellationToken stop)
    {
        if (File.Exists(InstallerPath))
        {
            // Reusing the staged file re-hashes it in full, which costs time but avoids
            // downloading tens of megabytes again.
            if (FileMatches(InstallerPath, manifest))
            {
                return true;
            }
            DeleteQuietly(InstallerPath); // Stale or partial: start this version again.
        }

        var partial = InstallerPath + PartialSuffix;
        var (outcome, bytes, problem) = await source.DownloadAsync(manifest, partial, CloudReleasePolicy.DownloadTimeout, stop).ConfigureAwait(false);
        if (outcome != CloudDownloadOutcome.Verified)
        {
            // A download that fails is deleted, not kept: a half-written or tampered file
            // must never be the thing to resume from, and the next check starts clean.
            DeleteQuietly(partial);
            Logger.Warn($"[CloudUpdate] {problem} It was deleted and will be tried again later.");
            return false;
        }

        // The overwrite flag allows the rename even if a file reappeared at InstallerPath after
        // the delete above.
        File.Move(partial, InstallerPath, true);
        // This checks again after the move, so what the hand-off receives is the file at its final
        // path.
        if (!FileMatches(InstallerPath, manifest))
        {
            Logger.Warn("[CloudUpdate] the installer changed after the download. It was deleted.");
            DeleteQuietly(InstallerPath);
            return false;
        }

        // On success, the message from the source describes the completed download.
        Logger.Info($"[CloudUpdate] {problem}");
        return true;
    }

    /// <summary>
    /// Streams one asset to disk while hashing it, and stops the moment it grows past
    /// what the manifest promised. A read cancelled by <paramref name="token"/> alone is
    /// reported as stalled, while cancellation through <paramref name="stop"/> is allowed
    /// to propagate. Only a file that measures exactly and hashes exactly is reported as
    /// verified.
    /// </summary>
    internal static async Task<(CloudDownloadOutcome Outcome, long Bytes)> CopyAndVerifyAsync(
        Stream source, string partialPath, CloudReleaseManifest manifest, CancellationToken token, CancellationToken stop)
    {
        long written = 0;
        string? sha = null;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                written += read;
                // The oversized chunk is neither hashed nor written. Because written now exceeds
                // Size, no hash is taken and MatchesManifest fails.
                if (written > manifest.Size)
                {
                    break; // Too big: no honest file of this version is bigger.
                }
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            }
            if (written <= manifest.Size)
            {
                sha = Convert.ToHexString(hash.GetHashAndReset());
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            DeleteQuietly(partialPath);
            return (CloudDownloadOutcome.Stalled, written);
        }
        catch (OperationCanceledException)
        {
            DeleteQuietly(partialPath);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[CloudUpdate] download failed: {ex.Message}");
            DeleteQuietly(partialPath);
            return (CloudDownloadOutcome.Failed, written);
        }

        if (!CloudReleasePolicy.MatchesManifest(manifest, written, sha))
        {
            DeleteQuietly(partialPath);
            return (CloudDownloadOutcome.Mismatch, written);
        }

        return (CloudDownloadOutcome.Verified, written);
    }

    /// <summary>
    /// Re-proves an installer that is already on disk still measures and hashes what the
    /// source vouched for. A file that cannot be read counts the same as not having it.
    /// </summary>
    public static bool FileMatches(string path, CloudReleaseManifest manifest)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A length check first avoids hashing a file whose size already rules it out.
            if (stream.Length != manifest.Size)
            {
                return false;
            }
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return CloudReleasePolicy.MatchesManifest(manifest, stream.Length, hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string StatePath => Path.Combine(_folder, StateFileName);

    private CloudUpdateState LoadState()
    {
        try
        {
            // A state file containing the literal null deserialises to null and is replaced by an
            // empty state.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<CloudUpdateState>(File.ReadAllText(StatePath)) ?? new CloudUpdateState()
                : new CloudUpdateState();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudUpdate] update state unreadable, starting afresh: {ex.Message}");
            return new CloudUpdateState();
        }
    }

    private void SaveState(CloudUpdateState state)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            var temp = StatePath + ".tmp";
            // The state is written to a temp file and then renamed, so a crash mid-write leaves
            // the previous state file whole.
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            File.Move(temp, StatePath, true);
        }
        catch (Exception ex)
        {
            // Losing this only repeats a check or, at worst, one failed attempt; it must
            // never stop the application.
            Logger.Warn($"[CloudUpdate] update state could not be saved: {ex.Message}");
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudUpdate] could not delete {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    public void Dispose()
    {
        try
        {
            // Cancelling first makes a running download end through the stop path before the timer
            // is torn down.
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        _timer?.Dispose();
        _timer = null;
    }
}
