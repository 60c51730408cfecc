using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.Planner.Models
{
    /// <summary>
    /// One Planner change, as one NDJSON record in a `.events` shuttle file.
    /// </summary>
    public sealed class PlannerEvent
    {
        /// <summary>Unique id of the event; the dedup key for imports.</summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        /// <summary>The planner task this event changes.</summary>
        [JsonPropertyName("task_id")]
        public Guid TaskId { get; set; }

        /// <summary>
        /// Written and read by name through JsonStringEnumConverter, so renaming a member changes
        /// the wire format and breaks older shuttle files.
        /// </summary>
        [JsonPropertyName("kind")]
        public PlannerEventKind Kind { get; set; }

        /// <summary>UTC instant the change was recorded.</summary>
        [JsonPropertyName("at")]
        public DateTime At { get; set; }

        /// <summary>Who made the change.</summary>
        [JsonPropertyName("by")]
        public string By { get; set; } = "";

        /// <summary>Kind-dependent JSON payload.</summary>
        [JsonPropertyName("payload")]
        public JsonElement Payload { get; set; }

        // Snake-case names, enum kinds written by name, null values omitted.
        private static readonly JsonSerializerOptions _opts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Exposes the same options instance so other readers parse lines exactly as FromJsonLine
        /// does.
        /// </summary>
        public static JsonSerializerOptions JsonOptions => _opts;

        public string ToJsonLine() => JsonSerializer.Serialize(this, _opts);

        /// <summary>
        /// A line holding the JSON literal null deserialises to null and is rejected here, so
        /// callers never receive a null event.
        /// </summary>
        public static PlannerEvent FromJsonLine(string line)
            => JsonSerializer.Deserialize<PlannerEvent>(line, _opts)
               ?? throw new InvalidDataException("Empty event line");
    }

    /// <summary>One dated note on a task.</summary>
    public sealed record PlannerNote(string Date, string Text, DateTime At, string By);
}
