using System;
using System.Collections.Generic;

namespace Syderio.Services;

/// <summary>The client parent folder names: the built-in ones, the client prefix of every
/// "Client - Project" name, and the legacy all-caps folders under the projects root.</summary>
public static class ClientParentFolderCatalogue
{
    public static IReadOnlyCollection<string> Build(IEnumerable<string>? allProjectNames, IEnumerable<string>? projectsRootDirectoryNames)
    {
        // Case-insensitive, so "ACME" from a folder and "Acme" from a project name count as one
        // entry; whichever was added first is kept.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var builtIn in AppSignal.ClientParentBuiltInNames)
            names.Add(builtIn);
        if (allProjectNames != null)
        {
            foreach (var projectName in allProjectNames)
            {
                var prefix = ClientPrefix(projectName);
                if (prefix.Length > 0) names.Add(prefix);
            }
        }
        if (projectsRootDirectoryNames != null)
        {
            foreach (var directoryName in projectsRootDirectoryNames)
            {
                if (IsLegacyClientParentDirectory(directoryName))
                    names.Add(directoryName.Trim());
            }
        }
        return names;
    }

    /// <summary>The part before the first " - ", or "" when the name has none.</summary>
    public static string ClientPrefix(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return "";
        int dash = projectName.IndexOf(" - ", StringComparison.Ordinal);
        // The dash at index 0 counts as no prefix: " - X" yields "" rather than an empty client
        // name.
        if (dash <= 0) return "";
        // "Acme - Site A - Phase 2" gives "Acme", because only the first separator counts.
        return projectName[..dash].Trim();
    }

    /// <summary>An upper-case folder name without digits that is not hidden, private or a .rsls file.</summary>
    public static bool IsLegacyClientParentDirectory(string? directoryName)
    {
        if (string.IsNullOrWhiteSpace(directoryName)) return false;
        var name = directoryName.Trim();
        if (name.StartsWith("_", StringComparison.Ordinal)) return false;
        if (name.StartsWith(".", StringComparison.Ordinal)) return false;
        if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)) return false;
        bool hasUpper = false;
        foreach (var ch in name)
        {
            // Punctuation and spaces are allowed, but one lower-case letter or any digit
            // disqualifies, e.g. "ACME CO" passes while "ACME2" and "Acme" fail.
            if (char.IsLower(ch)) return false;
            if (char.IsDigit(ch)) return false;
            if (char.IsUpper(ch)) hasUpper = true;
        }
        // A name with no letters at all, such as "---", is rejected.
        return hasUpper;
    }
}
