/*
 * Restores the user's saved virtual drive on Q: and then resumes file syncing that a recovery
 * pause stopped. RunAsync runs in the non-elevated user session. It may relaunch this executable
 * elevated, first to repair folder permissions and then to reconnect the drive, and it links each
 * elevated child to itself through a fresh attempt Guid carried by both the command line and a
 * RecoveryResultChannel. It then reads the saved state and confirms Q: by volume serial before
 * calling Resume. Resume and the endless WatchSession loop resume syncing only when a pause claim
 * exists and Q: checks as Healthy. Outcomes become JSON reports in a local folder, which
 * ExportReports later copies onto Q:.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>
    /// Outcome handed back to callers; ReportPath is set only when Report managed to write its JSON
    /// report file.
    /// </summary>
    internal readonly struct RecoveryResult
    {
        internal bool Success { get; }
        internal string Message { get; }
        internal string ReportPath { get; }

        internal RecoveryResult(bool success, string message, string reportPath = null)
        {
            Success = success;
            Message = message;
            ReportPath = reportPath;
        }
    }

    internal sealed class RecoveryCoordinator
    {
        /// <summary>
        /// Machine-wide saved drive record read by ReadState; ValidateFile is applied to it before
        /// it is parsed.
        /// </summary>
        internal const string StatePath = @"C:\ProgramData\Syderio\flodrive.json";
        /// <summary>
        /// Marker read by PendingPause; when it yields a token for this machine, session and user,
        /// resuming is gated by its ResumeReady flag.
        /// </summary>
        internal const string MarkerPath = @"C:\ProgramData\Syderio\flodrive-resilio-paused-by-watchdog.json";

        internal static string LocalFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio");

        /// <summary>
        /// Per-user resume intent file; PendingPause falls back to a registry value under
        /// HKCU\Software\Syderio holding the same JSON.
        /// </summary>
        internal static string IntentPath => Path.Combine(LocalFolder, "flodrive-resilio-paused.json");

        internal static string ReportsFolder =>
            Path.Combine(LocalFolder, "Drive Health Reports", "Recovery");

        /// <summary>
        /// Yields an empty string when the token has no user SID; that empty value still forms the
        /// Resume semaphore name and is passed to TokenFor.
        /// </summary>
        internal static string UserSid => WindowsIdentity.GetCurrent().User?.Value ?? "";

        /// <summary>
        /// Mode "resume-only" skips both elevated steps and requires a saved volume serial up
        /// front; any other mode may elevate. status receives progress text. Most exits go through
        /// Report, and state stays null until ReadState succeeds, so early failures are reported
        /// without a drive path.
        /// </summary>
        internal async Task<RecoveryResult> RunAsync(string mode, Action<string> status)
        {
            MachineState state = null;
            string recoveryNotice = "";
            try
            {
                // Refuses session-0 or administrator runs, because the later resume must start the
                // sync client and change per-user pause records as the desktop user.
                if (!IsUserSession())
                    return new RecoveryResult(false, "Open Restore FloDrive normally from your desktop, rather than as administrator.");

                if (mode != "resume-only" && ProtectedRecoveryRunner.NeedsDirectoryRepair())
                {
                    status("Windows needs approval to repair the local recovery folder permissions...");
                    var repairAttempt = Guid.NewGuid();
                    // The channel is opened and its receive started before the child launches, so
                    // a quickly sent result is not missed; the 250 s receive outlasts the 240 s
                    // wait loop below.
                    using (var repairChannel = new RecoveryResultChannel(repairAttempt))
                    {
                        var repairResult = repairChannel.ReceiveAsync(TimeSpan.FromSeconds(250));
                        try
                        {
                            // Relaunches this same executable through the shell "runas" verb; the
                            // attempt Guid in "N" form (32 hex digits, no dashes) ties the child
                            // to this channel.
                            var si = new ProcessStartInfo(
                                Process.GetCurrentProcess().MainModule.FileName,
                                "--repair-directory " + repairAttempt.ToString("N"))
                            {
                                UseShellExecute = true,
                                Verb = "runas",
                                WindowStyle = ProcessWindowStyle.Hidden
                            };
                            using (var repair = Process.Start(si) ?? throw new IOException("Windows could not start the folder permissions repair."))
                            {
                                status("Waiting for any older FloDrive repair to finish and preparing recovery...");
                                // Polls every 500 ms for up to 240 s; a child still running at the
                                // deadline is left alone and the run ends without reading state.
                                var repairDeadline = DateTime.UtcNow.AddSeconds(240);
                                while (!repair.HasExited && DateTime.UtcNow < repairDeadline)
                                    await Task.Delay(500).ConfigureAwait(false);
                                if (!repair.HasExited)
                                    return Report(false, "Windows is still repairing the local recovery permissions. Wait for it to finish before trying again.", null);
                                // A nonzero exit pulls detail from the channel or, failing that,
                                // from the child's result file, through ReadAttemptResult.
                                if (repair.ExitCode != 0)
                                {
                                    var repairDetail = await ReadAttemptResult(repairAttempt, repairResult, repair.ExitCode).ConfigureAwait(false);
                                    return Report(false, "FloDrive could not finish preparing recovery.\r\n\r\n" + repairDetail, null);
                                }
                            }
                        }
                        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                        {
                            // NativeErrorCode 1223 is the Win32 cancelled error raised when the
                            // elevation prompt is declined, so no child ran.
                            return Report(false, "Administrator approval was cancelled. The folder permissions and drive were left unchanged by this attempt.", null);
                        }
                    }
                }

                // In resume-only mode, a missing or invalid serial throws here, and the outer
                // catch reports it.
                state = ReadState(requireSerial: mode == "resume-only");
                if (mode == "resume-only")
                    return Resume(state);

                status("Checking your existing FloDrive file...");
                // Elevation is requested when Q: is not the saved volume or the record lacks a
                // valid identity; a Healthy drive with a valid record goes straight to resuming.
                if (InspectQ(state) != DriveState.Healthy || !RecoveryPolicy.ValidState(state))
                {
                    status("Waiting for administrator approval to reconnect the existing drive...");
                    var attempt = Guid.NewGuid();
                    using (var channel = new RecoveryResultChannel(attempt))
                    {
                        // The 430 s receive window covers the 420 s wait below plus time for the
                        // result to arrive.
                        var receivedResult = channel.ReceiveAsync(TimeSpan.FromSeconds(430));
                        Process repair;
                        try
                        {
                            var si = new ProcessStartInfo(
                                Process.GetCurrentProcess().MainModule.FileName,
                                "--elevated-recovery " + attempt.ToString("N"))
                            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                            repair = Process.Start(si) ?? throw new InvalidOperationException("Windows did not start recovery.");
                        }
                        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                        {
                            // Cancellation is caught only around the launch, so it cannot be
                            // mistaken for a failure after the child has started.
                            return Report(false, "Administrator approval was cancelled. This attempt did not stop syncing or change the drive.", state);
                        }
                        using (repair)
                        {
                            // The same deadline is reused when waiting on a concurrent attempt, so
                            // the total wait stays within 420 s from here.
                            var repairDeadline = DateTime.UtcNow.AddSeconds(420);
                            while (!repair.HasExited && DateTime.UtcNow < repairDeadline)
                            {
                                status("Reconnecting the existing FloDrive. Waiting for Windows...");
                                await Task.Delay(1000).ConfigureAwait(false);
                            }
                            // An overrunning child is not killed; the user is told to wait rather
                            // than start a second repair.
                            if (!repair.HasExited)
                                return Report(false, "Windows is still processing recovery. The operation has been left running. Do not start another repair. Syncing will resume only after the original drive is verified.", state);
                            int elevatedExitCode = repair.ExitCode;
                            var attemptDetail = await ReadAttemptResult(attempt, receivedResult, elevatedExitCode).ConfigureAwait(false);
                            // Exit code 14 ends the run with a fixed user message, and the attempt
                            // detail goes only into the saved report.
                            if (elevatedExitCode == 14)
                                return Report(false, UserMessageForAttempt(elevatedExitCode), state, attemptDetail);
                            // Codes other than 0 and 10 do not stop the run. The detail is kept as
                            // a notice and the drive is rechecked, so a child that failed but left
                            // Q: Healthy still leads to resuming.
                            if (elevatedExitCode != 0 && elevatedExitCode != 10)
                                recoveryNotice = attemptDetail;
                            // State is reread without requiring a serial because the elevated step
                            // may have just rewritten the record.
                            state = ReadState(requireSerial: false);
                            // The status text treats 10 as another attempt already running. This
                            // process polls each second, rereading state, until Q: is Healthy or
                            // the shared deadline passes.
                            if (elevatedExitCode == 10)
                            {
                                status("Another recovery attempt is already running. Waiting for its result...");
                                while (DateTime.UtcNow < repairDeadline && InspectQ(state) != DriveState.Healthy)
                                {
                                    await Task.Delay(1000).ConfigureAwait(false);
                                    state = ReadState(requireSerial: false);
                                }
                            }
                            // Whatever the exit code, only a Healthy Q: lets the run continue.
                            if (InspectQ(state) != DriveState.Healthy)
                                return Report(false, "FloDrive could not reconnect. The existing storage file was retained." + "\r\n\r\n" + attemptDetail, state);
                        }
                    }
                }

                // This final read requires the serial, so resuming proceeds only with a record
                // that identifies the volume.
                state = ReadState(requireSerial: true);
                status("The original Q: drive is available. Checking file syncing...");
                var resumed = Resume(state);
                // Success follows Resume's result, and a resume failure still reports that the
                // drive itself is connected.
                return Report(resumed.Success,
                    "Your original FloDrive is connected. " + resumed.Message +
                    (string.IsNullOrWhiteSpace(recoveryNotice) ? "" : "\r\n\r\n" + recoveryNotice), state);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors get their own message because they point at local folder
                // permissions rather than at the drive.
                return Report(false, "The local Syderio recovery setup needs its permissions repaired. Install the latest Syderio-Setup update, then use Restore FloDrive again.\r\n\r\n" + ex.Message, state);
            }
            catch (Exception ex)
            {
                return Report(false, "FloDrive recovery could not finish. " + ex.Message, state);
            }
        }

        /// <summary>
        /// JSON shape of the elevated child's result, parsed by FormatAttemptResult; members
        /// missing from the JSON keep their default values.
        /// </summary>
        [DataContract]
        internal sealed class ElevatedRecoveryDetail
        {
            [DataMember(Name = "exitCode")] public int ExitCode { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "mountLogTail")] public string MountLogTail { get; set; }
        }

        /// <summary>
        /// Fallback reader for the child's result file. Any validation or read error, or a file
        /// larger than 1 MiB, yields a fixed notice instead of throwing.
        /// </summary>
        private static string ReadElevatedResult(Guid attempt)
        {
            try
            {
                string path = ProtectedRecoveryRunner.ResultPath(attempt);
                ProtectedRecoveryRunner.ValidateFile(path, requireHashSibling: false);
                var info = new FileInfo(path);
                if (info.Length <= 1024 * 1024)
                    return File.ReadAllText(path);
            }
            catch { }
            return "The detailed Windows result was unavailable. The local recovery report records this attempt.";
        }

        /// <summary>
        /// Waits at most 2 s for the channel's result. If it has not arrived or is blank, the
        /// result file is used instead, prefixed with the exit code. For example, a silent channel
        /// and exit code 3 give "Recovery process exit code 3. " followed by the formatted file
        /// text.
        /// </summary>
        private static async Task<string> ReadAttemptResult(Guid attempt, Task<string> received, int exitCode)
        {
            if (await Task.WhenAny(received, Task.Delay(2000)).ConfigureAwait(false) == received)
            {
                var result = await received.ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(result))
                    return FormatAttemptResult(result);
            }
            return "Recovery process exit code " + exitCode + ". " + FormatAttemptResult(ReadElevatedResult(attempt));
        }

        /// <summary>
        /// Turns detail JSON into one readable message with an optional log tail. Text that does
        /// not parse, such as the fixed fallback notice, is returned unchanged because the parse
        /// error is swallowed.
        /// </summary>
        internal static string FormatAttemptResult(string result)
        {
            try
            {
                var detail = ReadJsonText<ElevatedRecoveryDetail>(result);
                if (detail != null)
                    return "Windows recovery result " + detail.ExitCode + ". " + detail.Error +
                        (string.IsNullOrWhiteSpace(detail.MountLogTail) ? "" : "\r\n\r\nRecent recovery log:\r\n" + detail.MountLogTail);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Only 14 has a specific message; every other code maps to the generic retention message.
        /// </summary>
        internal static string UserMessageForAttempt(int exitCode)
        {
            if (exitCode == 14)
                return "Windows denied access while checking the saved FloDrive. The original file was kept. See the local report for read-only checks, if it could be saved.";
            return "FloDrive could not reconnect. The existing storage file was retained.";
        }

        internal static string ComposeReportDetail(string message, string detailedReport)
        {
            return string.IsNullOrWhiteSpace(detailedReport) ? message : message + "\r\n\r\n" + detailedReport;
        }

        /// <summary>
        /// Prefers the file's product version and keeps only the part before any '+', so "A+B"
        /// becomes "A". It falls back to the assembly version, then to "unknown".
        /// </summary>
        internal static string CurrentProductVersion()
        {
            try
            {
                string v = FileVersionInfo.GetVersionInfo(typeof(RecoveryCoordinator).Assembly.Location).ProductVersion;
                if (!string.IsNullOrWhiteSpace(v)) return v.Split('+')[0];
            }
            catch { }
            return typeof(RecoveryCoordinator).Assembly.GetName().Version?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Every problem throws IOException rather than returning null: an empty record, a bad
        /// location, a missing serial when one is required, a missing drive file, or a redirected
        /// one. Callers rely on this to stop before touching syncing.
        /// </summary>
        internal static MachineState ReadState(bool requireSerial = true)
        {
            ProtectedRecoveryRunner.ValidateFile(StatePath, requireHashSibling: false);
            var state = ReadJson<MachineState>(StatePath) ?? throw new IOException("The saved drive record is empty.");
            if (!RecoveryPolicy.ValidStateLocation(state) || (requireSerial && !RecoveryPolicy.ValidState(state)))
                throw new IOException("The saved drive location or identity is invalid. Its recovery configuration needs repair.");
            if (!File.Exists(state.VhdPath))
                throw new IOException("The original drive file is unavailable at " + state.VhdPath + ". Check that its disk is connected and unlocked. No replacement was created.");
            // A reparse point is rejected so the record cannot lead through a redirection to some
            // other file.
            if ((File.GetAttributes(state.VhdPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The saved drive file is redirected and requires inspection.");
            return state;
        }

        /// <summary>
        /// Used only for the volume serial; the label and format compared come from DriveInfo.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string root, StringBuilder name, int size,
            out uint serial, out uint max, out uint flags, StringBuilder fs, int fsSize);

        /// <summary>
        /// Missing means Q: is absent or not ready, and Unknown means Windows could not be queried.
        /// Healthy means RecoveryPolicy accepts the format, label and serial against the saved
        /// record, and Occupied means another volume holds Q:. Callers proceed only on Healthy.
        /// </summary>
        internal static DriveState InspectQ(MachineState state)
        {
            try
            {
                var drive = new DriveInfo("Q");
                if (!drive.IsReady) return DriveState.Missing;
                // 261 characters is MAX_PATH plus one, enough for the API's label and file system
                // strings.
                var label = new StringBuilder(261);
                var fs = new StringBuilder(261);
                if (!GetVolumeInformation(@"Q:\", label, label.Capacity, out uint serial, out _, out _, fs, fs.Capacity))
                    return DriveState.Unknown;
                // The serial is formatted as 8 uppercase hex digits (0x1A2B3C4D gives "1A2B3C4D")
                // to compare with the saved string.
                return RecoveryPolicy.VolumeMatches(drive.DriveFormat, drive.VolumeLabel, serial.ToString("X8"), state.VolumeSerial)
                    ? DriveState.Healthy : DriveState.Occupied;
            }
            catch (DriveNotFoundException) { return DriveState.Missing; }
            catch (IOException) { return Directory.Exists(@"Q:\") ? DriveState.Unknown : DriveState.Missing; }
            catch (UnauthorizedAccessException) { return DriveState.Unknown; }
        }

        /// <summary>
        /// Snapshot of a pending pause: the watchdog token, the intent's install path, and the
        /// exact intent text seen in the file and in the registry. Resume uses the texts to delete
        /// only records that have not changed.
        /// </summary>
        private sealed class PauseClaim
        {
            internal readonly string Token, InstallPath, LocalText, RegistryText;
            internal readonly bool HasLocalIntent, Ready;
            internal PauseClaim(string token, string path, string local, string registry, bool hasIntent, bool ready)
            { Token = token; InstallPath = path; LocalText = local; RegistryText = registry; HasLocalIntent = hasIntent; Ready = ready; }
        }

        /// <summary>
        /// Returns null when neither source yields a claim. Marker errors and intent errors are
        /// swallowed separately, so a bad marker does not hide a valid intent, or the reverse.
        /// </summary>
        private static PauseClaim PendingPause(MachineState state)
        {
            string token = null;
            bool ready = true;
            try
            {
                ProtectedRecoveryRunner.ValidateFile(MarkerPath, requireHashSibling: false);
                var marker = ReadJson<WatchdogMarker>(MarkerPath);
                token = RecoveryPolicy.TokenFor(marker, state.VhdPath, Environment.MachineName,
                    Process.GetCurrentProcess().SessionId, UserSid);
                // ready turns false only when this session's marker token exists but ResumeReady
                // is unset; intent-only claims stay ready.
                if (token != null && !marker.ResumeReady) ready = false;
                // A token already acknowledged is dropped, so an earlier resume is not repeated.
                if (token != null && PauseAcknowledgement.Exists(token)) token = null;
            }
            catch { }
            ResumeIntent intent = null; string local = null, registry = null;
            try
            {
                if (File.Exists(IntentPath))
                { local = File.ReadAllText(IntentPath); intent = ReadJsonText<ResumeIntent>(local); }
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Syderio"))
                {
                    registry = key?.GetValue("FloDriveResilioPauseIntent") as string;
                    if (intent == null && registry != null) intent = ReadJsonText<ResumeIntent>(registry);
                    // An intent recorded for another machine or user name is ignored; the
                    // comparison ignores case.
                    if (intent != null &&
                        (!string.Equals(intent.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                         !string.Equals(intent.User, Environment.UserName, StringComparison.OrdinalIgnoreCase)))
                        intent = null;
                }
            }
            catch { intent = null; }
            return (token != null || intent != null) ? new PauseClaim(token, intent?.InstallPath, local, registry, intent != null, ready) : null;
        }

        /// <summary>
        /// Guarded by a per-user named semaphore in the Local namespace, taken without waiting. A
        /// concurrent caller gets a success result saying recovery is already handled, instead of
        /// queuing.
        /// </summary>
        private static RecoveryResult Resume(MachineState state)
        {
            using (var mutex = new Semaphore(1, 1, @"Local\Syderio.FloDriveResume." + UserSid))
            {
                if (!mutex.WaitOne(0)) return new RecoveryResult(true, "A sync recovery is already being handled.");
                Process startedResilio = null;
                try
                {
                    // Q: is checked before and after the sync client starts, so syncing never
                    // resumes onto a volume that is not the saved one.
                    if (InspectQ(state) != DriveState.Healthy)
                        return new RecoveryResult(false, "The original drive is not verified. Syncing was left alone.");
                    var claim = PendingPause(state);
                    if (claim == null)
                        return new RecoveryResult(true, IsResilioRunning() ? "Resilio is running." : "No recovery-owned pause was found. Your sync setting was preserved.");
                    if (!claim.Ready)
                        return new RecoveryResult(false, "Recovery has not yet confirmed that syncing may resume. The pause was retained and the automatic check will retry.");

                    if (!IsResilioRunning())
                    {
                        // Tries the intent's install path first, then standard install folders;
                        // null means none of the known executables exists there.
                        string resilio = FindResilio(claim.InstallPath);
                        if (resilio == null)
                            return new RecoveryResult(false, "The installed Resilio program could not be found. The pending restart was retained.");
                        startedResilio = Process.Start(new ProcessStartInfo(resilio) { UseShellExecute = true });
                        // Waits up to about 5 s (20 checks, 250 ms apart) for the client to appear
                        // in this session.
                        for (int i = 0; i < 20 && !IsResilioRunning(); i++) Thread.Sleep(250);
                        if (!IsResilioRunning())
                            return new RecoveryResult(false, "Resilio did not start. The pending restart was retained.");
                    }
                    if (InspectQ(state) != DriveState.Healthy)
                    {
                        // If Q: vanished meanwhile, a client started by this call is killed while
                        // one already running is left alone, and the pause records stay for the
                        // next attempt.
                        try { if (startedResilio != null && !startedResilio.HasExited) startedResilio.Kill(); } catch { }
                        return new RecoveryResult(false, "Q: became unavailable during sync recovery. The restart instruction was retained.");
                    }
                    // Records are cleared only after a verified resume; acknowledging the token
                    // makes PendingPause drop it next time.
                    if (claim.Token != null) PauseAcknowledgement.Write(claim.Token);
                    if (claim.HasLocalIntent)
                    {
                        // Each intent copy is removed only if its content still matches what
                        // PendingPause read, so an intent written in the meantime survives.
                        if (claim.LocalText != null && File.Exists(IntentPath) && File.ReadAllText(IntentPath) == claim.LocalText)
                            File.Delete(IntentPath);
                        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Syderio", true))
                            if (claim.RegistryText != null && key?.GetValue("FloDriveResilioPauseIntent") as string == claim.RegistryText)
                                key.DeleteValue("FloDriveResilioPauseIntent", false);
                    }
                    // The success report is written so that WatchSession can export it; its return
                    // value is not needed here.
                    Report(true, "Resilio resumed after verification of the original Q: drive.", state);
                    return new RecoveryResult(true, "Resilio is running again.");
                }
                catch (Exception ex)
                {
                    return new RecoveryResult(false, "Sync recovery needs attention. " + ex.Message);
                }
                finally { startedResilio?.Dispose(); mutex.Release(); }
            }
        }

        /// <summary>
        /// Returns 2 outside a user session and otherwise loops every 30 s. Each pass resumes a
        /// pending pause when Q: is Healthy and exports reports, and all errors, including an
        /// unreadable state, are swallowed so the loop keeps running.
        /// </summary>
        internal int WatchSession()
        {
            if (!IsUserSession()) return 2;
            string lastResult = null;
            while (true)
            {
                try
                {
                    var state = ReadState(requireSerial: true);
                    if (PendingPause(state) != null && InspectQ(state) == DriveState.Healthy)
                    {
                        var resumed = Resume(state);
                        // A failure is reported only when its message differs from the last pass,
                        // so a lasting problem writes one report rather than one every 30 s; a
                        // success clears lastResult.
                        if (!resumed.Success && lastResult != resumed.Message) Report(false, resumed.Message, state);
                        lastResult = resumed.Success ? null : resumed.Message;
                    }
                    if (Directory.Exists(ReportsFolder) && InspectQ(state) == DriveState.Healthy) ExportReports(state);
                }
                catch { }
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
        }

        internal static bool IsUserSession()
        {
            // Session 0 hosts services; together with the administrator role check, this limits
            // RunAsync and WatchSession to a non-elevated desktop token.
            return Process.GetCurrentProcess().SessionId != 0 &&
                !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Matches only processes in the current session, so another user's client does not count;
        /// processes whose session cannot be read are skipped.
        /// </summary>
        internal static bool IsResilioRunning()
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (var name in new[] { "Resilio Sync", "rslsync", "btsync" })
                foreach (var process in Process.GetProcessesByName(name))
                    using (process)
                    {
                        try { if (process.SessionId == session) return true; } catch { }
                    }
            return false;
        }

        /// <summary>
        /// A candidate, including the recorded path, is accepted only if it exists and its file
        /// name is one of the three known client executables.
        /// </summary>
        private static string FindResilio(string recorded)
        {
            var candidates = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(recorded)) candidates.Add(recorded);
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
                foreach (var file in new[] { "Resilio Sync.exe", "rslsync.exe", "btsync.exe" })
                    candidates.Add(Path.Combine(Environment.GetFolderPath(folder), "Resilio Sync", file));
            return candidates.FirstOrDefault(p => File.Exists(p) &&
                new[] { "Resilio Sync.exe", "rslsync.exe", "btsync.exe" }.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase));
        }

        internal static T ReadJson<T>(string path) where T : class =>
            ReadJsonText<T>(File.ReadAllText(path));

        /// <summary>
        /// Parses UTF-8 JSON with DataContractJsonSerializer; a result of another type becomes
        /// null, and malformed JSON throws to the caller.
        /// </summary>
        internal static T ReadJsonText<T>(string json) where T : class
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
        }

        /// <summary>
        /// Writes a uniquely named report, with a UTC timestamp plus a Guid and CreateNew so
        /// nothing is overwritten, and wraps the message in a RecoveryResult. Failures get the
        /// saved path or a save-failure note appended, and only failures gather Windows events.
        /// </summary>
        private static RecoveryResult Report(bool success, string message, MachineState state, string detailedReport = null)
        {
            string path = null;
            try
            {
                Directory.CreateDirectory(ReportsFolder);
                string reportFile = Path.Combine(ReportsFolder,
                    DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".json");
                var report = new RecoveryReport
                {
                    ObservedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                    Machine = Environment.MachineName,
                    User = Environment.UserName,
                    Version = CurrentProductVersion(),
                    Success = success,
                    Detail = ComposeReportDetail(message, detailedReport),
                    VhdPath = state?.VhdPath,
                    WindowsEvents = success ? "" : ReadWindowsEvents()
                };
                using (var stream = new FileStream(reportFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    new DataContractJsonSerializer(typeof(RecoveryReport)).WriteObject(stream, report);
                path = reportFile;
                if (!success) message += "\r\n\r\nReport saved locally at " + reportFile;
            }
            catch { if (!success) message += "\r\nThe local diagnostic report could not be saved."; }
            return new RecoveryResult(success, message, path);
        }

        private static string ReadWindowsEvents()
        {
            try
            {
                // Selects System log events from the last hour (3,600,000 ms) raised by the disk,
                // volume manager, kernel power, VHD and NTFS providers.
                const string queryText = "*[System[TimeCreated[timediff(@SystemTime) <= 3600000] and (Provider[@Name='disk'] or Provider[@Name='volmgr'] or Provider[@Name='Microsoft-Windows-Kernel-Power'] or Provider[@Name='Microsoft-Windows-VHDMP'] or Provider[@Name='Microsoft-Windows-Ntfs'])]]";
                // ReverseDirection returns the newest events first.
                var query = new EventLogQuery("System", PathType.LogName, queryText) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    var builder = new StringBuilder();
                    // At most 20 events are read, each with a 500 ms timeout and its description
                    // cut to 1,200 characters, which bounds the report size.
                    for (int i = 0; i < 20; i++)
                        using (var record = reader.ReadEvent(TimeSpan.FromMilliseconds(500)))
                        {
                            if (record == null) break;
                            string detail;
                            try { detail = record.FormatDescription() ?? ""; }
                            catch { detail = "Description unavailable"; }
                            builder.AppendLine(record.TimeCreated?.ToUniversalTime().ToString("O") + " " + record.ProviderName + " " + record.Id + " " + detail.Substring(0, Math.Min(detail.Length, 1200)));
                        }
                    return builder.ToString();
                }
            }
            catch (Exception ex) { return "Windows storage event query unavailable: " + ex.Message; }
        }

        /// <summary>
        /// Copies up to 10 reports that are not yet exported onto Q:, under a folder per machine
        /// and user, and stops whenever Q: is not the saved volume.
        /// </summary>
        private static void ExportReports(MachineState state)
        {
            try
            {
                if (InspectQ(state) != DriveState.Healthy || !Directory.Exists(ReportsFolder)) return;
                string root = Path.Combine(@"Q:\General\SydeRio\Drive Health Reports\History\Recovery", Environment.MachineName, Environment.UserName);
                foreach (var source in Directory.EnumerateFiles(ReportsFolder, "*.json")
                    .Where(p => !File.Exists(p + ".exported")).Take(10))
                {
                    // Re-check before each write/ack, because Q: can disappear mid-loop.
                    if (InspectQ(state) != DriveState.Healthy) return;
                    Directory.CreateDirectory(root);
                    string destination = Path.Combine(root, Path.GetFileName(source));
                    // Copying to a temporary name and then moving it means the destination appears
                    // only when complete; an existing destination is never overwritten.
                    string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        if (!File.Exists(destination)) { File.Copy(source, temp, overwrite: false); File.Move(temp, destination); }
                        // The .exported marker is written only when the source and destination
                        // bytes match, so a mismatched copy is retried on a later pass while
                        // marked sources are skipped.
                        if (File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(destination)))
                            File.WriteAllText(source + ".exported", DateTimeOffset.UtcNow.ToString("O"));
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Saved drive record from StatePath; VolumeSerial is compared with Q:'s 8-digit hex serial.
    /// </summary>
    [DataContract]
    internal sealed class MachineState
    {
        [DataMember(Name = "letter")] public string Letter { get; set; }
        [DataMember(Name = "vhdPath")] public string VhdPath { get; set; }
        [DataMember(Name = "mode")] public string Mode { get; set; }
        [DataMember(Name = "volumeSerial")] public string VolumeSerial { get; set; }
    }

    /// <summary>
    /// Watchdog marker passed to TokenFor with the machine name, session and SID, which choose this
    /// session's token.
    /// </summary>
    [DataContract]
    internal sealed class WatchdogMarker
    {
        [DataMember(Name = "machine")] public string Machine { get; set; }
        [DataMember(Name = "vhdPath")] public string VhdPath { get; set; }
        [DataMember(Name = "pausedSessions")] public PausedSession[] Sessions { get; set; }
        [DataMember(Name = "resumeReady")] public bool ResumeReady { get; set; }
    }

    [DataContract]
    internal sealed class PausedSession
    {
        [DataMember(Name = "sessionId")] public int SessionId { get; set; }
        [DataMember(Name = "userSid")] public string UserSid { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
    }

    /// <summary>
    /// Members use their property names as JSON keys, unlike the explicitly named members above.
    /// </summary>
    [DataContract]
    internal sealed class ResumeIntent
    {
        [DataMember] public string InstallPath { get; set; }
        [DataMember] public string Machine { get; set; }
        [DataMember] public string User { get; set; }
    }

    /// <summary>
    /// Report body serialized by Report; here fields rather than properties carry the data.
    /// </summary>
    [DataContract]
    internal sealed class RecoveryReport
    {
        [DataMember] public string ObservedAtUtc;
        [DataMember] public string Machine;
        [DataMember] public string User;
        [DataMember] public string Version;
        [DataMember] public string Detail;
        [DataMember] public string VhdPath;
        [DataMember] public string WindowsEvents;
        [DataMember] public bool Success;
    }
}
