/*
 * Carries Fireflies transcript data as plain objects: a list result that either holds meetings or
 * an error message, and meetings made of sentences. The result is built only through its two
 * factories, which keep the row count consistent with success or failure.
 */
namespace Syderio.Services;

/// <summary>The result of fetching transcript list from Fireflies.</summary>
public sealed record FirefliesMeetingListResult(
    bool Succeeded,
    IReadOnlyList<FirefliesMeeting> Meetings,
    string Error,
    int SourceRowCount)
{
    /// <summary>
    /// A negative count, the default, falls back to the list size: three meetings with no count
    /// give SourceRowCount 3, while passing 5 keeps 5.
    /// </summary>
    public static FirefliesMeetingListResult Success(
        IReadOnlyList<FirefliesMeeting> meetings,
        int sourceRowCount = -1)
        => new(
            Succeeded:     true,
            Meetings:      meetings,
            Error:         "",
            SourceRowCount: sourceRowCount < 0 ? meetings.Count : sourceRowCount);

    /// <summary>
    /// Meetings is an empty list rather than null, so callers can enumerate it without checking
    /// Succeeded.
    /// </summary>
    public static FirefliesMeetingListResult Failure(string error)
        => new(
            Succeeded:     false,
            Meetings:      [],
            Error:         error,
            SourceRowCount: 0);
}

/// <summary>A simplified Fireflies transcript record.</summary>
public sealed class FirefliesMeeting
{
    public string   Id            { get; set; } = "";
    public string   Title         { get; set; } = "";
    public DateTime Date          { get; set; }
    public double   DurationSeconds { get; set; }
    public string   AudioUrl      { get; set; } = "";
    public string   TranscriptUrl { get; set; } = "";
    /// <summary>
    /// The list properties are get-only, so they are filled in place and cannot be replaced with
    /// null.
    /// </summary>
    public List<string> Speakers  { get; } = [];
    public List<string> Attendees { get; } = [];
    public List<FirefliesSentence> Sentences { get; } = [];
}

/// <summary>One spoken sentence inside a Fireflies transcript.</summary>
public sealed class FirefliesSentence
{
    public string SpeakerName   { get; set; } = "";
    public string SpeakerId     { get; set; } = "";
    public string Text          { get; set; } = "";
    /// <summary>
    /// Start and end are offsets in seconds held as doubles, so fractions of a second are kept.
    /// </summary>
    public double StartSeconds  { get; set; }
    public double EndSeconds    { get; set; }
}
