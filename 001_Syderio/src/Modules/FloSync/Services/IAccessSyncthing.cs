using System.Net;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the access applier asks of the sync engine while it takes a folder off this computer.</summary>
public interface IAccessSyncthing
{
    /// <summary>Whether the folder is in the engine's config; null when that could not be read.</summary>
    Task<bool?> InConfigAsync(string folderId, CancellationToken ct);

    /// <summary>The folder's status, or null when the engine does not have the folder.</summary>
    Task<JsonObject?> FolderStatusAsync(string folderId, CancellationToken ct);

    Task DeleteFolderAsync(string folderId, CancellationToken ct);

    /// <summary>The folder's whole global tree, or null.</summary>
    Task<JsonArray?> GlobalTreeAsync(string folderId, CancellationToken ct);

    /// <summary>Shares the folder with the given computers again.</summary>
    Task ReshareFolderAsync(string folderId, IReadOnlyList<string> devices, CancellationToken ct);

    /// <summary>Stops sharing the folder with every computer but this one.</summary>
    Task UnshareFolderAsync(string folderId, string myId, CancellationToken ct);

    /// <summary>The computers connected right now.</summary>
    Task<IReadOnlySet<string>?> ConnectedAsync(CancellationToken ct);

    Task ScanAsync(string folderId, CancellationToken ct);

    Task ResumeFolderAsync(string folderId, CancellationToken ct);

    /// <summary>What another computer still needs of the folder, or null when the engine does not know it.</summary>
    Task<JsonObject?> CompletionAsync(string folderId, string deviceId, CancellationToken ct);
}

/// <summary>The access applier's questions, answered by this computer's Syncthing.</summary>
public sealed class SyncthingAccessAdapter : IAccessSyncthing
{
    private readonly SyncthingApiClient _api;

    public SyncthingAccessAdapter(SyncthingApiClient api) => _api = api;

    private async Task<JsonObject?> FolderConfigAsync(string folderId, CancellationToken ct)
    {
        var cfg = await _api.GetConfigAsync(ct).ConfigureAwait(false);
        return (cfg?["folders"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(f => string.Equals(f["id"]?.GetValue<string>(), folderId, StringComparison.Ordinal));
    }

    public async Task<bool?> InConfigAsync(string folderId, CancellationToken ct)
    {
        var cfg = await _api.GetConfigAsync(ct).ConfigureAwait(false);
        if (cfg?["folders"] is not JsonArray folders) return null;
        return folders.OfType<JsonObject>().Any(f => string.Equals(f["id"]?.GetValue<string>(), folderId, StringComparison.Ordinal));
    }

    public async Task<JsonObject?> FolderStatusAsync(string folderId, CancellationToken ct)
    {
        try { return await _api.GetFolderStatusAsync(folderId, ct, longCall: true).ConfigureAwait(false); }
        catch (SyncthingApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public Task DeleteFolderAsync(string folderId, CancellationToken ct) => _api.DeleteFolderAsync(folderId, ct);

    public Task<JsonArray?> GlobalTreeAsync(string folderId, CancellationToken ct) =>
        _api.BrowseGlobalAsync(folderId, null, int.MaxValue, ct);

    private async Task SetDevicesAsync(string folderId, IEnumerable<string> devices, CancellationToken ct)
    {
        var folder = await FolderConfigAsync(folderId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Syncthing does not have folder " + folderId);
        var list = new JsonArray();
        foreach (var d in devices.Select(FloSyncAccess.NormalizeDevice).Where(d => d.Length > 0).Distinct(StringComparer.Ordinal))
            list.Add(new JsonObject { ["deviceID"] = d });
        var changed = (JsonObject)folder.DeepClone();
        changed["devices"] = list;
        await _api.PutFolderAsync(folderId, changed, ct).ConfigureAwait(false);
    }

    public Task ReshareFolderAsync(string folderId, IReadOnlyList<string> devices, CancellationToken ct) =>
        SetDevicesAsync(folderId, devices, ct);

    public Task UnshareFolderAsync(string folderId, string myId, CancellationToken ct) =>
        SetDevicesAsync(folderId, new[] { myId }, ct);

    public async Task<IReadOnlySet<string>?> ConnectedAsync(CancellationToken ct)
    {
        var answer = await _api.GetConnectionsAsync(ct).ConfigureAwait(false);
        if (answer?["connections"] is not JsonObject connections) return null;
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, node) in connections)
            if (node is JsonObject c && c["connected"]?.GetValue<bool>() == true) set.Add(FloSyncAccess.NormalizeDevice(id));
        return set;
    }

    public Task ScanAsync(string folderId, CancellationToken ct) => _api.ScanAsync(folderId, null, ct);

    public Task ResumeFolderAsync(string folderId, CancellationToken ct) => _api.SetFolderPausedAsync(folderId, false, ct);

    public Task<JsonObject?> CompletionAsync(string folderId, string deviceId, CancellationToken ct) =>
        _api.GetCompletionAsync(folderId, deviceId, ct);
}

/// <summary>The take-over engine's questions, answered by this computer's Syncthing.</summary>
public sealed class SyncthingTakeoverApi : ITakeoverApi
{
    private readonly SyncthingApiClient _api;

    public SyncthingTakeoverApi(SyncthingApiClient api) => _api = api;

    public async Task<JsonObject?> GetFolderStatusAsync(string folderId, CancellationToken ct)
    {
        try { return await _api.GetFolderStatusAsync(folderId, ct, longCall: true).ConfigureAwait(false); }
        catch (SyncthingApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public Task<JsonObject?> GetConnectionsAsync(CancellationToken ct) => _api.GetConnectionsAsync(ct);

    public Task ScanAsync(string folderId, string? sub, CancellationToken ct) => _api.ScanAsync(folderId, sub, ct);

    public async Task<JsonObject?> GetFileInfoAsync(string folderId, string relativePath, CancellationToken ct)
    {
        try { return await _api.GetFileInfoAsync(folderId, relativePath, ct).ConfigureAwait(false); }
        catch { return null; }
    }

    public async Task<JsonArray?> GetScanProgressEventsAsync(CancellationToken ct)
    {
        try { return await _api.GetEventsWaitAsync("FolderScanProgress", 0, 0, 200, ct).ConfigureAwait(false); }
        catch { return null; }
    }

    public async Task<JsonNode?> GetLocalChangedPageAsync(string folderId, int page, int perPage, CancellationToken ct)
    {
        try { return await _api.GetLocalChangedPageAsync(folderId, page, perPage, ct).ConfigureAwait(false); }
        catch { return null; }
    }
}
