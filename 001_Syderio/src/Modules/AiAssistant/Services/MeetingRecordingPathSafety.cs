/*
 * Confines meeting recording folders and files to an approved root before they are used. A session
 * folder must be a direct child of the root with an accepted leaf name, and a file must lie
 * lexically under the root. Paths that exist also go through the MeetingAudioFileSafety checks.
 * Creation resolves the folder a second time afterwards, so the returned path is checked as it now
 * exists on disk.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Syderio.Modules.AiAssistant.Services;

internal static class MeetingRecordingPathSafety
{
    internal static string ResolveDirectChildDirectory(
        string rootDirectory,
        string candidateDirectory,
        Func<string, bool> validLeafName,
        bool requireExists)
    {
        // Both paths are made absolute with trailing separators removed, so the parent can be
        // compared as a string ignoring case. For example, root C:\Pending\ and candidate
        // C:\Pending\abc\ give parent C:\Pending, which matches the root, and leaf abc.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidateDirectory));
        var parent = Path.GetDirectoryName(candidate);
        var leaf = Path.GetFileName(candidate);
        if (!string.Equals(parent, root, StringComparison.OrdinalIgnoreCase) || !validLeafName(leaf))
            throw new InvalidOperationException("The recording folder is outside Flo's approved pending meeting folder.");

        // Checks the nearest existing ancestor of the root, which may be the root itself, even
        // when the candidate does not exist yet.
        EnsureExistingAncestorsRegular(root);
        if (requireExists && !Directory.Exists(candidate))
            throw new DirectoryNotFoundException("The pending meeting folder no longer exists.");
        // When requireExists is false, a missing candidate skips this check and is returned after
        // the path test alone.
        if (Directory.Exists(candidate))
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(candidate, "pending meeting");

        return candidate;
    }

    /// <summary>
    /// Creates a missing root/session directory, then returns its path only after checking
    /// both the root and the session folder again.
    /// </summary>
    internal static string CreateDirectChildDirectory(
        string rootDirectory,
        string candidateDirectory,
        Func<string, bool> validLeafName)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        EnsureExistingAncestorsRegular(root);
        Directory.CreateDirectory(root);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "pending meeting root");

        var intendedCandidate = ResolveDirectChildDirectory(
            root,
            candidateDirectory,
            validLeafName,
            requireExists: false);
        Directory.CreateDirectory(intendedCandidate);
        // The second resolve requires the folder to exist and runs the checks again on the folder
        // just created.
        return ResolveDirectChildDirectory(root, intendedCandidate, validLeafName, requireExists: true);
    }

    /// <summary>
    /// Checks that an existing file lies inside its approved folder and is a regular file.
    /// </summary>
    internal static string ResolveExistingFileUnderRoot(string rootDirectory, string filePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var file = Path.GetFullPath(filePath);
        // Compares full path strings only. The appended separator stops a sibling such as C:\Rootx
        // from matching root C:\Root, and the root itself does not count as inside.
        if (!IsLexicallyInside(file, root))
            throw new InvalidOperationException("The recording file is outside its approved meeting folder.");
        if (!File.Exists(file))
            throw new FileNotFoundException("The meeting recording file was not found.", file);

        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "meeting recovery root");
        MeetingAudioFileSafety.EnsureRegularFile(file, "meeting recovery");
        return file;
    }

    internal static bool TryResolveExistingFileUnderRoot(
        string rootDirectory,
        string filePath,
        out string? safePath)
    {
        safePath = null;
        try
        {
            safePath = ResolveExistingFileUnderRoot(rootDirectory, filePath);
            return true;
        }
        catch
        {
            // Any exception, including a missing file or a path outside the root, becomes false
            // with safePath left null.
            return false;
        }
    }

    internal static void EnsureExistingAncestorsRegular(string path)
    {
        var current = Path.GetFullPath(path);
        // Walks upward until some directory exists and checks only that nearest one. If none
        // exists all the way up, the method throws.
        while (!string.IsNullOrWhiteSpace(current))
        {
            if (Directory.Exists(current))
            {
                MeetingAudioFileSafety.EnsureRegularDirectoryPath(current, "meeting recovery");
                return;
            }

            current = Path.GetDirectoryName(current);
        }

        throw new DirectoryNotFoundException("No existing parent was found for the meeting recovery path.");
    }

    internal static bool IsLexicallyInside(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
