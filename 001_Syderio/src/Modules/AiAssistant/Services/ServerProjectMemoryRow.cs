using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>One of the project-memory records the central server publishes for a project.</summary>
public sealed record ServerProjectMemoryRow(
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("last_modified")] DateTimeOffset LastModified,
    [property: JsonPropertyName("updated_by_machine")] string? UpdatedByMachine);

/// <summary>The server's reply read into rows, or why it was rejected.</summary>
public sealed record ServerProjectMemoryParseResult(
    bool ParseSucceeded,
    IReadOnlyList<ServerProjectMemoryRow> Rows,
    string? ParseError)
{
    public bool Success => ParseSucceeded;
    public string? Error => ParseError;
}

/// <summary>
/// One read of the central project memory: the rows it returned, a notice for the user, and
/// whether the records could not be checked at all.
/// </summary>
public sealed record ServerProjectMemoryRead(
    IReadOnlyList<ServerProjectMemoryRow> Rows,
    string? Notice,
    bool RecordsUnavailable)
{
    public bool Failed => RecordsUnavailable;

    /// <summary>The server's own project summary (server-memory.md) came back with content.</summary>
    public bool HasAuthoritativeSummary => Rows.Any(r =>
        string.Equals(r.FileName, "server-memory.md", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(r.Content));
}

/// <summary>A project id from the projects table.</summary>
internal sealed record ProjectIdRow(Guid Id);
