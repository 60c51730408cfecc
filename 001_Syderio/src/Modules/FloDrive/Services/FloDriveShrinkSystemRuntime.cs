/*
 * Answers the shrink logic's questions about this machine and carries out its requests, by reading
 * and writing files. It reports the VHD file's size against the space used on the mounted drive.
 * It checks for request files and queues them, and reads the shrink outcome JSON. It checks
 * whether the installed PowerShell scripts contain the functions that handle each step. It also
 * keeps the last re-trim request time in a per-user JSON file. Every read swallows exceptions and
 * returns null or false, so a missing or unreadable file reads as "unknown" or "not supported".
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Thin wiring from the Q: page's shrinker to the service. Every decision lives in
    /// <see cref="FloDriveShrink"/>/<see cref="FloDriveShrinkRepair"/>; this only answers its questions
    /// with what the machine can see, and queues/logs whatever it asks for.
    /// </summary>
    internal sealed class FloDriveShrinkSystemRuntime : IFloDriveShrinkRuntime
    {
        public const string ReTrimRequest = FloDriveDriveMapper.FloReTrimRequestPath;
        public const string ShrinkRequest = FloDriveDriveMapper.FloShrinkRequestPath;

        /// <summary>
        /// Per-user state lives under local app data, apart from the machine-wide ProgramData files
        /// the scripts use.
        /// </summary>
        static readonly string UserStatePath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Syderio", "flodrive-shrink-user.json");

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        public TimeSpan IdleTime() => Win32.GetIdleTime();

        public FloDriveShrinkSizes ReadSizes(char letter, string vhdPath)
        {
            try
            {
                var file = new FileInfo(vhdPath);
                if (!file.Exists) return null;
                var drive = new DriveInfo(letter.ToString());
                if (!drive.IsReady) return null;
                // Used space is TotalSize minus TotalFreeSpace: a 100 GB volume with 40 GB free
                // reports 60 GB used. Null means the VHD is missing, the drive is not ready, or a
                // read threw.
                return new FloDriveShrinkSizes(file.Length, drive.TotalSize - drive.TotalFreeSpace);
            }
            catch (Exception) { return null; }
        }

        public bool RequestExists(string requestPath) => File.Exists(requestPath);
        public void QueueRequest(string requestPath) =>
            FloDriveSystemHealthRuntime.QueueMountRequestFile(requestPath);

        public FloDriveShrinkOutcome ReadOutcome()
        {
            try
            {
                return File.Exists(@"C:\ProgramData\Syderio\flodrive-shrink.json")
                    ? FloDriveShrinkOutcome.Parse(File.ReadAllText(@"C:\ProgramData\Syderio\flodrive-shrink.json")) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Support is detected by an ordinal, case-sensitive substring search of the script text.
        /// </summary>
        public bool MountScriptHandlesShrink()
            => ScriptContains(@"C:\ProgramData\Syderio\Mount-FloDrive.ps1", "Invoke-FloShrinkStep");
        public bool WatchdogHandlesReTrim()
            => ScriptContains(@"C:\ProgramData\Syderio\Watch-FloDrive.ps1", "Invoke-FloReTrimRequest");

        public bool QIsSharedOverNetwork(char letter)
            => FloDriveShareProbe.IsDriveShared(letter, null, null);

        static bool ScriptContains(string path, string text)
        {
            try { return File.Exists(path) && File.ReadAllText(path).Contains(text, StringComparison.Ordinal); }
            catch (Exception) { return false; }
        }

        public DateTimeOffset? LoadLastReTrimRequest()
        {
            try
            {
                if (!File.Exists(UserStatePath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(UserStatePath));
                // A missing property, a non-integer value or a value of zero or less all count as
                // never requested.
                if (!doc.RootElement.TryGetProperty("lastReTrimRequestUnix", out var value)
                    || !value.TryGetInt64(out var seconds) || seconds <= 0) return null;
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
            }
            catch (Exception) { return null; }
        }

        public void SaveLastReTrimRequest(DateTimeOffset utc)
        {
            try
            {
                // Creates the Syderio folder first, so the first save does not fail on a missing
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(UserStatePath));
                // Overwrites the whole file with whole Unix seconds, so sub-second precision is
                // lost on reload.
                File.WriteAllText(UserStatePath, JsonSerializer.Serialize(new
                {
                    lastReTrimRequestUnix = utc.ToUnixTimeSeconds(),
                }));
            }
            catch (Exception ex) { Logger.Warn("Q: disk file shrink could not save its own state: " + ex.Message); }
        }

        public void Log(string message) => Logger.Info(message);
    }
}
