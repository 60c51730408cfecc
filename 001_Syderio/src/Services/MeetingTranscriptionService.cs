using System.Globalization;
using System.Text;

namespace Syderio.Services;

/// <summary>
/// The shapes of a meeting transcript: its spoken segments, the speaker-labelled text the minutes
/// are drafted from, and the voice samples that tell the service who is speaking.
/// </summary>
public static class MeetingTranscriptionService
{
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
}
