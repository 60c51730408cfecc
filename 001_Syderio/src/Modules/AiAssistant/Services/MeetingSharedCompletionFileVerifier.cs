/*
 * Checks a completion receipt, parsed as JSON, against the user's saved output choices and the
 * files actually present in the project's Meetings folder. Verify first checks the receipt's
 * version and its four selected_outputs flags. It then walks the artifacts array once: each
 * entry's kind is resolved through ParseArtifact, its path is reduced to a bare filename inside
 * the folder, and that file is hashed with SHA-256. Any mismatch throws; on success it returns one
 * receipt per selected output, ordered by artifact kind, with the observed length and uppercase
 * hex hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Confirms that filing produced exactly the outputs requested by the recorder.
/// The receipt supplies the relative filenames; this verifier confines them to
/// the project's normal Meetings folder and hashes the finished files.
/// </summary>
public static class MeetingSharedCompletionFileVerifier
{
    public static IReadOnlyList<MeetingSelectedOutputReceipt> Verify(
        JsonElement outputReceipt,
        MeetingOutputSelection selection,
        string meetingsFolder)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (!selection.HasAnySelection)
            throw new InvalidDataException("An empty save choice cannot complete a shared recording.");
        if (string.IsNullOrWhiteSpace(meetingsFolder) || !Directory.Exists(meetingsFolder))
            throw new DirectoryNotFoundException("The project's normal Meetings folder is not available on this computer.");

        // Missing properties or wrong JSON value types are not turned into InvalidDataException
        // here; GetProperty, GetInt32 and GetBoolean throw their own exceptions instead.
        if (outputReceipt.ValueKind != JsonValueKind.Object ||
            outputReceipt.GetProperty("schema_version").GetInt32() != 1)
        {
            throw new InvalidDataException("The prepared meeting receipt has an unsupported format.");
        }

        var selected = outputReceipt.GetProperty("selected_outputs");
        if (selected.GetProperty("recording").GetBoolean() != selection.Recording ||
            selected.GetProperty("transcript").GetBoolean() != selection.Transcript ||
            selected.GetProperty("minutes").GetBoolean() != selection.Minutes ||
            selected.GetProperty("summary").GetBoolean() != selection.Summary)
        {
            throw new InvalidDataException("The prepared meeting receipt does not match the saved choices.");
        }

        // Trailing separators are trimmed because Path.GetDirectoryName returns a path without
        // one, and the containment check below compares the two strings directly.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(meetingsFolder));
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "project Meetings");
        var expected = selection.SelectedArtifacts.ToHashSet();
        var seenArtifacts = new HashSet<MeetingOutputArtifact>();
        var receipts = new List<MeetingSelectedOutputReceipt>(expected.Count);
        // Case-insensitive, so two receipt names that differ only in letter case resolve to the
        // same file, and the second is rejected as a duplicate.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var artifacts = outputReceipt.GetProperty("artifacts");
        // Checking the array length against the selection count up front, together with the
        // duplicate check below, means each selected kind must appear exactly once.
        if (artifacts.ValueKind != JsonValueKind.Array || artifacts.GetArrayLength() != expected.Count)
            throw new InvalidDataException("The prepared meeting receipt does not contain every selected output exactly once.");

        foreach (var artifact in artifacts.EnumerateArray())
        {
            var kind = ParseArtifact(artifact.GetProperty("kind").GetString());
            if (!expected.Contains(kind) || !seenArtifacts.Add(kind))
                throw new InvalidDataException("The prepared meeting receipt contains an unexpected or duplicate output.");

            var relativePath = artifact.GetProperty("path").GetString() ?? "";
            // Only the final path segment is used. Any folders in the receipt path are dropped, so
            // "sub/notes.md" becomes "notes.md" in the Meetings folder. A path ending in a
            // separator, or one whose last segment disagrees with Path.GetFileName, is rejected.
            var fileName = Path.GetFileName(relativePath);
            if (string.IsNullOrWhiteSpace(fileName) ||
                !string.Equals(
                    fileName,
                    relativePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Last(),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("A prepared meeting output has no safe filename.");
            }

            var absolute = Path.GetFullPath(Path.Combine(root, fileName));
            // Rejects a name such as ".." that full-path resolution moves out of the Meetings
            // folder, and a second artifact that names a file already seen.
            if (!string.Equals(Path.GetDirectoryName(absolute), root, StringComparison.OrdinalIgnoreCase) ||
                !seenPaths.Add(absolute))
            {
                throw new InvalidDataException("A prepared meeting output is not one unique direct file in the project's Meetings folder.");
            }

            var expectedBytes = artifact.GetProperty("bytes").GetInt64();
            var expectedSha256 = artifact.GetProperty("sha256").GetString() ?? "";
            if (expectedBytes <= 0 || expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("A prepared meeting output has an incomplete identity.");

            MeetingAudioFileSafety.EnsureRegularFile(absolute, "completed meeting output");
            using var stream = new FileStream(
                absolute,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan);
            var observedLength = stream.Length;
            var observedSha256 = Convert.ToHexString(SHA256.HashData(stream));
            // The length is read before hashing and compared again afterwards, so a file that
            // changes size while being hashed fails. Hex case is ignored because the receipt
            // stores lowercase hashes.
            if (stream.Length != observedLength || observedLength != expectedBytes ||
                !string.Equals(observedSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The saved " + kind.ToString().ToLowerInvariant() + " does not match its prepared receipt.");
            }

            receipts.Add(new MeetingSelectedOutputReceipt(kind, absolute, observedLength, observedSha256));
        }

        if (!seenArtifacts.SetEquals(expected))
            throw new InvalidDataException("The prepared meeting receipt is missing a selected output.");

        return receipts.OrderBy(receipt => receipt.Artifact).ToList();
    }

    private static MeetingOutputArtifact ParseArtifact(string? value)
    {
        // Parsing ignores case and also accepts numeric strings, so IsDefined is needed to reject
        // a number that names no enum member; a null kind fails TryParse.
        if (!Enum.TryParse<MeetingOutputArtifact>(value, ignoreCase: true, out var artifact) ||
            !Enum.IsDefined(artifact))
        {
            throw new InvalidDataException("The prepared meeting receipt contains an unknown output type.");
        }

        return artifact;
    }
}
