/*
 * Finds document text to use as evidence. It first reads the given path when the path has a
 * supported extension and the resolver returns no error text. Failing that, it looks up the bare
 * file name and reads the result only when exactly one file matches. The name lookup, the project
 * resolver and the reader are all injected, and the reader defaults to DocumentTextReader.Read.
 */
using System.Collections.Generic;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public sealed class DocumentTextEvidenceLocator
{
    private readonly Func<string, IReadOnlyList<string>> _findByName;
    private readonly Func<string, string> _resolvePathProject;
    private readonly Func<string, string> _read;

    public DocumentTextEvidenceLocator(
        Func<string, IReadOnlyList<string>> findByName,
        Func<string, string> resolvePathProject,
        Func<string, string> read = null)
    {
        // Both lookups are required; only the reader has a fallback.
        _findByName = findByName ?? throw new ArgumentNullException(nameof(findByName));
        _resolvePathProject = resolvePathProject ?? throw new ArgumentNullException(nameof(resolvePathProject));
        _read = read ?? DocumentTextReader.Read;
    }

    public string Find(string path, string fileName)
    {
        if (!string.IsNullOrWhiteSpace(path)
            && DocumentTextEvidencePolicy.IsSupportedDocument(path))
        {
            string resolveError;
            // A resolver that throws is treated like one that reported no error, so the path is
            // still read.
            try { resolveError = _resolvePathProject(path); }
            catch { resolveError = null; }
            // If the path resolves but reads as blank, control falls through to the file-name
            // lookup below.
            if (string.IsNullOrWhiteSpace(resolveError))
            {
                var evidence = _read(path);
                if (!string.IsNullOrWhiteSpace(evidence))
                    return evidence;
            }
            else
            {
                // A reported resolve error ends the search, and the file-name lookup is not tried.
                return null;
            }
        }

        if (string.IsNullOrWhiteSpace(fileName))
            return null;
        if (!DocumentTextEvidencePolicy.IsSupportedDocument(fileName))
            return null;
        if (!SameFileAllocationPolicy.IsEligibleFileName(fileName))
            return null;

        IReadOnlyList<string> matches;
        try
        {
            // The name is trimmed before lookup, and a null result counts as no matches.
            matches = _findByName(fileName.Trim()) ?? Array.Empty<string>();
        }
        catch
        {
            return null;
        }

        // Zero matches and several matches both give null, so an ambiguous name never picks one
        // file.
        if (matches.Count != 1)
            return null;

        var resolved = _read(matches[0]);
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;

        return null;
    }
}
