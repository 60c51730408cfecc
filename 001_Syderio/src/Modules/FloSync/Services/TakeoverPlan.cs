using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A prepared takeover of a folder: which computer becomes its source, the
/// in-sync points to use on the server and on the computers, what to keep
/// real on which computer, and what to skip or keep syncing.
/// </summary>
/// <remarks>
/// The plan is stored as <c>plan.flosync</c> in the folder's status folder.
/// </remarks>
public sealed record TakeoverPlan(
    string FolderName,
    string Source,
    DateTimeOffset? ServerPoint,
    DateTimeOffset? PcPoint,
    IReadOnlyDictionary<string, IReadOnlyList<string>> PinOn,
    IReadOnlyList<string> Skip,
    IReadOnlyList<string> SkipKeep)
{
    /// <summary>The plan file's name.</summary>
    public const string FileName = "plan.flosync";

    /// <summary>
    /// The plan file in the given status folder; null when no status folder
    /// is given.
    /// </summary>
    public static string? FileFor(string statusFolder)
        => string.IsNullOrEmpty(statusFolder) ? null : Path.Combine(statusFolder, FileName);

    /// <summary>Reads the plan from disk; null when there is none or it cannot be read.</summary>
    /// <param name="file">The <c>plan.flosync</c> path, from <see cref="FileFor"/>.</param>
    public static TakeoverPlan? Read(string? file, out string error)
    {
        error = "";
        try
        {
            // A missing path or file is not an error: null comes back with an empty error, which
            // callers can tell apart from a bad plan.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            // Files over 1 MiB (1,048,576 bytes) are refused before being read into memory.
            if (new FileInfo(file).Length > 1024 * 1024)
            {
                error = "the plan file is too big";
                return null;
            }

            return Parse(File.ReadAllText(file), out error);
        }
        catch (Exception ex)
        {
            // Any I/O failure, including one after the existence check, becomes an error message
            // instead of an exception.
            error = "the plan could not be read: " + ex.Message;
            return null;
        }
    }

    /// <summary>Parses the plan file; null with <paramref name="error"/> when the file is unreadable.</summary>
    public static TakeoverPlan? Parse(string json, out string error)
    {
        error = "";
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                error = "the plan is not a JSON object";
                return null;
            }

            // Only version 1 is accepted; a missing or non-numeric version, or any other number,
            // rejects the plan rather than guessing at its layout.
            if ((int?)(root["version"]) is not 1)
            {
                error = "the plan is of an unknown version";
                return null;
            }

            var folder = ((string?)(root["folder"]) ?? "").Trim();
            if (folder.Length == 0)
            {
                error = "the plan does not name its folder";
                return null;
            }

            // The source is trimmed and upper-cased before validation, so the stored id is in a
            // single case; FitsMove still compares without regard to case.
            var source = ((string?)(root["source"]) ?? "").Trim().ToUpperInvariant();
            if (!FloSyncRegistry.IsValidDeviceId(source))
            {
                error = "the plan's source is not a valid device id";
                return null;
            }

            // Each sub-reader sets error itself and returns null on failure, so the plan passes
            // its message through unchanged.
            var tree = FolderCodeTree.FromJson(root, out error);
            if (tree is null) return null;

            var skip = FloSyncSkipList.CleanPatterns(ReadArray(root["skip"]), out error);
            if (skip is null) return null;

            var skipKeep = FloSyncSkipList.CleanKeep(ReadArray(root["skipKeep"]), out error);
            if (skipKeep is null) return null;

            return new TakeoverPlan(folder, source, tree.ServerPoint, tree.PcPoint, tree.PinOn, skip, skipKeep);
        }
        catch
        {
            error = "the plan could not be read";
            return null;
        }
    }

    /// <summary>The plan's points and pins as a code tree.</summary>
    public FolderCodeTree CodeTree => new()
    {
        ServerPoint = ServerPoint,
        PcPoint = PcPoint,
        PinOn = PinOn,
    };

    /// <summary>
    /// Why the plan does not fit this folder and this computer, or null when
    /// it does.
    /// </summary>
    public string? FitsMove(string folderName, string myDeviceId)
    {
        // The folder name is compared without regard to case; the plan's name is quoted in the
        // message so the mismatch can be seen.
        if (!string.Equals(FolderName, folderName, StringComparison.OrdinalIgnoreCase))
            return "the plan is for \"" + FolderName + "\"";
        // A null device id is treated as empty, so it never matches the source.
        if (!string.Equals(Source, (myDeviceId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return "the plan names another computer as the source";
        return null;
    }

    /// <summary>
    /// The folder list's line for a prepared plan.
    /// </summary>
    public string Line(Func<string, string?>? nameOf = null)
    {
        string N(string id)
        {
            string? name = null;
            try { name = nameOf?.Invoke(id); } catch { }
            // Without a usable name the id is cut to its first seven characters; this relies on
            // Parse having accepted only valid device ids of at least that length. A failing
            // lookup is swallowed so the line still renders.
            return string.IsNullOrWhiteSpace(name) ? id[..7] : name!;
        }

        // Points are shown in local time with invariant month names, e.g. "3 Mar 14:05:09"; no
        // year is shown.
        string T(DateTimeOffset t) =>
            t.ToLocalTime().ToString("d MMM HH:mm:ss", CultureInfo.InvariantCulture);

        var parts = new List<string> { "source " + N(Source) };
        if (ServerPoint is not null || PcPoint is not null)
        {
            var bases = new List<string>();
            if (ServerPoint is not null) bases.Add(T(ServerPoint.Value) + " (server)");
            if (PcPoint is not null) bases.Add(T(PcPoint.Value) + " (PCs)");
            parts.Add("in-sync points " + string.Join(" and ", bases));
        }

        foreach (var (id, pins) in PinOn)
            if (pins.Count > 0)
                parts.Add("keep real on " + N(id) + ": " + string.Join(", ", pins));

        if (Skip.Count > 0)
            parts.Add("also skip: " + string.Join(", ", Skip));

        // Only the count of keep-syncing paths is shown, to keep the line short.
        if (SkipKeep.Count > 0)
            parts.Add("keep syncing: " + SkipKeep.Count + (SkipKeep.Count == 1 ? " path" : " paths"));

        return "Prepared plan: " + string.Join("; ", parts);
    }

    /// <summary>
    /// A missing or non-array value reads as empty; null items become empty strings for the
    /// cleaners to handle, and non-string items throw, which Parse reports as unreadable.
    /// </summary>
    private static List<string> ReadArray(JsonNode? n)
        => n is not JsonArray a ? [] : [.. a.Select(x => x?.GetValue<string>() ?? "")];
}

/// <summary>
/// The optional extras of a "make this computer the source" move.
/// </summary>
public sealed record TakeoverMoveSettings
{
    /// <summary>Whether the folder has code.</summary>
    public bool HasCode { get; init; }

    /// <summary>
    /// Whether build output is kept local to this computer; <c>null</c> when
    /// the setting was left alone.
    /// </summary>
    public bool? KeepBuildOutputLocal { get; init; }

    /// <summary>
    /// The prepared plan the folder is taken over with, null when there is none.
    /// </summary>
    public TakeoverPlan? Plan { get; init; }

    /// <summary>
    /// Whether a move that skips a large amount has been confirmed.
    /// </summary>
    public bool ConfirmLargeSkip { get; init; }
}

/// <summary>
/// One file this computer set aside during a takeover, and where it was kept.
/// </summary>
public sealed record TakeoverSetAside(string Original, TakeoverSetAsideKind Kind, string KeptAt);
