namespace Syderio.Services;

/// <summary>
/// Builds the stale-shared-data banner text from a list of stale file names. Returns
/// <c>null</c> when nothing is stale, so callers can hide the banner without a special case.
/// </summary>
public static class SharedDataStaleNotice
{
    /// <summary>
    /// Builds the banner's message, naming only the stale file(s) and using singular/plural
    /// wording to match. Returns <c>null</c> when <paramref name="staleFileNames"/> is empty.
    /// </summary>
    public static string? Build(IReadOnlyList<string>? staleFileNames, string? globalFolderPath)
    {
        if (staleFileNames == null || staleFileNames.Count == 0)
            return null;

        // One count drives every has/have and it/them choice, so the wording always agrees.
        var singular = staleFileNames.Count == 1;
        var namesPhrase = JoinNames(staleFileNames);
        // Whitespace-only paths fall back to generic wording; others are trimmed so stray spaces
        // don't land inside the sentence.
        var folder = string.IsNullOrWhiteSpace(globalFolderPath) ? "your SydeRio Global folder" : globalFolderPath.Trim();

        return $"Your project list may be out of date: {namesPhrase} {(singular ? "has" : "have")} not downloaded to this PC yet. " +
               $"Open {folder} and double-click {(singular ? "it" : "them")}, then close {(singular ? "it" : "them")}; " +
               "Syderio will pick them up within 5 minutes.";
    }

    private static string JoinNames(IReadOnlyList<string> names)
    {
        if (names.Count == 1) return names[0];
        if (names.Count == 2) return $"{names[0]} and {names[1]}";
        // Three or more names get commas without a final comma, e.g. "A, B and C".
        return $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}";
    }
}
