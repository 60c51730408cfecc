using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// A folder whose files the lock worker watches: its shared name, where it lives on this PC and,
/// for a folder from Syderio's company list, its cloud id.
/// </summary>
public readonly record struct FloDriveConnectedFolder(string FolderName, string LocalFolder, Guid? FolderId);

/// <summary>
/// A file as the cloud lock table names it: the shared folder and the path inside it, with
/// forward slashes.
/// </summary>
public readonly record struct FloDriveLockTarget(string FolderName, string RelativePath);

public sealed partial class FloDriveLockWorker
{
    /// <summary>How often the folder tick runs; the full flock sweep runs every SweepEveryTicks ticks.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    /// <summary>A lock file older than this no longer holds the document (a crashed PC's leftover).</summary>
    internal static readonly TimeSpan FlockStaleAfter = TimeSpan.FromHours(8);

    /// <summary>An open document's own lock file is renewed once it is this old, well inside FlockStaleAfter.</summary>
    internal static readonly TimeSpan FlockRefreshAfter = TimeSpan.FromHours(2);

    /// <summary>How far a lock file's stamp may run ahead of this clock before the file time is trusted instead.</summary>
    internal static readonly TimeSpan FlockSkewTolerance = TimeSpan.FromMinutes(5);

    /// <summary>A foreign lock file whose stamp and file are both this old is litter and is removed.</summary>
    internal static readonly TimeSpan FlockLitterAfter = TimeSpan.FromDays(30);

    /// <summary>A marker must stay this long before an edit is claimed, so a quick open-and-close claims nothing.</summary>
    private static readonly TimeSpan FlockConfirmWindow = TimeSpan.FromSeconds(3);

    /// <summary>A cloud row locked longer ago than this is not warned about.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(12);

    private static readonly TimeSpan LockHttpTimeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan SummaryEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Case-insensitive, so the connection packs (saved with the C# names) and the lock rows
    /// (named by their attributes) both read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf",
        ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm",
        ".ppt", ".pptx", ".pptm", ".pot", ".potx", ".potm",
        ".vsd", ".vsdx", ".vsdm", ".pub", ".mpp",
    };

    private static readonly HashSet<string> WordExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf",
    };

    /// <summary>Formats whose editor leaves a "~$" owner marker beside the document.</summary>
    private static bool IsOfficeExtension(string extension) => OfficeExtensions.Contains(extension ?? "");

    /// <summary>Word shortens long names in its marker by the first two characters.</summary>
    private static bool IsWordDoc(string extension) => WordExtensions.Contains(extension ?? "");

    /// <summary>
    /// A real document whose lock this worker governs: an Office or CAD file, not a marker, a lock
    /// file or a placeholder.
    /// </summary>
    private static bool IsGovernedTarget(string path)
    {
        var name = Path.GetFileName(path);
        if (name.StartsWith("~$", StringComparison.Ordinal) || IsFlockFile(path)
            || name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)) return false;
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return IsOfficeExtension(extension) || extension is ".dwg" or ".dxf";
    }

    /// <summary>A value for a PostgREST filter, escaped for the query string.</summary>
    private static string Escape(string value) => Uri.EscapeDataString(value ?? "");

    /// <summary>
    /// Folders from Syderio's company list that are no longer in it were taken away from this
    /// user: they stop being watched and the user is walked through removing the local copy. Runs
    /// only when the list was read from the cloud, so being offline never looks like a removal.
    /// </summary>
    private async Task CheckAccessRevocationsAsync()
    {
        List<FloDriveConnectedFolder> cloudFolders;
        lock (_gate) cloudFolders = _watched.Values.Select(w => w.Folder).Where(f => f.FolderId.HasValue).ToList();
        if (cloudFolders.Count == 0 || _supabase is null || !_supabase.IsSignedIn) return;

        var result = await new FloDriveFolderRegistryService(() => _supabase).LoadSharedFoldersAsync().ConfigureAwait(false);
        if (!result.Success) return;
        var still = result.Folders.Select(f => f.Id).ToHashSet();
        foreach (var folder in cloudFolders)
        {
            if (still.Contains(folder.FolderId!.Value)) continue;
            Logger.Warn($"[FloDriveLocks] access to {folder.FolderName} was removed; it is no longer watched.");
            StopWatchingFolder(folder.LocalFolder);
            ShowRevokedAccessPrompt(folder);
        }
    }

    /// <summary>One row of the flodrive_locks table.</summary>
    private sealed class LockRow
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("folder_name")] public string FolderName { get; set; } = "";
        [JsonPropertyName("relative_path")] public string RelativePath { get; set; } = "";
        [JsonPropertyName("locked_by")] public Guid LockedBy { get; set; }
        [JsonPropertyName("locked_by_name")] public string? LockedByName { get; set; }
        [JsonPropertyName("machine")] public string? Machine { get; set; }
        [JsonPropertyName("locked_at")] public DateTimeOffset? LockedAt { get; set; }
        [JsonPropertyName("heartbeat_at")] public DateTimeOffset? HeartbeatAt { get; set; }
    }

    /// <summary>A live foreign lock row, keyed by the local path it locks.</summary>
    private sealed record CloudLock(Guid Id, Guid LockedBy, string Name, string? Machine, string Path,
        DateTimeOffset? HeartbeatAt, DateTimeOffset? LockedAt);

    /// <summary>
    /// The foreign rows from the last good poll, the server time of that poll and the local time
    /// it arrived.
    /// </summary>
    private sealed record CloudSnapshot(IReadOnlyDictionary<string, CloudLock> Rows, DateTimeOffset ServerNow, DateTimeOffset LocalAt);

    /// <summary>A lock file's name read back: the document, its owner and the stamp.</summary>
    internal readonly record struct ParsedFlock(string TargetName, string Owner, DateTime Stamp);

    /// <summary>Lock files of an owner whose cloud row was released, kept out while their deletion syncs.</summary>
    private sealed record ReleasedFlocks(HashSet<string> Ids, DateTimeOffset At);

    /// <summary>Where an own edit stands: still open, closed inside the grace window, or closed past it.</summary>
    private enum OwnCloseState { Open, ClosedWaiting, ClosedDue }

    /// <summary>Whether a live marker may mint this PC's lock file.</summary>
    internal enum FlockMintDecision { Mint, SkipUndownloadedPlaceholder, SkipLeftoverMarker }

    /// <summary>One saved connection pack, as the setup window stores it.</summary>
    private sealed class ConnectionPackDto
    {
        public bool IsSelected { get; set; }
        public string FolderName { get; set; } = "";
        public string LocalFolder { get; set; } = "";
        public string? PackPath { get; set; }
    }

    /// <summary>A watched folder and its file watcher.</summary>
    private sealed class WatchedFolder : IDisposable
    {
        public WatchedFolder(FloDriveConnectedFolder folder, FileSystemWatcher watcher)
        {
            Folder = folder;
            Watcher = watcher;
        }

        public FloDriveConnectedFolder Folder { get; }
        public FileSystemWatcher Watcher { get; }

        public void Dispose()
        {
            Watcher.EnableRaisingEvents = false;
            Watcher.Dispose();
        }
    }
}

/// <summary>A top-level window: its title, process, handle and screen bounds.</summary>
internal sealed record EditorWindow(string Title, string ProcessName, nint Handle, int Left, int Top, int Right, int Bottom);

/// <summary>What the File in Use dialog shows: the locked file, who holds it, since when, and the window it is open in here.</summary>
internal sealed record FileInUsePrompt(string Path, string FileName, string Owner, DateTime? SinceLocal, EditorWindow Window);

/// <summary>The visible top-level windows of this session, and closing one politely.</summary>
internal static class NativeWindows
{
    private const uint WmClose = 0x0010;

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hWnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>Visible, titled windows of document editors; the policy matches their titles.</summary>
    internal static IReadOnlyList<EditorWindow> GetEditorCandidates()
    {
        var windows = new List<EditorWindow>();
        var names = new Dictionary<uint, string>();
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle)) return true;
            int length = GetWindowTextLength(handle);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(handle, title, title.Capacity);
            GetWindowThreadProcessId(handle, out var pid);
            if (!names.TryGetValue(pid, out var process))
            {
                try { using var p = Process.GetProcessById((int)pid); process = p.ProcessName; }
                catch { process = ""; }
                names[pid] = process;
            }
            if (!FloDriveLockPolicy.IsDocumentEditorProcess(process)) return true;
            GetWindowRect(handle, out var r);
            windows.Add(new EditorWindow(title.ToString(), process, handle, r.Left, r.Top, r.Right, r.Bottom));
            return true;
        }, 0);
        return windows;
    }

    /// <summary>Asks the window to close, as its close button would.</summary>
    internal static void PostClose(nint handle) => PostMessage(handle, WmClose, 0, 0);
}
