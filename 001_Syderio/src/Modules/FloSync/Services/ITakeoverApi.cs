using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the engine needs of the local Syncthing server (kept as an interface so the tests can
/// feed it a server whose replies the test decides).</summary>
public interface ITakeoverApi
{
    /// <summary>
    /// Null when the server gives no status for the folder; callers have to treat null as
    /// "unknown", not as "in sync".
    /// </summary>
    Task<JsonObject?> GetFolderStatusAsync(string folderId, CancellationToken ct);
    /// <summary>
    /// Null when the connection list cannot be read, so a missing entry does not mean the device is
    /// offline.
    /// </summary>
    Task<JsonObject?> GetConnectionsAsync(CancellationToken ct);
    /// <summary>
    /// A null sub rescans the whole folder; otherwise only that sub path under it is rescanned.
    /// </summary>
    Task ScanAsync(string folderId, string? sub, CancellationToken ct);

    /// <summary>The server's answer for one file (size, content hash, modified time);
    /// null on any failure or when the folder does not know the file.</summary>
    Task<JsonObject?> GetFileInfoAsync(string folderId, string relativePath,
        CancellationToken ct) =>
        Task.FromResult<JsonObject?>(null);

    /// <summary>What the server scanned just now, as folder-events ("percent" is the part of one
    /// folder scanned just now). Null on any failure.</summary>
    Task<JsonArray?> GetScanProgressEventsAsync(CancellationToken ct) =>
        Task.FromResult<JsonArray?>(null);

    /// <summary>One page of the folder's locally changed files; null on any failure.</summary>
    Task<JsonNode?> GetLocalChangedPageAsync(string folderId, int page, int perPage,
        CancellationToken ct) =>
        Task.FromResult<JsonNode?>(null);
}
