/*
 * Carries a shared meeting's details as a JSON object from the recording machine to the worker
 * that processes the shared recording. Create builds it from local session metadata, trimming
 * text, dropping blank speaker keys and refusing a missing session, project or output choice.
 * ToJsonElement writes it with the shared serializer options. FromJsonElement reads it with the
 * same options, runs Validate and only then trims and rebuilds the values it returns. Validate and
 * the local-name check throw InvalidDataException, so bad JSON cannot pass as valid details.
 */
using System.IO;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Stable JSON contract between the recording machine and the worker that
/// later processes the shared recording.
/// </summary>
public sealed record MeetingSharedWorkflowMetadata
{
    /// <summary>
    /// Keys are written in lower snake case, so SharedSessionId becomes shared_session_id; reading
    /// ignores key case, and null values such as an absent MeetingDate or MeetingNumber are left
    /// out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Validate accepts only version 1. Because this default stays when the key is absent, JSON
    /// with no schema_version reads as version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public Guid SharedSessionId { get; init; }
    public string LocalSessionId { get; init; } = "";
    public string Source { get; init; } = "";
    public DateTimeOffset StartedUtc { get; init; }
    public double DurationSeconds { get; init; }

    public Guid ProjectId { get; init; }
    public string ProjectName { get; init; } = "";

    /// <summary>
    /// This name replaces the naming policy, so the key is requested_outputs and not
    /// output_selection; renaming it breaks JSON that is already stored.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonPropertyName("requested_outputs")]
    public MeetingOutputSelection OutputSelection { get; init; } =
        new(false, false, false, false);

    public DateTime? MeetingDate { get; init; }
    public string MeetingType { get; init; } = "";
    public int? MeetingNumber { get; init; }
    public string ResponsiblePerson { get; init; } = "";
    public string Description { get; init; } = "";
    public string Venue { get; init; } = "";
    /// <summary>
    /// Create also falls back to this value when the session's language is blank.
    /// </summary>
    public string Language { get; init; } = "af";
    public bool UseHighestAssuranceModel { get; init; }
    /// <summary>
    /// FromJsonElement copies the parsed names into a new dictionary with this case-insensitive
    /// comparer.
    /// </summary>
    public Dictionary<string, string> SpeakerNames { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static MeetingSharedWorkflowMetadata Create(
        MeetingRecordingSessionMetadata metadata,
        Guid sharedSessionId,
        SharedMeetingProject project,
        MeetingOutputSelection selection)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);

        if (sharedSessionId == Guid.Empty)
            throw new ArgumentException(
                "A shared recording session is required.",
                nameof(sharedSessionId));
        if (project.Id == Guid.Empty || string.IsNullOrWhiteSpace(project.Name))
            throw new ArgumentException("An exact project is required.", nameof(project));
        if (!selection.HasAnySelection)
            throw new ArgumentException(
                "A shared recording must have at least one selected output.",
                nameof(selection));

        var localSessionId = ValidateLocalSessionId(metadata.SessionId);
        var speakerNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed before they are stored and compared without regard to case, so " S1"
        // and "s1" land on one entry and the later name wins.
        foreach (var (rawSpeaker, rawName) in
                 metadata.SpeakerNames ?? new Dictionary<string, string>())
        {
            var speaker = rawSpeaker?.Trim() ?? "";
            if (speaker.Length == 0)
                continue;
            speakerNames[speaker] = rawName?.Trim() ?? "";
        }

        // DurationSeconds is clamped here, so -3 is stored as 0, while Validate refuses a negative
        // value read back from JSON.
        return new MeetingSharedWorkflowMetadata
        {
            SharedSessionId = sharedSessionId,
            LocalSessionId = localSessionId,
            Source = metadata.Source?.Trim() ?? "",
            StartedUtc = metadata.StartedUtc,
            DurationSeconds = Math.Max(0, metadata.DurationSeconds),
            ProjectId = project.Id,
            ProjectName = project.Name.Trim(),
            OutputSelection = selection,
            MeetingDate = metadata.MeetingDate,
            MeetingType = metadata.MeetingType?.Trim() ?? "",
            MeetingNumber = metadata.MeetingNumber,
            ResponsiblePerson = metadata.ResponsiblePerson?.Trim() ?? "",
            Description = metadata.Description?.Trim() ?? "",
            Venue = metadata.Venue?.Trim() ?? "",
            Language = string.IsNullOrWhiteSpace(metadata.Language)
                ? "af"
                : metadata.Language.Trim(),
            UseHighestAssuranceModel = metadata.UseHighestAssuranceModel,
            SpeakerNames = speakerNames
        };
    }

    public JsonElement ToJsonElement()
        => JsonSerializer.SerializeToElement(this, Json);

    public static MeetingSharedWorkflowMetadata FromJsonElement(JsonElement element)
    {
        // An array, a string or a JSON null is refused here before deserialization.
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The shared meeting details are not a JSON object.");

        var parsed = JsonSerializer.Deserialize<MeetingSharedWorkflowMetadata>(element, Json)
            ?? throw new InvalidDataException("The shared meeting details are empty.");
        parsed.Validate();

        // Normalise only after the embedded name has been checked.
        return parsed with
        {
            LocalSessionId = ValidateLocalSessionId(parsed.LocalSessionId),
            ProjectName = parsed.ProjectName.Trim(),
            SpeakerNames = new Dictionary<string, string>(
                parsed.SpeakerNames ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase)
        };
    }

    public void Validate()
    {
        if (SchemaVersion != 1)
            throw new InvalidDataException(
                "The shared meeting details use an unsupported version.");
        if (SharedSessionId == Guid.Empty)
            throw new InvalidDataException("The shared meeting session is missing.");
        ValidateLocalSessionId(LocalSessionId);
        if (ProjectId == Guid.Empty || string.IsNullOrWhiteSpace(ProjectName))
            throw new InvalidDataException("The shared meeting project is missing.");
        if (OutputSelection is null || !OutputSelection.HasAnySelection)
            throw new InvalidDataException("The shared meeting has no selected output.");
        // NaN and infinity are refused as well as negatives, because a plain less-than test is
        // false for NaN.
        if (DurationSeconds < 0 ||
            double.IsNaN(DurationSeconds) ||
            double.IsInfinity(DurationSeconds))
            throw new InvalidDataException("The shared meeting duration is invalid.");
    }

    /// <summary>
    /// Returns the trimmed id and accepts only a single plain name: empty, "." and "..", rooted
    /// paths, any separator, and any text that Path.GetFileName would change are refused. So
    /// "meeting-01" passes, while "../x" and "a/b" throw.
    /// </summary>
    private static string ValidateLocalSessionId(string? value)
    {
        var id = value?.Trim() ?? "";
        if (id.Length == 0 || id == "." || id == ".." || Path.IsPathRooted(id) ||
            id.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0 ||
            !string.Equals(Path.GetFileName(id), id, StringComparison.Ordinal))
            throw new InvalidDataException("The local meeting session name is unsafe.");
        return id;
    }
}
