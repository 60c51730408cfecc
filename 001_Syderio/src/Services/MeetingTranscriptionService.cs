using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Syderio.Services;

/// <summary>
/// The shapes of a meeting transcript: its spoken segments, the speaker-labelled text the minutes
/// are drafted from, and the voice samples that tell the service who is speaking; and the
/// transcription of one part of a meeting with its speakers told apart.
/// </summary>
public static class MeetingTranscriptionService
{
    // The transcription model that tells the speakers apart.
    private const string DiarizeModel = "gpt-4o-transcribe-diarize";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromHours(1);

    /// <summary>One spoken stretch: when it starts and ends (seconds from the start), who spoke and what was said.</summary>
    public sealed record TranscriptSegment(double StartSeconds, double EndSeconds, string Speaker, string Text);

    /// <summary>A whole transcript: its segments, the labelled text made from them and the service's raw reply.</summary>
    public sealed record MeetingTranscript(IReadOnlyList<TranscriptSegment> Segments, string FormattedTranscript, string RawText);

    /// <summary>A known person's name with a short sample of their voice (a data URL), sent so the service can name them.</summary>
    public sealed record KnownSpeakerReference(string Name, string DataUrl);

    /// <summary>
    /// One line per segment, "[mm:ss] Speaker: text" (hours are added past the first hour), in
    /// time order. Blank segments are left out; an unnamed speaker reads "Speaker".
    /// </summary>
    public static string FormatTranscript(IEnumerable<TranscriptSegment> segments)
    {
        var sb = new StringBuilder();
        foreach (var segment in segments.OrderBy(s => s.StartSeconds))
        {
            var text = (segment.Text ?? "").Trim();
            if (text.Length == 0) continue;
            var at = TimeSpan.FromSeconds(Math.Max(0, segment.StartSeconds));
            var stamp = at.TotalHours >= 1
                ? at.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                : at.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
            var speaker = string.IsNullOrWhiteSpace(segment.Speaker) ? "Speaker" : segment.Speaker.Trim();
            sb.Append('[').Append(stamp).Append("] ").Append(speaker).Append(": ").Append(text).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Transcribes one prepared part of a meeting through the Syderio API, each segment with its
    /// speaker. The known speakers' samples (at most four) let the service name those voices; any
    /// other voice reads "Speaker A", "Speaker B"…, which the minutes treat as still to be named.
    /// Segment times are moved on by the part's start, so the parts of a meeting join on its own
    /// timeline. A blank or "auto" language leaves the language to the service.
    /// </summary>
    public static async Task<MeetingTranscript> TranscribeAsync(SyderioApiClient api, string audioPath,
        TimeSpan startOffset, string? language, IReadOnlyList<KnownSpeakerReference> knownSpeakers,
        CancellationToken cancellationToken)
    {
        var fields = new List<KeyValuePair<string, string>>
        {
            new("model", DiarizeModel),
            new("response_format", "diarized_json"),
            new("chunking_strategy", "auto"),
        };
        if (!string.IsNullOrWhiteSpace(language) && !language.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
            fields.Add(new("language", language.Trim().ToLowerInvariant()));
        foreach (var speaker in knownSpeakers)
        {
            fields.Add(new("known_speaker_names[]", speaker.Name));
            fields.Add(new("known_speaker_references[]", speaker.DataUrl));
        }
        var audio = await File.ReadAllBytesAsync(audioPath, cancellationToken).ConfigureAwait(false);
        var body = await api.TranscribeAsync(audio, Path.GetFileName(audioPath), SyderioApiClient.UploadMimeFor(audioPath),
            fields, RequestTimeout, cancellationToken).ConfigureAwait(false);

        var names = knownSpeakers.Select(speaker => speaker.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var segments = new List<TranscriptSegment>();
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("segments", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var segment in list.EnumerateArray())
            {
                var speaker = Text(segment, "speaker");
                segments.Add(new TranscriptSegment(
                    Seconds(segment, "start") + startOffset.TotalSeconds,
                    Seconds(segment, "end") + startOffset.TotalSeconds,
                    names.Contains(speaker) ? speaker : ("Speaker " + speaker).Trim(),
                    Text(segment, "text")));
            }
        }
        return new MeetingTranscript(segments, FormatTranscript(segments), body);
    }

    private static string Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? "").Trim()
            : "";

    private static double Seconds(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
}
