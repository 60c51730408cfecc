using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Syderio.Services;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// A folder shared from the FloDrive server, as Syderio's company folder list holds it.
/// </summary>
public sealed record FloDriveSharedFolder(
    Guid Id,
    string Name,
    string? ExpectedSubfolder,
    string? HubPath,
    string? HubMachine,
    string? ResilioKey,
    string? Notes);

/// <summary>
/// The company folder list as read: Success is false when it could not be read (signed out,
/// offline, refused), and Message says which.
/// </summary>
public sealed record FloDriveSharedFolderResult(bool Success, IReadOnlyList<FloDriveSharedFolder> Folders, string Message);

/// <summary>
/// Reads Syderio's company folder list (the flodrive_shared_folders table). The server returns
/// only the folders this user may open, so a folder missing from a successful read was taken
/// away.
/// </summary>
public sealed class FloDriveFolderRegistryService
{
    private readonly Func<SupabaseClient?> _supabase;

    public FloDriveFolderRegistryService(Func<SupabaseClient?> supabase)
    {
        _supabase = supabase;
    }

    public async Task<FloDriveSharedFolderResult> LoadSharedFoldersAsync()
    {
        var client = _supabase();
        if (client is null || !client.IsSignedIn)
            return new FloDriveSharedFolderResult(false, Array.Empty<FloDriveSharedFolder>(),
                "Sign in to Syderio to read the company folder list.");
        try
        {
            await client.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = client.CreateAuthenticatedHttp();
            using var response = await http.GetAsync(
                "/rest/v1/flodrive_shared_folders?select=id,name,expected_subfolder,hub_path,hub_machine,resilio_key,notes&order=name.asc")
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new FloDriveSharedFolderResult(false, Array.Empty<FloDriveSharedFolder>(),
                    $"Syderio's company folder list could not be read ({(int)response.StatusCode}).");
            var folders = (JsonSerializer.Deserialize<List<Row>>(body) ?? new List<Row>())
                .Where(r => r.Id != Guid.Empty)
                .Select(r => new FloDriveSharedFolder(r.Id, r.Name ?? "", r.ExpectedSubfolder, r.HubPath, r.HubMachine, r.ResilioKey, r.Notes))
                .ToList();
            return new FloDriveSharedFolderResult(true, folders,
                folders.Count == 0
                    ? "No shared folders are listed for you in Syderio's company folder list."
                    : $"{folders.Count} shared folder(s) found in Syderio's company folder list.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new FloDriveSharedFolderResult(false, Array.Empty<FloDriveSharedFolder>(),
                "Syderio's company folder list could not be reached: " + ex.Message);
        }
    }

    private sealed class Row
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("expected_subfolder")] public string? ExpectedSubfolder { get; set; }
        [JsonPropertyName("hub_path")] public string? HubPath { get; set; }
        [JsonPropertyName("hub_machine")] public string? HubMachine { get; set; }
        [JsonPropertyName("resilio_key")] public string? ResilioKey { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
    }
}
