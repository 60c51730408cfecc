using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The outcome of loading the saved state: the state itself, how loading went,
/// and where a damaged file was set aside, if it was.
/// </summary>
public sealed record InPlaceLoadResult(
    InPlaceSavedState State,
    StateLoadStatus Status,
    string? CorruptCopy);

/// <summary>
/// Loads and saves the saved state; a load never throws for bad or unreadable files and always
/// hands back a usable state.
/// </summary>
public static class InPlaceStateStore
{
    public const string FileName = "state.json";

    /// <summary>The folder for saved state under the FloSync state root.</summary>
    public static string DefaultFolder => Path.Combine(FloSyncStateRoot.Folder, "inplace");

    /// <summary>The state file in <see cref="DefaultFolder"/>.</summary>
    public static string DefaultPath => Path.Combine(DefaultFolder, FileName);

    /// <summary>
    /// The state folder for a site: an "inplace" folder beside the site's home
    /// folder, or <see cref="DefaultFolder"/> when the home folder has no parent.
    /// </summary>
    public static string FolderFor(FloSyncSite site)
    {
        // The trailing backslash is trimmed first, otherwise the home folder itself would come
        // back as its own parent.
        var parent = Path.GetDirectoryName(site.HomeFolder.TrimEnd('\\'));
        return !string.IsNullOrEmpty(parent) ? Path.Combine(parent, "inplace") : DefaultFolder;
    }

    /// <summary>
    /// A file that cannot be read is reported as Missing, not Corrupt, so it is left in place to be
    /// tried again later.
    /// </summary>
    public static InPlaceLoadResult Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new InPlaceLoadResult(new InPlaceSavedState(), StateLoadStatus.Missing, CorruptCopy: null);

            var json = File.ReadAllText(path);
            var state = JsonSerializer.Deserialize<InPlaceSavedState>(json);
            // An unknown version or a missing Wanted or Known list sets the whole file aside
            // rather than using part of it.
            if (state is null || state.Version != 1 || state.Wanted is null || state.Known is null)
                return Corrupt(path);  // an unknown version or missing lists is treated as damaged rather than half-used

            // Loaded lists are cleaned, so a hand-edited file with duplicates or unusable paths
            // still gives consistent sets.
            state.Wanted = Clean(state.Wanted);
            state.WantedDirs = Clean(state.WantedDirs);
            state.KnownDirs = Clean(state.KnownDirs);
            state.Freeing = Clean(state.Freeing);
            state.Known = state.Known.Where(k => k is not null && OnDemandStateStore.IsUsablePath(k.Path)).ToList();
            // PendingDeletes may be absent in older files; absent reads as empty rather than as
            // damage.
            state.PendingDeletes = (state.PendingDeletes ?? new List<SavedPending>()).Where(p => p is not null && OnDemandStateStore.IsUsablePath(p.Path)).ToList();
            return new InPlaceLoadResult(state, StateLoadStatus.Ok, CorruptCopy: null);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            return Corrupt(path);
        }
        catch (IOException) { return new InPlaceLoadResult(new InPlaceSavedState(), StateLoadStatus.Missing, CorruptCopy: null); }
        catch (UnauthorizedAccessException) { return new InPlaceLoadResult(new InPlaceSavedState(), StateLoadStatus.Missing, CorruptCopy: null); }
    }

    /// <summary>
    /// Example: "a/./b", "A\B" and "\a\b" all become "a\b" and are kept once.
    /// </summary>
    private static List<string> Clean(List<string>? l) =>
        (l ?? new List<string>()).Where(OnDemandStateStore.IsUsablePath)
            .Select(InPlaceNames.Normalize).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static InPlaceLoadResult Corrupt(string path)
    {
        string? copy = null;
        // The timestamp suffix keeps an earlier damaged copy from being overwritten by a later
        // one.
        try { copy = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"); File.Move(path, copy); }
        catch { copy = null; }  // could not be set aside either, so there is nothing safe to say about it
        return new InPlaceLoadResult(new InPlaceSavedState(), StateLoadStatus.Corrupt, copy);
    }

    public static bool Save(InPlaceSavedState state, string path)
    {
        string? tmp = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A random suffix keeps two saves to the same path from writing the same temporary
            // file.
            tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            File.Move(tmp, path, overwrite: true);  // moved into place whole, so a failed write does not leave a partial file at the path
            return true;
        }
        catch
        {
            // Failed saves remove their temporary file, so these files never pile up beside the
            // state.
            try { if (tmp is not null && File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
