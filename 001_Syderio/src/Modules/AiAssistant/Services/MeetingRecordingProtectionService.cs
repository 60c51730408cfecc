/*
 * Copies each available stream of a completed desktop recording into the project meetings folder
 * under names built from a file name stem. The streams are the three known WAV paths plus any
 * further WAV found by walking the audio source and session directories. Protect first plans every
 * stream: a destination that already holds identical bytes is reused, and one that differs stops
 * the call before anything is written. It then stages each remaining copy in a uniquely named
 * temporary file, verifies length and SHA-256, and moves the copies into place only once every
 * stage has passed. IsProtectionForDestination separately checks that a set of protected files
 * covers every WAV of a session and sits directly in the meetings folder.
 */
using System.Security.Cryptography;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Copies a finished desktop-recording stream to its permanent home without
/// overwriting an existing file and without treating a partial copy as saved.
/// </summary>
public sealed partial class MeetingRecordingProtectionService
{
    /// <summary>
    /// Temporary names join this prefix, a per-call GUID and a counter, so two calls writing to the
    /// same folder never choose the same staging file.
    /// </summary>
    private const string TemporaryFilePrefix = ".syderio-meeting-recording-protection-";

    /// <summary>
    /// One candidate stream. Path may be null, blank or missing on disk, and Protect then skips it;
    /// FileNameSuffix is appended to the stem to form the final file name.
    /// </summary>
    private sealed record StreamSource(
        MeetingRecordingStreamKind Kind,
        string DisplayName,
        string? Path,
        string FileNameSuffix);

    /// <summary>
    /// Mutable state for one stream across the phases of Protect: TemporaryPath is set when staging
    /// starts, and CommitStage can switch ReusedExisting to true when a matching file shows up at
    /// the destination in the meantime.
    /// </summary>
    private sealed class ProtectionPlan(
        MeetingRecordingStreamKind stream,
        string displayName,
        string sourcePath,
        string finalPath,
        FileFingerprint sourceFingerprint,
        bool reusedExisting)
    {
        public MeetingRecordingStreamKind Stream { get; } = stream;
        public string DisplayName { get; } = displayName;
        public string SourcePath { get; } = sourcePath;
        public string FinalPath { get; } = finalPath;
        public FileFingerprint SourceFingerprint { get; } = sourceFingerprint;
        public bool ReusedExisting { get; set; } = reusedExisting;
        public string? TemporaryPath { get; set; }
    }

    /// <summary>
    /// Compared through Matches rather than record equality, because record equality on a byte
    /// array compares references and not contents.
    /// </summary>
    private sealed record FileFingerprint(long Length, byte[] Sha256);

    public MeetingRecordingProtectionResult Protect(
        DesktopMeetingRecordingResult recording,
        string meetingsFolder,
        string safeFileNameStem)
    {
        var plans = new List<ProtectionPlan>();
        var temporaryPaths = new List<string>();
        // An invalid request fails with an empty file list before any file is opened.
        var planningError = ValidateInputs(recording, meetingsFolder, safeFileNameStem, out var fullFolder);
        if (planningError is not null)
            return Failure([], planningError);

        try
        {
            // Sources is lazy and scans directories as it is enumerated, so a linked subfolder or
            // an unusable pending directory throws here and ends in the catch below.
            foreach (var source in Sources(recording))
            {
                if (string.IsNullOrWhiteSpace(source.Path))
                    continue;
                var sourcePath = Path.GetFullPath(source.Path);
                if (!File.Exists(sourcePath))
                    continue;
                MeetingAudioFileSafety.EnsureRegularFile(
                    sourcePath, source.DisplayName + " pending WAV");
                var finalPath = Path.Combine(fullFolder, safeFileNameStem + source.FileNameSuffix);
                // This fingerprint is the reference for every later check, so a source that
                // changes after this point makes staging or final verification fail.
                var sourceHint = Fingerprint(sourcePath);
                var reused = false;
                // An existing destination is never overwritten: it must be a separate regular file
                // with identical bytes to be reused. Otherwise the call fails before any copy
                // starts, and only earlier reused plans can appear in the result, because planned
                // copies have no final file yet.
                if (File.Exists(finalPath))
                {
                    MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                        sourcePath,
                        finalPath,
                        source.DisplayName + " WAV");

                    var existingHint = Fingerprint(finalPath);
                    if (!Matches(sourceHint, existingHint))
                    {
                        return Failure(
                            VerifiedFiles(plans),
                            $"The {source.DisplayName} WAV was not protected because " +
                            $"'{finalPath}' already exists with different contents. " +
                            "No existing file was overwritten.");
                    }
                    reused = true;
                }
                plans.Add(new ProtectionPlan(
                    source.Kind, source.DisplayName, sourcePath, finalPath, sourceHint, reused));
            }

            // Reached when every stream path was blank or pointed at a missing file.
            if (plans.Count == 0)
            {
                return Failure([], "No available WAV streams were found in the completed " +
                                   "desktop recording.");
            }

            var copyIdentifier = Guid.NewGuid().ToString("N");
            var index = 0;
            foreach (var plan in plans.Where(plan => !plan.ReusedExisting))
            {
                // The counter only advances for copied plans: with Mixed reused and two other
                // streams copied, the stages are named -1.tmp and -2.tmp.
                ++index;
                var temporaryPath = Path.Combine(
                    fullFolder, $"{TemporaryFilePrefix}{copyIdentifier}-{index}.tmp");
                // The path is recorded before copying so that cleanup also covers a partly written
                // stage.
                temporaryPaths.Add(temporaryPath);
                plan.TemporaryPath = temporaryPath;
                CopyToVerifiedStage(plan);
            }

            // No stage is moved until all stages have verified, so a staging failure leaves the
            // meetings folder untouched. A failure during commit leaves earlier moves in place,
            // and those are reported by VerifiedFiles.
            foreach (var plan in plans.Where(plan => !plan.ReusedExisting))
                CommitStage(plan);

            var files = VerifiedFiles(plans);
            // Re-reads every source and final file; any plan that no longer matches makes the
            // whole call fail through the catch below.
            if (files.Count != plans.Count)
            {
                throw new IOException("At least one final WAV could not be verified against " +
                                      "its source.");
            }
            return new MeetingRecordingProtectionResult(true, files, null);
        }
        catch (Exception ex) when (IsFileProtectionException(ex))
        {
            var successfulFiles = VerifiedFiles(plans);
            // Stages that were already moved no longer exist at their temporary paths, so only
            // unmoved stages are deleted.
            var cleanupError = CleanTemporaryFiles(temporaryPaths);
            var error = "The completed meeting recording could not be protected: " + ex.Message;
            if (!string.IsNullOrEmpty(cleanupError))
                error += " " + cleanupError;
            return Failure(successfulFiles, error);
        }
    }

    /// <summary>
    /// Checks what a save needs before anything is planned: a recording, a file name stem that is
    /// a plain name, and a meetings folder that exists and is regular. Returns the reason it cannot
    /// go ahead, or null with the folder's full path.
    /// </summary>
    private static string? ValidateInputs(
        DesktopMeetingRecordingResult? recording,
        string? meetingsFolder,
        string? safeFileNameStem,
        out string fullFolder)
    {
        // Assigned first so every return path sets the out value; callers use it only when null is
        // returned.
        fullFolder = "";
        if (recording is null)
            return "There is no completed meeting recording to protect.";
        if (string.IsNullOrWhiteSpace(meetingsFolder))
            return "The project Meetings folder is not known.";
        // Checking for invalid file name characters also rejects directory separators, and the
        // ".." check rejects parent references, so the stem cannot point outside the folder.
        if (string.IsNullOrWhiteSpace(safeFileNameStem)
            || safeFileNameStem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || safeFileNameStem.Contains("..", StringComparison.Ordinal))
            return "The meeting file name is not a safe file name.";
        try
        {
            fullFolder = Path.GetFullPath(meetingsFolder);
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(fullFolder, "project Meetings");
            return null;
        }
        catch (Exception ex) when (IsFileProtectionException(ex))
        {
            return "The project Meetings folder cannot be used: " + ex.Message;
        }
    }

    /// <summary>
    /// Determines whether protected recording files are the complete, immediate
    /// payload of their destination folder.
    /// </summary>
    internal static bool IsProtectionForDestination(
        IEnumerable<ProtectedMeetingRecordingFile> protectedFiles,
        string? meetingsFolder,
        string? safeFileNameStem,
        string? pendingSessionDirectory = null,
        DesktopMeetingRecordingResult? recording = null)
    {
        // Without a folder and a stem there is nothing to compare against, so the answer is no.
        if (string.IsNullOrWhiteSpace(meetingsFolder) || string.IsNullOrWhiteSpace(safeFileNameStem))
            return false;

        try
        {
            var fullFolder = Path.GetFullPath(meetingsFolder);
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                fullFolder, "project Meetings");
            var expectedPrefix = safeFileNameStem + " - Recording - ";
            // A null collection counts as empty and null entries are dropped; an empty list never
            // counts as a complete protection.
            var files = (protectedFiles ?? Array.Empty<ProtectedMeetingRecordingFile>())
                .Where(file => file is not null)
                .ToList();
            if (files.Count == 0)
                return false;

            // Every WAV found in the pending session directory must belong to this save.
            var protectedSourcePaths = files
                .Select(file => Path.GetFullPath(file.SourcePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A missing session directory means the check fails. A linked subfolder makes
            // EnumerateSessionWavFiles throw, and the catch below turns that into false.
            if (!string.IsNullOrWhiteSpace(pendingSessionDirectory))
            {
                var sessionDirectory = Path.GetFullPath(pendingSessionDirectory);
                if (!Directory.Exists(sessionDirectory))
                    return false;
                if (!EnumerateSessionWavFiles(sessionDirectory)
                    .All(protectedSourcePaths.Contains))
                {
                    return false;
                }
            }

            // Every existing stream of the recording result must be protected as well.
            if (recording is not null)
            {
                // Sources also yields extra WAVs from the audio and session directories, so those
                // must be among the protected sources too.
                if (!Sources(recording)
                    .Where(source => !string.IsNullOrWhiteSpace(source.Path) &&
                                     File.Exists(source.Path))
                    .Select(source => Path.GetFullPath(source.Path!))
                    .All(protectedSourcePaths.Contains))
                {
                    return false;
                }
            }

            // Each file is checked for existence, independence, location and name prefix only; the
            // file contents are not hashed again here.
            return files.All(file =>
            {
                if (string.IsNullOrWhiteSpace(file.SourcePath) ||
                    !File.Exists(file.SourcePath) ||
                    string.IsNullOrWhiteSpace(file.FinalPath) ||
                    !File.Exists(file.FinalPath))
                {
                    return false;
                }

                var finalPath = Path.GetFullPath(file.FinalPath);
                var folder = Path.GetDirectoryName(finalPath);
                // If this throws one of the file protection exception types, the whole check
                // returns false rather than skipping this file.
                MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                    file.SourcePath, finalPath, "meeting WAV");
                // The final file must sit directly in the meetings folder, not in a subfolder, and
                // its name must start with the stem followed by " - Recording - ".
                return string.Equals(folder, fullFolder,
                           StringComparison.OrdinalIgnoreCase) &&
                       Path.GetFileName(finalPath)
                           .StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception ex) when (IsFileProtectionException(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The three known streams are always yielded, even with blank paths, and the caller filters
    /// them. Extra WAVs follow, each with a suffix no other stream holds.
    /// </summary>
    private static IEnumerable<StreamSource> Sources(DesktopMeetingRecordingResult recording)
    {
        var knownSources = new[]
        {
            new StreamSource(MeetingRecordingStreamKind.Mixed,
                "mixed", recording.TranscriptionWavPath, " - Recording - Mixed.wav"),
            new StreamSource(MeetingRecordingStreamKind.Microphone,
                "microphone", recording.MicrophoneWavPath, " - Recording - Microphone.wav"),
            new StreamSource(MeetingRecordingStreamKind.SystemAudio,
                "system audio", recording.SystemAudioWavPath, " - Recording - Computer Audio.wav")
        };
        // Full paths of the known streams, so the directory scan does not yield the same file a
        // second time as an additional stream.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeded with the three fixed suffixes, so an extra file can never claim the Mixed,
        // Microphone or Computer Audio name.
        var usedSuffixes = new HashSet<string>(
            knownSources.Select(source => source.FileNameSuffix),
            StringComparer.OrdinalIgnoreCase);
        foreach (var source in knownSources)
        {
            if (!string.IsNullOrWhiteSpace(source.Path))
            {
                // A path that GetFullPath rejects is simply not recorded here.
                try { seenPaths.Add(Path.GetFullPath(source.Path)); }
                catch { }
            }
            yield return source;
        }

        // Any further WAV in the pending audio or session directory belongs in the saved bundle too.
        var directories = new[] { recording.AudioSourceDirectory, recording.SessionDirectory }
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Select(directory => Path.GetFullPath(directory!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
                continue;
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                directory, "pending meeting audio");
            foreach (var path in EnumerateSessionWavFiles(directory))
            {
                var fullPath = Path.GetFullPath(path);
                if (!seenPaths.Add(fullPath))
                    continue;
                var originalName = Path.GetFileName(fullPath);
                var suffix = BuildAdditionalFileSuffix(originalName);
                var claimedSuffix = suffix;
                var disambiguator = 2;
                // The stem stays fixed across retries, so numbering does not nest. For example,
                // two files named notes.wav in different subfolders give "... Additional -
                // notes.wav" and then "... Additional - notes (2).wav", compared
                // case-insensitively.
                var claimedStem = Path.GetFileNameWithoutExtension(claimedSuffix);
                while (!usedSuffixes.Add(claimedSuffix))
                {
                    claimedSuffix = $"{claimedStem} ({disambiguator++}).wav";
                }
                yield return new StreamSource(
                    MeetingRecordingStreamKind.Other,
                    "additional '" + originalName + "'",
                    fullPath,
                    claimedSuffix);
            }
        }
    }

    /// <summary>
    /// Builds a readable suffix from a third-party name. For example, "Room  A  .wav" becomes stem
    /// "Room A" and suffix " - Recording - Additional - Room A.wav".
    /// </summary>
    private static string BuildAdditionalFileSuffix(string originalName)
    {
        var rawStem = Path.GetFileNameWithoutExtension(originalName);
        var invalid = Path.GetInvalidFileNameChars();
        var safeStem = new string(rawStem
            .Where(character => Array.IndexOf(invalid, character) < 0)
            .ToArray());
        // Splitting on spaces and rejoining collapses runs of spaces and trims both ends.
        safeStem = string.Join(
            " ",
            safeStem.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A name made only of removed characters or spaces still gets a usable suffix.
        if (safeStem.Length == 0)
            safeStem = "Additional audio";
        // Keep a generous filesystem budget while ensuring a pathological
        // third-party filename cannot dominate the saved bundle name.
        if (safeStem.Length > 60)
            safeStem = safeStem[..60].TrimEnd();
        return " - Recording - Additional - " + safeStem + ".wav";
    }

    /// <summary>
    /// Walks the directory depth-first with an explicit stack and collects .wav files whose
    /// extension matches case-insensitively. It refuses to follow linked subfolders, so it never
    /// reads outside the directory tree.
    /// </summary>
    private static IReadOnlyList<string> EnumerateSessionWavFiles(string sessionDirectory)
    {
        var paths = new List<string>();
        var pending = new Stack<string>();
        pending.Push(sessionDirectory);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(
                         current, "*", SearchOption.TopDirectoryOnly))
            {
                if (string.Equals(
                        Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(Path.GetFullPath(file));
                }
            }
            foreach (var directory in Directory.EnumerateDirectories(
                         current, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(directory);
                if (ReparseLinks.IsRealLink(info))
                {
                    throw new IOException(
                        "The pending recording contains a linked subfolder '" + info.Name +
                        "', so no audio was removed.");
                }
                pending.Push(info.FullName);
            }
        }
        // Sorting gives a fixed order, so which duplicate name receives "(2)" does not depend on
        // enumeration order.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        return paths;
    }

    private static void CopyToVerifiedStage(ProtectionPlan plan)
    {
        // The length is compared against the planned fingerprint before copying, so a source that
        // grew or shrank since planning is refused at once.
        using (var source = new FileStream(
                   plan.SourcePath, FileMode.Open, FileAccess.Read,
                   FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
        {
            if (source.Length != plan.SourceFingerprint.Length)
            {
                throw new IOException("The " + plan.DisplayName +
                                      " WAV changed before it could be copied.");
            }
            // CreateNew fails if the temporary name already exists instead of truncating it, and
            // FileShare.None keeps other handles out while it is written.
            using (var destination = new FileStream(
                       plan.TemporaryPath!, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 128 * 1024, FileOptions.SequentialScan))
            {
                source.CopyTo(destination);
                // Flushing to disk before the length check makes the bytes that are verified later
                // the ones actually stored.
                destination.Flush(flushToDisk: true);
                if (destination.Length != plan.SourceFingerprint.Length)
                    throw new IOException("The staged " + plan.DisplayName +
                                          " WAV length does not match its source.");
            }
        }

        // Hashed after both streams are closed, so the check re-reads the staged file from disk
        // rather than trusting the copy loop.
        var staged = Fingerprint(plan.TemporaryPath!);

        MeetingAudioFileSafety.EnsureIndependentRegularFiles(
            plan.SourcePath, plan.TemporaryPath!,
            plan.DisplayName + " WAV");
        if (!Matches(plan.SourceFingerprint, staged))
        {
            throw new IOException("The staged " + plan.DisplayName +
                                  " WAV does not exactly match its source.");
        }
    }

    /// <summary>
    /// Moves a verified stage to its final name. The two-argument File.Move does not overwrite, so
    /// a file that appeared at the destination since planning raises an IOException.
    /// </summary>
    private static void CommitStage(ProtectionPlan plan)
    {
        try
        {
            File.Move(plan.TemporaryPath!, plan.FinalPath);
            MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                plan.SourcePath, plan.FinalPath,
                plan.DisplayName + " WAV");
        }
        catch (IOException ex) when (File.Exists(plan.FinalPath))
        {
            MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                plan.SourcePath, plan.FinalPath,
                plan.DisplayName + " WAV");
            var appeared = Fingerprint(plan.FinalPath);
            if (!Matches(plan.SourceFingerprint, appeared))
            {
                throw new IOException(
                    $"'{plan.FinalPath}' appeared with different contents while the " +
                    $"{plan.DisplayName} WAV was being protected. No existing file " +
                    "was overwritten.", ex);
            }
            File.Delete(plan.TemporaryPath!);
            plan.ReusedExisting = true;
        }
    }

    /// <summary>
    /// Lists only plans whose source still matches its planned fingerprint and whose final file
    /// matches the source at this moment. Because failure paths call it too, a failed result
    /// reports exactly what is still correctly saved.
    /// </summary>
    private static IReadOnlyList<ProtectedMeetingRecordingFile> VerifiedFiles(
        IEnumerable<ProtectionPlan> plans)
    {
        var files = new List<ProtectedMeetingRecordingFile>();
        foreach (var plan in plans)
        {
            try
            {
                // Plans that were never committed have no final file yet and are left out.
                if (!File.Exists(plan.SourcePath) || !File.Exists(plan.FinalPath))
                    continue;
                MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                    plan.SourcePath, plan.FinalPath,
                    plan.DisplayName + " WAV");
                var source = Fingerprint(plan.SourcePath);
                var final = Fingerprint(plan.FinalPath);
                if (!Matches(plan.SourceFingerprint, source) ||
                    !Matches(source, final))
                {
                    continue;
                }
                files.Add(new ProtectedMeetingRecordingFile(
                    plan.Stream, plan.SourcePath, plan.FinalPath, source.Length,
                    plan.ReusedExisting, Convert.ToHexString(source.Sha256)));
            }
            catch (Exception ex) when (IsFileProtectionException(ex))
            {
                // One unreadable source shouldn't hide other streams that were
                // successfully protected.
            }
        }
        return files;
    }

    /// <summary>
    /// The length is read before hashing and compared afterwards, so a file that grows or shrinks
    /// while being read raises an error instead of returning a fingerprint that mixes two states.
    /// </summary>
    private static FileFingerprint Fingerprint(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        var length = stream.Length;
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(stream);
        if (stream.Length != length)
            throw new IOException("'" + path + "' changed while it was being verified.");
        return new FileFingerprint(length, hash);
    }

    /// <summary>
    /// Lengths are compared first, and FixedTimeEquals also returns false for hashes of different
    /// lengths.
    /// </summary>
    private static bool Matches(FileFingerprint expected, FileFingerprint actual) =>
        expected.Length == actual.Length &&
        CryptographicOperations.FixedTimeEquals(expected.Sha256, actual.Sha256);

    /// <summary>
    /// Returns an empty string when every temporary file is gone; otherwise it returns one sentence
    /// naming each path that could not be deleted, for Protect to append to its error.
    /// </summary>
    private static string CleanTemporaryFiles(IEnumerable<string> temporaryPaths)
    {
        var failures = new List<string>();
        foreach (var path in temporaryPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex) when (IsFileProtectionException(ex))
            {
                failures.Add("'" + path + "': " + ex.Message);
            }
        }
        return failures.Count == 0
            ? ""
            : "Temporary-file cleanup also failed for " + string.Join("; ", failures);
    }

    /// <summary>
    /// These exception types are treated as expected file failures and become error results or
    /// false; any other type propagates to the caller.
    /// </summary>
    private static bool IsFileProtectionException(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
              or CryptographicException or System.Security.SecurityException;

    /// <summary>
    /// Failed results can still carry files that were verified before the failure.
    /// </summary>
    private static MeetingRecordingProtectionResult Failure(
        IReadOnlyList<ProtectedMeetingRecordingFile> protectedFiles,
        string error) => new(false, protectedFiles, error);
}
