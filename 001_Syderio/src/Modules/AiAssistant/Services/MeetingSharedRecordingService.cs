using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Context from the exact pending shared recording, carried into the worker
/// together with its processing claim.
/// </summary>
public sealed record MeetingSharedProcessingContext(
    SharedMeetingRecording Recording,
    SharedMeetingProcessingClaim Claim,
    MeetingSharedRecordingService Service,
    bool LocalRecorderOwnsSession);

/// <summary>
/// Bundles the finished local recording, its session metadata and the shared processing context
/// that travels on to the worker.
/// </summary>
public sealed record MeetingRecordingPlanResult(
    DesktopMeetingRecordingResult Recording,
    MeetingRecordingSessionMetadata Metadata,
    MeetingSharedProcessingContext ProcessingContext);

/// <summary>
/// The project team's shared copies of meeting recordings (table shared_meeting_recordings, audio in
/// the meeting-recordings bucket). The recorder uploads one verified combined recording for its
/// project; any member of that project may then claim it for processing through the
/// claim_shared_meeting_recording RPC, so only one computer works on it at a time, and a finished
/// meeting leaves a row in shared_meeting_completion_receipts. Playback copies downloaded here are
/// kept in a local cache that is cleaned each time the pending list is read.
/// </summary>
public sealed class MeetingSharedRecordingService
{
    private const string Table = "shared_meeting_recordings";
    private const string ReceiptTable = "shared_meeting_completion_receipts";
    private const string Bucket = "meeting-recordings";
    private const string AudioContentType = "audio/ogg";
    private const string ManifestFileName = "playback-manifest.json";
    private const int PendingListLimit = 500;
    private static readonly TimeSpan CleanupLease = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long an upload must stay unfinished and silent before any project member may remove it
    /// as failed.
    /// </summary>
    public static readonly TimeSpan AbandonedUploadAge = TimeSpan.FromHours(25);

    private readonly SupabaseClient? _supabase;

    /// <summary>Without a client, the app's signed-in client is used at each call.</summary>
    public MeetingSharedRecordingService(SupabaseClient? supabase = null)
    {
        _supabase = supabase;
    }

    /// <summary>Downloaded playback copies, one folder per shared recording, beside the pending recordings.</summary>
    private static string PlaybackCacheRoot =>
        Path.Combine(Path.GetDirectoryName(MeetingRecordingSessionStore.DefaultRootDirectory)!, "playback-cache");

    /// <summary>
    /// The active projects of this company that the signed-in user is a member of, by name. Projects
    /// without a name are left out, because a shared recording must name its project.
    /// </summary>
    public async Task<IReadOnlyList<SharedMeetingProject>> ListDirectProjectsAsync(CancellationToken cancellationToken)
    {
        var (supabase, tenant, userId) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        var memberships = await GetListAsync<ProjectMembershipRow>(http,
            $"/rest/v1/project_memberships?user_id=eq.{userId:D}&select=project_id&limit=1000",
            "The project membership list", cancellationToken).ConfigureAwait(false);
        var projectIds = memberships.Select(row => row.ProjectId).Where(id => id != Guid.Empty).Distinct().ToList();
        if (projectIds.Count == 0)
            return Array.Empty<SharedMeetingProject>();
        var projects = await GetListAsync<SharedMeetingProject>(http,
            $"/rest/v1/projects?id=in.({string.Join(',', projectIds.Select(id => id.ToString("D")))})" +
            $"&tenant_id=eq.{tenant:D}&status=eq.active&select=id,name&order=name.asc",
            "The project list", cancellationToken).ConfigureAwait(false);
        return projects
            .Where(project => project.Id != Guid.Empty && !string.IsNullOrWhiteSpace(project.Name))
            .Select(project => project with { Name = project.Name.Trim() })
            .ToList();
    }

    /// <summary>
    /// Saves the combined recording as this project's shared copy: creates the row (status
    /// uploading), uploads the audio, then marks it uploaded (status ready). A retry with the same
    /// shared id resumes that row, and a row already uploaded is returned as it stands, so one
    /// meeting never becomes two shared recordings. The returned row is what the cloud now holds.
    /// </summary>
    public async Task<SharedMeetingRecording> CreateAndUploadAsync(Guid projectId, Guid sharedSessionId, string audioPath,
        MeetingOutputSelection selection, JsonElement metadata, IProgress<SharedMeetingUploadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (projectId == Guid.Empty || sharedSessionId == Guid.Empty)
            throw new ArgumentException("A project and a shared recording id are required.");
        var (supabase, tenant, userId) = RequireSession();
        MeetingAudioFileSafety.EnsureRegularFile(audioPath, "combined meeting recording");
        // The file is read once, so the recorded length and hash are those of exactly the bytes
        // uploaded.
        byte[] audio = await File.ReadAllBytesAsync(audioPath, cancellationToken).ConfigureAwait(false);
        string sha256 = Convert.ToHexString(SHA256.HashData(audio)).ToLowerInvariant();
        string storagePath = $"{tenant:D}/{projectId:D}/{sharedSessionId:D}/{AudioCompressor.CombinedMeetingPlaybackFileName}";

        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        string rowUrl = $"/rest/v1/{Table}?id=eq.{sharedSessionId:D}&select=*";
        var existing = (await GetListAsync<SharedMeetingRecording>(http, rowUrl, "The shared recording",
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        if (existing is null)
        {
            await SendAsync(http, HttpMethod.Post, $"/rest/v1/{Table}", new
            {
                id = sharedSessionId,
                tenant_id = tenant,
                project_id = projectId,
                recorder_user_id = userId,
                recorder_name = supabase.CurrentUser?.Email ?? "",
                recorder_machine = Environment.MachineName,
                original_file_name = Path.GetFileName(audioPath),
                audio_content_type = AudioContentType,
                audio_bytes = audio.LongLength,
                audio_sha256 = sha256,
                keep_recording = selection.Recording,
                keep_transcript = selection.Transcript,
                keep_minutes = selection.Minutes,
                keep_summary = selection.Summary,
                storage_path = storagePath,
                metadata,
                status = "uploading",
                upload_activity_at = DateTimeOffset.UtcNow,
            }, "Creating the shared recording", cancellationToken).ConfigureAwait(false);
        }
        else if (existing.UploadedAt is null)
        {
            // Resuming moves the activity time on, so the unfinished upload is not taken for
            // abandoned while it runs.
            await SendAsync(http, HttpMethod.Patch, $"/rest/v1/{Table}?id=eq.{sharedSessionId:D}&uploaded_at=is.null", new
            {
                audio_bytes = audio.LongLength,
                audio_sha256 = sha256,
                upload_activity_at = DateTimeOffset.UtcNow,
            }, "Resuming the shared recording", cancellationToken).ConfigureAwait(false);
        }

        if (existing?.UploadedAt is null)
        {
            await UploadAsync(http, storagePath, audio, progress, cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            await SendAsync(http, HttpMethod.Patch, $"/rest/v1/{Table}?id=eq.{sharedSessionId:D}&uploaded_at=is.null", new
            {
                status = "ready",
                uploaded_at = now,
                upload_activity_at = now,
            }, "Finishing the shared recording", cancellationToken).ConfigureAwait(false);
        }

        var saved = (await GetListAsync<SharedMeetingRecording>(http, rowUrl, "The shared recording",
            cancellationToken).ConfigureAwait(false)).FirstOrDefault()
            ?? throw new InvalidDataException("The shared recording was not found after its upload.");
        return (await WithProjectNamesAsync(http, new List<SharedMeetingRecording> { saved }, cancellationToken)
            .ConfigureAwait(false))[0];
    }

    /// <summary>
    /// Claims the shared recording for processing by this computer for the lease. Won is false when
    /// another member holds an unexpired claim, which the result then names.
    /// </summary>
    public async Task<SharedMeetingProcessingClaim> ClaimAsync(Guid sharedSessionId, string claimantName, TimeSpan lease,
        CancellationToken cancellationToken)
    {
        string body = await CallRpcAsync("claim_shared_meeting_recording", new
        {
            p_session_id = sharedSessionId,
            p_claimant_name = claimantName,
            p_claimant_machine = Environment.MachineName,
            p_lease_seconds = (int)Math.Ceiling(lease.TotalSeconds),
        }, cancellationToken).ConfigureAwait(false);
        var row = ReadRows<ProcessingClaimRow>(body).FirstOrDefault()
            ?? throw new InvalidOperationException("The processing claim returned no result.");
        return new SharedMeetingProcessingClaim(row.Won, sharedSessionId, row.FencingToken, row.ClaimantUserId,
            row.ClaimantName ?? "", row.ClaimantMachine ?? "", row.ExpiresAt, row.Status ?? "");
    }

    /// <summary>
    /// Ends this claim. The fencing token ties the release to this claim alone, so a later claim by
    /// someone else is left alone.
    /// </summary>
    public async Task ReleaseAsync(SharedMeetingProcessingClaim claim, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claim);
        await CallRpcAsync("release_shared_meeting_recording", new
        {
            p_session_id = claim.SessionId,
            p_fencing_token = claim.FencingToken,
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This company's shared recordings not yet completed, newest first, with their project names.
    /// Then every cached playback copy the list proves is no longer needed is removed.
    /// </summary>
    public async Task<IReadOnlyList<SharedMeetingRecording>> ListPendingAndCleanupPlaybackCachesAsync(
        CancellationToken cancellationToken)
    {
        var (supabase, tenant, _) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        var rows = await GetListAsync<SharedMeetingRecording>(http,
            $"/rest/v1/{Table}?tenant_id=eq.{tenant:D}&status=neq.completed&select=*&order=created_at.desc&limit={PendingListLimit}",
            "The unfinished recordings list", cancellationToken).ConfigureAwait(false);
        var pending = await WithProjectNamesAsync(http, rows, cancellationToken).ConfigureAwait(false);

        // A full page may not be the whole list, and then no cached copy is proven unneeded.
        var cleanup = CleanupPlaybackCaches(tenant, pending, lookupUncertain: rows.Count >= PendingListLimit);
        if (cleanup.Removed > 0 || cleanup.LookupUncertain)
        {
            Logger.Info($"[SharedMeetings] playback copies: {cleanup.Removed} removed, {cleanup.Retained} kept" +
                        (cleanup.LookupUncertain ? " (the list may be incomplete, so none was removed)." : "."));
        }
        return pending;
    }

    /// <summary>The completion receipt this company holds for the shared recording, or null when it has none.</summary>
    public async Task<SharedMeetingCompletionReceipt?> GetCompletionReceiptAsync(Guid sharedRecordingId,
        CancellationToken cancellationToken)
    {
        var (supabase, tenant, _) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        var receipts = await GetListAsync<SharedMeetingCompletionReceipt>(http,
            $"/rest/v1/{ReceiptTable}?session_id=eq.{sharedRecordingId:D}&tenant_id=eq.{tenant:D}&select=*&limit=1",
            "The completion receipt", cancellationToken).ConfigureAwait(false);
        return receipts.FirstOrDefault();
    }

    /// <summary>
    /// Removes an abandoned upload's file and row. The cleanup is first taken in one conditional
    /// update, which matches only while the upload is still unfinished, silent for the abandoned
    /// age, and free of another member's unexpired lease; false means it did not match. Any later
    /// failure throws, so nothing is reported removed that was not.
    /// </summary>
    public async Task<bool> CleanupAbandonedUploadAsync(SharedMeetingRecording recording, string visibleName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(recording);
        var (supabase, tenant, userId) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        var now = DateTimeOffset.UtcNow;
        string cutoff = Uri.EscapeDataString((now - AbandonedUploadAge).UtcDateTime.ToString("O"));
        string nowText = Uri.EscapeDataString(now.UtcDateTime.ToString("O"));
        string taken = await SendAsync(http, HttpMethod.Patch,
            $"/rest/v1/{Table}?id=eq.{recording.Id:D}&tenant_id=eq.{tenant:D}&status=eq.uploading&uploaded_at=is.null" +
            $"&upload_activity_at=lte.{cutoff}&or=(claim_expires_at.is.null,claim_expires_at.lt.{nowText})",
            new
            {
                claim_user_id = userId,
                claim_name = visibleName,
                claim_machine = Environment.MachineName,
                claim_expires_at = now + CleanupLease,
            }, "Taking the failed upload for cleanup", cancellationToken).ConfigureAwait(false);
        var row = ReadRows<SharedMeetingRecording>(taken).FirstOrDefault();
        if (row is null)
            return false;

        using (var response = await http.DeleteAsync(ObjectUrl(row.StoragePath), cancellationToken).ConfigureAwait(false))
        {
            // A failed upload may never have stored its file, so a missing file counts as removed.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                ThrowIfRefused(response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                    "Removing the failed upload's file");
            }
        }

        string deleted = await SendAsync(http, HttpMethod.Delete,
            $"/rest/v1/{Table}?id=eq.{row.Id:D}&uploaded_at=is.null&claim_user_id=eq.{userId:D}", null,
            "Removing the failed upload", cancellationToken).ConfigureAwait(false);
        if (ReadRows<SharedMeetingRecording>(deleted).Count == 0)
            throw new InvalidOperationException("The failed upload's record was not removed.");
        return true;
    }

    /// <summary>
    /// A local playback copy of the uploaded recording, checked against its length and SHA-256. A
    /// cached copy is reused while its manifest names this exact recording and its bytes still
    /// match; otherwise the audio is downloaded, verified before it is kept, and cached.
    /// </summary>
    public async Task<string> DownloadVerifiedPlaybackCopyAsync(SharedMeetingRecording shared,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(shared);
        if (shared.Id == Guid.Empty || shared.UploadedAt is null || string.IsNullOrWhiteSpace(shared.StoragePath) ||
            shared.AudioBytes <= 0 || shared.AudioSha256?.Length != 64)
        {
            throw new InvalidDataException("The shared recording has not finished its secure upload.");
        }

        var expected = ManifestFor(shared);
        var folder = Path.Combine(PlaybackCacheRoot, shared.Id.ToString("N"));
        var audioPath = Path.Combine(folder, expected.AudioFileName);
        if (ReadManifest(folder) is { } cached && cached with { CachedAtUtc = default } == expected &&
            FileMatches(audioPath, shared.AudioBytes, shared.AudioSha256))
        {
            return audioPath;
        }

        var (supabase, _, _) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        byte[] audio;
        using (var response = await http.GetAsync(ObjectUrl(shared.StoragePath), cancellationToken).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
            {
                ThrowIfRefused(response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                    "The shared recording download");
            }
            audio = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        if (audio.LongLength != shared.AudioBytes ||
            !string.Equals(Convert.ToHexString(SHA256.HashData(audio)), shared.AudioSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The downloaded recording does not match the protected shared recording.");
        }

        Directory.CreateDirectory(folder);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(folder, "meeting playback cache");
        // The bytes go to a staging name first, so the cached name only ever holds a whole copy.
        var staging = Path.Combine(folder, $".{expected.AudioFileName}.{Guid.NewGuid():N}.partial");
        try
        {
            await File.WriteAllBytesAsync(staging, audio, cancellationToken).ConfigureAwait(false);
            File.Move(staging, audioPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
        }
        if (!FileMatches(audioPath, shared.AudioBytes, shared.AudioSha256))
            throw new InvalidDataException("The saved playback copy failed its identity check.");
        await File.WriteAllTextAsync(Path.Combine(folder, ManifestFileName),
            JsonSerializer.Serialize(expected with { CachedAtUtc = DateTimeOffset.UtcNow }), cancellationToken)
            .ConfigureAwait(false);
        return audioPath;
    }

    /// <summary>
    /// Keeps a cached copy while its recording is still pending and unchanged, and any copy of
    /// another company, whose list this is not; removes the rest unless the list may be incomplete.
    /// A copy that cannot be read or removed is kept and logged.
    /// </summary>
    private static SharedMeetingPlaybackCleanupResult CleanupPlaybackCaches(Guid tenant,
        IReadOnlyList<SharedMeetingRecording> pending, bool lookupUncertain)
    {
        if (!Directory.Exists(PlaybackCacheRoot))
            return new SharedMeetingPlaybackCleanupResult(0, 0, lookupUncertain);
        var pendingById = pending
            .Where(recording => recording.Id != Guid.Empty)
            .GroupBy(recording => recording.Id)
            .ToDictionary(group => group.Key, group => group.First());
        int removed = 0, retained = 0;
        foreach (var folder in Directory.EnumerateDirectories(PlaybackCacheRoot))
        {
            try
            {
                var manifest = ReadManifest(folder);
                bool stillPending = Guid.TryParse(Path.GetFileName(folder), out var id) &&
                                    pendingById.TryGetValue(id, out var recording) &&
                                    (manifest is null || manifest with { CachedAtUtc = default } == ManifestFor(recording));
                bool otherCompany = manifest is not null && manifest.TenantId != tenant;
                if (stillPending || otherCompany || lookupUncertain)
                {
                    retained++;
                    continue;
                }
                MeetingAudioFileSafety.EnsureRegularDirectoryPath(folder, "meeting playback cache");
                Directory.Delete(folder, recursive: true);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                retained++;
                Logger.Warn("[SharedMeetings] playback copy cleanup: " + ex.Message);
            }
        }
        return new SharedMeetingPlaybackCleanupResult(removed, retained, lookupUncertain);
    }

    private static SharedMeetingPlaybackManifest ManifestFor(SharedMeetingRecording shared) => new()
    {
        SessionId = shared.Id,
        TenantId = shared.TenantId,
        ProjectId = shared.ProjectId,
        StoragePath = shared.StoragePath,
        AudioFileName = AudioCompressor.CombinedMeetingPlaybackFileName,
        AudioContentType = shared.AudioContentType,
        AudioBytes = shared.AudioBytes,
        AudioSha256 = shared.AudioSha256?.ToLowerInvariant() ?? "",
        KeepRecording = shared.KeepRecording,
        KeepTranscript = shared.KeepTranscript,
        KeepMinutes = shared.KeepMinutes,
        KeepSummary = shared.KeepSummary,
    };

    /// <summary>The folder's manifest, or null when it has none or it cannot be parsed.</summary>
    private static SharedMeetingPlaybackManifest? ReadManifest(string folder)
    {
        var path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<SharedMeetingPlaybackManifest>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool FileMatches(string path, long expectedBytes, string expectedSha256)
    {
        try
        {
            MeetingAudioFileSafety.EnsureRegularFile(path, "meeting playback copy");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
                FileOptions.SequentialScan);
            return stream.Length == expectedBytes &&
                   string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Fills each row's project name from the projects table; a project not found leaves it empty.</summary>
    private static async Task<List<SharedMeetingRecording>> WithProjectNamesAsync(HttpClient http,
        List<SharedMeetingRecording> rows, CancellationToken cancellationToken)
    {
        var projectIds = rows.Select(row => row.ProjectId).Where(id => id != Guid.Empty).Distinct().ToList();
        if (projectIds.Count == 0)
            return rows;
        var projects = await GetListAsync<SharedMeetingProject>(http,
            $"/rest/v1/projects?id=in.({string.Join(',', projectIds.Select(id => id.ToString("D")))})&select=id,name",
            "The project names", cancellationToken).ConfigureAwait(false);
        var names = projects.GroupBy(project => project.Id).ToDictionary(group => group.Key, group => group.First().Name?.Trim() ?? "");
        return rows
            .Select(row => names.TryGetValue(row.ProjectId, out var name) ? row with { ProjectName = name } : row)
            .ToList();
    }

    private static async Task UploadAsync(HttpClient http, string storagePath, byte[] audio,
        IProgress<SharedMeetingUploadProgress>? progress, CancellationToken cancellationToken)
    {
        using var content = new ProgressByteContent(audio, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue(AudioContentType);
        using var request = new HttpRequestMessage(HttpMethod.Post, ObjectUrl(storagePath)) { Content = content };
        // An earlier attempt may have stored part of the file; the retry replaces it.
        request.Headers.Add("x-upsert", "true");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        ThrowIfRefused(response.StatusCode,
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), "The recording upload");
    }

    /// <summary>Each part of the object's path is escaped; the slashes between them stay.</summary>
    private static string ObjectUrl(string storagePath) =>
        $"/storage/v1/object/{Bucket}/" + string.Join("/", storagePath.Split('/').Select(Uri.EscapeDataString));

    private async Task<string> CallRpcAsync(string rpc, object payload, CancellationToken cancellationToken)
    {
        var (supabase, _, _) = RequireSession();
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        return await SendAsync(http, HttpMethod.Post, $"/rest/v1/rpc/{rpc}", payload, rpc, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The signed-in client, the company and the user every call works for.</summary>
    private (SupabaseClient Supabase, Guid Tenant, Guid UserId) RequireSession()
    {
        var supabase = _supabase ?? AppSupabase();
        if (supabase is not { IsSignedIn: true } || !Guid.TryParse(supabase.CurrentUser?.Id, out var userId))
            throw new InvalidOperationException("Sign in to Syderio to share meeting recordings with your projects.");
        return (supabase, TenantContext.Require(), userId);
    }

    /// <summary>The app's client, read in a method of its own so the service runs without WPF when given a client.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static SupabaseClient? AppSupabase() => (System.Windows.Application.Current as App)?.Supabase;

    private static async Task<List<T>> GetListAsync<T>(HttpClient http, string url, string what,
        CancellationToken cancellationToken) =>
        ReadRows<T>(await SendAsync(http, HttpMethod.Get, url, null, what, cancellationToken).ConfigureAwait(false));

    /// <summary>Sends one REST request; writes ask for the changed rows back.</summary>
    private static async Task<string> SendAsync(HttpClient http, HttpMethod method, string url, object? payload,
        string what, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        if (payload is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        if (method != HttpMethod.Get)
            request.Headers.Add("Prefer", "return=representation");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfRefused(response.StatusCode, body, what);
        return body;
    }

    /// <summary>
    /// A refusal for this account throws UnauthorizedAccessException, a missing table, RPC or
    /// file and a server fault SharedMeetingBackendUnavailableException, anything else
    /// InvalidOperationException.
    /// </summary>
    private static void ThrowIfRefused(HttpStatusCode status, string body, string what)
    {
        int code = (int)status;
        if (code is >= 200 and <= 299)
            return;
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException($"{what} was refused for this account ({code}).");
        if (status == HttpStatusCode.NotFound || code >= 500)
            throw new SharedMeetingBackendUnavailableException($"{what} is not available on the server ({code}).");
        throw new InvalidOperationException($"{what} HTTP {code}: {body}");
    }

    /// <summary>A reply's rows: an array, one object, or none for an empty or null reply.</summary>
    private static List<T> ReadRows<T>(string body)
    {
        var text = body.Trim();
        if (text.Length == 0 || text == "null")
            return new List<T>();
        return text.StartsWith('[')
            ? JsonSerializer.Deserialize<List<T>>(text) ?? new List<T>()
            : new List<T> { JsonSerializer.Deserialize<T>(text)! };
    }

    private sealed record ProjectMembershipRow
    {
        [JsonPropertyName("project_id")]
        public Guid ProjectId { get; init; }
    }

    private sealed record ProcessingClaimRow
    {
        [JsonPropertyName("won")]
        public bool Won { get; init; }

        [JsonPropertyName("fencing_token")]
        public long FencingToken { get; init; }

        [JsonPropertyName("claimant_user_id")]
        public Guid? ClaimantUserId { get; init; }

        [JsonPropertyName("claimant_name")]
        public string? ClaimantName { get; init; }

        [JsonPropertyName("claimant_machine")]
        public string? ClaimantMachine { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAt { get; init; }

        [JsonPropertyName("status")]
        public string? Status { get; init; }
    }

    /// <summary>The audio sent in pieces, reporting how much has gone after each piece.</summary>
    private sealed class ProgressByteContent : HttpContent
    {
        private const int PieceSize = 64 * 1024;
        private readonly byte[] _data;
        private readonly IProgress<SharedMeetingUploadProgress>? _progress;

        public ProgressByteContent(byte[] data, IProgress<SharedMeetingUploadProgress>? progress)
        {
            _data = data;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            for (int offset = 0; offset < _data.Length; offset += PieceSize)
            {
                int count = Math.Min(PieceSize, _data.Length - offset);
                await stream.WriteAsync(_data.AsMemory(offset, count)).ConfigureAwait(false);
                _progress?.Report(new SharedMeetingUploadProgress(offset + count, _data.Length));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _data.Length;
            return true;
        }
    }
}
