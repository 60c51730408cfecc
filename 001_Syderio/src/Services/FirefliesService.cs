/*
 * Fetches meeting transcripts from a GraphQL service and turns them into meeting objects and plain
 * text. TryListNewMeetingsAsync pages through one fixed time window; each page goes through
 * TryListNewMeetingsPageAsync, which posts the query and hands the body to ParseTranscriptsResult,
 * and a failure on any page ends the whole poll with a failure instead of a partial list.
 * ListNewMeetingsAsync wraps that and throws. Listing only goes out through a client given to the
 * internal constructor, while DownloadAudioAsync builds its own client when none was given.
 * RenderSpeakerLabelledTranscript formats a parsed meeting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Services;

/// <summary>
/// Talks to Fireflies' GraphQL API for speaker-labelled transcript import.
///
/// AUTHENTICATION: this class holds no Fireflies credential and reads none from the environment.
/// <see cref="IsConfigured"/> stays false, and without an injected HTTP client listing meetings
/// fails without contacting Fireflies.
/// </summary>
public sealed class FirefliesService
{
    private const string GraphQlEndpoint = "https://api.fireflies.ai/graphql";
    /// <summary>
    /// Upper bound for one page: the caller's limit is clamped into 1..50.
    /// </summary>
    private const int MaximumTranscriptPageSize = 50;
    /// <summary>
    /// With 200 pages of at most 50 rows, one poll covers up to 10,000 rows before it reports that
    /// the backlog could not be proved complete.
    /// </summary>
    private const int MaximumTranscriptPagesPerPoll = 200;

    /// <summary>
    /// Null when built through the public constructor, which makes CanCallFireflies false.
    /// DownloadAudioAsync uses it when present and otherwise makes and disposes its own client.
    /// </summary>
    private readonly HttpClient? _httpOverride;
    private readonly string _graphQlEndpoint;
    /// <summary>Creates a service with no HTTP client, so listing meetings is disabled.</summary>
    public FirefliesService() : this(httpOverride: null) { }

    /// <summary>Test constructor: exercise the real query, cursor handling, snapshot bounds and page loop with a stub HTTP handler.</summary>
    internal FirefliesService(HttpClient? httpOverride, string graphQlEndpoint = GraphQlEndpoint)
    {
        _httpOverride = httpOverride;
        // A blank or whitespace endpoint falls back to the built-in constant.
        _graphQlEndpoint = string.IsNullOrWhiteSpace(graphQlEndpoint) ? GraphQlEndpoint : graphQlEndpoint;
    }

    /// <summary>
    /// Always false: the desktop holds no Fireflies key, and imports wait for a protected server
    /// connection.
    /// </summary>
    public static bool IsConfigured => false;

    /// <summary>Only an injected client may call Fireflies; it is never a live import path.</summary>
    private bool CanCallFireflies => _httpOverride is not null;

    /// <summary>
    /// Only TryListNewMeetingsPageAsync calls this, and only after CanCallFireflies passed, so
    /// there it returns the override. The lazy shared client is created once, on first use, and is
    /// never disposed here.
    /// </summary>
    private HttpClient CreateHttpClient() => _httpOverride ?? SharedHttp.Value;
    private static readonly Lazy<HttpClient> SharedHttp = new(() => new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
        });

    /// <summary>
    /// Lists new Fireflies meetings since <paramref name="sinceUtc"/> (or since
    /// 2020 if min), and throws when the poll fails.
    /// </summary>
    public async Task<IReadOnlyList<FirefliesMeeting>> ListNewMeetingsAsync(
        DateTime sinceUtc, int limit = 25)
    {
        // Failures come back as a result here and are turned into an InvalidOperationException
        // that carries the result's error text.
        var result = await TryListNewMeetingsAsync(sinceUtc, limit).ConfigureAwait(false);
        if (!result.Succeeded)
            throw new InvalidOperationException(result.Error);
        return result.Meetings;
    }

    /// <summary>
    /// Polls the half-open window [<paramref name="sinceUtc"/>, a snapshot of now) in
    /// successive pages of at most <see cref="MaximumTranscriptPageSize"/> rows inside
    /// the same window. It fails when a meeting repeats or when the page limit is reached
    /// without a shorter final page, so the caller advances its cursor only after the loop
    /// returns one whole result.
    /// </summary>
    public async Task<FirefliesMeetingListResult> TryListNewMeetingsAsync(
        DateTime sinceUtc, int limit = 25)
    {
        if (!CanCallFireflies)
        {
            return FirefliesMeetingListResult.Failure(
                "Fireflies import is disabled on desktop until the protected owner-only server connection is available.");
        }

        // For example, a limit of 0 becomes 1, 25 stays 25 and 500 becomes 50.
        var pageSize = Math.Clamp(limit, 1, MaximumTranscriptPageSize);
        // The upper edge is taken once, so every page queries the same window and rows created
        // while paging fall outside it instead of shifting the skip offsets.
        var snapshotToUtc = DateTime.UtcNow;
        var meetings = new List<FirefliesMeeting>();
        // Ordinal id set spanning all pages; seeing the same id twice means the pages overlapped,
        // and the poll fails rather than import a doubtful list.
        var meetingIds = new HashSet<string>(StringComparer.Ordinal);

        for (var page = 0; page < MaximumTranscriptPagesPerPoll; page++)
        {
            // Offset of this page: page 3 with a page size of 25 skips 75 rows. The largest value
            // is 199 × 50 = 9,950, so the checked multiply stays in range.
            var skip = checked(page * pageSize);
            var result = await TryListNewMeetingsPageAsync(
                sinceUtc, snapshotToUtc, pageSize, skip).ConfigureAwait(false);
            // A failed page discards the meetings already gathered from earlier pages.
            if (!result.Succeeded)
                return result;

            foreach (var meeting in result.Meetings)
            {
                if (!meetingIds.Add(meeting.Id))
                {
                    return FirefliesMeetingListResult.Failure(
                        "Fireflies repeated a meeting while the backlog was being paged. No incomplete " +
                        "result was imported; Flo will retry the poll.");
                }
                meetings.Add(meeting);
            }

            // SourceRowCount is the raw row count before the parser's date filter, so a full page
            // of 25 rows stays full even if some rows were dropped, and the loop fetches the next
            // page. When the total is an exact multiple of the page size, one extra page with 0
            // rows ends the loop.
            if (result.SourceRowCount < pageSize)
                return FirefliesMeetingListResult.Success(meetings, meetings.Count);
        }

        // Reached only when every one of the 200 pages came back full.
        return FirefliesMeetingListResult.Failure(
            $"Fireflies returned at least {MaximumTranscriptPagesPerPoll * pageSize:N0} meetings " +
            "for one poll. Flo did not advance the meeting cursor because the complete backlog could not be proved.");
    }

    private async Task<FirefliesMeetingListResult> TryListNewMeetingsPageAsync(
        DateTime sinceUtc, DateTime snapshotToUtc, int limit, int skip)
    {
        // DateTime.MinValue means start of 2020 in UTC; any other value is converted to UTC and
        // sent in round-trip "o" format.
        var sinceIso = sinceUtc == DateTime.MinValue
            ? new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToString("o")
            : sinceUtc.ToUniversalTime().ToString("o");

        // GraphQL query; kept inline because the type set is small. The upper
        // edge is the poll's snapshot, so every page sees the same window.
        var query = new
        {
            query = @"
            query Transcripts($fromDate: DateTime, $toDate: DateTime, $limit: Int, $skip: Int) {
              transcripts(fromDate: $fromDate, toDate: $toDate, limit: $limit, skip: $skip) {
                id
                title
                date
                duration
                audio_url
                transcript_url
                meeting_attendees { displayName email }
                speakers { id name }
                sentences {
                  index
                  speaker_id
                  speaker_name
                  start_time
                  end_time
                  text
                }
              }
            }",
            variables = new
            {
                fromDate = sinceIso,
                toDate = snapshotToUtc.ToUniversalTime().ToString("o"),
                limit,
                skip
            }
        };

        // Network errors, timeouts and client failures are caught below and become a failure
        // result.
        try
        {
            var http = CreateHttpClient();
            var json = JsonSerializer.Serialize(query);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(_graphQlEndpoint, content);
            // The body is read before the status check so an error response can be reported: up to
            // 800 characters go to the log and 300 into the returned message.
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Helpers.Logger.Warn($"[Fireflies] ListNewMeetings HTTP {(int)resp.StatusCode}: {Truncate(body, 800)}");
                return FirefliesMeetingListResult.Failure(
                    $"Fireflies returned HTTP {(int)resp.StatusCode}: {Truncate(body, 300)}");
            }
            // The parser also applies the sinceUtc filter to the rows of this page.
            return ParseTranscriptsResult(body, sinceUtc);
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"[Fireflies] ListNewMeetings exception: {ex.Message}");
            return FirefliesMeetingListResult.Failure($"Fireflies could not be reached: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads an audio file from Fireflies' audio_url to local disk through a
    /// temporary file. Returns true on success.
    /// </summary>
    public async Task<bool> DownloadAudioAsync(string audioUrl, string destinationPath)
    {
        // A blank URL returns false before any file or client is created.
        if (string.IsNullOrWhiteSpace(audioUrl)) return false;
        // The random suffix keeps concurrent downloads to the same destination apart and lets
        // FileMode.CreateNew below expect a fresh name.
        var tempPath = destinationPath + ".download-" + Guid.NewGuid().ToString("N");
        // Tracks only the client this method creates, so the finally block never disposes an
        // injected one.
        HttpClient? ownedHttp = null;
        try
        {
            var http = _httpOverride;
            if (http is null)
            {
                ownedHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                http = ownedHttp;
            }
            using var resp = await http.GetAsync(audioUrl);
            if (!resp.IsSuccessStatusCode)
            {
                Helpers.Logger.Warn($"[Fireflies] DownloadAudio HTTP {(int)resp.StatusCode}.");
                return false;
            }
            await using var src = await resp.Content.ReadAsStreamAsync();
            // The inner using closes the temp file before it is checked and moved; CreateNew
            // throws if the name already exists, which ends in the catch.
            await using (var dst = new FileStream(
                tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await src.CopyToAsync(dst);
            }
            var downloaded = new FileInfo(tempPath);
            // An empty temp file or one that is a reparse point is rejected; the finally block
            // then deletes it.
            if (!downloaded.Exists || downloaded.Length <= 0 ||
                downloaded.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                Helpers.Logger.Warn("[Fireflies] DownloadAudio returned no usable audio bytes.");
                return false;
            }
            // A destination that is a reparse point is not overwritten; the download is dropped
            // and false is returned.
            if (File.Exists(destinationPath) &&
                File.GetAttributes(destinationPath).HasFlag(FileAttributes.ReparsePoint))
            {
                Helpers.Logger.Warn("[Fireflies] DownloadAudio refused to replace a linked destination.");
                return false;
            }
            // Overwrites any existing regular file at the destination.
            File.Move(tempPath, destinationPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"[Fireflies] DownloadAudio exception: {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on every path; after a successful move the temp name no longer exists, so the
            // delete does nothing.
            ownedHttp?.Dispose();
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
                // A leftover random-named temp file cannot affect any active
                // download or a previously committed transcript.
            }
        }
    }

    /// <summary>
    /// Renders the transcript in the speaker-labelled format. Each
    /// speaker turn becomes a [Speaker — MM:SS] block; consecutive sentences
    /// from the same speaker are merged in one block.
    /// </summary>
    public static string RenderSpeakerLabelledTranscript(FirefliesMeeting meeting)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {meeting.Title}");
        sb.AppendLine($"Date: {meeting.Date:yyyy-MM-dd HH:mm}");
        // Math.Round rounds halves to even by default: 90 seconds gives 1.5 and prints 2 min,
        // while 150 seconds gives 2.5 and also prints 2 min.
        sb.AppendLine($"Duration: {Math.Round(meeting.DurationSeconds / 60.0)} min");
        if (meeting.Speakers.Count > 0)
        {
            sb.AppendLine($"Speakers: {string.Join(", ", meeting.Speakers)}");
        }
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        // Starting at null makes the first sentence always get a header, with no blank line before
        // it.
        string? currentSpeaker = null;
        foreach (var s in meeting.Sentences)
        {
            // For example, 125.7 seconds prints 02:05; D2 only sets a minimum width, so 100
            // minutes or more prints three digits.
            var minutes = (int)(s.StartSeconds / 60);
            var seconds = (int)(s.StartSeconds % 60);
            // Sentences with a blank speaker name share the label "Unknown", so consecutive ones
            // merge into one block.
            var label = string.IsNullOrWhiteSpace(s.SpeakerName) ? "Unknown" : s.SpeakerName;
            if (label != currentSpeaker)
            {
                if (currentSpeaker is not null) sb.AppendLine();
                sb.AppendLine($"[{label} — {minutes:D2}:{seconds:D2}]");
                currentSpeaker = label;
            }
            sb.AppendLine(s.Text);
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    // --- parsing ---

    /// <summary>
    /// Parses a Fireflies <c>transcripts</c> response into meetings, rejecting the success
    /// shape when any returned row or nested transcript is unusable, so the caller advances
    /// its meeting cursor only from a complete result.
    /// </summary>
    internal static FirefliesMeetingListResult ParseTranscriptsResult(string body, DateTime sinceUtc)
    {
        var list = new List<FirefliesMeeting>();
        try
        {
            // Invalid JSON throws here and becomes a failure in the catch below.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return FirefliesMeetingListResult.Failure("Fireflies returned an unexpected response.");
            // A non-empty errors array fails the result even when a data object is also present.
            if (doc.RootElement.TryGetProperty("errors", out var errors) &&
                errors.ValueKind == JsonValueKind.Array &&
                errors.GetArrayLength() > 0)
            {
                return FirefliesMeetingListResult.Failure(
                    $"Fireflies returned a GraphQL error: {Truncate(errors.ToString(), 300)}");
            }
            if (!doc.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("transcripts", out var ts) ||
                ts.ValueKind != JsonValueKind.Array)
            {
                return FirefliesMeetingListResult.Failure(
                    "Fireflies did not return a valid transcripts list.");
            }

            // Raw row count taken before the date filter; the paging loop uses it to decide
            // whether another page may follow.
            var sourceRowCount = ts.GetArrayLength();
            foreach (var t in ts.EnumerateArray())
            {
                // One bad row fails the whole result: a non-object, a missing, blank or non-string
                // id, an id rejected by IsSafeMeetingId, or an unreadable date.
                if (t.ValueKind != JsonValueKind.Object ||
                    !t.TryGetProperty("id", out var idElement) ||
                    idElement.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(idElement.GetString()) ||
                    !IsSafeMeetingId(idElement.GetString()) ||
                    !TryParseFirefliesDate(t, out var parsedDate))
                {
                    return FirefliesMeetingListResult.Failure(
                        "Fireflies returned a malformed meeting row; no complete result was claimed.");
                }

                // GetString returns null for JSON null, which gives "(untitled)" or an empty URL;
                // a non-string value such as a number makes GetString throw, which the catch turns
                // into a failure for the whole result.
                var m = new FirefliesMeeting
                {
                    Id = idElement.GetString()!,
                    Title = t.TryGetProperty("title", out var titleElement)
                        ? titleElement.GetString() ?? "(untitled)"
                        : "(untitled)",
                    Date = parsedDate,
                    DurationSeconds = t.TryGetProperty("duration", out var duration) && duration.ValueKind == JsonValueKind.Number
                        ? duration.GetDouble()
                        : 0,
                    AudioUrl = t.TryGetProperty("audio_url", out var audio) ? audio.GetString() ?? "" : "",
                    TranscriptUrl = t.TryGetProperty("transcript_url", out var url) ? url.GetString() ?? "" : ""
                };

                // Speakers and attendees are optional and blank names are skipped; an entry that
                // is not an object makes TryGetProperty throw, failing the whole result.
                if (t.TryGetProperty("speakers", out var sp) && sp.ValueKind == JsonValueKind.Array)
                    foreach (var spk in sp.EnumerateArray())
                        if (spk.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        {
                            var name = n.GetString();
                            if (!string.IsNullOrWhiteSpace(name)) m.Speakers.Add(name);
                        }

                if (t.TryGetProperty("meeting_attendees", out var att) &&
                    att.ValueKind == JsonValueKind.Array)
                    foreach (var a in att.EnumerateArray())
                        if (a.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String)
                        {
                            var displayName = dn.GetString();
                            if (!string.IsNullOrWhiteSpace(displayName)) m.Attendees.Add(displayName);
                        }

                // A meeting with a missing, non-array or empty sentences list fails the whole
                // result.
                if (!t.TryGetProperty("sentences", out var ses) ||
                    ses.ValueKind != JsonValueKind.Array ||
                    ses.GetArrayLength() == 0)
                {
                    return FirefliesMeetingListResult.Failure(
                        $"Fireflies did not return a valid transcript for meeting {m.Id}.");
                }

                foreach (var s in ses.EnumerateArray())
                {
                    // Every sentence must be an object with non-blank text; speaker fields and
                    // times are optional.
                    if (s.ValueKind != JsonValueKind.Object ||
                        !s.TryGetProperty("text", out var text) ||
                        text.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(text.GetString()))
                    {
                        return FirefliesMeetingListResult.Failure(
                            $"Fireflies returned a malformed transcript sentence for meeting {m.Id}.");
                    }

                    // A missing or non-numeric start or end time becomes 0.
                    m.Sentences.Add(new FirefliesSentence
                    {
                        SpeakerName = s.TryGetProperty("speaker_name", out var speakerName) && speakerName.ValueKind == JsonValueKind.String
                            ? speakerName.GetString() ?? ""
                            : "",
                        SpeakerId = s.TryGetProperty("speaker_id", out var speakerId) && speakerId.ValueKind == JsonValueKind.String
                            ? speakerId.GetString() ?? ""
                            : "",
                        StartSeconds = s.TryGetProperty("start_time", out var start) && start.ValueKind == JsonValueKind.Number
                            ? start.GetDouble()
                            : 0,
                        EndSeconds = s.TryGetProperty("end_time", out var end) && end.ValueKind == JsonValueKind.Number
                            ? end.GetDouble()
                            : 0,
                        Text = text.GetString() ?? ""
                    });
                }

                // Only meetings strictly later than sinceUtc are kept, so one dated exactly at the
                // cursor is dropped; dropped rows still count in sourceRowCount.
                if (sinceUtc == DateTime.MinValue || m.Date > sinceUtc) list.Add(m);
            }
            return FirefliesMeetingListResult.Success(list, sourceRowCount);
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"[Fireflies] ParseTranscripts: {ex.Message}");
            return FirefliesMeetingListResult.Failure($"The Fireflies response could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts only a plain file name: no separator, relative segment or
    /// invalid file-name character, so a meeting id can be combined with a
    /// local directory without escaping it.
    /// </summary>
    internal static bool IsSafeMeetingId(string? meetingId) =>
        !string.IsNullOrWhiteSpace(meetingId) &&
        meetingId != "." && meetingId != ".." &&
        string.Equals(meetingId, Path.GetFileName(meetingId), StringComparison.Ordinal) &&
        meetingId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        meetingId.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0;

    /// <summary>
    /// Accepts a date string, converted to UTC, or an integer count of milliseconds since the Unix
    /// epoch, so 0 gives 1970-01-01 00:00 UTC. A missing date or any other kind returns false.
    /// </summary>
    private static bool TryParseFirefliesDate(JsonElement row, out DateTime value)
    {
        value = default;
        if (!row.TryGetProperty("date", out var dateElement))
            return false;
        if (dateElement.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(dateElement.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            // With RoundtripKind, a string carrying Z or an offset keeps that meaning; one with no
            // zone is Unspecified, and ToUniversalTime treats it as local time.
            value = parsed.ToUniversalTime();
            return true;
        }
        // Accept a millisecond counter as well as a date string, while still rejecting every
        // missing or malformed value.
        if (dateElement.ValueKind != JsonValueKind.Number || !dateElement.TryGetInt64(out var milliseconds))
            return false;
        try
        {
            // Millisecond values outside the range DateTimeOffset can hold throw, and the catch
            // below turns that into false.
            value = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cuts to max characters and adds an ellipsis, so the result can be max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
