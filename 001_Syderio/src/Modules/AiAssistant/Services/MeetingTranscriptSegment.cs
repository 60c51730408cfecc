/*
 * Immutable record describing one transcript line, with its timing and speaker.
 */
namespace Syderio.Modules.AiAssistant.Services;

public sealed record MeetingTranscriptSegment(
    string Id,
    TimeSpan Offset,
    string Timestamp,
    string SpeakerLabel,
    string Text,
    string SourceLine);
