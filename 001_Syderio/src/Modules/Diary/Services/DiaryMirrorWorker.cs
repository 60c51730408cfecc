/*
 * Pulls diary photo rows handed out one at a time by a Supabase RPC, writes each photo's bytes
 * into a local folder resolved from the row's target name, and reports the result back to the
 * database. A DispatcherTimer drives TickAsync, which loops ClaimNextAsync and MirrorOneAsync up
 * to the batch limit. On an error or an unresolved folder it calls ReleaseClaimAsync and ends the
 * tick. The worker id sent with each claim is built once, from the display name and the machine
 * name. No work happens until Start is called, and Stop or Dispose only halt the timer without
 * cancelling a tick already in flight.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.Diary.Services
{
    /// <summary>
    /// Background worker that mirrors diary_photos rows whose target folder
    /// is linked on THIS machine, then deletes the Storage blob.
    /// Polls every 60s when signed into a tenant.
    ///
    /// One instance per process is enough — claim/release uses worker_id so
    /// we don't double-mirror even under multiple-machine sync races.
    ///
    /// Algorithm per tick:
    ///   1. Call <c>diary_claim_next_photo(worker_id)</c> — returns one row,
    ///      or empty if no work.
    ///   2. If empty, sleep.
    ///   3. GET the file bytes from Storage.
    ///   4. Resolve target folder → write to disk → rename .tmp.
    ///   5. Call <c>diary_mark_mirrored(photo_id, filename)</c>.
    ///   6. DELETE the Storage object (best-effort).
    ///   7. PATCH diary_photos.blob_removed = true so peers see we're done
    ///      even if the direct Storage delete races with another worker.
    /// </summary>
    public sealed class DiaryMirrorWorker : IDisposable
    {
        /// <summary>
        /// Used in both the download and the delete URL, so both requests address the same Storage
        /// object.
        /// </summary>
        private const string Bucket = "diary-photos";
        private const int PollIntervalSeconds = 60;
        /// <summary>
        /// Caps the claims handled per tick, so one timer tick mirrors at most five photos and the
        /// rest wait for the next tick.
        /// </summary>
        private const int BatchLimitPerTick  = 5;

        private readonly SupabaseClient _supabase;
        private readonly string _workerId;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Re-entrancy flag: a tick that fires while an earlier TickAsync is still awaiting network
        /// or disk work returns at once instead of claiming in parallel.
        /// </summary>
        private volatile bool _running;
        private bool _disposed;

        public DiaryMirrorWorker(SupabaseClient supabase, string userDisplayName)
        {
            _supabase = supabase;
            // A blank or whitespace name becomes "unknown", giving an id such as "unknown@HOST1";
            // the server uses this id to attribute claims.
            string? name = string.IsNullOrWhiteSpace(userDisplayName) ? "unknown" : userDisplayName;
            _workerId = $"{name}@{Environment.MachineName}";
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PollIntervalSeconds) };
            // The async lambda is the timer's handler; TickAsync catches failures inside its own
            // try block, so they are logged rather than rethrown here.
            _timer.Tick += async (_, _) => await TickAsync();
        }

        public void Start()
        {
            if (_disposed) return;
            // Prevents a second Start from launching another immediate tick while the timer is
            // already running.
            if (_timer.IsEnabled) return;
            _timer.Start();
            // Runs a first tick right away instead of waiting a full interval; the task is
            // discarded and its outcome only shows in the log.
            _ = TickAsync();
            Logger.Info($"DiaryMirrorWorker started as {_workerId} (poll every {PollIntervalSeconds}s).");
        }

        /// <summary>
        /// Only pauses the timer, so a later Start resumes polling unless the worker has been
        /// disposed.
        /// </summary>
        public void Stop() => _timer.Stop();

        // === TICK ===================================================

        private async Task TickAsync()
        {
            // While signed out, each timer tick returns here without any HTTP call, and the timer
            // keeps running.
            if (_running || !_supabase.IsSignedIn) return;
            _running = true;
            try
            {
                int processed = 0;
                for (int i = 0; i < BatchLimitPerTick; i++)
                {
                    var claim = await ClaimNextAsync();
                    // Null covers three cases: no pending work, a failed RPC, and an empty result
                    // array.
                    if (claim is null) break;
                    try
                    {
                        var res = await MirrorOneAsync(claim);
                        // Only successful mirrors are counted; a skip caused by an unlinked folder
                        // ends the loop without adding to the count.
                        if (res == MirrorResult.Mirrored) processed++;
                        else if (res == MirrorResult.SkippedNotLinked) break; // sticky — stop this tick
                    }
                    catch (Exception ex)
                    {
                        // Reached when the download fails, Storage returns zero bytes, the file
                        // write fails, or diary_mark_mirrored fails.
                        Logger.Warn($"DiaryMirrorWorker: mirror failed for {claim.PhotoId}: {ex.Message}");
                        // Release the claim so someone else can retry.
                        await ReleaseClaimAsync(claim.PhotoId);
                        break; // back off after an error
                    }
                }
                if (processed > 0) Logger.Info($"DiaryMirrorWorker: mirrored {processed} photo(s) on {_workerId}.");
            }
            catch (Exception ex)
            {
                Logger.Warn("DiaryMirrorWorker tick failed: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the flag set and block
                // every later tick.
                _running = false;
            }
        }

        // === CLAIM ==================================================

        private sealed record MirrorClaim(
            Guid PhotoId,
            int  SequenceNumber,
            string FullResPath,
            DateTime EntryDate,
            string TargetName,
            DateTimeOffset? CapturedAt,
            string Caption);

        /// <summary>
        /// Sends the worker id to diary_claim_next_photo and maps only the first array element. A
        /// missing required field or a bad GUID throws here, outside TickAsync's inner try, so no
        /// release is attempted for that row.
        /// </summary>
        private async Task<MirrorClaim?> ClaimNextAsync()
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var body = new { p_worker_id = _workerId };
            var json = JsonSerializer.Serialize(body);
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_claim_next_photo")
            { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Add("Accept", "application/json");
            var resp = await http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"diary_claim_next_photo RPC failed ({(int)resp.StatusCode}): {text}");
                return null;
            }

            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            var row = doc.RootElement[0];

            DateTimeOffset? capturedAt = null;
            // captured_at is optional; when it is missing, not a string or unparseable it stays
            // null, and MirrorOneAsync falls back to entry_date.
            if (row.TryGetProperty("captured_at", out var caEl)
                && caEl.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(caEl.GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var ca))
            {
                capturedAt = ca;
            }

            // A missing or null target_name becomes "", which MirrorOneAsync treats as not linked.
            // A caption that is not a string also becomes "".
            return new MirrorClaim(
                PhotoId:        Guid.Parse(row.GetProperty("photo_id").GetString()!),
                SequenceNumber: row.GetProperty("sequence_number").GetInt32(),
                FullResPath:    row.GetProperty("full_res_path").GetString()!,
                EntryDate:      DateTime.Parse(row.GetProperty("entry_date").GetString()!),
                TargetName:     row.TryGetProperty("target_name", out var tnEl) ? tnEl.GetString() ?? "" : "",
                CapturedAt:     capturedAt,
                Caption:        row.TryGetProperty("caption", out var cEl) && cEl.ValueKind == JsonValueKind.String
                                ? cEl.GetString() ?? "" : "");
        }

        // === MIRROR ONE PHOTO =======================================

        private enum MirrorResult { Mirrored, SkippedNotLinked }

        private async Task<MirrorResult> MirrorOneAsync(MirrorClaim claim)
        {
            // 1. Download from Storage.
            using var http = _supabase.CreateAuthenticatedHttp();
            // FullResPath is inserted into the URL exactly as the row gives it.
            var dl = new HttpRequestMessage(HttpMethod.Get,
                $"/storage/v1/object/{Bucket}/{claim.FullResPath}");
            var dlResp = await http.SendAsync(dl);
            if (!dlResp.IsSuccessStatusCode)
            {
                var txt = await dlResp.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    $"Storage download failed ({(int)dlResp.StatusCode}) for {claim.FullResPath}: {txt}");
            }
            byte[] bytes = await dlResp.Content.ReadAsByteArrayAsync();
            // An empty body counts as a failure, so no empty file is written and the caller
            // releases the claim.
            if (bytes.Length == 0)
                throw new InvalidOperationException($"Storage returned 0 bytes for {claim.FullResPath}.");

            // 2. Resolve target folder → write file.
            var stamp = claim.CapturedAt ?? new DateTimeOffset(claim.EntryDate);
            // Date and time both come from the local-time stamp. At 14:05 with caption "Roof beams
            // north", the base name is the yyyy-MM-dd date, then "_14-05", then "_Roof beams".
            var dateStr = stamp.ToLocalTime().DateTime.ToString("yyyy-MM-dd");
            var timeStr = stamp.ToLocalTime().DateTime.ToString("HH-mm");
            var caption10 = First10ForFilename(claim.Caption);
            var baseName = string.IsNullOrEmpty(caption10)
                ? $"{dateStr}_{timeStr}"
                : $"{dateStr}_{timeStr}_{caption10}";

            // Resolves to null when the target name is blank, when Application.Current is not App,
            // when FolderTemplates is null, or when ResolvePathForWrite returns null.
            string? fullFolder = string.IsNullOrWhiteSpace(claim.TargetName)
                ? null
                : (Application.Current as App)?.FolderTemplates?.ResolvePathForWrite(
                    claim.TargetName, "photos_site", default);

            // Returning SkippedNotLinked after the release makes TickAsync end its loop, so the
            // row is offered again on a later tick.
            if (fullFolder is null)
            {
                // Folder not linked / not on this machine. Release the claim
                // so when the row finally materialises here we catch it.
                Logger.Info($"[Diary photo] {claim.TargetName} — folder not linked / not on this machine, skipped (kept in cloud).");
                await ReleaseClaimAsync(claim.PhotoId);
                return MirrorResult.SkippedNotLinked;
            }

            var fileName = baseName + ".jpg";
            // On a name clash the sequence number is appended, for example "_7.jpg". This is
            // checked only once, so an existing file with the suffixed name is replaced below.
            if (System.IO.File.Exists(System.IO.Path.Combine(fullFolder, fileName)))
                fileName = $"{baseName}_{claim.SequenceNumber}.jpg";

            var fullPath = System.IO.Path.Combine(fullFolder, fileName);
            var tmpPath  = fullPath + ".tmp";
            // The bytes go to a .tmp file first, so the final name appears only after the full
            // content has been written.
            await System.IO.File.WriteAllBytesAsync(tmpPath, bytes);
            // File.Move with two arguments throws if the destination exists, so any existing file
            // is deleted first.
            if (System.IO.File.Exists(fullPath)) System.IO.File.Delete(fullPath);
            System.IO.File.Move(tmpPath, fullPath);

            // 3. Mark mirrored.
            var markBody = new { p_photo_id = claim.PhotoId.ToString(), p_filename = fileName };
            // Only the bare file name is reported, not the local folder, which is
            // machine-specific.
            var markJson = JsonSerializer.Serialize(markBody);
            var markReq = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_mark_mirrored")
            { Content = new StringContent(markJson, Encoding.UTF8, "application/json") };
            var markResp = await http.SendAsync(markReq);
            // A failure here throws after the file is already on disk. The caller then releases
            // the claim, so a retry finds the name taken and writes a suffixed copy.
            if (!markResp.IsSuccessStatusCode)
            {
                var t = await markResp.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    $"diary_mark_mirrored RPC failed ({(int)markResp.StatusCode}): {t}");
            }

            // 4a. If this tenant uses cloud storage, drop the Storage blob
            //     and flag row.blob_removed = true so peers see "already gone".
            //     Tenants with uses_cloud_sync = false skip this and keep
            //     the blob in place.
            if (await TenantFlags.UsesCloudSyncAsync(_supabase))
            {
                // Delete failures are only logged; the photo still counts as mirrored because the
                // file and the mark are already done.
                try
                {
                    var del = new HttpRequestMessage(HttpMethod.Delete,
                        $"/storage/v1/object/{Bucket}/{claim.FullResPath}");
                    var dResp = await http.SendAsync(del);
                    if (!dResp.IsSuccessStatusCode)
                    {
                        var t = await dResp.Content.ReadAsStringAsync();
                        Logger.Warn($"Storage delete failed for {claim.FullResPath} ({(int)dResp.StatusCode}): {t}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Storage delete exception for {claim.FullResPath}: {ex.Message}");
                }

                try
                {
                    var patchBody = new { blob_removed = true };
                    var patchJson = JsonSerializer.Serialize(patchBody);
                    // PostgREST row filter "id=eq.<guid>" targets just this photo. The response is
                    // not inspected, and exceptions are swallowed.
                    var patchReq = new HttpRequestMessage(new HttpMethod("PATCH"),
                        $"/rest/v1/diary_photos?id=eq.{claim.PhotoId}")
                    { Content = new StringContent(patchJson, Encoding.UTF8, "application/json") };
                    var pResp = await http.SendAsync(patchReq);
                    _ = pResp;
                }
                catch { /* benign */ }
            }
            else
            {
                // Without cloud sync the blob and blob_removed are left untouched; only this log
                // line records the choice.
                Logger.Info($"DiaryMirrorWorker: tenant uses_cloud_sync=false — leaving Storage blob in place for {claim.PhotoId} until per-machine ack sweep lands.");
            }

            Logger.Info($"DiaryMirrorWorker: mirrored photo {claim.PhotoId} → {fullPath}");
            return MirrorResult.Mirrored;
        }

        /// <summary>
        /// Asks the server to drop this worker's claim on the row. Exceptions are logged, and the
        /// response status is not checked.
        /// </summary>
        private async Task ReleaseClaimAsync(Guid photoId)
        {
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                var body = new { p_photo_id = photoId.ToString() };
                var json = JsonSerializer.Serialize(body);
                var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_release_claim")
                { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                await http.SendAsync(req);
            }
            catch (Exception ex) { Logger.Warn($"diary_release_claim failed for {photoId}: {ex.Message}"); }
        }

        /// <summary>
        /// Trims the caption, replaces each invalid file-name character with '_', then keeps at
        /// most 10 characters and trims trailing spaces. For example, "a/b" becomes "a_b" and "Roof
        /// beams north" becomes "Roof beams".
        /// </summary>
        private static string First10ForFilename(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var clean = s.Trim();
            foreach (var bad in System.IO.Path.GetInvalidFileNameChars())
                clean = clean.Replace(bad, '_');
            return clean.Length > 10 ? clean.Substring(0, 10).TrimEnd() : clean;
        }

        /// <summary>
        /// Idempotent; it only stops the timer and sets the flag that makes Start a no-op. The Tick
        /// handler stays attached.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer.Stop(); } catch { /* ignore */ }
        }
    }
}
