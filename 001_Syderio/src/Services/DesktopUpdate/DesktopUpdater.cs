/*
 * Runs one step of an unattended desktop update, chosen by the command-line mode. Prepare finds a
 * newer installer on the website or in the installer folders, stages a hashed and
 * signature-checked copy in a protected folder, and writes a ready marker. Close checks that
 * staged copy again, records the attempt and asks running copies of the program to exit. Relaunch
 * settles the attempt against the installed version and starts the program again in the sessions
 * that close recorded. The steps share state only through files under the update paths: the ready
 * marker, the attempt record, the sessions file, the refusal record, the close request and the
 * last-run heartbeat.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Helpers;

namespace Syderio.Services.DesktopUpdate;

/// <summary>
/// The updater, run as the SYSTEM task in one of three modes:
///   "prepare"  a newer installer is found, checked and staged.
///   "close"    Syderio is told to save and leave, and then it is left alone.
///   "relaunch" the installer has finished, Syderio is started again.
/// </summary>
public sealed class DesktopUpdater
{
    /// <summary>How long a refused installer is remembered so it is not copied again and again.</summary>
    public static readonly TimeSpan RefusalMemory = TimeSpan.FromHours(6);

    /// <summary>How a staged installer is named. Nothing else in the folder is touched.</summary>
    private static readonly Regex StagedName = new(@"^Syderio-Setup-\d+\.\d+\.\d+(\.\d+)?\.exe$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Supplies the paths, signer pins and limits, and the clock, sleeping, process lookup and
    /// launching used below.
    /// </summary>
    private readonly DesktopUpdateOptions _o;
    /// <summary>
    /// Set by FoldersSafe once the update root passes its check. Until then, messages go only to
    /// the program log, so nothing is written into a folder that has not been verified.
    /// </summary>
    private bool _logFolderSafe;

    public DesktopUpdater(DesktopUpdateOptions options)
    {
        _o = options;
    }

    private DesktopUpdatePaths Paths => _o.Paths;

    // Written to the program log, and to the update log once the update
    // folder is known to be safe.
    private void Log(string message)
    {
        // Logger failures are swallowed so that logging can never abort an update step.
        try { Logger.Info("[DesktopUpdate] " + message); } catch { }
        if (_logFolderSafe) DesktopUpdateLog.Append(Paths, message);
    }

    /// <summary>
    /// Read from the installed program file each time it is needed, not cached, so a run sees any
    /// version an installer has just put in place.
    /// </summary>
    private string InstalledVersion() => _o.ReadInstalledVersion(_o.InstalledExePath);

    private static string Sha256Of(string path)
    {
        // FileShare.Read lets other readers open the file but keeps writers out while it is
        // hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.ToHexString yields uppercase hex. Hashes from this method are therefore compared
        // ordinally with each other, and case-insensitively with hashes that come from outside.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Checks the update folders. If one of them is not safe, nothing else is
    /// done on this run.
    /// </summary>
    private bool FoldersSafe()
    {
        // Reset first. Prepare can call Relaunch, which checks again, so a later failed check must
        // not keep logging into a folder that failed.
        _logFolderSafe = false;
        // The checks go from the outside in: the machine parent folder, then the update root, then
        // the staged folder. The first failure ends the run.
        var parent = DesktopUpdateFolderSecurity.VerifyParent(Paths.MachineDir, _o.MachineTrustedSids);
        if (!parent.Safe)
        {
            Log("STOP: " + parent.Problem);
            return false;
        }

        var root = DesktopUpdateFolderSecurity.Ensure(Paths.Root, _o.RootPlan);
        if (!root.Safe)
        {
            Log("STOP: the update folder is not safe. " + root.Problem);
            return false;
        }
        // Enabled before the staged folder is checked, so a problem with that folder already
        // reaches the update log.
        _logFolderSafe = true;

        var staged = DesktopUpdateFolderSecurity.Ensure(Paths.Staged, _o.StagedPlan);
        if (!staged.Safe)
        {
            Log("STOP: the staged folder is not safe. " + staged.Problem);
            return false;
        }
        return true;
    }

    private void WriteLastRun(string result, string? installed, string? offered)
    {
        try
        {
            // A failed heartbeat write is only logged and never changes the exit code of the run.
            DesktopUpdateFiles.WriteAtomic(Paths.LastRunFile,
                DesktopUpdateRouting.BuildLastRunJson(_o.UtcNow(), result, installed, offered));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("The heartbeat could not be written: " + ex.Message);
        }
    }

    /// <summary>
    /// The newest installer with a readable version in the installer folders,
    /// or nothing.
    /// </summary>
    internal (string path, string version, Version normalized)? PickCandidate()
    {
        (string path, string version, Version normalized, DateTime stampUtc)? best = null;
        // Each folder is checked for one fixed file name. Blank entries, missing files and IO or
        // access errors simply skip that folder.
        foreach (var dir in _o.InstallerFolders)
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                var file = Path.Combine(dir, "Syderio-Setup.exe");
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                if (!InstallerVerifier.SizeInBounds(info.Length))
                {
                    Log($"Ignored {file}: its size {info.Length} bytes is outside the allowed range.");
                    continue;
                }
                var version = InstallerVerifier.ReadProductVersion(file);
                if (!UpdateVersionPolicy.TryParseNormalizedVersion(version, out var normalized))
                {
                    Log($"Ignored {file}: no readable version.");
                    continue;
                }
                // The highest version wins, and equal versions go to the later write time.
                // Example: if two folders hold 2.1.0, one written Monday and one Tuesday, the
                // Tuesday file is picked; a 2.2.0 in any folder beats both.
                if (best == null || normalized > best.Value.normalized ||
                    (normalized == best.Value.normalized && info.LastWriteTimeUtc > best.Value.stampUtc))
                {
                    best = (file, version, normalized, info.LastWriteTimeUtc);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The time stamp is dropped because only the tie-break needs it.
        return best == null ? null : (best.Value.path, best.Value.version, best.Value.normalized);
    }

    // --- prepare ---------------------------------------------------------

    /// <summary>
    /// Looks for a newer installer on the website or in the installer folders,
    /// puts it in the protected staged folder and proves that it is properly
    /// signed. Closes nothing. Installs nothing.
    /// </summary>
    public int Prepare()
    {
        try
        {
            var installedText = InstalledVersion();

            // Exit codes from here: 20 for unsafe folders, 25 for an unreadable installed version,
            // 21 when staging fails, 22 when the installer is refused, 10 when an update is ready,
            // 0 when there is nothing to do, and 99 for an unexpected error.
            if (!FoldersSafe()) return 20;

            if (!UpdateVersionPolicy.TryParseNormalizedVersion(installedText, out _))
            {
                Log("STOP: the installed Syderio has no readable version.");
                WriteLastRun("error: no installed version", installedText, null);
                return 25;
            }

            // An earlier update run did not finish: its result is counted and
            // Syderio is started again where it was closed.
            if (File.Exists(Paths.SessionsFile))
            {
                Log("An earlier update run did not finish. Counting its result and starting Syderio again where it was closed.");
                // Relaunch repeats the folder check, settles the unfinished attempt and, when it
                // completes, deletes the sessions file, so this branch normally runs once per
                // interrupted update.
                Relaunch(null);
            }

            // The attempt record is compared with the version installed now and written back
            // before any hold is judged below. IsHeld therefore sees the current failure count.
            var attempt = DesktopUpdateAttemptPolicy.Settle(DesktopUpdateAttemptPolicy.Read(Paths), installedText, _o.UtcNow());
            DesktopUpdateAttemptPolicy.Write(Paths, attempt);

            DateTime? staffPause = null;
            // Any error while reading the pause is treated as no pause.
            try { staffPause = _o.PausedUntil(); } catch { staffPause = null; }
            // While paused, the run ends with 0 before the website or the folders are looked at,
            // so nothing is staged.
            if (staffPause != null)
            {
                var until = staffPause.Value;
                Log(Syderio.Modules.FloSync.Services.FloSyncPauseUpdateGate.LogLine(until));
                WriteLastRun(
                    "waiting: syncing is paused until " + until.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC",
                    installedText, null);
                return 0;
            }

            // What the website offers, and what is in the installer folders
            // right now.
            var website = WebsiteOffer();
            // Picked before the website is judged, so the source policy can compare the folder
            // version with the website version.
            var candidate = PickCandidate();

            // When the source policy prefers the folder installer, the website offer is dropped
            // and only the folders are used.
            if (website != null && UpdateSourcePolicy.UseFolderInstaller(
                    UpdateSource.Website, UpdateSource.Folder, website.Version,
                    candidate == null ? null : candidate.Value.version))
            {
                website = null;
            }

            if (website != null)
            {
                // The website route returns 0 or 10 as a final code, or null to fall back. A
                // refused, failed or mismatched download falls through to the folder candidate
                // below.
                var fromWebsite = PrepareFromWebsite(_o.Website!, website, installedText, attempt);
                if (fromWebsite != null) return fromWebsite.Value;
                Log("The installer folders are used instead of the website for this run.");
            }

            if (candidate == null)
            {
                WriteLastRun("no installer found", installedText, null);
                return 0;
            }
            var offeredText = candidate.Value.version;

            // Only a strictly newer version is staged; an equal version is reported as up to date.
            if (!InstallerVerifier.IsStrictlyNewer(offeredText, installedText))
            {
                WriteLastRun("up to date", installedText, offeredText);
                return 0;
            }

            // Hashed before copying. This value is used by the refusal record, the hold check and
            // the ready marker.
            var candidateSha = Sha256Of(candidate.Value.path);

            // Refusals are keyed by content hash, so a rebuilt installer with the same version is
            // still tried.
            if (WasRefusedRecently(candidateSha))
            {
                WriteLastRun("refused earlier", installedText, offeredText);
                return 0; // nothing new to do
            }

            if (DesktopUpdateAttemptPolicy.IsHeld(attempt, offeredText, candidateSha, _o.UtcNow()))
            {
                Log($"Version {offeredText} is waiting out its hold after {attempt.Failures} failed install(s). Nothing is closed.");
                WriteLastRun("held after a failed install", installedText, offeredText);
                return 0;
            }

            // Example: a normalized version of 2.4.1 gives a name ending in -2.4.1.exe. That name
            // matches StagedName, so ReadReady and PruneStaged both accept it.
            var stagedName = $"Syderio-Setup-{candidate.Value.normalized}.exe";
            var stagedPath = Path.Combine(Paths.Staged, stagedName);
            // The copy lands under a .partial name first, so the staged name only ever holds a
            // complete, hash-checked file.
            var partialPath = stagedPath + ".partial";

            Log($"Version {offeredText} is on offer (installed {installedText}). Copying {candidate.Value.path} to the protected staged folder.");
            try
            {
                File.Copy(candidate.Value.path, partialPath, overwrite: true);
                // Both the copy and the source are hashed again. A different copy hash means the
                // copy read other bytes, and a different source hash means the shared file was
                // replaced during the copy. Either case returns 21 without staging anything.
                var copiedSha = Sha256Of(partialPath);
                var candidateShaAfter = Sha256Of(candidate.Value.path);
                if (!string.Equals(copiedSha, candidateSha, StringComparison.Ordinal) ||
                    !string.Equals(candidateSha, candidateShaAfter, StringComparison.Ordinal))
                {
                    TryDelete(partialPath);
                    Log("STOP: the shared installer changed while it was being copied. The next run tries again.");
                    WriteLastRun("installer changed while copying", installedText, offeredText);
                    return 21;
                }
                // Overwrite lets a retry of the same version replace an earlier staged file with
                // that name.
                File.Move(partialPath, stagedPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryDelete(partialPath);
                Log("STOP: the installer could not be copied: " + ex.Message);
                WriteLastRun("could not stage", installedText, offeredText);
                return 21;
            }

            // The staged copy is the one that is checked, never the original.
            var verdict = InstallerVerifier.Verify(stagedPath, installedText, _o.Signers, _o.TrustProbe);
            // A refusal is remembered by the source hash, so the same file is skipped for
            // RefusalMemory, and the run returns 22.
            if (!verdict.Accepted)
            {
                TryDelete(stagedPath);
                Log("REFUSED: " + verdict.Detail);
                RememberRefusal(candidateSha, verdict.Rejection.ToString());
                WriteLastRun("refused: " + verdict.Rejection.ToString(), installedText, offeredText);
                return 22;
            }
            // Catches a signature check that reads a different version from the one the file was
            // picked by. This returns 22 but is not remembered as a refusal.
            if (verdict.Version != candidate.Value.normalized)
            {
                TryDelete(stagedPath);
                Log("REFUSED: the staged copy has a different version than the file it was copied from.");
                WriteLastRun("refused: version changed", installedText, offeredText);
                return 22;
            }

            // Pruning runs only after the new copy is accepted, so a failed run never removes
            // earlier staged installers.
            PruneStaged(stagedPath);

            var size = new FileInfo(stagedPath).Length;
            // The ready marker is written last and atomically. Close reads only the file name,
            // version and hash back from it.
            DesktopUpdateFiles.WriteAtomic(Paths.ReadyFile, JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["version"] = candidate.Value.normalized.ToString(),
                ["file"] = stagedName,
                ["sha256"] = candidateSha,
                ["size"] = size,
                ["preparedUtc"] = _o.UtcNow().ToString("o"),
                ["installedVersion"] = installedText,
            }));

            Log($"Version {candidate.Value.normalized} is ready to install: signature intact, signer pinned ({verdict.SignerThumbprint}), {size} bytes, SHA-256 {candidateSha}.");
            WriteLastRun("update ready", installedText, offeredText);
            return 10;
        }
        catch (Exception ex)
        {
            Log("STOP: the check failed unexpectedly: " + ex.GetType().Name + ": " + ex.Message);
            return 99;
        }
    }

    /// <summary>
    /// False when update-source.txt pins this PC to the installer folders, so
    /// the website is not asked at all.
    /// </summary>
    private bool WebsiteAllowed()
    {
        try
        {
            // A missing file, or one over 1024 bytes, leaves the website allowed. Only a file
            // whose whole trimmed text is "folder", in any letter case, turns the website off.
            // Read errors also leave it allowed.
            if (!File.Exists(Paths.SourceFile) || new FileInfo(Paths.SourceFile).Length > 1024) return true;
            var value = File.ReadAllText(Paths.SourceFile).Trim();
            if (!string.Equals(value, "folder", StringComparison.OrdinalIgnoreCase)) return true;
            Log("This PC is set to update from the installer folders only (update-source.txt), so the website is not read.");
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// The offer the website is making, or nothing when it makes none, cannot be
    /// reached, says nothing readable, or this PC is pinned to the installer folders.
    /// </summary>
    private CloudReleaseManifest? WebsiteOffer()
    {
        var website = _o.Website;
        if (website == null || !WebsiteAllowed()) return null;

        ManifestRead read;
        // Runs on a pool thread and is waited for synchronously, so the wait does not depend on
        // the calling thread's synchronization context. Any exception, a timeout included, means
        // there is no website offer.
        try { read = Task.Run(() => website.ReadManifestAsync(CloudReleasePolicy.ManifestTimeout, CancellationToken.None)).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log("The website could not be read: " + ex.Message); return null; }

        if (read.Outcome != ManifestReadOutcome.Read)
        {
            Log(read.Detail + " The installer folders are used.");
            return null;
        }
        return read.Manifest;
    }

    /// <summary>
    /// Gets the offered release from the website and puts it in the same ready
    /// place the folder route uses. Returns a final exit code, or null to fall
    /// back to the installer folders.
    /// </summary>
    private int? PrepareFromWebsite(
        ReleaseSource website, CloudReleaseManifest offered, string installed, DesktopUpdateAttempt? attempt)
    {
        // An offer that is not newer ends the run with 0, and the folders are not tried on this
        // run.
        if (!InstallerVerifier.IsStrictlyNewer(offered.Version, installed))
        {
            WriteLastRun("up to date", installed, offered.Version);
            return 0;
        }
        // Unlike the folder route, a recent refusal here falls back to the folders instead of
        // ending the run.
        if (WasRefusedRecently(offered.Sha256))
        {
            Log($"Version {offered.Version} on the website was refused earlier.");
            return null;
        }
        if (DesktopUpdateAttemptPolicy.IsHeld(attempt, offered.Version, offered.Sha256, _o.UtcNow()))
        {
            Log($"Version {offered.Version} is waiting out its hold after {attempt!.Failures} failed install(s). Nothing is closed.");
            WriteLastRun("held after a failed install", installed, offered.Version);
            return 0;
        }
        // An unparsable version falls back to the folders rather than failing the run.
        if (!UpdateVersionPolicy.TryParseNormalizedVersion(offered.Version, out var normalized)) return null;

        var stagedName = $"Syderio-Setup-{normalized}.exe";
        var stagedPath = Path.Combine(Paths.Staged, stagedName);
        var partialPath = stagedPath + ".partial";

        Log($"Version {offered.Version} is on offer on the website (installed {installed}). Downloading it to the protected staged folder.");
        (CloudDownloadOutcome Outcome, long Bytes, string Detail) result;
        try
        {
            // The download writes to the .partial path. Any outcome other than Verified, or any
            // exception, deletes the partial file and falls back to the folders.
            result = Task.Run(() => website.DownloadAsync(
                offered, partialPath, CloudReleasePolicy.DownloadTimeout, CancellationToken.None)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            TryDelete(partialPath);
            Log("The website download failed: " + ex.Message);
            return null;
        }
        if (result.Outcome != CloudDownloadOutcome.Verified)
        {
            TryDelete(partialPath);
            Log("The website installer was not kept: " + result.Detail);
            return null;
        }
        try
        {
            File.Move(partialPath, stagedPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(partialPath);
            Log("The downloaded installer could not be put in place: " + ex.Message);
            return null;
        }

        // Hashed again after the move and compared case-insensitively, because the offered hash
        // may use either case while ToHexString is uppercase.
        var stagedSha = Sha256Of(stagedPath);
        if (!string.Equals(stagedSha, offered.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(stagedPath);
            Log("The staged website installer no longer matches latest.json.");
            return null;
        }

        var verdict = InstallerVerifier.Verify(stagedPath, installed, _o.Signers, _o.TrustProbe);
        // Both an accepted signature and the promised version are required. Either failure is
        // remembered by the offered hash, with VersionMismatch as the reason when only the version
        // differs.
        if (!verdict.Accepted || verdict.Version != normalized)
        {
            TryDelete(stagedPath);
            var reason = verdict.Accepted ? "its version is not the version latest.json promised" : verdict.Detail;
            Log("REFUSED (website): " + reason);
            RememberRefusal(offered.Sha256, verdict.Accepted ? "VersionMismatch" : verdict.Rejection.ToString());
            return null;
        }

        PruneStaged(stagedPath);
        var size = new FileInfo(stagedPath).Length;
        // The same marker as the folder route plus a source entry. Its hash is the one computed
        // from the staged file.
        DesktopUpdateFiles.WriteAtomic(Paths.ReadyFile, JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = normalized.ToString(),
            ["file"] = stagedName,
            ["sha256"] = stagedSha,
            ["size"] = size,
            ["preparedUtc"] = _o.UtcNow().ToString("o"),
            ["installedVersion"] = installed,
            ["source"] = "website",
        }));

        Log($"Version {normalized} from the website is ready to install: signature intact, signer pinned ({verdict.SignerThumbprint}), {size} bytes, SHA-256 {stagedSha}.");
        WriteLastRun("update ready", installed, offered.Version);
        return 10;
    }

    /// <summary>
    /// Only one refusal is kept: the last one RememberRefusal wrote.
    /// </summary>
    private bool WasRefusedRecently(string sha256)
    {
        try
        {
            if (!File.Exists(Paths.RefusedFile)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(Paths.RefusedFile));
            var remembered = doc.RootElement.GetProperty("sha256").GetString();
            var at = doc.RootElement.GetProperty("atUtc").GetString();
            if (!string.Equals(remembered, sha256, StringComparison.OrdinalIgnoreCase)) return false;
            // An unreadable time stamp means not refused.
            if (!DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)) return false;
            // The record counts only while its age is at least zero and below RefusalMemory.
            // Example: after a refusal at 10:00 UTC, a run at 15:59 skips the file and a run at
            // 16:00 tries it again. A stamp in the future counts as not refused.
            var age = _o.UtcNow() - when.ToUniversalTime();
            return age >= TimeSpan.Zero && age < RefusalMemory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { return false; }
    }

    private void RememberRefusal(string sha256, string reason)
    {
        try
        {
            // Overwrites any earlier refusal. Write errors are ignored, which only means the file
            // may be tried again on the next run.
            DesktopUpdateFiles.WriteAtomic(Paths.RefusedFile, JsonSerializer.Serialize(
                new { sha256, reason, atUtc = _o.UtcNow().ToString("o") }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Keeps a few recently staged copies and deletes the rest.</summary>
    internal void PruneStaged(string keepPath)
    {
        try
        {
            // Only names matching StagedName, or such a name plus .partial, are considered, and
            // reparse points are left out. Other files in the folder and links are never deleted.
            var files = new DirectoryInfo(Paths.Staged).EnumerateFiles("Syderio-Setup-*.exe*")
                .Where(f => StagedName.IsMatch(f.Name) ||
                            (f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) &&
                             StagedName.IsMatch(f.Name[..^".partial".Length])))
                .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .ToList();
            // Every candidate except the file just staged, newest first.
            var newest = files
                .Where(f => !string.Equals(f.FullName, keepPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            // The kept file counts against the limit when it is among the matches. Example: a
            // limit of 3 with 5 matching files, keepPath included, gives 4 in newest and keep = 3
            // - 1 = 2, so the two newest others stay and the two oldest are deleted. A limit of 0
            // still keeps keepPath itself.
            var keep = Math.Max(0, _o.KeepStagedInstallers - (files.Count - newest.Count));
            foreach (var stale in newest.Skip(keep))
            {
                TryDelete(stale.FullName);
                Log("Removed an old staged installer: " + stale.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        // Missing files and delete errors are ignored, because the callers use this on cleanup
        // paths where an exception would hide the result they are reporting.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The file name recorded in the ready marker. Never a path.</summary>
    internal (string path, string version, string sha256)? ReadReady()
    {
        try
        {
            // A missing property, a wrong JSON type or a read error gives null, which Close treats
            // as no ready installer.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(Paths.ReadyFile));
            var fileName = doc.RootElement.GetProperty("file").GetString();
            var version = doc.RootElement.GetProperty("version").GetString();
            var sha256 = doc.RootElement.GetProperty("sha256").GetString();
            if (fileName == null || version == null || sha256 == null) return null;
            // The name must match StagedName and contain no directory part, so the returned path
            // always names a file directly in the staged folder.
            if (!StagedName.IsMatch(fileName) || fileName != Path.GetFileName(fileName)) return null;
            return (Path.Combine(Paths.Staged, fileName), version, sha256);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    // --- close -----------------------------------------------------------

    /// <summary>
    /// Asks a running Syderio to save and leave, and then leaves it alone.
    /// </summary>
    public int Close()
    {
        try
        {
            // Exit codes: 20 for unsafe folders, 31 when no ready installer exists or it no longer
            // passes, 30 when the program is still running after the wait, 0 when the installer
            // can run, and 99 for an unexpected error.
            if (!FoldersSafe()) return 20;

            var before = InstalledVersion();

            var ready = ReadReady();
            if (ready == null)
            {
                Log("STOP: there is no staged installer that is ready.");
                return 31;
            }
            // The staged file is verified and hashed again because time passes between prepare and
            // close. The hash is computed only when the signature check passes.
            var verdict = InstallerVerifier.Verify(ready.Value.path, before, _o.Signers, _o.TrustProbe);
            var shaNow = verdict.Accepted ? Sha256Of(ready.Value.path) : "";
            if (!verdict.Accepted || !string.Equals(shaNow, ready.Value.sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log("STOP: the staged installer no longer passes the checks. " + (verdict.Accepted ? "Its SHA-256 changed." : verdict.Detail));
                return 31;
            }

            // Named before Syderio is asked to leave, so an update that is
            // interrupted can be recognised next run.
            var previous = DesktopUpdateAttemptPolicy.Read(Paths);
            // Begin records the version and hash about to be installed. The previous record stays
            // in memory so it can be restored if the program does not close.
            DesktopUpdateAttemptPolicy.Write(Paths, DesktopUpdateAttemptPolicy.Begin(
                previous, ready.Value.version, ready.Value.sha256, _o.UtcNow()));

            var running = _o.FindRunning(_o.InstalledExePath);
            // With no running copies, no sessions file is written, so a later relaunch has no one
            // to start.
            if (running.Count == 0)
            {
                Log("Syderio is not running on this PC. The installer can run now.");
                return 0;
            }

            // Remember who was there, so Syderio can be started again the same way.
            var sessions = running.Select(r => new { sessionId = r.SessionId, userSid = r.UserSid }).DistinctBy(s => (s.sessionId, s.userSid)).ToList();
            // One entry per distinct session and user pair, so several processes in one session
            // lead to only one launch there later.
            DesktopUpdateFiles.WriteAtomic(Paths.SessionsFile, JsonSerializer.Serialize(new { atUtc = _o.UtcNow().ToString("o"), sessions }));
            Log($"Syderio is running in {sessions.Count} session(s): {string.Join(", ", sessions.Select(s => s.sessionId))}. Asking it to save and close.");

            // The close request file is the signal that asks Syderio to save and leave. The
            // finally block below deletes it, so a copy started later is not told to close.
            DesktopUpdateFiles.WriteAtomic(Paths.CloseRequestFile, JsonSerializer.Serialize(
                new { atUtc = _o.UtcNow().ToString("o"), reason = "update" }));
            try
            {
                // Polls until no copy is found or the deadline passes. Example: a 2-minute wait
                // with a check every 10 seconds gives about 13 lookups. Nothing is forced to exit.
                var deadline = _o.UtcNow() + _o.CloseWait;
                while (true)
                {
                    running = _o.FindRunning(_o.InstalledExePath);
                    if (running.Count == 0) break;
                    if (_o.UtcNow() >= deadline) break;
                    _o.Sleep(_o.CloseCheckEvery);
                }
            }
            finally
            {
                TryDelete(Paths.CloseRequestFile);
            }

            // Some copies are still running, so the attempt record is set back to previous and
            // does not name an install that never ran. The run returns 30.
            if (running.Count > 0)
            {
                Log($"Syderio is still running (process {string.Join(", ", running.Select(r => r.ProcessId))}) after {_o.CloseWait.TotalMinutes:0} minutes. It is not forced to close. Nothing is installed now, the next run tries again.");
                DesktopUpdateAttemptPolicy.Write(Paths, previous);
                return 30;
            }

            Log("Syderio closed on its own. The installer can run now.");
            return 0;
        }
        catch (Exception ex)
        {
            // The close request is removed here too, so no request is left behind whichever step
            // threw.
            TryDelete(Paths.CloseRequestFile);
            Log("STOP: closing Syderio failed unexpectedly: " + ex.GetType().Name + ": " + ex.Message);
            return 99;
        }
    }

    // --- relaunch --------------------------------------------------------

    /// <summary>
    /// Counts the result of the install and starts Syderio again, with no
    /// arguments, in every session where it was closed for the update.
    /// </summary>
    public int Relaunch(int? installerExitCode)
    {
        try
        {
            // Exit codes: 20 for unsafe folders, 0 when done, and 99 for an unexpected error.
            // Installer and launch failures are only logged.
            if (!FoldersSafe()) return 20;
            var installed = InstalledVersion();

            var attempt = DesktopUpdateAttemptPolicy.Read(Paths);
            if (installerExitCode != null)
            {
                Log($"The installer ended with exit code {installerExitCode}. Installed version is now {installed}.");
            }
            // Only an unsettled attempt is settled, so running this twice does not count one
            // result twice. A null result from Settle is logged as success. Otherwise the failure
            // count sets how long the same installer is held.
            if (attempt != null && !attempt.Settled)
            {
                var settled = DesktopUpdateAttemptPolicy.Settle(attempt, installed, _o.UtcNow());
                DesktopUpdateAttemptPolicy.Write(Paths, settled);

                if (settled == null) Log($"The update to {attempt.Version} worked.");
                else Log($"The update to {attempt.Version} did not finish (still version {installed}), failure {settled.Failures}. The same installer waits {DesktopUpdateAttemptPolicy.HoldAfter(settled.Failures).TotalHours:0} hour(s) before it is tried again.");
                WriteLastRun(settled == null ? "installed " + installed : "install failed", installed, attempt.Version);
            }

            // The sessions file exists only if Close found copies running. Without it, there is no
            // one to start Syderio for.
            if (!File.Exists(Paths.SessionsFile)) return 0;

            var sessions = new List<(int sessionId, string userSid)>();
            try
            {
                // On an IO or JSON error the read stops and the error is logged. Entries already
                // added are still launched.
                using var doc = JsonDocument.Parse(File.ReadAllBytes(Paths.SessionsFile));
                foreach (var s in doc.RootElement.GetProperty("sessions").EnumerateArray())
                    sessions.Add((s.GetProperty("sessionId").GetInt32(), s.GetProperty("userSid").GetString() ?? ""));
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                Log("The list of sessions could not be read: " + ex.Message);
            }

            // Taken once before the loop, so the sessions launched in this loop are not checked
            // against it again.
            var stillRunning = _o.FindRunning(_o.InstalledExePath);
            foreach (var (session, userSid) in sessions)
            {
                // A session where Syderio already runs is skipped, so it is not started twice
                // there.
                if (stillRunning.Any(r => r.SessionId == session))
                {
                    Log($"Syderio is already running in session {session}.");
                    continue;
                }
                // The outcome is only logged. A failed launch stops neither the other sessions nor
                // the deletion of the sessions file.
                var launched = _o.Launch(session, userSid, _o.InstalledExePath);
                Log($"Starting Syderio again for session {session}: {launched.Outcome}, {launched.Detail}.");
            }
            // Deleted after the loop so that a later Prepare does not treat this update as
            // unfinished.
            TryDelete(Paths.SessionsFile);
            return 0;
        }
        catch (Exception ex)
        {
            Log("Starting Syderio again failed unexpectedly: " + ex.GetType().Name + ": " + ex.Message);
            return 99;
        }
    }

    // --- Process entry ---------------------------------------------------

    /// <summary>
    /// Called from Program.Main. A SYSTEM process has no visible surface.
    /// </summary>
    public static int Run(string[] args, DesktopUpdateOptions? options = null, Func<bool>? isAllowed = null)
    {
        // The mode is the argument after --desktop-update, in any letter case. A missing or
        // unknown mode returns 40 before anything else happens.
        var at = Array.FindIndex(args, a => string.Equals(a, "--desktop-update", StringComparison.OrdinalIgnoreCase));
        var mode = at >= 0 && at + 1 < args.Length ? args[at + 1].ToLowerInvariant() : "";
        if (mode != "prepare" && mode != "close" && mode != "relaunch")
            return 40;

        // Nothing happens on a person's own account: it is the SYSTEM scheduled
        // task doing it, or an administrator testing by hand.
        if (!(isAllowed ?? IsSystemOrAdministrator)())
            return 23;

        // Without options, the defaults are used with the website as a release source. A caller
        // can pass its own options and permission check instead.
        var updater = new DesktopUpdater(options ?? new DesktopUpdateOptions
        {
            Website = ReleaseSource.Website(),
        });
        // Prepare and close return directly; any other mode that reaches this point is relaunch.
        switch (mode)
        {
            case "prepare": return updater.Prepare();
            case "close": return updater.Close();
        }

        int? installerExit = null;
        var at2 = Array.FindIndex(args, a => string.Equals(a, "--installer-exit", StringComparison.OrdinalIgnoreCase));
        // A missing or non-integer --installer-exit value leaves the exit code null, which only
        // skips the exit-code log line.
        if (at2 >= 0 && at2 + 1 < args.Length && int.TryParse(args[at2 + 1], out var code)) installerExit = code;
        return updater.Relaunch(installerExit);
    }

    private static bool IsSystemOrAdministrator()
    {
        // True for the SYSTEM account; otherwise true only when the token is in the Administrators
        // role. Under UAC, a non-elevated administrator's filtered token normally fails this
        // check.
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.IsSystem) return true;
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
