/*
 * Periodically copies diary audio notes from the Supabase REST and storage endpoints into locally
 * linked folders, and can transcribe them as well. A DispatcherTimer calls TickAsync every 90
 * seconds, and Start runs one tick at once. Each tick claims up to three rows through an RPC and
 * passes each one to MirrorOneAsync. MirrorOneAsync resolves the folder through the app's folder
 * templates, downloads through a .tmp file, marks the row mirrored, runs the transcription leg,
 * and frees the storage blob once the cloud row has a transcript. A claim is released through
 * another RPC when no folder resolves or mirroring throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Diary.Services
{
    /// <summary>
    /// Holds a timer, a Whisper client and per-instance caches. Start begins polling, Stop pauses
    /// it, and Dispose ends it and disposes the Whisper service.
    /// </summary>
    public sealed class DiaryAudioMirrorWorker : IDisposable
    {
        /// <summary>
        /// Bucket segment for both the download and the delete URLs, followed by the claim's
        /// storage path.
        /// </summary>
        private const string Bucket           = "diary-audio";
        private const int    PollIntervalSeconds = 90;
        /// <summary>
        /// Limits how many claims one tick takes. The loop also ends early on an empty claim, a
        /// not-linked skip or an exception.
        /// </summary>
        private const int    BatchLimitPerTick   = 3;

        private readonly SupabaseClient                _supabase;
        /// <summary>
        /// Sent as p_worker to the claim RPC and shown in logs, in the form name@machine.
        /// </summary>
        private readonly string                        _workerId;
        private readonly WhisperService                _whisper;
        private readonly DispatcherTimer               _timer;
        /// <summary>
        /// Set while a tick runs, so an overlapping Start call or timer tick returns at once
        /// instead of claiming in parallel.
        /// </summary>
        private volatile bool                          _running;
        private bool                                   _disposed;
        /// <summary>
        /// Makes the "Whisper not configured" warning appear once per worker instance rather than
        /// once per note.
        /// </summary>
        private bool                                   _loggedWhisperUnconfigured;
        /// <summary>
        /// Null until the first lookup. After that it holds the tenant flag for the worker's
        /// lifetime, including the true default chosen on failures.
        /// </summary>
        private bool?                                  _transcriptionEnabledCache;

        public DiaryAudioMirrorWorker(SupabaseClient supabase, string userDisplayName)
        {
            _supabase  = supabase;
            // A blank display name becomes "unknown", so an empty name on machine PC1 gives
            // "unknown@PC1".
            var nameSeg = string.IsNullOrWhiteSpace(userDisplayName) ? "unknown" : userDisplayName;
            _workerId  = $"{nameSeg}@{Environment.MachineName}";
            _whisper   = new WhisperService();
            _timer     = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollIntervalSeconds) };
            // TickAsync wraps its work after the guards in a catch-all, so failures are logged
            // rather than escaping this async void handler.
            _timer.Tick += async (_, _) => await TickAsync();
        }

        public void Start()
        {
            // Does nothing after Dispose or while the timer already runs, so repeated Start calls
            // don't add extra immediate ticks.
            if (_disposed || _timer.IsEnabled) return;
            _timer.Start();
            // Runs a tick now instead of waiting the first 90 seconds. The task is discarded
            // because TickAsync logs its own failures.
            _ = TickAsync();
            Logger.Info($"DiaryAudioMirrorWorker started as {_workerId} (poll every {PollIntervalSeconds}s).");
        }

        /// <summary>
        /// Stops only the timer: a tick already in progress runs to the end, and Start can resume
        /// polling later because it checks only _disposed and IsEnabled.
        /// </summary>
        public void Stop() => _timer.Stop();

        private async Task TickAsync()
        {
            // Skips this tick while an earlier one is still awaiting, for example when a long
            // download outlasts the 90-second interval.
            if (_running) return;
            // While signed out nothing is claimed; the next timer tick checks again.
            if (!_supabase.IsSignedIn) return;
            // Set before the first await and cleared in finally, so the guard covers the whole
            // tick even when it throws.
            _running = true;
            try
            {
                int processed = 0;
                for (int i = 0; i < BatchLimitPerTick; i++)
                {
                    // Null covers both an RPC error and an empty result, and either one ends the
                    // batch.
                    AudioClaim? claim = await ClaimNextAsync();
                    if (claim is null) break;

                    try
                    {
                        AudioMirrorResult outcome = await MirrorOneAsync(claim);
                        // Only Mirrored counts toward the summary log line.
                        if (outcome == AudioMirrorResult.Mirrored) processed++;
                        // MirrorOneAsync has already released this claim, so the rest of this
                        // tick's slots go unused.
                        if (outcome == AudioMirrorResult.SkippedNotLinked) break;
                    }
                    catch (Exception mirrorEx)
                    {
                        Logger.Warn($"DiaryAudioMirrorWorker: mirror failed for {claim.AudioId}: {mirrorEx.Message}");
                        // Hands the row back through the release RPC, then ends the batch so one
                        // failure stops this tick.
                        await ReleaseClaimAsync(claim.AudioId);
                        break;
                    }
                }
                if (processed > 0)
                    Logger.Info($"DiaryAudioMirrorWorker: mirrored {processed} audio note(s) on {_workerId}.");
            }
            catch (Exception ex)
            {
                // Catches failures from the claim step itself, such as HTTP errors, malformed JSON
                // or a missing required property.
                Logger.Warn($"DiaryAudioMirrorWorker tick failed: {ex.Message}");
            }
            finally
            {
                _running = false;
            }
        }

        // -----------------------------------------------------------------
        // Claim

        private async Task<AudioClaim?> ClaimNextAsync()
        {
            using HttpClient http = _supabase.CreateAuthenticatedHttp();
            // Serialises as {"p_worker":"name@machine"}.
            var body = JsonSerializer.Serialize(new { p_worker = _workerId });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_claim_next_audio_note")
            {
                Content = content,
            };
            req.Headers.Add("Accept", "application/json");

            using HttpResponseMessage resp = await http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            // A non-success status is logged with its body and treated as nothing to claim.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"diary_claim_next_audio_note RPC failed ({(int)resp.StatusCode}): {text}");
                return null;
            }

            using var doc = JsonDocument.Parse(text);
            // Expects a JSON array and uses only its first element.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;

            // audio_id, kind, storage_path and recorded_at are read with GetProperty and throw
            // when absent. mime_type and target_name default to "", and subject, parent_kind and
            // transcript become null when they are absent or JSON null.
            JsonElement row = doc.RootElement[0];
            return new AudioClaim(
                AudioId:     Guid.Parse(row.GetProperty("audio_id").GetString()!),
                Kind:        row.GetProperty("kind").GetString() ?? "voice_note",
                StoragePath: row.GetProperty("storage_path").GetString()!,
                MimeType:    row.TryGetProperty("mime_type", out var mime) ? (mime.GetString() ?? "") : "",
                RecordedAt:  row.GetProperty("recorded_at").GetString()!,
                Subject:     row.TryGetProperty("subject", out var sub) && sub.ValueKind != JsonValueKind.Null
                                ? sub.GetString()
                                : null,
                TargetName:  row.TryGetProperty("target_name", out var tn) ? (tn.GetString() ?? "") : "",
                AuthorEmail: row.TryGetProperty("author_email", out var ae) && ae.ValueKind != JsonValueKind.Null
                                ? (ae.GetString() ?? "")
                                : "",
                ParentKind:  row.TryGetProperty("parent_kind", out var pk) && pk.ValueKind != JsonValueKind.Null
                                ? pk.GetString()
                                : null,
                Transcript:  row.TryGetProperty("transcript", out var tr) && tr.ValueKind != JsonValueKind.Null
                                ? tr.GetString()
                                : null);
        }

        // -----------------------------------------------------------------
        // Download + write

        private async Task<AudioMirrorResult> MirrorOneAsync(AudioClaim claim)
        {
            using HttpClient http = _supabase.CreateAuthenticatedHttp();

            // Built before the folder check, from the date, kind, subject, author and id (see
            // BuildFilename).
            string filename = BuildFilename(claim);

            // With a blank target name no template lookup is made, so folder stays null and the
            // note takes the skip path.
            FolderTemplateService? folderTemplates = string.IsNullOrWhiteSpace(claim.TargetName)
                ? null
                : (Application.Current as App)?.FolderTemplates;
            // Kind "meeting" in any case maps to the meeting_recordings slot, and every other kind
            // maps to voice_notes.
            string? folder = string.Equals(claim.Kind, "meeting", StringComparison.OrdinalIgnoreCase)
                ? folderTemplates?.ResolvePathForWrite(claim.TargetName, "meeting_recordings")
                : folderTemplates?.ResolvePathForWrite(claim.TargetName, "voice_notes");

            // Null when there is no target name, the current Application isn't App, or the
            // resolver returns null.
            if (folder is null)
            {
                string kindLabel = string.Equals(claim.Kind, "meeting", StringComparison.OrdinalIgnoreCase)
                    ? "meeting recording" : "voice note";
                Logger.Info($"[Diary audio] {claim.TargetName} ({kindLabel}) — folder not linked / not on this machine, " +
                            "skipped (kept in cloud).");
                // Releases the claim without downloading anything, so the cloud copy stays as it
                // was.
                await ReleaseClaimAsync(claim.AudioId);
                return AudioMirrorResult.SkippedNotLinked;
            }

            string destPath = Path.Combine(folder, filename);
            // The download is written under a .tmp name first, so a partial download never sits
            // under the final filename.
            string tmpPath  = destPath + ".tmp";

            // ResponseHeadersRead lets the body stream straight into the temp file instead of
            // being buffered whole in memory.
            using (var req = new HttpRequestMessage(HttpMethod.Get, $"/storage/v1/object/{Bucket}/{claim.StoragePath}"))
            using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
            {
                // Throwing sends control to TickAsync's inner catch, which releases the claim and
                // ends the batch.
                if (!resp.IsSuccessStatusCode)
                {
                    string err = await resp.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(
                        $"Storage download failed ({(int)resp.StatusCode}) for {claim.StoragePath}: {err}");
                }

                await using (Stream s = await resp.Content.ReadAsStreamAsync())
                await using (var fs = File.Create(tmpPath))
                    await s.CopyToAsync(fs);
            }

            // An empty download is rejected, the temp file is removed on a best-effort basis, and
            // the claim is then released by the caller.
            if (new FileInfo(tmpPath).Length == 0)
            {
                try { File.Delete(tmpPath); } catch { /* ignore */ }
                throw new InvalidOperationException($"Storage returned 0 bytes for {claim.StoragePath}.");
            }

            // File.Move without overwrite fails when the target exists, so an existing file of
            // that name is deleted first and a re-mirrored note replaces it.
            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(tmpPath, destPath);

            // Reports the local filename to the server alongside the audio id.
            var markReqBody = new
            {
                p_audio_id = claim.AudioId.ToString(),
                p_local_filename = filename,
            };
            using (var markReq = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_audio_mark_mirrored")
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(markReqBody),
                    Encoding.UTF8,
                    "application/json"),
            })
            using (var markResp = await http.SendAsync(markReq))
            {
                // If marking fails, the exception leads to a release even though the audio file
                // has already been moved into place.
                if (!markResp.IsSuccessStatusCode)
                {
                    string txt = await markResp.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(
                        $"diary_audio_mark_mirrored RPC failed ({(int)markResp.StatusCode}): {txt}");
                }
            }

            Logger.Info($"DiaryAudioMirrorWorker: mirrored {claim.Kind} {claim.AudioId} → {destPath}");

            // -- Transcript leg ----------------------------------------
            try
            {
                // Errors are logged and swallowed so that a transcription problem never turns a
                // completed mirror into a release.
                await TryTranscribeAndWriteSiblingAsync(http, claim, destPath);
            }
            catch (Exception ex)
            {
                Logger.Warn($"DiaryAudioMirrorWorker: transcribe leg failed for {claim.AudioId}: {ex.Message}");
            }

            // -- Storage cleanup ---------------------------------------
            string? finalTranscript = await FetchTranscriptAsync(http, claim.AudioId);
            // Reads the transcript back from the cloud row instead of trusting the local outcome.
            // The blob is freed only when that transcript is non-blank, so a note whose
            // transcription was skipped or failed keeps its blob.
            if (!string.IsNullOrWhiteSpace(finalTranscript))
                await TryFreeStorageBlobAsync(http, claim);
            else
                Logger.Info(
                    $"DiaryAudioMirrorWorker: NOT freeing Storage for {claim.AudioId} — " +
                    "transcript is NULL on the cloud row; will retry transcribe on next tick.");

            // Returned even when transcription or storage cleanup did not happen.
            return AudioMirrorResult.Mirrored;
        }

        /// <summary>
        /// Deletes the storage object, then sets the row's storage_path to null. Every failure here
        /// is logged and never thrown.
        /// </summary>
        private async Task TryFreeStorageBlobAsync(HttpClient http, AudioClaim claim)
        {
            // When the tenant flag is false, the blob stays in storage.
            if (!await TenantFlags.UsesCloudSyncAsync(_supabase))
            {
                Logger.Info($"DiaryAudioMirrorWorker: tenant uses_cloud_sync=false — leaving Storage blob in place for {claim.AudioId} until per-machine ack sweep lands.");
                return;
            }

            try
            {
                using var delReq  = new HttpRequestMessage(HttpMethod.Delete, $"/storage/v1/object/{Bucket}/{claim.StoragePath}");
                using var delResp = await http.SendAsync(delReq);
                // A 404 counts as deleted, so a blob that is already missing still moves on to
                // clearing storage_path.
                if (!delResp.IsSuccessStatusCode && delResp.StatusCode != HttpStatusCode.NotFound)
                {
                    Logger.Warn($"DiaryAudioMirrorWorker: storage delete failed for {claim.AudioId} ({(int)delResp.StatusCode}). Blob may leak.");
                    return;
                }

                // Serialises as {"storage_path":null}.
                object body = new { storage_path = (string?)null };
                // The filter id=eq.<guid> in the query string limits the PATCH to this note's row.
                using var patchReq = new HttpRequestMessage(new HttpMethod("PATCH"), $"/rest/v1/diary_audio_notes?id=eq.{claim.AudioId}")
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
                };
                using var patchResp = await http.SendAsync(patchReq);
                // A failed PATCH only warns; the "freed" info line below is still written.
                if (!patchResp.IsSuccessStatusCode)
                    Logger.Warn($"DiaryAudioMirrorWorker: blob freed but storage_path PATCH failed for {claim.AudioId} ({(int)patchResp.StatusCode}) — row still points at a deleted blob.");

                Logger.Info($"DiaryAudioMirrorWorker: freed Storage blob for {claim.AudioId} ({claim.StoragePath}).");
            }
            catch (Exception ex)
            {
                Logger.Warn($"DiaryAudioMirrorWorker: storage delete exception for {claim.AudioId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks run in this order: personnel parent, Whisper configuration, tenant flag, existing
        /// transcript. Only after all of them does it call Whisper, and the cloud PATCH must
        /// succeed before the .txt file is written.
        /// </summary>
        private async Task TryTranscribeAndWriteSiblingAsync(HttpClient http, AudioClaim claim, string destAudioPath)
        {
            // Personnel audio is never transcribed. Unless its row already has a transcript, its
            // storage blob is also kept, because MirrorOneAsync frees a blob only when the
            // transcript is non-blank.
            if (string.Equals(claim.ParentKind, "personnel", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"DiaryAudioMirrorWorker: skipping transcription for personnel audio {claim.AudioId}.");
                return;
            }

            if (!WhisperService.IsConfigured)
            {
                if (!_loggedWhisperUnconfigured)
                {
                    Logger.Warn("DiaryAudioMirrorWorker: Whisper API key is empty in WhisperService.cs — "
                                + "transcription is dormant until the key is pasted and the build is refreshed.");
                    _loggedWhisperUnconfigured = true;
                }
                return;
            }

            // The first call fetches the tenant setting; later calls return the cached value.
            if (!await ResolveTranscriptionEnabledAsync(http))
            {
                Logger.Info($"DiaryAudioMirrorWorker: tenant has audio_transcription_enabled=false; skipping {claim.AudioId}.");
                return;
            }

            // A transcript already on the row is written to disk without calling Whisper or
            // patching the row.
            if (!string.IsNullOrWhiteSpace(claim.Transcript))
            {
                await WriteTxtSiblingAsync(destAudioPath, claim.Transcript);
                return;
            }

            // Reads the whole audio file into memory for the upload.
            byte[] audioBytes = await File.ReadAllBytesAsync(destAudioPath);
            string filename   = Path.GetFileName(destAudioPath);
            // An empty MIME type is sent as audio/mp4.
            string mime       = string.IsNullOrWhiteSpace(claim.MimeType) ? "audio/mp4" : claim.MimeType;

            string? transcript = await _whisper.TranscribeAsync(audioBytes, filename, mime);
            if (string.IsNullOrWhiteSpace(transcript))
            {
                Logger.Warn($"DiaryAudioMirrorWorker: Whisper returned no transcript for {claim.AudioId}" +
                              (_whisper.LastError != null ? $" ({_whisper.LastError})." : "."));
                return;
            }

            // Writes the cloud row first; the .txt file is written only after that PATCH succeeds.
            if (!await PatchTranscriptAsync(http, claim.AudioId, transcript))
            {
                Logger.Warn($"DiaryAudioMirrorWorker: PATCH diary_audio_notes.transcript failed for {claim.AudioId}; will not write .txt to disk to keep cloud as truth.");
                return;
            }

            await WriteTxtSiblingAsync(destAudioPath, transcript);
            Logger.Info($"DiaryAudioMirrorWorker: transcribed {claim.AudioId} ({transcript.Length} chars) → {Path.ChangeExtension(destAudioPath, ".txt")}");
        }

        /// <summary>
        /// Returns true for a non-success status, an empty array, a missing or null field, or any
        /// exception, and caches every result.
        /// </summary>
        private async Task<bool> ResolveTranscriptionEnabledAsync(HttpClient http)
        {
            if (_transcriptionEnabledCache.HasValue) return _transcriptionEnabledCache.Value;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "/rest/v1/tenant_settings?select=audio_transcription_enabled&limit=1");
                req.Headers.Add("Accept", "application/json");
                using var resp = await http.SendAsync(req);
                // Because this true result is cached, a failed lookup is not retried for the
                // worker's lifetime.
                if (!resp.IsSuccessStatusCode) { _transcriptionEnabledCache = true; return true; }

                string text = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                { _transcriptionEnabledCache = true; return true; }

                JsonElement row = doc.RootElement[0];
                if (!row.TryGetProperty("audio_transcription_enabled", out var flag) || flag.ValueKind == JsonValueKind.Null)
                { _transcriptionEnabledCache = true; return true; }

                // Only a JSON true enables transcription. A false value, a string such as "true",
                // or a number all disable it.
                bool value = flag.ValueKind == JsonValueKind.True;
                _transcriptionEnabledCache = value;
                return value;
            }
            catch
            {
                _transcriptionEnabledCache = true; // Default to enabled so a transient fetch failure doesn't permanently disable transcripts.
                return true;
            }
        }

        /// <summary>
        /// Returns null on a non-success status, an empty array, a null transcript or any
        /// exception, so the cleanup step treats errors as having no transcript.
        /// </summary>
        private static async Task<string?> FetchTranscriptAsync(HttpClient http, Guid audioId)
        {
            try
            {
                using var req = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"/rest/v1/diary_audio_notes?id=eq.{audioId}&select=transcript");
                req.Headers.Add("Accept", "application/json");
                using var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;

                string text = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return null;

                JsonElement row = doc.RootElement[0];
                if (!row.TryGetProperty("transcript", out var t) || t.ValueKind == JsonValueKind.Null)
                    return null;

                return t.GetString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets the transcript and a fixed provider label on the row and reports whether the status
        /// was a success. Exceptions are not caught here and reach MirrorOneAsync's transcript-leg
        /// catch.
        /// </summary>
        private static async Task<bool> PatchTranscriptAsync(HttpClient http, Guid audioId, string transcript)
        {
            var body = new Dictionary<string, object?>
            {
                ["transcript"]          = transcript,
                ["transcript_provider"] = "openai/whisper-1",
            };
            using var req = new HttpRequestMessage(
                new HttpMethod("PATCH"),
                $"/rest/v1/diary_audio_notes?id=eq.{audioId}")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var resp = await http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }

        /// <summary>
        /// Writes UTF-8 text without a byte-order mark through a .tmp file and a move. Failures are
        /// only logged.
        /// </summary>
        private static async Task WriteTxtSiblingAsync(string audioPath, string transcript)
        {
            // The name matches the audio file with a .txt extension, so note.m4a gets note.txt.
            string txtPath = Path.ChangeExtension(audioPath, ".txt");
            string tmp     = txtPath + ".tmp";
            try
            {
                await File.WriteAllTextAsync(tmp, transcript, new UTF8Encoding(false));
                if (File.Exists(txtPath)) File.Delete(txtPath);
                File.Move(tmp, txtPath);
            }
            catch (Exception ex)
            {
                Logger.Warn($"DiaryAudioMirrorWorker: write .txt sibling failed for {audioPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// The response status is not checked; only exceptions are logged.
        /// </summary>
        private async Task ReleaseClaimAsync(Guid audioId)
        {
            try
            {
                using HttpClient http = _supabase.CreateAuthenticatedHttp();
                var body = JsonSerializer.Serialize(new { p_audio_id = audioId.ToString() });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var req     = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_audio_release_claim")
                { Content = content };
                await http.SendAsync(req);
            }
            catch (Exception ex)
            {
                Logger.Warn($"diary_audio_release_claim failed for {audioId}: {ex.Message}");
            }
        }

        // -----------------------------------------------------------------
        // Filename helper

        private string BuildFilename(AudioClaim claim)
        {
            // Meeting names are date_subject_id8 or date_meeting_id8; voice notes are
            // date_author_subject_id8 or date_author_voice_id8. The id8 suffix keeps two notes on
            // the same day with the same subject and author from sharing a name.
            string datePrefix = DatePrefix(claim.RecordedAt);
            string ext        = ExtFromMime(claim.MimeType);
            string? subjectSlug = SubjectSlug(claim.Subject);

            if (string.Equals(claim.Kind, "meeting", StringComparison.OrdinalIgnoreCase))
            {
                // The first eight hex characters of the Guid in its default "D" format, for
                // example "3f2a9c1b".
                string shortId = claim.AudioId.ToString()[..8];
                if (subjectSlug is null)
                    return $"{datePrefix}_meeting_{shortId}.{ext}";
                return $"{datePrefix}_{subjectSlug}_{shortId}.{ext}";
            }
            else
            {
                // Uses the local part of the email, then replaces invalid filename characters and
                // spaces with underscores.
                string authorSlug = AuthorSlugFromEmail(claim.AuthorEmail);
                authorSlug = SanitiseFilename(authorSlug);
                string shortId = claim.AudioId.ToString()[..8];

                if (subjectSlug is null)
                {
                    return $"{datePrefix}_{authorSlug}_voice_{shortId}.{ext}";
                }
                return $"{datePrefix}_{authorSlug}_{subjectSlug}_{shortId}.{ext}";
            }
        }

        /// <summary>
        /// Parses the ISO timestamp and formats it as a local date. If parsing fails, today's local
        /// date is used.
        /// </summary>
        private static string DatePrefix(string recordedAtIso)
        {
            if (DateTimeOffset.TryParse(recordedAtIso, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dto))
            {
                // Converting to local time can shift the day: 23:30 UTC read on a UTC+2 machine is
                // labelled with the next day.
                return dto.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Checks substrings in order and the first match wins. "audio/mp4" gives m4a, "audio/mpeg"
        /// gives mp3, and "audio/webm;codecs=opus" gives webm. An empty or unmatched type also
        /// gives webm.
        /// </summary>
        private static string ExtFromMime(string mime)
        {
            string m = (mime ?? "").ToLowerInvariant();
            if (m.Contains("mp4") || m.Contains("m4a") || m.Contains("aac")) return "m4a";
            if (m.Contains("webm"))                                           return "webm";
            if (m.Contains("ogg"))                                            return "ogg";
            if (m.Contains("mpeg") || m.Contains("mp3"))                      return "mp3";
            if (m.Contains("wav"))                                            return "wav";
            return "webm";
        }

        /// <summary>
        /// Returns null for a blank subject, which makes BuildFilename use the "meeting" or "voice"
        /// placeholder. Otherwise the slug is sanitised and cut to 80 characters.
        /// </summary>
        private static string? SubjectSlug(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return null;
            string slug = SanitiseFilename(subject.Trim());
            if (slug.Length > 80) slug = slug[..80];
            return string.IsNullOrWhiteSpace(slug) ? null : slug;
        }

        /// <summary>
        /// Takes the text before the first '@'. A missing '@', or one at position 0, leaves the
        /// whole string.
        /// </summary>
        private static string AuthorSlugFromEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return "unknown";
            int at = email.IndexOf('@');
            return at > 0 ? email[..at] : email;
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars, which depends on the
        /// platform, and every space with '_'. For example, "Q3 plan/draft" becomes
        /// "Q3_plan_draft".
        /// </summary>
        private static string SanitiseFilename(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Replace(' ', '_');
        }

        /// <summary>
        /// Only the first call acts. It stops the timer and disposes Whisper, ignoring any errors,
        /// and does not wait for a tick already running.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer.Stop(); } catch { }
            try { _whisper.Dispose(); } catch { }
        }

        /// <summary>
        /// Holds the fields parsed from the first row returned by the claim RPC; optional columns
        /// carry the defaults chosen in ClaimNextAsync.
        /// </summary>
        private sealed record AudioClaim(
            Guid    AudioId,
            string  Kind,
            string  StoragePath,
            string  MimeType,
            string  RecordedAt,
            string? Subject,
            string  TargetName,
            string  AuthorEmail,
            string? ParentKind,
            string? Transcript);

        /// <summary>
        /// Mirrored counts toward the tick summary and SkippedNotLinked ends the batch. Failures
        /// are reported by throwing, not through this enum.
        /// </summary>
        private enum AudioMirrorResult { Mirrored, SkippedNotLinked }
    }
}
