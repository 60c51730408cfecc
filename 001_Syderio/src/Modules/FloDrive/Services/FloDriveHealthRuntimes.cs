/*
 * Implements the FloDrive health runtime against the real machine: drive inspection, sync-client
 * stop and start, the protected mount request, health reports and the pause intent that says sync
 * must be restarted later. The pause intent is kept in up to three places: a local JSON file, a
 * SYSTEM watchdog status file and a registry value under the current user. LoadPauseIntent records
 * the watchdog token that ClearPauseIntent later acknowledges, so a load must come before a clear.
 * Health snapshots go to a fault journal and a local file, and healthy ones are also published in
 * the background to a shared report folder, one publish at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Health record written to the local report, the fault journal and the shared report folder;
/// DriveAvailable stays null when only State is known.
/// </summary>
internal sealed record FloDriveHealthSnapshot(
    string State,
    string Detail,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset? LastFailureAtUtc,
    DateTimeOffset? LastRecoveryAtUtc,
    bool ResilioPausedByFloDrive,
    bool ResilioRunning,
    string VhdPath,
    string Machine,
    string User,
    string AppVersion,
    bool? DriveAvailable = null)
{
    /// <summary>
    /// DriveAvailable decides when set; when null, State "Healthy" counts as ready. For example,
    /// DriveAvailable null, State "Healthy" and ResilioRunning false give "DriveReadySyncStopped",
    /// while DriveAvailable false gives "DriveUnavailableOrUnverified" whatever State says.
    /// </summary>
    public string Readiness => DriveAvailable == true || (DriveAvailable is null && State == "Healthy")
        ? (ResilioRunning ? "DriveAndSyncRunning" : "DriveReadySyncStopped")
        : "DriveUnavailableOrUnverified";
}

internal sealed class FloDriveSystemHealthRuntime : IFloDriveHealthRuntime
{
    private static readonly string LocalFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio");
    private static readonly string PauseIntentPath = Path.Combine(LocalFolder, "flodrive-resilio-paused.json");
    private static readonly string InitialRecoveryPath = Path.Combine(LocalFolder, "flodrive-health-v1.initialised");
    private static readonly string HealthStatusPath = Path.Combine(LocalFolder, "flodrive-health.json");
    private static readonly JsonSerializerOptions ReadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Static, so every instance shares it; it holds the services this process stopped so
    /// StartResilio can start them again, and all access goes through a lock on the list itself.
    /// </summary>
    private static readonly List<string> StoppedResilioServices = [];
    /// <summary>
    /// Takes a local report folder and a shared history folder; Record runs on every snapshot,
    /// Flush only after a successful shared publish.
    /// </summary>
    private readonly FloDriveFaultJournal _faultJournal = new(
        Path.Combine(LocalFolder, "Drive Health Reports"),
        AppConstants.SharedDataPath(@"Drive Health Reports\History\Desktop"));
    /// <summary>
    /// 0 or 1 flag set through Interlocked, so at most one background shared publish runs at a
    /// time.
    /// </summary>
    private int _publishingHealth;
    /// <summary>
    /// Set only by LoadPauseIntent and read by ClearPauseIntent to know which watchdog pause to
    /// acknowledge.
    /// </summary>
    private string? _loadedWatchdogToken;
    private const string PauseIntentRegistryPath = @"Software\Syderio";
    private const string PauseIntentRegistryValue = "FloDriveResilioPauseIntent";
    private const string WatchdogStatusPath = @"C:\ProgramData\Syderio\flodrive-resilio-paused-by-watchdog.json";
    private const string MountRequestPath = @"C:\ProgramData\Syderio\FloDriveRequests\mount.request";

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public FloVhdStatus Inspect(FloDriveMachineState state) =>
        FloDriveDriveMapper.InspectVhd(state.Letter, state.VhdPath, state.VolumeSerial);

    public FloDriveResilioStatus InspectResilio() => FloDriveResilioInspector.Inspect();

    /// <summary>
    /// Checks sources in this order: watchdog pause state, local intent file, the watchdog file
    /// read as a plain intent, an intent built from an unacknowledged watchdog token, then the
    /// registry. The first one found is returned.
    /// </summary>
    public FloDriveResilioPauseIntent? LoadPauseIntent()
    {
        // Reset on each load so a token from an earlier call is never acknowledged by a later
        // clear.
        _loadedWatchdogToken = null;
        FloDriveResilioPauseIntent? watchdogIntent = null;
        var watchdogFileExists = false;
        try
        {
            if (File.Exists(WatchdogStatusPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(WatchdogStatusPath));
                // A file with "pausedSessions" is in the watchdog's session format and is handled
                // here; without it the file is left to the plain intent read below.
                watchdogFileExists = document.RootElement.TryGetProperty("pausedSessions", out _);
                if (watchdogFileExists)
                {
                    var currentToken = FloDrivePauseReceipt.ReadCurrentToken();
                    // While the watchdog still has a current pause token and has not set
                    // "resumeReady" to true, no intent is returned at all, even if a local file or
                    // registry value exists, so callers do not resume yet.
                    if (currentToken is not null
                        && (!document.RootElement.TryGetProperty("resumeReady", out var ready)
                            || ready.ValueKind != JsonValueKind.True))
                    {
                        return null;
                    }
                    // A token already acknowledged adds no intent; a new one yields an intent with
                    // an empty first field, stamped with this machine and user, returned only if
                    // no file holds an intent.
                    if (currentToken is not null && !FloDrivePauseReceipt.IsAcknowledged(currentToken))
                    {
                        _loadedWatchdogToken = currentToken;
                        watchdogIntent = new FloDriveResilioPauseIntent(
                            "",
                            UtcNow,
                            Environment.MachineName,
                            Environment.UserName);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive scoped pause could not be read: {exception.Message}");
            // An unreadable watchdog file is treated as session format, so the loop below skips it
            // rather than trying to read it as an intent.
            watchdogFileExists = true;
        }

        var paths = new[] { PauseIntentPath, WatchdogStatusPath };
        foreach (var path in paths)
        {
            try
            {
                if (watchdogFileExists && path == WatchdogStatusPath)
                    continue;
                if (!File.Exists(path)) continue;
                var intent = JsonSerializer.Deserialize<FloDriveResilioPauseIntent>(File.ReadAllText(path), ReadJsonOptions);
                if (intent is not null) return intent;
            }
            catch (Exception exception)
            {
                Logger.Warn($"FloDrive recovery instruction could not be read from {path}: {exception.Message}");
            }
        }
        // File intents win over the watchdog-derived one, so a saved intent keeps its own details.
        if (watchdogIntent is not null) return watchdogIntent;

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PauseIntentRegistryPath);
            // A missing key, a missing value, a non-string value or a blank string all mean no
            // intent.
            if (key?.GetValue(PauseIntentRegistryValue) is not string value || string.IsNullOrWhiteSpace(value)) return null;
            return JsonSerializer.Deserialize<FloDriveResilioPauseIntent>(value, ReadJsonOptions);
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive registry recovery instruction could not be read: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The registry is tried only when the atomic file write fails; if both fail, the thrown
    /// exception carries both errors.
    /// </summary>
    public void SavePauseIntent(FloDriveResilioPauseIntent intent)
    {
        Exception? fileException = null;
        try
        {
            WriteJsonAtomically(PauseIntentPath, intent);
            return;
        }
        catch (Exception exception)
        {
            fileException = exception;
            Logger.Warn($"FloDrive local recovery instruction could not be saved: {exception.Message}");
        }

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PauseIntentRegistryPath);
            key!.SetValue(
                PauseIntentRegistryValue,
                JsonSerializer.Serialize(intent),
                Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("FloDrive could not save its Resilio recovery instruction.", new AggregateException(fileException!, exception));
        }
    }

    /// <summary>
    /// Returns true only if the receipt, both files and the registry value were all cleared without
    /// error; a missing file or value counts as cleared.
    /// </summary>
    public bool ClearPauseIntent()
    {
        var allCleared = true;
        try
        {
            // The receipt comes first; if it cannot be saved, nothing is deleted and false is
            // returned, so the pause stays visible to the next load.
            if (_loadedWatchdogToken is not null)
                FloDrivePauseReceipt.Acknowledge(_loadedWatchdogToken);
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive recovery receipt could not be saved: {exception.Message}");
            return false;
        }
        foreach (var path in new[] { PauseIntentPath, WatchdogStatusPath })
        {
            try
            {
                if (path == WatchdogStatusPath && File.Exists(path))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(path));
                    // A session-format watchdog file belongs to the watchdog and is kept; only a
                    // plain-intent copy is deleted. A file that cannot be parsed throws, counts as
                    // not cleared and is kept.
                    if (document.RootElement.TryGetProperty("pausedSessions", out _)) continue;
                }
                File.Delete(path);
            }
            catch (Exception exception)
            {
                allCleared = false;
                Logger.Warn($"FloDrive recovery instruction could not be cleared from {path}: {exception.Message}");
            }
        }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PauseIntentRegistryPath, writable: true);
            key?.DeleteValue(PauseIntentRegistryValue, throwOnMissingValue: false);
        }
        catch (Exception exception)
        {
            allCleared = false;
            Logger.Warn($"FloDrive registry recovery instruction could not be cleared: {exception.Message}");
        }
        return allCleared;
    }

    /// <summary>
    /// Only the marker's existence matters; the timestamp written into it is never read here.
    /// </summary>
    public bool IsInitialRecoveryComplete() => File.Exists(InitialRecoveryPath);

    public void MarkInitialRecoveryComplete()
    {
        try
        {
            Directory.CreateDirectory(LocalFolder);
            File.WriteAllText(InitialRecoveryPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive initial recovery marker could not be saved: {exception.Message}");
        }
    }

    /// <summary>
    /// Reads the old log before the current one so lines are checked in time order; an unreadable
    /// log is skipped and the other is still checked.
    /// </summary>
    public bool HasLegacyPauseEvidence()
    {
        var lines = new List<string>();
        foreach (var path in new[]
        {
            Path.Combine(LocalFolder, "syderio.log.old"),
            Path.Combine(LocalFolder, "syderio.log")
        })
        {
            try
            {
                if (!File.Exists(path)) continue;
                lines.AddRange(File.ReadLines(path));
            }
            catch (Exception exception)
            {
                Logger.Warn($"FloDrive could not inspect the legacy recovery log: {exception.Message}");
            }
        }
        return HasUnmatchedLegacyPauseEvidence(Environment.MachineName, lines);
    }

    internal static bool HasUnmatchedLegacyPauseEvidence(string machineName, IEnumerable<string> lines)
    {
        // The legacy recovery applies only to one known machine; all others never receive it.
        if (!string.Equals(machineName, "FIELDSTATION01", StringComparison.OrdinalIgnoreCase))
            return false;

        // The last marker seen wins. For example, a pause line followed by a "remounted
        // successfully" line gives false, and a restart line followed by a "disappeared" line
        // gives true. A line with both kinds gives true because the pause check runs second.
        var unmatchedPause = false;
        foreach (var line in lines)
        {
            if (line.Contains("FloDrive Q: remounted successfully", StringComparison.OrdinalIgnoreCase)
                || line.Contains("FloDrive restarted Resilio", StringComparison.OrdinalIgnoreCase))
            {
                unmatchedPause = false;
            }
            if (line.Contains("Resilio was paused", StringComparison.OrdinalIgnoreCase)
                || line.Contains("FloDrive Q: disappeared; requesting the protected mount task", StringComparison.OrdinalIgnoreCase))
            {
                unmatchedPause = true;
            }
        }
        return unmatchedPause;
    }

    /// <summary>
    /// Returns true once the process is no longer seen running: up to five checks 200 ms apart and
    /// then one last check, about one second in total.
    /// </summary>
    public bool StopResilio()
    {
        var runtime = new FloDriveResilioStopRuntime();
        var result = FloDriveResilioStopper.Stop(runtime, message => Logger.Warn($"FloDrive: {message}"));
        // Names are merged without duplicates, ignoring case, so repeated stops do not queue the
        // same service twice.
        lock (StoppedResilioServices)
        {
            foreach (var service in result.StoppedServices)
            {
                if (!StoppedResilioServices.Contains(service, StringComparer.OrdinalIgnoreCase))
                    StoppedResilioServices.Add(service);
            }
        }
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (!InspectResilio().IsRunning) return true;
            Thread.Sleep(200);
        }
        return !InspectResilio().IsRunning;
    }

    /// <summary>
    /// Services this process stopped take priority; the executable is launched only when none are
    /// recorded.
    /// </summary>
    public bool StartResilio(string? installPath)
    {
        try
        {
            List<string> services;
            // A copy is taken so the lock is not held while services start.
            lock (StoppedResilioServices)
                services = StoppedResilioServices.ToList();
            if (services.Count > 0)
            {
                var serviceResult = true;
                foreach (var service in services)
                {
                    // Only services that start again are forgotten; a failed one stays recorded
                    // for the next call, and the result is false.
                    if (ResilioServiceControl.Start(service))
                    {
                        lock (StoppedResilioServices)
                            StoppedResilioServices.Remove(service);
                    }
                    else
                    {
                        serviceResult = false;
                        Logger.Warn($"FloDrive could not start the Resilio service {service} again.");
                    }
                }
                // The empty-folder check is requested only after a full restart, not after a
                // partial one.
                if (serviceResult)
                    EmptyFolderFiles.RequestCheck();
                return serviceResult;
            }

            var executable = installPath;
            // Falls back to the install path reported by inspection when the given path is blank
            // or missing.
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
                executable = InspectResilio().InstallPath;
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return false;
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            EmptyFolderFiles.RequestCheck();
            return true;
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive could not restart Resilio: {exception.Message}");
            return false;
        }
    }

    public bool RequestMountTask()
    {
        try
        {
            QueueMountRequestFile(MountRequestPath);
            Logger.Warn("FloDrive protected mount request queued for the SYSTEM watchdog.");
            return true;
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive protected mount request could not be queued: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Creates an empty request file for the watchdog and flushes it to disk with write-through.
    /// </summary>
    internal static void QueueMountRequestFile(string requestPath)
    {
        try
        {
            using (var stream = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1, FileOptions.WriteThrough))
            {
                stream.Flush(true);
            }
        }
        catch (IOException) when (File.Exists(requestPath))
        {
        }
    }

    public bool TryClearStaleAlias(char letter) => FloDriveDriveMapper.TryClearStaleLiveSubstAlias(letter);

    public Task Delay(TimeSpan duration, CancellationToken cancellationToken) =>
        Task.Delay(duration, cancellationToken);

    /// <summary>
    /// The local journal and report are written every time, each failure only logged; the shared
    /// publish happens only for a healthy snapshot.
    /// </summary>
    public void SaveHealthSnapshot(FloDriveHealthSnapshot snapshot)
    {
        try { _faultJournal.Record(snapshot); }
        catch (Exception exception) { Logger.Warn($"FloDrive fault history could not be saved: {exception.Message}"); }
        try { WriteJsonAtomically(HealthStatusPath, snapshot); }
        catch (Exception exception) { Logger.Warn($"FloDrive local health report could not be saved: {exception.Message}"); }
        // Uses the same rule as Readiness: DriveAvailable when set, otherwise State "Healthy".
        if (!(snapshot.DriveAvailable ?? snapshot.State == "Healthy")) return;
        // If a publish is already running, this snapshot is not published to the shared folder; it
        // is still in the local report.
        if (Interlocked.Exchange(ref _publishingHealth, 1) != 0) return;

        _ = Task.Run(() =>
        {
            try
            {
                var state = FloDriveMachineState.Load();
                var letter = state?.Letter
                    ?? CompanyDrive.Current.Letter;
                // Publishes only when the drive letter from saved machine state, or from the
                // company drive when none is saved, is confirmed as the FloDrive volume.
                if (!FloDriveDriveMapper.InspectVhd(letter, snapshot.VhdPath, state?.VolumeSerial).IsFloDrive)
                    return;
                var folder = AppConstants.SharedDataPath("Drive Health Reports");
                // Skips publishing when neither the company data folder nor the system path is
                // reachable, rather than creating the shared folder.
                if (!Directory.Exists(CompanyDrive.Current.DesktopGeneralData)
                    && !Directory.Exists(AppConstants.SyderioSystemPath))
                {
                    return;
                }
                Directory.CreateDirectory(folder);
                // One file per user and machine, so each publish replaces that pair's previous
                // report.
                var fileName = $"{SafeFileName(snapshot.User)}--{SafeFileName(snapshot.Machine)}.json";
                WriteJsonAtomically(Path.Combine(folder, fileName), snapshot);
                _faultJournal.Flush();
            }
            catch (Exception exception)
            {
                Logger.Warn($"FloDrive shared health report could not be saved: {exception.Message}");
            }
            finally
            {
                // Cleared in finally so a failed or skipped publish still frees the next snapshot
                // to publish.
                Volatile.Write(ref _publishingHealth, 0);
            }
        });
    }

    public void ShowCriticalWarning(string message)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current;
            if (dispatcher is null) return;
            // BeginInvoke queues the box on the UI thread and returns at once; with no WPF
            // application running, nothing is shown.
            dispatcher.Dispatcher.BeginInvoke(() =>
                System.Windows.MessageBox.Show(
                    message,
                    "Flo drive safety warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
        }
        catch (Exception exception)
        {
            Logger.Warn($"FloDrive critical warning could not be displayed: {exception.Message}");
        }
    }

    /// <summary>
    /// Writes to a uniquely named sibling temporary file and then moves it over the target, so
    /// readers see the old or the new JSON, not a partial file.
    /// </summary>
    private static void WriteJsonAtomically<T>(string path, T value)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure this removes the
            // partial file. Delete errors are ignored.
            try { File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_', so "a/b" becomes "a_b"; an empty
    /// or blank result becomes "unknown".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
