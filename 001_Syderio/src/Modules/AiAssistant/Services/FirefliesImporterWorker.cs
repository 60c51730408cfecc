/*
 * Imports meetings from the Fireflies service into a local pending folder and registers each one
 * as an in-memory pending attachment in the tool registry. Start creates a DispatcherTimer, and
 * each tick first calls TryActivateOwnerSession, which confirms owner status and, the first time
 * it succeeds, rehydrates pending attachments from files on disk; only then does the tick call
 * RunOnceAsync. A poll lists meetings since a stored date cursor, writes a transcript, optional
 * audio and a metadata file for each one, and advances the cursor only when every listed meeting
 * was saved. Poll status is kept in database settings. Static helpers reject pending folders whose
 * path passes through links, list complete artifact sets, and build display names.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// One timer and one cancellation source are held per instance; Start does nothing while a timer
/// exists, and Dispose cancels the source and clears the timer.
/// </summary>
public sealed class FirefliesImporterWorker : IDisposable
{
    private readonly SyderioDatabase _db;
    private readonly FloToolRegistry _toolRegistry;
    /// <summary>
    /// These three delegates can be supplied through the internal constructor; the public
    /// constructor binds them to the running App's owner flag, FirefliesService.IsConfigured and a
    /// new FirefliesService per poll.
    /// </summary>
    private readonly Func<bool> _isTenantOwner;
    private readonly Func<bool> _isConfigured;
    private readonly Func<FirefliesService> _serviceFactory;
    private readonly string _pendingDir;
    /// <summary>
    /// Used as the tick interval while ownership is unconfirmed, and for the first tick after
    /// Start.
    /// </summary>
    private static readonly TimeSpan OwnerStateRetryInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Set on the timer once a tick confirms ownership, so later polls are 30 minutes apart.
    /// </summary>
    private static readonly TimeSpan RegularPollInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// ID of the meeting that set the date cursor; a poll skips a listed meeting with this exact
    /// ID.
    /// </summary>
    private const string SettingLastSeenId = "Fireflies.LastSeenMeetingId";
    /// <summary>
    /// Date cursor, stored as a round-trip "o" string and passed to the listing call as the lower
    /// bound.
    /// </summary>
    public const string SettingLastSeenDate = "Fireflies.LastSeenMeetingDateUtc";
    /// <summary>
    /// Status keys written by every poll: the start time, a result of "running", "ok" or "error",
    /// the last error message or empty, and the newest imported title.
    /// </summary>
    public const string SettingLastPollAt = "Fireflies.LastPollAt";
    public const string SettingLastPollResult = "Fireflies.LastPollResult";
    public const string SettingLastPollError = "Fireflies.LastPollError";
    public const string SettingLastImportedTitle = "Fireflies.LastImportedTitle";

    /// <summary>
    /// Default pending folder under LocalApplicationData, used by the public constructor.
    /// </summary>
    public static string PendingDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "fireflies-pending");

    private DispatcherTimer? _timer;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set once the overlap and owner checks pass and cleared in the finally block, so a tick that
    /// fires during a slow poll is skipped.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Set after the first successful owner check, whatever rehydration returned, so recovery from
    /// disk runs at most once per instance.
    /// </summary>
    private bool _pendingRecovered;
    /// <summary>
    /// Lets the "owner check confirmed" message be logged once, and only after Start logged that it
    /// was waiting.
    /// </summary>
    private bool _loggedWaitingForOwner;

    public FirefliesImporterWorker(SyderioDatabase db, FloToolRegistry toolRegistry)
        : this(db, toolRegistry, IsTenantOwner,
            () => FirefliesService.IsConfigured, PendingDir) { }

    /// <summary>
    /// Null arguments throw, except serviceFactory, which defaults to creating a new
    /// FirefliesService. The pending folder is normalised to a full path, and a blank value throws.
    /// </summary>
    internal FirefliesImporterWorker(
        SyderioDatabase db,
        FloToolRegistry toolRegistry,
        Func<bool> isTenantOwner,
        Func<bool> isConfigured,
        string pendingDir,
        Func<FirefliesService>? serviceFactory = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _isTenantOwner = isTenantOwner ?? throw new ArgumentNullException(nameof(isTenantOwner));
        _isConfigured = isConfigured ?? throw new ArgumentNullException(nameof(isConfigured));
        _serviceFactory = serviceFactory ?? (() => new FirefliesService());
        _pendingDir = string.IsNullOrWhiteSpace(pendingDir)
            ? throw new ArgumentException("A pending directory is required.", nameof(pendingDir))
            : Path.GetFullPath(pendingDir);
    }

    public void Start()
    {
        // A repeated call returns without creating a second timer.
        if (_timer is not null) return;
        // Configuration is checked only here; when it fails no timer is created, so a later Start
        // call can try again.
        if (!_isConfigured())
        {
            Logger.Info("[Fireflies] importer NOT started — API key not configured.");
            return;
        }

        _cts = new CancellationTokenSource();
        _timer = new DispatcherTimer
        {
            Interval = OwnerStateRetryInterval,
        };
        // A failed owner check puts the interval back to one minute and skips polling; a passed
        // check switches to the regular interval before awaiting the poll.
        _timer.Tick += async (_, _) =>
        {
            if (!TryActivateOwnerSession())
            {
                if (_timer is not null) _timer.Interval = OwnerStateRetryInterval;
                return;
            }

            if (_timer is not null) _timer.Interval = RegularPollInterval;
            // This token is cancelled by Dispose, which stops the poll loop at the next meeting
            // boundary.
            await RunOnceAsync(_cts.Token);
        };
        _timer.Start();

        // This immediate check can recover pending files at once, but it does not poll; the first
        // poll still waits for the first tick.
        if (TryActivateOwnerSession())
        {
            Logger.Info("[Fireflies] importer scheduled — protected pending meetings recovered; first poll in 60 s, then every 30 min.");
        }
        else
        {
            // Lets the first later successful check log the confirmation message.
            _loggedWaitingForOwner = true;
            Logger.Info("[Fireflies] importer scheduled — waiting for the owner check; no Fireflies polling is allowed until ownership is confirmed.");
        }
    }

    /// <summary>
    /// Recovers app-owned pending files once ownership is trusted. Startup ordering is
    /// not assumed: the one-minute tick retries until the owner check succeeds.
    /// </summary>
    internal bool TryActivateOwnerSession()
    {
        bool owner;
        // An exception from the owner delegate counts as "not owner", so the tick just retries
        // after a minute.
        try { owner = _isTenantOwner(); }
        catch { owner = false; }
        if (!owner) return false;

        if (!_pendingRecovered)
        {
            // Rehydration returns 0 when the folder is refused, missing or unreadable, and the
            // flag below is still set.
            int recovered = RehydratePendingAttachments(_pendingDir, _toolRegistry.PendingAttachments);
            _pendingRecovered = true;
            Logger.Info($"[Fireflies] recovered {recovered} protected pending meeting(s) from disk.");
        }
        if (_loggedWaitingForOwner)
        {
            _loggedWaitingForOwner = false;
            Logger.Info("[Fireflies] owner check confirmed; importer is now active.");
        }
        return true;
    }

    /// <summary>
    /// True from Start creating the timer until Dispose clears it.
    /// </summary>
    internal bool IsSchedulerActive => _timer is not null;

    private static bool IsTenantOwner()
    {
        // False when there is no current Application, when it is not an App, or when reading the
        // flag throws.
        try { return (System.Windows.Application.Current as App)?.IsTenantOwner == true; }
        catch { return false; }
    }

    public void Dispose()
    {
        // Cancelling before stopping the timer signals a poll that is already running; the timer
        // is then cleared.
        _cts?.Cancel();
        _timer?.Stop();
        _timer = null;
    }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        // A second call made while a poll is awaiting returns at once without touching the status
        // settings.
        if (_running)
        {
            Logger.Info("[Fireflies] poll already in flight — skipping overlap.");
            return;
        }
        // Ownership is checked again on every poll, including direct calls that bypass the timer.
        if (!TryActivateOwnerSession())
        {
            Logger.Info("[Fireflies] poll skipped — owner flag is now false.");
            return;
        }
        _running = true;

        try
        {
            // These settings are written inside the try block, so a database error here is
            // handled as a failed poll and the running flag is still cleared.
            _db.SetSetting(SettingLastPollAt, DateTime.UtcNow.ToString("o"));
            _db.SetSetting(SettingLastPollResult, "running");

            // An absent or unparsable cursor falls back to 14 days ago.
            var sinceUtc = ReadLastSeenDate();

            var service = _serviceFactory();
            // At most 25 meetings are requested per poll.
            var listed = await service.TryListNewMeetingsAsync(sinceUtc, limit: 25);
            if (!listed.Succeeded)
            {
                // Do not conflate a failed upstream read with "no meetings": the cursor
                // remains at its prior value so the same window is retried.
                throw new InvalidOperationException(listed.Error);
            }
            var newMeetings = listed.Meetings;

            // An empty listing records success and clears the error, and the cursor is left
            // unchanged.
            if (newMeetings.Count == 0)
            {
                _db.SetSetting(SettingLastPollResult, "ok");
                _db.SetSetting(SettingLastPollError, "");
                Logger.Info("[Fireflies] poll complete — 0 new meetings.");
                return;
            }

            // The meeting that set the cursor is skipped if it is listed again.
            var lastSeenId = _db.GetSetting(SettingLastSeenId) ?? "";
            // The folder and its ancestors are checked again, and the folder is created if
            // missing, before any file is written; a refusal fails the whole poll.
            if (!TryGetTrustedPendingRoot(_pendingDir, createIfMissing: true,
                    out var pendingDir, out var pendingError))
            {
                throw new InvalidOperationException(pendingError);
            }
            var imported = 0;
            string? failedMeeting = null;
            // The watermark starts at the old cursor, and only a strictly later date moves it.
            // Example: the cursor is 10:00, and meetings B and C are both at 11:00; B is processed
            // first and sets 11:00 with ID B, and C, which is not later, leaves it at B.
            var newWatermark = sinceUtc;
            string? newWatermarkId = null;
            var importedMeetingIds = new HashSet<string>(StringComparer.Ordinal);

            // Ascending date order makes the recorded watermark ID the earliest imported meeting
            // at the newest date.
            foreach (var meeting in newMeetings.OrderBy(m => m.Date))
            {
                if (ct.IsCancellationRequested) break;
                if (string.Equals(meeting.Id, lastSeenId, StringComparison.Ordinal)) continue;

                // ImportOneAsync reports any exception as false, and the first failure stops the
                // loop.
                if (await ImportOneAsync(service, meeting, pendingDir, ct))
                {
                    imported++;
                    if (meeting.Date > newWatermark)
                    {
                        newWatermark = meeting.Date;
                        newWatermarkId = meeting.Id;
                    }
                    importedMeetingIds.Add(meeting.Id);
                }
                else
                {
                    // The error message names the meeting by title, or by ID when the title is
                    // blank.
                    failedMeeting = string.IsNullOrWhiteSpace(meeting.Title) ? meeting.Id : meeting.Title;
                    break;
                }
            }

            // A cancellation can interrupt the loop between two same-date meetings;
            // advancing the watermark then would make the next run skip the unprocessed
            // remainder forever. Leave the cursor untouched and retry the whole window.
            if (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(
                    "The Fireflies poll was cancelled before it completed.", ct);
            }
            // Meetings imported before the failure keep their files and registry entries; the
            // retry of the same window rewrites those files and replaces the entries under the
            // same keys.
            if (!string.IsNullOrWhiteSpace(failedMeeting))
            {
                throw new InvalidOperationException(
                    $"Fireflies could not preserve '{failedMeeting}'. The poll cursor was left unchanged, so the complete listing will be retried.");
            }

            // Advance the cursor only after all local files were persisted.
            if (imported > 0 && newWatermarkId != null)
            {
                _db.SetSetting(SettingLastSeenId, newWatermarkId);
                _db.SetSetting(SettingLastSeenDate, newWatermark.ToString("o"));
                // The title comes only from meetings imported in this run, the newest by date.
                var newestTitle = SelectNewestImportedTitle(newMeetings, importedMeetingIds);
                if (!string.IsNullOrWhiteSpace(newestTitle))
                    _db.SetSetting(SettingLastImportedTitle, newestTitle);

                Logger.Info($"[Fireflies] poll complete — {imported} new meeting(s) imported.");
            }

            _db.SetSetting(SettingLastPollResult, "ok");
            _db.SetSetting(SettingLastPollError, "");
        }
        catch (Exception ex)
        {
            // Writing the error status is guarded so that a database failure here cannot escape
            // the handler; cancellation also ends up here and is recorded as "error".
            try
            {
                _db.SetSetting(SettingLastPollResult, "error");
                _db.SetSetting(SettingLastPollError, ex.Message);
            }
            catch { /* the warning below still records the failure */ }
            Logger.Warn("[Fireflies] poll failed: " + ex.Message);
        }
        finally
        {
            // Cleared on every exit path, including the early return for an empty listing.
            _running = false;
        }
    }

    /// <summary>
    /// Writes the transcript, then tries the audio, then writes the metadata last. Recovery starts
    /// from the .json file, so a meeting whose metadata was never written is not rehydrated, and
    /// the status listing reports it as incomplete.
    /// </summary>
    private async Task<bool> ImportOneAsync(
        FirefliesService service,
        FirefliesMeeting meeting,
        string pendingDir,
        CancellationToken ct)
    {
        try
        {
            var audioPath = Path.Combine(pendingDir, meeting.Id + ".mp3");
            var txtPath = Path.Combine(pendingDir, meeting.Id + ".txt");
            var jsonPath = Path.Combine(pendingDir, meeting.Id + ".json");

            // The diarized transcript is the import's core artifact.
            var transcript = FirefliesService.RenderSpeakerLabelledTranscript(meeting);
            // A cancelled or failed write throws and is turned into false by the catch below.
            await File.WriteAllTextAsync(txtPath, transcript, ct);

            // Audio is optional context. A download can fail, or leave an empty file,
            // while the structured transcript remains valid and useful. Keep the
            // transcript-only item rather than discarding the meeting.
            if (!await service.DownloadAudioAsync(
                    meeting.AudioUrl, audioPath))
                Logger.Warn($"[Fireflies] audio download failed for {meeting.Id}; transcript-only pending.");

            // Rehydration reads back id, title, date and imported_at from this file; the id must
            // equal the file name for the set to count.
            await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(new
            {
                id = meeting.Id,
                title = meeting.Title,
                date = meeting.Date.ToString("o"),
                duration_seconds = meeting.DurationSeconds,
                speakers = meeting.Speakers,
                attendees = meeting.Attendees,
                imported_at = DateTime.UtcNow.ToString("o"),
            }, new JsonSerializerOptions { WriteIndented = true }), ct);

            // Rehydration uses the same key format, so it skips meetings that are already
            // registered, and a re-import replaces the entry.
            var attachmentKey = "fireflies-" + meeting.Id;
            // Audio becomes the source only when the file exists, is non-empty and is not a link;
            // the display name's extension follows the same choice.
            var downloadedAudio = IsNonEmptyRegularFile(audioPath);
            var displayName =
                $"{meeting.Date:yyyy-MM-dd} {SanitiseForFilename(meeting.Title)}{(downloadedAudio ? ".mp3" : ".txt")}";

            // The indexer replaces any existing entry with the same key.
            _toolRegistry.PendingAttachments[attachmentKey] = new AttachmentInfo
            {
                SourcePath = downloadedAudio ? audioPath : txtPath,
                OriginalFilename = displayName,
                IsTempFile = true,
                Transcript = transcript,
                PostedAt = DateTime.UtcNow,
            };

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, gives false; the poll loop then stops, or it
            // reports the cancellation.
            Logger.Warn($"[Fireflies] ImportOne '{meeting.Title}' ({meeting.Id}): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Keeps only the imported IDs and returns the title with the latest date; OrderByDescending is
    /// stable, so ties keep listing order. It returns null when nothing matches.
    /// </summary>
    internal static string? SelectNewestImportedTitle(
        IEnumerable<FirefliesMeeting> listedMeetings,
        ISet<string> importedMeetingIds)
    {
        return listedMeetings
            .Where(meeting => importedMeetingIds.Contains(meeting.Id))
            .OrderByDescending(meeting => meeting.Date)
            .Select(meeting => meeting.Title)
            .FirstOrDefault();
    }

    /// <summary>
    /// RoundtripKind keeps a stored "Z" or offset; ToUniversalTime treats a value with no offset as
    /// local time.
    /// </summary>
    private DateTime ReadLastSeenDate()
    {
        try
        {
            var raw = _db.GetSetting(SettingLastSeenDate);
            if (!string.IsNullOrWhiteSpace(raw)
                && DateTime.TryParse(raw, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.ToUniversalTime();
            }
        }
        catch { /* fall back to default window */ }

        // A fresh import looks back 14 days.
        return DateTime.UtcNow.AddDays(-14);
    }

    /// <summary>
    /// Recovers pending meetings from the importer's app-owned directory.
    /// <para>
    /// Files survive restarts, but the in-memory attachment entries do not. A diarized
    /// transcript is required, while audio is preferred but optional.
    /// </para>
    /// </summary>
    internal static int RehydratePendingAttachments(
        string pendingDir, IDictionary<string, AttachmentInfo>? pendingAttachments)
    {
        // A blank folder or a null dictionary recovers nothing.
        if (string.IsNullOrWhiteSpace(pendingDir) || pendingAttachments == null) return 0;
        // createIfMissing is false, so a missing folder passes this check and then returns 0 at
        // the existence test below.
        if (!TryGetTrustedPendingRoot(pendingDir, createIfMissing: false,
                out var pendingRoot, out var rootError))
        {
            Logger.Warn("[Fireflies] pending recovery refused the protected root: " + rootError);
            return 0;
        }
        if (!Directory.Exists(pendingRoot)) return 0;

        List<string> jsonFiles;
        try
        {
            // Only top-level .json files start a recovery; a listing failure is logged and
            // recovers nothing.
            jsonFiles = Directory.EnumerateFiles(
                pendingRoot, "*.json", SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Fireflies] pending recovery could not list '{pendingRoot}': {ex.Message}");
            return 0;
        }

        var recovered = 0;
        foreach (var jsonPath in jsonFiles)
        {
            try
            {
                var metadataInfo = new FileInfo(jsonPath);
                // Empty metadata files and metadata files that are links are skipped.
                if (metadataInfo.Length <= 0
                    || Modules.FloSync.Services.ReparseLinks.IsRealLink(metadataInfo))
                    continue;

                var fileId = Path.GetFileNameWithoutExtension(metadataInfo.Name);
                if (string.IsNullOrWhiteSpace(fileId)) continue;

                var audioPath = Path.Combine(pendingRoot, fileId + ".mp3");
                var txtPath = Path.Combine(pendingRoot, fileId + ".txt");

                var hasAudio = IsNonEmptyRegularFile(audioPath);
                var hasTranscript = IsNonEmptyRegularFile(txtPath);
                // A transcript is required; a set with only audio and metadata is not recovered.
                if (!hasTranscript)
                    continue;

                using var metaDoc = JsonDocument.Parse(File.ReadAllText(jsonPath));
                var root = metaDoc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                // The id inside the metadata must equal the file name exactly (ordinal), so
                // renamed or copied metadata is ignored.
                if (!TryGetPropertyIgnoreCase(root, "id", out var idElement)
                    || idElement.ValueKind != JsonValueKind.String
                    || !string.Equals(idElement.GetString(), fileId, StringComparison.Ordinal))
                {
                    continue;
                }
                var title = TryGetPropertyIgnoreCase(root, "title", out var titleElement)
                    && titleElement.ValueKind == JsonValueKind.String
                    ? titleElement.GetString() ?? "" : "";
                // Missing or unparsable dates fall back to the metadata file's creation time, and
                // imported_at to its last write time.
                var date = TryReadUtcDate(root, "date") ?? metadataInfo.CreationTimeUtc;
                var importedAt = TryReadUtcDate(root, "imported_at")
                    ?? metadataInfo.LastWriteTimeUtc;

                var transcript = File.ReadAllText(txtPath);
                // The length check above passes whitespace-only files, so this also skips
                // transcripts with no visible text.
                if (string.IsNullOrWhiteSpace(transcript)) continue;

                var key = "fireflies-" + fileId;
                // An existing entry is kept, so recovery never replaces one added by a poll.
                if (pendingAttachments.ContainsKey(key)) continue;

                pendingAttachments[key] = new AttachmentInfo
                {
                    SourcePath = hasAudio ? audioPath : txtPath,
                    OriginalFilename =
                        $"{date:yyyy-MM-dd} {SanitiseForFilename(title)}{(hasAudio ? ".mp3" : ".txt")}",
                    IsTempFile = true,
                    Transcript = transcript,
                    PostedAt = importedAt,
                };
                recovered++;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                Logger.Warn($"[Fireflies] pending recovery skipped '{Path.GetFileName(jsonPath)}': {ex.Message}");
            }
        }

        return recovered;
    }

    /// <summary>
    /// Enumerates only complete meeting artifacts from the importer's trusted directory.
    /// <para>
    /// Every partial artifact set is reported as incomplete until one exact metadata ID
    /// has a matching non-empty, readable transcript file.
    /// </para>
    /// </summary>
    internal static bool TryListPendingMeetingIds(
        string? pendingDir,
        out HashSet<string> meetingIds,
        out string? error)
    {
        // The set ignores case, while the metadata id check below is ordinal.
        meetingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        error = null;
        if (string.IsNullOrWhiteSpace(pendingDir))
        {
            error = "The protected pending folder is not configured.";
            return false;
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(pendingDir);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        // A missing folder means no pending meetings: the result is success with an empty set.
        if (!Directory.Exists(fullPath)) return true; // no pending files exist

        try
        {
            var root = new DirectoryInfo(fullPath);
            // Only the folder itself is tested for a link here; its ancestors are not walked.
            if (Modules.FloSync.Services.ReparseLinks.IsRealLink(root))
            {
                error = "The protected pending folder is a linked folder and was not trusted.";
                return false;
            }

            // The directory contains only Syderio-owned Fireflies intermediates. Keep
            // complete and incomplete artifact sets together: recovery needs both,
            // while notification logic counts the atomic meetings.
            var artifactIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any .json, .txt or .mp3 file adds its base name, so a lone X.mp3 puts X in the set;
            // with no X.json the set counts as incomplete.
            foreach (var path in Directory.EnumerateFiles(fullPath, "*", SearchOption.TopDirectoryOnly))
            {
                var extension = Path.GetExtension(path);
                if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var id = Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrWhiteSpace(id)) artifactIds.Add(id);
            }

            var hasIncompleteArtifacts = false;
            foreach (var fileId in artifactIds)
            {
                var jsonPath = Path.Combine(fullPath, fileId + ".json");
                var txtPath = Path.Combine(fullPath, fileId + ".txt");
                // A complete set needs non-empty metadata and a transcript with at least one
                // non-whitespace character; audio is not required.
                if (!IsNonEmptyRegularFile(jsonPath)
                    || !HasReadableTranscript(txtPath))
                {
                    hasIncompleteArtifacts = true;
                    continue;
                }

                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
                    var docRoot = doc.RootElement;
                    if (docRoot.ValueKind != JsonValueKind.Object
                        || !TryGetPropertyIgnoreCase(docRoot, "id", out var idElement)
                        || idElement.ValueKind != JsonValueKind.String
                        || string.IsNullOrWhiteSpace(idElement.GetString())
                        || !string.Equals(idElement.GetString(), fileId, StringComparison.Ordinal))
                    {
                        hasIncompleteArtifacts = true;
                        continue;
                    }
                    meetingIds.Add(fileId);
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
                {
                    Logger.Warn($"[Fireflies] pending status skipped '{fileId}': {ex.Message}");
                    hasIncompleteArtifacts = true;
                }
            }

            // One incomplete set makes the whole call return false, while meetingIds still holds
            // the complete sets that were found.
            if (hasIncompleteArtifacts)
            {
                error = "One or more protected pending meeting file sets were incomplete or unreadable.";
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException or System.Security.SecurityException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Resolves the trusted pending root and proves every existing path component and
    /// the immediate root is an ordinary real directory. User profiles and mapped drives
    /// can be redirected via junctions/symlinks.
    /// </summary>
    internal static bool TryGetTrustedPendingRoot(
        string? pendingDir,
        bool createIfMissing,
        out string root,
        out string error)
    {
        // root is empty on every failure path; blank input is rejected before any file system
        // access.
        root = "";
        error = "";
        if (string.IsNullOrWhiteSpace(pendingDir))
        {
            error = "The protected pending folder is not configured.";
            return false;
        }

        try
        {
            // Trailing separators are trimmed so that the parent walk starts at the folder itself,
            // whether or not the input ended with a separator.
            root = Path.GetFullPath(pendingDir).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Validate the entire existing ancestry.
            var ancestry = new Stack<string>();
            // Pushes the folder and each parent up to the volume root. Example: for a\b\c the
            // stack holds c, b, a, so a is checked first.
            for (string? cursor = root; !string.IsNullOrWhiteSpace(cursor);
                cursor = Directory.GetParent(cursor)?.FullName)
            {
                ancestry.Push(cursor);
            }
            while (ancestry.Count > 0)
            {
                var item = ancestry.Pop();
                // Every level that already exists must pass IsRealLink and IsRedirectingPath; one
                // failing level rejects the whole path.
                if (!Directory.Exists(item)) continue; // missing levels are created below
                if (Modules.FloSync.Services.ReparseLinks.IsRealLink(new DirectoryInfo(item))
                    || FloToolRegistry.IsRedirectingPath(item))
                {
                    error = "The protected pending folder passes through a linked folder and was not trusted.";
                    return false;
                }
            }

            // Created only after the existing ancestry passed, and then checked again because this
            // call may have just created it.
            if (createIfMissing) Directory.CreateDirectory(root);
            // Without creation, a missing folder still succeeds with root set, and callers test
            // for existence themselves.
            if (!Directory.Exists(root)) return true;

            var info = new DirectoryInfo(root);
            if (Modules.FloSync.Services.ReparseLinks.IsRealLink(info)
                || FloToolRegistry.IsRedirectingPath(root))
            {
                error = "The protected pending folder is a linked folder and was not trusted.";
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException
                                       or System.Security.SecurityException)
        {
            // root is reset so a failed verification never returns a usable path.
            root = "";
            error = "The protected pending folder could not be verified: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads 512 characters at a time and returns at the first non-whitespace character, so a large
    /// file is not read in full. The sharing flags allow reading while another handle holds the
    /// file open, and any error gives false.
    /// </summary>
    private static bool HasReadableTranscript(string path)
    {
        if (!IsNonEmptyRegularFile(path)) return false;
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var buffer = new char[512];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < read; i++)
                    if (!char.IsWhiteSpace(buffer[i])) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// False for a missing file, an empty file, a link, or any exception while inspecting it.
    /// </summary>
    private static bool IsNonEmptyRegularFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length > 0
                && !Modules.FloSync.Services.ReparseLinks.IsRealLink(info);
        }
        catch { return false; }
    }

    /// <summary>
    /// Null for a missing or non-string property or unparsable text; parsed values are converted to
    /// UTC.
    /// </summary>
    private static DateTime? TryReadUtcDate(JsonElement root, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(root, propertyName, out var element)
            || element.ValueKind != JsonValueKind.String) return null;
        return DateTime.TryParse(
            element.GetString(), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Linear scan; when the JSON has names differing only in case, the first match wins.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(
        JsonElement root, string propertyName, out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Drops the platform's invalid file-name characters plus both slash separators, collapses runs
    /// of spaces, and limits the result to 80 characters. Example: "a/b  c" becomes "ab c"; "///"
    /// leaves nothing and gives the fallback name.
    /// </summary>
    private static string SanitiseForFilename(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Fireflies meeting";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
            if (Array.IndexOf(invalid, c) < 0 && c != '\\' && c != '/') sb.Append(c);
        var sane = sb.ToString().Trim();
        while (sane.Contains("  ")) sane = sane.Replace("  ", " ");
        // Trimming after the cut removes a trailing space the truncation may expose.
        if (sane.Length > 80) sane = sane[..80].TrimEnd();
        return sane.Length == 0 ? "Fireflies meeting" : sane;
    }
}
