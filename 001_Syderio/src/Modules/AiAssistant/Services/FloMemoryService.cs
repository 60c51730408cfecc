/*
 * Immutable records for stored Flo memory: one kind belongs to a single user, the other is
 * company-wide and carries visibility and status.
 */
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record FloUserMemory(
    string Id,
    string? Category,
    string Title,
    string Content,
    string? Source,
    string CreatedAt);

public sealed record FloCompanyMemory(
    string Id,
    string? Category,
    string Title,
    string Content,
    string Visibility,
    string Status,
    string? ProposedByName,
    string CreatedAt);
