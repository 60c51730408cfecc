/*
 * Carries a project's id and name, mapped from the JSON keys id and name; a missing name stays
 * empty.
 */
using System;
using System.Net.Http;
using Supabase;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record SharedMeetingProject
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public Guid Id { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = "";
}
