/*
 * Polls the cloud from the UI thread and turns the signed-in user's unfiled diary entries and
 * register rows into PDFs in folders resolved on this machine, then copies their photos next to
 * them, emails the filed PDFs and frees cloud photo storage. TickAsync runs the passes in a fixed
 * order, and later passes depend on what earlier ones leave behind: a cloud mirrored_at stamp, a
 * filing-sidecar entry mapping a register id to its PDF basename, and per-photo acks. A _running
 * flag keeps ticks from overlapping. A static target cache and per-pass sidecar dictionaries cut
 * repeated lookups, and a retry gate fed by every mail failure can pause the email passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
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
    /// Desktop-side daemon for the diary register (daily diaries,
    /// instructions / NCRs / approvals). For the signed-in user:
    ///
    ///   * Every 120 s, pulls unmirrored <c>diary_*</c> rows.
    ///   * Looks up the row's <c>target_id</c> in <c>diary_targets</c> so
    ///     the PDF gets the project name in its header.
    ///   * Resolves the save folder via the folder templates — daily
    ///     diaries file into <c>diary</c>, registers into their own purpose
    ///     folder. A machine that doesn't have the target linked skips the
    ///     row entirely (kept in the cloud).
    ///   * Reads + updates the filing sidecar to allocate the per-prefix
    ///     sequential number, then renders a self-contained HTML PDF via
    ///     <see cref="HtmlToPdfRenderer"/> to
    ///     <c>&lt;folder&gt;/&lt;prefix&gt;NNN - Date - Subject.pdf</c>.
    ///   * Marks the cloud row mirrored, files its photos, emails the PDF
    ///     to the row's recipients and sweeps cloud photo storage.
    ///
    /// Always runs on the UI thread (DispatcherTimer). Disposed on sign-out.
    /// </summary>
    public sealed class DiaryRegisterMirrorWorker : IDisposable
    {
        /// <summary>
        /// Storage bucket for register photos. It forms the object URL
        /// /storage/v1/object/{bucket}/{full_res_path}, which is used both to download a photo in
        /// MirrorOnePhotoAsync and to delete it in the retention sweep.
        /// </summary>
        private const string PhotoBucket = "diary-photos";

        /// <summary>
        /// How often the worker polls.
        /// </summary>
        private const int PollIntervalSeconds = 120;

        /// <summary>
        /// Hard cap on rows processed per kind and per tick, so a backlog
        /// doesn't block the UI thread for long; the periodic tick drains
        /// the remainder in small bites.
        /// </summary>
        private const int BatchLimitPerTick = 20;

        /// <summary>
        /// Supplies the signed-in state, the current user id and access token, and authenticated
        /// HttpClients whose relative URLs resolve against the project's REST and storage
        /// endpoints.
        /// </summary>
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Identity of this worker, in the form "name@machine". It is the claim owner passed to the
        /// claim RPC, the machine key recorded in MirrorAcks, and the writer stamped on every
        /// emailed-sidecar entry.
        /// </summary>
        private readonly string _workerId;
        /// <summary>
        /// Owned by this worker: created in the constructor and disposed in Dispose. Both email
        /// passes send through its SendDetailedAsync.
        /// </summary>
        private readonly MailjetService _mailjet;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it. The
        /// worker must therefore be built on the UI thread for its passes to run there.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Re-entrancy guard for TickAsync. Awaits inside a tick hand control back to the
        /// dispatcher, so the timer or Start can fire again before the current tick has finished.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Set once by Dispose. After that, Start does nothing, so a disposed worker cannot be
        /// restarted.
        /// </summary>
        private bool _disposed;
        // Offset of the next page of unmirrored register photos for the orphan pass.
        private int _orphanPhotoOffset;

        // Per-session mail circuit breaker: once tripped, the email passes
        // stand down until it allows sending again.
        private readonly MailRetryGate _mailGate = new MailRetryGate();

        /// <summary>
        /// Builds the worker identity and the poll timer but does no network work. Polling begins
        /// only when Start is called.
        /// </summary>
        public DiaryRegisterMirrorWorker(SupabaseClient supabase, string userDisplayName)
        {
            _supabase = supabase;
            // A blank display name becomes "unknown". For example, a display name of "user" on
            // machine DESK-01 gives the worker id "user@DESK-01".
            var displayName = string.IsNullOrWhiteSpace(userDisplayName) ? "unknown" : userDisplayName;
            _workerId = displayName + "@" + Environment.MachineName;
            _mailjet = new MailjetService();
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(PollIntervalSeconds)
            };
            // The async lambda acts as an async-void event handler. TickAsync catches exceptions
            // from every pass itself, so failures end up in the log rather than on the dispatcher.
            _timer.Tick += async (_, _) => await TickAsync();
        }

        /// <summary>
        /// Starts the timer and runs one tick at once rather than waiting 120 s for the first Tick.
        /// The immediate tick is discarded fire-and-forget and guards itself through _running.
        /// </summary>
        public void Start()
        {
            // Returns early after Dispose or when the timer is already enabled. Calling Start
            // twice therefore triggers neither a second immediate tick nor a second log line.
            if (_disposed || _timer.IsEnabled) return;
            _timer.Start();
            _ = TickAsync();
            Logger.Info($"DiaryRegisterMirrorWorker started as {_workerId} (poll every {PollIntervalSeconds}s).");
        }

        /// <summary>
        /// Only stops the timer. A tick already in progress runs to completion, and Start can
        /// resume polling later because _disposed stays false.
        /// </summary>
        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Runs each pass once, in order. Diaries and registers are filed first so that the
        /// orphan-photo and email passes in the same tick can already find the new mirrored_at
        /// stamps and sidecar entries. The retention sweep runs last.
        /// </summary>
        private async Task TickAsync()
        {
            // A tick that is still awaiting network or disk returns here instead of running passes
            // alongside itself. For example, a slow tick that outlasts the 120 s interval makes
            // the next Tick a no-op.
            if (_running) return;
            // Signed out means no work at all. The timer keeps running, so polling resumes on its
            // own after sign-in.
            if (!_supabase.IsSignedIn) return;

            _running = true;
            try
            {
                // Each pass opens its own authenticated HttpClient and returns a count used only
                // for logging. Exceptions that a pass does not catch per row escape to the catch
                // below.
                var diaries = await MirrorDailyDiariesAsync();
                var registers = await MirrorRegistersAsync();
                // Runs after MirrorRegistersAsync, which writes each filed register into the
                // folder's sidecar on disk. The orphan pass reads the sidecar afresh, so it sees
                // parents filed earlier in this tick.
                var orphanPhotos = await MirrorOrphanRegisterPhotosAsync();
                // The three email passes only consider rows whose PDFs are already mirrored and
                // recorded in a filing sidecar. Running them after the mirror passes lets a
                // register filed this tick be emailed in the same tick.
                var emailedInstr = await EmailPendingInstructionsAsync();
                var emailedNcrs = await EmailPendingNcrsOrApprovalsAsync("diary_ncrs", kind: "ncr");
                var emailedApprs = await EmailPendingNcrsOrApprovalsAsync("diary_approvals", kind: "approval");
                var emails = emailedInstr + emailedNcrs + emailedApprs;
                // The count covers photos whose cloud full-res path was cleared. It is logged
                // separately, and only when above zero.
                var retailSweep = await SweepStorageRetentionAsync();
                if (retailSweep > 0)
                    Logger.Info($"DiaryRegisterMirrorWorker: storage retention swept {retailSweep} register-photo full(s).");
                // The summary line appears only when something was filed or emailed, so idle ticks
                // leave no trace in the log.
                if (diaries + registers + orphanPhotos + emails > 0)
                    Logger.Info($"DiaryRegisterMirrorWorker: {diaries} diary + {registers} register + {orphanPhotos} orphan photo + {emails} email(s) on {_workerId}.");
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-row try blocks, such as a thrown claim
                // request or a failing email-pass query. It skips every pass after the one that
                // threw until the next tick.
                Logger.Warn("DiaryRegisterMirrorWorker tick failed: " + ex.Message);
            }
            finally
            {
                // Always cleared, even after an exception, so a failed tick never blocks later
                // ticks.
                _running = false;
            }
        }

        /// <summary>
        /// Files up to 20 of this user's unmirrored, undeleted diary entries as "&lt;entry date&gt;
        /// Diary.pdf" in the target's diary folder, oldest date first, and stamps each one
        /// mirrored. Diary PDFs use no sidecar numbering. The return value counts PDFs both written
        /// and stamped; rows stamped because they were empty are not counted.
        /// </summary>
        private async Task<int> MirrorDailyDiariesAsync()
        {
            var myUserId = _supabase.CurrentUser?.Id;
            // Without a current user id the author filter could not be built, so the pass does
            // nothing.
            if (string.IsNullOrEmpty(myUserId)) return 0;
            using var http = _supabase.CreateAuthenticatedHttp();
            // PostgREST filter syntax: eq. matches this author, and is.null keeps rows that are
            // neither mirrored nor deleted. Rows come oldest entry_date first, capped at
            // BatchLimitPerTick.
            using var diaryReq = new HttpRequestMessage(HttpMethod.Get,
                $"/rest/v1/diary_entries?author_id=eq.{myUserId}&mirrored_at=is.null&deleted_at=is.null" +
                $"&select=*&order=entry_date.asc&limit={BatchLimitPerTick}");
            diaryReq.Headers.Add("Accept", "application/json");
            using var diaryResp = await http.SendAsync(diaryReq);
            // A failed query is logged and the pass returns zero. The rows remain unmirrored and
            // are fetched again on the next tick.
            if (!diaryResp.IsSuccessStatusCode)
            {
                Logger.Warn($"DiaryRegisterMirrorWorker: GET diary_entries failed ({(int)diaryResp.StatusCode}).");
                return 0;
            }
            var body = await diaryResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // Any non-array body, such as an error object, is treated the same as an empty result.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return 0;

            var count = 0;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                try
                {
                    // GetProperty throws when id is missing. The per-row catch then logs the
                    // failure and moves to the next row.
                    var entryId = row.GetProperty("id").GetString();
                    var targetId = row.TryGetProperty("target_id", out var np)
                        ? np.GetString() : null;
                    // A row without a target is skipped without being stamped. It stays in the
                    // unmirrored query and is returned again on every tick.
                    if (string.IsNullOrEmpty(targetId)) continue;

                    // entry_date is used as YMD text.
                    var entryDateRaw = row.TryGetProperty("entry_date", out var ep)
                        ? ep.GetString() ?? "" : "";
                    // Keeps only the yyyy-MM-dd part of the value, for example
                    // "2000-01-31T00:00:00" becomes "2000-01-31". Values shorter than 10
                    // characters are kept whole and go straight into the filename.
                    var entryDate = entryDateRaw.Length >= 10 ? entryDateRaw.Substring(0, 10) : entryDateRaw;

                    // Skip empty rows. PATCH mirrored_at=now and move on — no
                    // PDF needed for a row with no content.
                    var bodyText = Get(row, "body").Trim();
                    // The fields column is taken as raw JSON text. A missing property becomes "{}"
                    // so the emptiness test below treats it as no content.
                    var fieldsJson = row.TryGetProperty("fields", out var fp2) ? fp2.GetRawText() : "{}";
                    // The test for empty content is purely textual. Only exactly "{}" or "null"
                    // count as empty, so "{ }" or {"weather":null} still goes on to be rendered.
                    var fieldsEmpty = string.IsNullOrEmpty(fieldsJson)
                        || fieldsJson == "{}" || fieldsJson == "null";
                    // A row with neither body text nor fields gets its mirrored stamp without any
                    // PDF. The PATCH result is not checked, so if the PATCH fails, the row is
                    // simply picked up again next tick.
                    if (string.IsNullOrEmpty(bodyText) && fieldsEmpty)
                    {
                        await PatchMirroredAsync(http, "diary_entries", entryId);
                        continue;
                    }

                    // Look up the project so the PDF can name it.
                    var target = await FetchTargetAsync(http, targetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, "diary") : null;
                    // When the diary folder cannot be resolved on this machine, the row stays
                    // unmirrored in the cloud. A machine where the target is linked can file it on
                    // its own tick.
                    if (string.IsNullOrWhiteSpace(saveFolder))
                    {
                        Logger.Info($"[Diary register] {target?.Name ?? "unknown"} (daily PDF) — folder not linked / not on this machine, skipped (kept in cloud).");
                        continue;
                    }
                    // The name depends only on the date. A re-render for the same date in the same
                    // folder replaces the existing PDF rather than adding a second file.
                    var destName = entryDate + " Diary.pdf";
                    var destPath = Path.Combine(saveFolder, destName);
                    // Renders into "<name>.tmp" and renames afterwards, so the final name never
                    // points at a half-written PDF. If rendering throws, the existing file at
                    // destPath is left untouched.
                    var tmpPath = destPath + ".tmp";

                    // The null-forgiving target is sound here because saveFolder is null whenever
                    // target is null, and that case has already continued above.
                    var html = RenderDiaryHtml(row, target!.Name, entryDate, fieldsJson, bodyText);
                    await HtmlToPdfRenderer.RenderAsync(html, tmpPath);
                    // File.Move(string, string) throws when the destination exists, so any earlier
                    // copy is deleted first.
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tmpPath, destPath);

                    // If the PDF is written but the stamp fails, the row stays unmirrored. The
                    // next tick re-renders it and overwrites the same file, and it is not counted.
                    if (!await PatchMirroredAsync(http, "diary_entries", entryId))
                    {
                        Logger.Warn($"DiaryRegisterMirrorWorker: mark diary_entries {entryId} mirrored failed.");
                        continue;
                    }
                    Logger.Info($"DiaryRegisterMirrorWorker: mirrored diary {entryId} → {destPath}");
                    count++;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: diary row failed: {ex.Message}");
                }
            }
            return count;
        }

        /// <summary>
        /// Claims register rows one at a time through a server function, with at most 20 claims per
        /// tick across all three kinds. For each claimed row it fetches the row, resolves the
        /// kind's folder, allocates a per-prefix number from the folder's filing sidecar, renders
        /// the PDF, records the sidecar entry, marks the row mirrored and copies its photos. The
        /// return value counts PDFs plus photos.
        /// </summary>
        private async Task<int> MirrorRegistersAsync()
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            int count = 0;

            // Per-folder sidecar cache: a tick can mirror multiple rows for
            // the same folder and we don't want to re-read the file every
            // time. Keyed by save folder — the sidecar's identity — so
            // two targets sharing one folder share one numbering sequence.
            var sidecarByFolder = new Dictionary<string, Dictionary<string, FilingSidecar.Entry>>();

            // Each iteration claims exactly one row, and the loop ends at the first empty claim.
            // So one tick files at most BatchLimitPerTick registers in total, not 20 per kind.
            for (var i = 0; i < BatchLimitPerTick; i++)
            {
                // Atomic claim-and-fetch — the RPC returns exactly one row
                // (claimed) or zero rows (everything is already mirrored or
                // being handled by another worker).
                var claimed = await ClaimNextRegisterAsync(http);
                // Null covers both "nothing left to claim" and a failed RPC. Either way the pass
                // ends.
                if (claimed is null) break;
                var (kind, id) = claimed.Value;
                // This mapping runs before the try. An unknown kind therefore throws out of the
                // whole pass to TickAsync's catch, and ReleaseRegisterClaimAsync is not reached.
                var tableName = TableForRegisterKind(kind);

                try
                {
                    // Fetch the full row for PDF rendering.
                    using var rowReq = new HttpRequestMessage(HttpMethod.Get,
                        $"/rest/v1/{tableName}?id=eq.{id}&select=*");
                    rowReq.Headers.Add("Accept", "application/json");
                    using var rowResp = await http.SendAsync(rowReq);
                    // On a failed row fetch, a missing row, a missing target or an unlinked
                    // folder, the loop goes on to the next claim. The release RPC below is called
                    // only from the exception handler.
                    if (!rowResp.IsSuccessStatusCode)
                    {
                        Logger.Warn($"DiaryRegisterMirrorWorker: GET {tableName} {id} failed ({(int)rowResp.StatusCode}).");
                        continue;
                    }
                    var rowBody = await rowResp.Content.ReadAsStringAsync();
                    using var rowDoc = JsonDocument.Parse(rowBody);
                    if (rowDoc.RootElement.ValueKind != JsonValueKind.Array || rowDoc.RootElement.GetArrayLength() == 0)
                        continue;

                    // The filter is id=eq, so the first element is the claimed row itself.
                    var row = rowDoc.RootElement[0];
                    var targetId = row.TryGetProperty("target_id", out var tp)
                        ? tp.GetString() : null;
                    if (string.IsNullOrEmpty(targetId)) continue;

                    var target = await FetchTargetAsync(http, targetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, PurposeForRegisterKind(kind)) : null;
                    if (string.IsNullOrWhiteSpace(saveFolder))
                    {
                        Logger.Info($"[Diary register/{kind}] {target?.Name ?? "unknown"} — folder not linked / not on this machine, skipped (kept in cloud).");
                        continue;
                    }

                    // The first row for a folder reads its sidecar from disk. Later rows in the
                    // same tick reuse and extend the same dictionary, so each number allocated
                    // this tick is visible to the next allocation.
                    if (!sidecarByFolder.TryGetValue(saveFolder, out var sidecar))
                    {
                        sidecar = await FilingSidecar.ReadAsync(saveFolder);
                        sidecarByFolder[saveFolder] = sidecar;
                    }

                    // Compute next-filed number + filename, numbered per prefix.
                    var prefixCode = PrefixFor(kind, row);
                    var n = FilingSidecar.NextNumber(saveFolder, prefixCode, sidecar);
                    // The filing date comes from the kind's own date column. If it is missing or
                    // unreadable, today's local date is used.
                    var dateRaw = ExtractRegisterDate(row, kind);
                    var subjectFirst10 = First10Chars(Get(row, "subject"));
                    // D3 pads to three digits without truncating, so 7 becomes "007" and 1234
                    // stays "1234". Example: "NCR007 - yyyy-MM-dd - Cracked sl". With an empty
                    // subject the trailing " - " is trimmed off, giving "NCR007 - yyyy-MM-dd".
                    var baseName = $"{prefixCode}{n:D3} - {dateRaw} - {subjectFirst10}"
                        .TrimEnd(' ', '-');
                    var pdfPath = Path.Combine(saveFolder, baseName + ".pdf");
                    var tmpPath = pdfPath + ".tmp";

                    var html = RenderRegisterHtml(row, kind, target!.Name);
                    // The same temp-then-rename swap as diary PDFs. If rendering throws, the catch
                    // releases the claim, and the sidecar has not yet been updated.
                    await HtmlToPdfRenderer.RenderAsync(html, tmpPath);

                    if (File.Exists(pdfPath)) File.Delete(pdfPath);
                    File.Move(tmpPath, pdfPath);

                    // The entry is keyed by register id and stores the basename, prefix and
                    // number. It is written to disk immediately after the PDF exists, and the
                    // orphan-photo and email passes rely on it to find this PDF by id.
                    sidecar[id] = new FilingSidecar.Entry(baseName, prefixCode, n);
                    await FilingSidecar.WriteAsync(saveFolder, sidecar);

                    // Mark the register row as mirrored (prevents the worker
                    // from picking it up again on every tick).
                    if (!await MarkRegisterMirroredAsync(http, kind, id))
                    {
                        Logger.Warn($"DiaryRegisterMirrorWorker: mark {kind} {id} mirrored failed.");
                        continue;
                    }
                    Logger.Info($"DiaryRegisterMirrorWorker: mirrored {kind} {id} → {pdfPath}");
                    count++;

                    // Photo files take the register's basename, so they sort next to its PDF. The
                    // returned photo count is added to the pass total.
                    var photoCount = await MirrorPhotosForParentAsync(http, kind, id, saveFolder, baseName);
                    if (photoCount > 0) count += photoCount;
                }
                catch (Exception ex)
                {
                    // Any exception from fetching, rendering, file I/O or the sidecar releases the
                    // claim, so a later tick (on any machine) can claim the row again. Failures in
                    // the release itself are only logged.
                    Logger.Warn($"DiaryRegisterMirrorWorker: {kind} row failed: {ex.Message}");
                    await ReleaseRegisterClaimAsync(http, kind, id);
                }
            }
            return count;
        }

        /// <summary>Maps a kind string ("instruction" / "ncr" / "approval")
        /// back to the cloud table that owns it. The same kind strings are
        /// then mapped to per-purpose save roots by
        /// <see cref="PurposeForRegisterKind"/>.</summary>
        private static string TableForRegisterKind(string kind) => kind switch
        {
            "instruction" => "diary_instructions",
            "ncr"         => "diary_ncrs",
            "approval"    => "diary_approvals",
            _ => throw new InvalidOperationException("Unknown register kind: " + kind),
        };

        /// <summary>Calls the <c>diary_claim_next_register</c> Postgres
        /// function. Returns <c>(kind, id)</c> for a row whose PDF this
        /// worker instance now owns, so no other worker (or another tick
        /// from ourselves) can pick it up. Returns null if there's nothing
        /// left to mirror.
        ///
        /// If the rest of the work for this row fails the caller calls
        /// <see cref="ReleaseRegisterClaimAsync"/> so the next tick can
        /// retry.</summary>
        private async Task<(string kind, string id)?> ClaimNextRegisterAsync(HttpClient http)
        {
            // The anonymous object serialises to {"p_worker_id": ...}. PostgREST binds JSON body
            // keys to the function's named parameters, so these property names must match the SQL
            // function's argument names.
            var req = new
            {
                p_worker_id = _workerId,
            };
            using var rpc = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_claim_next_register")
            {
                Content = new StringContent(JsonSerializer.Serialize(req), System.Text.Encoding.UTF8, "application/json"),
            };
            rpc.Headers.Add("Accept", "application/json");
            using var resp = await http.SendAsync(rpc);
            // The body is read before the status check so that a failed call's log line includes
            // the server's error text.
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"diary_claim_next_register RPC failed ({(int)resp.StatusCode}): {body}");
                return null;
            }
            // A successful response carries an array with zero or one row.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            var row = doc.RootElement[0];
            var kind = row.TryGetProperty("kind", out var kp) ? kp.GetString() : null;
            var regId = row.TryGetProperty("register_id", out var ip) ? ip.GetString() : null;
            // A row missing either kind or register_id is handled like an empty claim and ends the
            // register loop for this tick.
            return (kind is null || regId is null) ? null : (kind, regId);
        }

        /// <summary>
        /// Calls the server-side mark function with the kind and id. It returns true on any 2xx
        /// response; the response body is never read.
        /// </summary>
        private async Task<bool> MarkRegisterMirroredAsync(HttpClient http, string kind, string id)
        {
            var req = new { p_kind = kind, p_id = id };
            using var rpc = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_register_mark_mirrored")
            {
                Content = new StringContent(JsonSerializer.Serialize(req), System.Text.Encoding.UTF8, "application/json"),
            };
            using var resp = await http.SendAsync(rpc);
            return resp.IsSuccessStatusCode;
        }

        /// <summary>
        /// Best-effort by design. The status code is ignored and exceptions are swallowed, so
        /// calling this from the register pass's catch block can never throw a second exception.
        /// </summary>
        private async Task ReleaseRegisterClaimAsync(HttpClient http, string kind, string id)
        {
            try
            {
                var req = new { p_kind = kind, p_id = id };
                using var rpc = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/diary_register_release_claim")
                {
                    Content = new StringContent(JsonSerializer.Serialize(req), System.Text.Encoding.UTF8, "application/json"),
                };
                await http.SendAsync(rpc);
            }
            catch (Exception ex)
            {
                Logger.Warn($"diary_register_release_claim failed for {kind} {id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sweep up diary_photos rows whose parent register is already mirrored
        /// but the photo itself isn't (created after the parent's tick passed,
        /// or upload order skewed by network retry).
        /// </summary>
        private async Task<int> MirrorOrphanRegisterPhotosAsync()
        {
            // Photos are not filtered by author in the query. Authorship is checked per parent
            // further down, so the author id must be known before any work starts.
            var myId = _supabase.CurrentUser?.Id;
            if (string.IsNullOrEmpty(myId)) return 0;
            // This pass pages through unmirrored register photos with full-res files using
            // _orphanPhotoOffset. It looks up each photo's parent, keeps only parents authored by
            // this user, and copies a photo only when its parent's PDF already has an entry in the
            // folder's filing sidecar.
            using var http = _supabase.CreateAuthenticatedHttp();

            // Grab unmirrored register photos (capped at BatchLimitPerTick),
            // then look up their parents per kind and keep only the ones
            // this user authored.
            using var photosReq = new HttpRequestMessage(HttpMethod.Get,
                "/rest/v1/diary_photos?parent_kind=in.(instruction,ncr,approval)&mirrored_at=is.null" +
                $"&full_res_path=not.is.null&select=*&order=id.asc&offset={_orphanPhotoOffset}&limit={BatchLimitPerTick}");
            // The query orders by id so that successive offsets walk a stable order across ticks.
            photosReq.Headers.Add("Accept", "application/json");
            using var photosResp = await http.SendAsync(photosReq);
            // A failed request returns before the offset update below, so the same page is
            // requested again next tick.
            if (!photosResp.IsSuccessStatusCode) return 0;
            var photosBody = await photosResp.Content.ReadAsStringAsync();
            using var photosDoc = JsonDocument.Parse(photosBody);
            var photoRows = photosDoc.RootElement.ValueKind == JsonValueKind.Array ? photosDoc.RootElement.GetArrayLength() : 0;
            // A full page advances the offset by 20 for the next tick; a shorter page, including
            // an empty or non-array result, resets it to 0. Example with 45 candidate rows: offset
            // 0, then 20, then 40 (5 rows returned), then back to 0.
            _orphanPhotoOffset = photoRows < BatchLimitPerTick ? 0 : _orphanPhotoOffset + BatchLimitPerTick;
            if (photosDoc.RootElement.ValueKind != JsonValueKind.Array || photosDoc.RootElement.GetArrayLength() == 0) return 0;

            // Group by parent kind to minimise the join lookups.
            var byKind = new Dictionary<string, HashSet<string>>();
            foreach (var p in photosDoc.RootElement.EnumerateArray())
            {
                var pKind = p.TryGetProperty("parent_kind", out var pkp) ? pkp.GetString() : null;
                // A JSON null parent_id is turned into a C# null here instead of letting GetString
                // run on it.
                var pId = p.TryGetProperty("parent_id", out var pip) && pip.ValueKind != JsonValueKind.Null
                    ? pip.GetString() : null;
                // Photos with any other parent kind are dropped, which leaves them out of
                // parentInfo and so out of the copy loop below.
                var table = pKind switch
                {
                    "instruction" => "diary_instructions",
                    "ncr"         => "diary_ncrs",
                    "approval"    => "diary_approvals",
                    _ => null,
                };
                if (table is null || pId is null) continue;
                // A HashSet per table removes duplicates, so several photos of one parent add its
                // id only once to the in.(...) list.
                if (!byKind.TryGetValue(table, out var ids)) { ids = new HashSet<string>(); byKind[table] = ids; }
                ids.Add(pId);
            }

            // For each kind, fetch target_id + author_id of the parents so
            // we can filter mirrored parents to THIS user.
            var parentInfo = new Dictionary<string, (string targetId, string authorId)>();
            // One GET per parent table, using PostgREST's in.(a,b,...) filter over the collected
            // ids. A failed table lookup simply leaves its photos out of parentInfo, and they are
            // skipped below.
            foreach (var (table, ids) in byKind)
            {
                var idList = string.Join(",", ids);
                using var pReq = new HttpRequestMessage(HttpMethod.Get,
                    $"/rest/v1/{table}?id=in.({idList})&select=id,target_id,author_id");
                pReq.Headers.Add("Accept", "application/json");
                using var pResp = await http.SendAsync(pReq);
                if (!pResp.IsSuccessStatusCode) continue;
                using var pDoc = JsonDocument.Parse(await pResp.Content.ReadAsStringAsync());
                if (pDoc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var p in pDoc.RootElement.EnumerateArray())
                {
                    var id = p.TryGetProperty("id", out var idp) ? idp.GetString() : null;
                    var tid = p.TryGetProperty("target_id", out var tp) ? tp.GetString() : null;
                    var aid = p.TryGetProperty("author_id", out var ap) ? ap.GetString() : null;
                    // Parents missing any of id, target_id or author_id are left out, and their
                    // photos are skipped. The dictionary is keyed by id alone across all three
                    // tables.
                    if (id != null && tid != null && aid != null) parentInfo[id] = (tid, aid);
                }
            }

            var count = 0;
            // A separate sidecar cache from the register pass. It is read from disk, so it
            // includes entries the register pass wrote earlier in this tick.
            var sidecarByFolder = new Dictionary<string, Dictionary<string, FilingSidecar.Entry>>();
            foreach (var p in photosDoc.RootElement.EnumerateArray())
            {
                try
                {
                    var photoId = p.GetProperty("id").GetString();
                    var parentKind = p.TryGetProperty("parent_kind", out var pkp) ? pkp.GetString() ?? "" : "";
                    var parentId = p.TryGetProperty("parent_id", out var pip) && pip.ValueKind != JsonValueKind.Null
                        ? pip.GetString() : null;
                    var fullPath = p.TryGetProperty("full_res_path", out var fp) && fp.ValueKind != JsonValueKind.Null
                        ? fp.GetString() : null;
                    // A missing or non-numeric sequence_number falls back to 1, which becomes the
                    // "photo1" suffix in the filename.
                    var seq = p.TryGetProperty("sequence_number", out var sp) && sp.ValueKind == JsonValueKind.Number
                        ? sp.GetInt32() : 1;
                    if (parentId is null || fullPath is null) continue;
                    if (!parentInfo.TryGetValue(parentId, out var info)) continue;
                    var targetId = info.targetId;
                    // Only the parent's author files its photos. Another user's worker handles
                    // photos of their own registers.
                    if (!string.Equals(info.authorId, myId, StringComparison.Ordinal)) continue;

                    var target = await FetchTargetAsync(http, targetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, PurposeForRegisterKind(parentKind)) : null;
                    if (string.IsNullOrWhiteSpace(saveFolder))
                    {
                        Logger.Info($"[Diary register photo] {target?.Name ?? "unknown"} — folder not linked / not on this machine, skipped (kept in cloud).");
                        continue;
                    }

                    if (!sidecarByFolder.TryGetValue(saveFolder!, out var sidecar))
                    {
                        sidecar = await FilingSidecar.ReadAsync(saveFolder!);
                        sidecarByFolder[saveFolder!] = sidecar;
                    }
                    // A parent without a sidecar entry has no PDF filed in this folder yet. The
                    // photo stays unmirrored, and a later tick comes back to it through the paging
                    // offset.
                    if (!sidecar.TryGetValue(parentId, out var parentEntry))
                        continue;   // Parent's PDF hasn't been mirrored yet.

                    // The photo is named after the parent's filed basename, so it lands beside
                    // that PDF exactly as if MirrorPhotosForParentAsync had copied it.
                    var ok = await MirrorOnePhotoAsync(http, photoId, fullPath, seq, saveFolder!, parentEntry.Basename);
                    if (ok) count++;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: orphan photo row failed: {ex.Message}");
                }
            }
            return count;
        }

        /// <summary>
        /// Storage retention sweep: after a register photo has been mirrored
        /// to the local folder, free the full-res file from cloud storage
        /// once it has been acknowledged (any machine with cloud sync, else
        /// every active machine). A 30-day backstop handles machines that
        /// have been off for too long.
        /// </summary>
        private async Task<int> SweepStorageRetentionAsync()
        {
            // Frees full-res register photos from cloud storage once they are safely filed
            // locally. For each mirrored photo of this user's registers it records this machine's
            // ack if the local copy exists, decides release with the tenant's rule OR'd with the
            // 30-day backstop, clears full_res_path, deletes the storage object and flags
            // storage_freed.
            var myUserId = _supabase.CurrentUser?.Id;
            if (string.IsNullOrEmpty(myUserId)) return 0;
            using var http = _supabase.CreateAuthenticatedHttp();

            // Only photos whose parent register this user authored are
            // freed here; other users' parents are handled by their own worker.
            using var newestReq = new HttpRequestMessage(HttpMethod.Get,
                "/rest/v1/diary_photos?parent_kind=in.(instruction,ncr,approval)" +
                "&mirrored_at=not.is.null&full_res_path=not.is.null" +
                $"&select=id,full_res_path,parent_kind,parent_id,mirrored_at,onedrive_filename&limit={BatchLimitPerTick}");
            // The query takes photos already mirrored that still hold a full-res path, capped at
            // BatchLimitPerTick. It has no author filter and no ordering; the author check is done
            // per row below.
            newestReq.Headers.Add("Accept", "application/json");
            using var newestResp = await http.SendAsync(newestReq);
            if (!newestResp.IsSuccessStatusCode) return 0;
            using var doc = JsonDocument.Parse(await newestResp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array ||
                doc.RootElement.GetArrayLength() == 0) return 0;

            // Photos mirrored before this instant count as expired. For example, a photo mirrored
            // 31 days ago is released even if no machine has acked it.
            var backstopCutoff = DateTimeOffset.UtcNow.AddDays(-30);
            // Read once per sweep. It selects between the any-machine-acked rule and the
            // all-active-machines-acked rule for every row in this batch.
            var usesCloudSync = await TenantFlags.UsesCloudSyncAsync(_supabase);
            var count = 0;
            foreach (var p in doc.RootElement.EnumerateArray())
            {
                try
                {
                    var photoId = p.GetProperty("id").GetString();
                    // GetProperty throws when a column is absent, and the per-row catch logs it.
                    // The query's not.is.null filter makes full_res_path present.
                    var fullPath = p.GetProperty("full_res_path").GetString();
                    var parentKind = p.GetProperty("parent_kind").GetString();
                    var parentId = p.TryGetProperty("parent_id", out var pip) && pip.ValueKind != JsonValueKind.Null
                        ? pip.GetString() : null;
                    var mirroredAtStr = p.TryGetProperty("mirrored_at", out var matp) && matp.ValueKind != JsonValueKind.Null
                        ? matp.GetString() : null;

                    if (parentId is null) continue;

                    // Resolve the parent's author_id + target_id by parent_kind.
                    // Skip rows whose author is not the caller.
                    var table = parentKind switch
                    {
                        "instruction" => "diary_instructions",
                        "ncr"         => "diary_ncrs",
                        "approval"    => "diary_approvals",
                        _ => null,
                    };
                    if (table is null) continue;
                    // One parent lookup per photo, with no batching as the orphan pass has. Only
                    // the author and target columns are selected.
                    using var parReq = new HttpRequestMessage(HttpMethod.Get,
                        $"/rest/v1/{table}?id=eq.{parentId}&select=author_id,target_id");
                    parReq.Headers.Add("Accept", "application/json");
                    using var parResp = await http.SendAsync(parReq);
                    if (!parResp.IsSuccessStatusCode) continue;
                    using var parDoc = JsonDocument.Parse(await parResp.Content.ReadAsStringAsync());
                    // A non-array response makes GetArrayLength throw, which the per-row catch
                    // turns into a logged skip.
                    if (parDoc.RootElement.GetArrayLength() == 0) continue;
                    var parentAuthor = parDoc.RootElement[0].TryGetProperty("author_id", out var pap)
                        ? pap.GetString() : null;
                    var parentTargetId = parDoc.RootElement[0].TryGetProperty("target_id", out var ptp)
                        ? ptp.GetString() : null;
                    // Ordinal comparison against the current user id; a null author never matches.
                    if (!string.Equals(parentAuthor, myUserId, StringComparison.Ordinal))
                        continue;
                    if (string.IsNullOrEmpty(parentTargetId)) continue;

                    var target = await FetchTargetAsync(http, parentTargetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, PurposeForRegisterKind(parentKind)) : null;
                    if (string.IsNullOrWhiteSpace(saveFolder)) continue;

                    // onedrive_filename is the name that MirrorOnePhotoAsync stored when it wrote
                    // the photo. The ack is recorded only while that file still exists in the
                    // resolved folder, so a deleted local copy does not count as an ack from this
                    // machine.
                    var localFilename = p.TryGetProperty("onedrive_filename", out var opp) && opp.ValueKind != JsonValueKind.Null
                        ? opp.GetString() : null;
                    if (!string.IsNullOrEmpty(localFilename))
                    {
                        var localFile = Path.Combine(saveFolder, localFilename);
                        if (File.Exists(localFile))
                            await MirrorAcks.RecordAsync(saveFolder, _workerId, photoId);
                    }

                    // Compose release condition: cloud_sync + any-machine,
                    // else every-active-machine. Either condition is OR'd with
                    // the 30-day backstop.
                    var backstopExpired = !string.IsNullOrEmpty(mirroredAtStr)
                        && DateTimeOffset.TryParse(mirroredAtStr, CultureInfo.InvariantCulture,
                                                   DateTimeStyles.RoundtripKind, out var mirroredAt)
                        && mirroredAt < backstopCutoff;
                    // backstopExpired is true only for a parseable mirrored_at older than the
                    // cutoff. A missing or unparseable value never triggers the backstop.
                    bool release;
                    string reason;
                    // Under cloud sync one ack from any machine is enough. Otherwise MirrorAcks
                    // must report every active machine as having acked the photo.
                    if (usesCloudSync)
                    {
                        var anyAcked = await MirrorAcks.AnyMachineAckedAsync(saveFolder, photoId);
                        release = anyAcked || backstopExpired;
                        // When both conditions hold, the reason names the ack rather than the
                        // backstop.
                        reason  = anyAcked ? "cloud-sync: any machine acked" : "30-day backstop";
                    }
                    else
                    {
                        var allAcked = await MirrorAcks.AllActiveMachinesAckedAsync(saveFolder, photoId);
                        release = allAcked || backstopExpired;
                        reason  = allAcked ? "all active machines acked" : "30-day backstop";
                    }
                    if (!release) continue;

                    // The row's path is cleared before the storage object is deleted. If this
                    // PATCH fails, nothing is deleted and the row qualifies again on a later
                    // sweep. Once cleared, the row drops out of every query here that requires
                    // full_res_path to be non-null.
                    using var clearReq = new HttpRequestMessage(HttpMethod.Patch,
                        "/rest/v1/diary_photos?id=eq." + photoId)
                    {
                        Content = new StringContent("{\"full_res_path\":null}", Encoding.UTF8, "application/json")
                    };
                    var cs = await http.SendAsync(clearReq);
                    if (!cs.IsSuccessStatusCode) continue;

                    try
                    {
                        using var delReq = new HttpRequestMessage(HttpMethod.Delete,
                            $"/storage/v1/object/{PhotoBucket}/{fullPath}");
                        // The delete response is not checked, and exceptions are swallowed. The
                        // path has already been cleared either way.
                        await http.SendAsync(delReq);
                    }
                    catch { /* best-effort */ }

                    try
                    {
                        using var freedReq = new HttpRequestMessage(HttpMethod.Patch,
                            "/rest/v1/diary_photos?id=eq." + photoId)
                        {
                            Content = new StringContent("{\"storage_freed\":true}", Encoding.UTF8, "application/json")
                        };
                        // Sets the storage_freed flag on the photo row. Like the delete, it is
                        // best-effort, and it does not affect the count.
                        await http.SendAsync(freedReq);
                    }
                    catch { /* best-effort */ }

                    Logger.Info($"DiaryRegisterMirrorWorker: retention sweep freed {photoId} ({reason}).");
                    // The count includes each row whose path was cleared, whatever happened with
                    // the delete and the flag.
                    count++;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: retention sweep row failed: {ex.Message}");
                }
            }
            return count;
        }

        /// <summary>
        /// Copies every unmirrored photo of one just-filed register, in ascending sequence_number
        /// order and with no row limit. Each photo goes through MirrorOnePhotoAsync, and the count
        /// is the number that fully succeeded.
        /// </summary>
        private async Task<int> MirrorPhotosForParentAsync(HttpClient http, string parentKind, string parentId,
                                                            string savePath, string basename)
        {
            using var photosReq = new HttpRequestMessage(HttpMethod.Get,
                "/rest/v1/diary_photos" +
                "?parent_kind=eq." + parentKind +
                "&parent_id=eq." + parentId +
                "&mirrored_at=is.null" +
                "&full_res_path=not.is.null" +
                "&select=id,full_res_path,sequence_number" +
                "&order=sequence_number.asc");
            photosReq.Headers.Add("Accept", "application/json");
            using var photosResp = await http.SendAsync(photosReq);
            // A failed query returns 0. The photos stay unmirrored and are picked up later by the
            // orphan pass.
            if (!photosResp.IsSuccessStatusCode) return 0;
            var body = await photosResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return 0;

            var count = 0;
            foreach (var p in doc.RootElement.EnumerateArray())
            {
                var photoId = p.GetProperty("id").GetString()!;
                // The null-forgiving operator is backed by the full_res_path=not.is.null filter in
                // the query.
                var fullPath = p.GetProperty("full_res_path").GetString()!;
                var seq = p.TryGetProperty("sequence_number", out var sp) && sp.ValueKind == JsonValueKind.Number
                    ? sp.GetInt32() : 1;
                if (await MirrorOnePhotoAsync(http, photoId, fullPath, seq, savePath, basename)) count++;
            }
            return count;
        }

        /// <summary>
        /// Downloads one photo, writes it next to the parent PDF as "&lt;basename&gt; -
        /// photo&lt;seq&gt;.jpg", stamps the cloud row mirrored with that filename, then records
        /// this worker's ack. Example: basename "SI003 - yyyy-MM-dd - Pour deck" with sequence 2
        /// gives "SI003 - yyyy-MM-dd - Pour deck - photo2.jpg". Every step must succeed for a true
        /// result; any exception returns false.
        /// </summary>
        private async Task<bool> MirrorOnePhotoAsync(HttpClient http, string photoId, string fullPath,
                                                     int seq, string savePath, string basename)
        {
            try
            {
                var dl = new HttpRequestMessage(HttpMethod.Get, $"/storage/v1/object/{PhotoBucket}/{fullPath}");
                var dr = await http.SendAsync(dl);
                if (!dr.IsSuccessStatusCode)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: photo {photoId} download {(int)dr.StatusCode}.");
                    return false;
                }
                var bytes = await dr.Content.ReadAsByteArrayAsync();
                // An empty download returns false without logging, so the row stays unmirrored for
                // a later attempt.
                if (bytes.Length == 0) return false;

                var filename = $"{basename} - photo{seq}.jpg";
                var destPath = Path.Combine(savePath, filename);
                var tmpPath = destPath + ".tmp";
                // Bytes are written to a .tmp file and then renamed into place. A retry after an
                // earlier failure overwrites the photo file rather than erroring.
                await File.WriteAllBytesAsync(tmpPath, bytes);
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(tmpPath, destPath);

                // Both timestamps use ISO 8601 round-trip format. The filename is stored so the
                // retention sweep can later confirm the local copy exists before acking.
                var body = new
                {
                    mirrored_at = DateTimeOffset.UtcNow.ToString("o"),
                    mirrored_to_onedrive_at = DateTimeOffset.UtcNow.ToString("o"),
                    onedrive_filename = filename,
                };
                using var patch = new HttpRequestMessage(HttpMethod.Patch,
                    "/rest/v1/diary_photos?id=eq." + photoId)
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                };
                var pr = await http.SendAsync(patch);
                // If the stamp fails, the file is already on disk but the row stays unmirrored. A
                // later pass downloads it again and replaces the file.
                if (!pr.IsSuccessStatusCode)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: mark register-photo {photoId} mirrored failed ({(int)pr.StatusCode}).");
                    return false;
                }
                // The ack is recorded only after the cloud row is marked mirrored. The retention
                // sweep reads these acks when deciding whether to free storage.
                await MirrorAcks.RecordAsync(savePath, _workerId, photoId);
                Logger.Info($"DiaryRegisterMirrorWorker: mirrored register photo {photoId} → {destPath}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"DiaryRegisterMirrorWorker: photo {photoId} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Records a failed email send for one register document (one
        /// diary_ncrs/diary_approvals row, or one set of instruction
        /// recipients), classifying MailjetService's structured result:
        ///
        ///  * FailedPermanent (e.g. a document too big for the recipients'
        ///    mail providers) — kept unsent, stamped as failed in the emailed
        ///    sidecar and recorded for manual transmission; never retried.
        ///  * RetryNextDay (daily mail limit) — stays queued; returns true so
        ///    the caller stops the whole pass.
        ///  * RetryWhenSignedIn — same, waits for the next sign-in.
        ///  * Anything else — stays queued, the next tick retries.
        ///
        /// Every branch feeds _mailGate so a persistent failure pauses the
        /// email passes.
        /// </summary>
        private async Task<bool> HandleMailFailureAsync(
            MailjetService.SendResult result, string what,
            string targetId, string saveFolder,
            Dictionary<string, EmailedSidecar.Entry> emailed,
            IReadOnlyList<string> sidecarKeys, IReadOnlyList<string> rowIds,
            string document, IReadOnlyList<string> recipientEmails)
        {
            // A too-large result gets a descriptive reason built from the document label, the byte
            // size and the recipient list. Other failures use the service's error text, or a fixed
            // fallback when there is none.
            var reason = result.IsTooLarge
                ? RegisterMailFailures.TooLargeReason(document, result.TooLargeBytes!.Value, recipientEmails)
                : result.Error ?? "no reason given";

            // Every failure outcome is fed to the gate together with the current access token and
            // time. CanSend, checked at the start of each email pass, then decides whether later
            // passes may run.
            _mailGate.Record(result, _supabase.CurrentAccessToken, DateTime.UtcNow);

            switch (result.Disposition)
            {
                case MailSendDisposition.FailedPermanent:
                {
                    // Stamps every affected sidecar key with one failure stamp. Because the dedupe
                    // checks key presence only, these keys then count as handled and are never
                    // sent again; they are only surfaced again for manual transmission.
                    var stamp = DateTimeOffset.UtcNow.ToString("o");
                    foreach (var key in sidecarKeys)
                        emailed[key] = new EmailedSidecar.Entry(stamp, "failed-permanent: " + reason, _workerId);
                    await EmailedSidecar.WriteAsync(saveFolder, emailed);
                    RegisterMailFailures.Record(new RegisterMailFailure(
                        targetId, saveFolder, what, reason, sidecarKeys, rowIds), true);
                    Logger.Warn($"DiaryRegisterMirrorWorker: email for {what} cannot be sent ({reason}); kept unsent, recorded as failed in {saveFolder}\\.syderio-emailed.json, no more retries.");
                    // Returning false lets the caller continue with its next document, since a
                    // permanent failure is tied to this document alone.
                    return false;
                }
                case MailSendDisposition.RetryNextDay:
                    Logger.Warn($"DiaryRegisterMirrorWorker: daily mail limit reached while sending {what}; kept queued, mail paused until tomorrow.");
                    // Returning true makes the caller return straight away, so no further sends
                    // are tried in this pass.
                    return true;
                case MailSendDisposition.RetryWhenSignedIn:
                    Logger.Warn($"DiaryRegisterMirrorWorker: not signed in to Syderio while sending {what}; kept queued until the next sign-in.");
                    return true;
                // Nothing is written to the sidecar or the cloud. The recipients stay pending and
                // are retried next tick, provided the gate allows it.
                default:
                    Logger.Warn($"DiaryRegisterMirrorWorker: email send failed for {what} ({reason}); not marked sent, will retry next tick.");
                    return false;
            }
        }

        /// <summary>
        /// Scans diary_instruction_recipients with sent_at IS NULL, groups
        /// them by instruction and, for instructions authored by the current
        /// user that are already mirrored (PDF filed), sends one email with
        /// the filed PDF attached to every valid recipient, then stamps
        /// sent_at + mailjet_message_id via PATCH and records them in the
        /// emailed sidecar (.syderio-emailed.json) so a recipient is never
        /// re-emailed. Recipients without a usable address are marked
        /// skipped in the sidecar.
        /// </summary>
        private async Task<int> EmailPendingInstructionsAsync()
        {
            // Works from pending recipient rows rather than instructions. The author, mirrored and
            // not-deleted checks happen later, one instruction at a time.
            var myUserId = _supabase.CurrentUser?.Id;
            if (string.IsNullOrEmpty(myUserId)) return 0;
            // Per-session mail circuit breaker — see MailRetryGate.
            if (!_mailGate.CanSend(_supabase.CurrentAccessToken, DateTime.UtcNow)) return 0;
            using var http = _supabase.CreateAuthenticatedHttp();

            // 1. Find unsent recipients, capped at 80 per tick, excluding
            //    rows still cooling down after a prior failure
            //    (RegisterMailFailures.BuildSkipFilter).
            using var pendingReq = new HttpRequestMessage(HttpMethod.Get,
                $"/rest/v1/diary_instruction_recipients?sent_at=is.null" +
                $"&select=*&order=created_at.asc&limit={80}" +
                RegisterMailFailures.BuildSkipFilter(DateTime.UtcNow));
            // The limit of 80 recipient rows, oldest first, leaves room for several instructions
            // per tick. The skip filter appended to the query leaves out recipients still in a
            // cool-down.
            pendingReq.Headers.Add("Accept", "application/json");
            using var pendingResp = await http.SendAsync(pendingReq);
            if (!pendingResp.IsSuccessStatusCode)
            {
                Logger.Warn($"DiaryRegisterMirrorWorker: GET diary_instruction_recipients failed ({(int)pendingResp.StatusCode}).");
                return 0;
            }
            var body = await pendingResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return 0;

            // Group by instruction_id so we send one email per instruction.
            var groups = new Dictionary<string, List<JsonElement>>();
            // Recipient rows whose instruction_id is missing or not a string are skipped and never
            // grouped.
            foreach (var recip in doc.RootElement.EnumerateArray())
            {
                if (!recip.TryGetProperty("instruction_id", out var ip) || ip.ValueKind != JsonValueKind.String)
                    continue;
                var instructionId = ip.GetString()!;
                if (!groups.TryGetValue(instructionId, out var list))
                {
                    list = new List<JsonElement>();
                    groups[instructionId] = list;
                }
                // Clone detaches each element from doc, so the grouped recipients stay independent
                // of that parsed document.
                list.Add(recip.Clone());
            }

            int sentCount = 0;
            // Each instruction group is handled inside its own try, so one failing instruction
            // does not stop the others.
            foreach (var (instructionId, recipients) in groups)
            {
                try
                {
                    // 2. Fetch the instruction itself to gate on
                    //    author_id == me && mirrored_at != null && !deleted.
                    using var instrReq = new HttpRequestMessage(HttpMethod.Get,
                        $"/rest/v1/diary_instructions?id=eq.{instructionId}" +
                        $"&author_id=eq.{myUserId}&deleted_at=is.null&mirrored_at=not.is.null" +
                        $"&select=*");
                    // No match for the filter means another author, not yet mirrored, or deleted.
                    // The recipients stay pending and come back on the next tick.
                    instrReq.Headers.Add("Accept", "application/json");
                    using var instrResp = await http.SendAsync(instrReq);
                    if (!instrResp.IsSuccessStatusCode) continue;
                    body = await instrResp.Content.ReadAsStringAsync();
                    using var instrDoc = JsonDocument.Parse(body);
                    // GetArrayLength throws on a non-array body, and the group's catch logs it.
                    if (instrDoc.RootElement.GetArrayLength() == 0) continue;

                    var instr = instrDoc.RootElement[0];
                    var targetId = instr.TryGetProperty("target_id", out var tp)
                        ? tp.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(targetId)) continue;

                    var target = await FetchTargetAsync(http, targetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, "instructions") : null;
                    if (string.IsNullOrWhiteSpace(saveFolder)) continue;
                    // A folder path that resolves but does not exist on disk also skips the group,
                    // with no cool-down.
                    if (!Directory.Exists(saveFolder)) continue;

                    // recipientIds must be gathered before the PDF read so
                    // the missing-PDF cool-down can target the right rows.
                    var recipientIds = recipients
                        .Select(r => r.GetProperty("id").GetString()!)
                        .ToList();

                    // Read from disk for every instruction, with no cache. The entry gives the
                    // basename of the PDF that the register pass filed.
                    var sidecar = await FilingSidecar.ReadAsync(saveFolder);
                    // Without an entry, SkipFor puts these recipient ids into a cool-down.
                    // BuildSkipFilter then keeps them out of the pending query until it expires.
                    if (!sidecar.TryGetValue(instructionId, out var entry))
                    {
                        // PDF not filed in this folder yet: cool the
                        // recipients down and retry later.
                        RegisterMailFailures.SkipFor(recipientIds,
                            RegisterMailFailures.MissingPdfSkip, DateTime.UtcNow);
                        continue;
                    }
                    // The attachment path is rebuilt from the sidecar basename. If the file was
                    // renamed or deleted, the same cool-down applies.
                    var pdfPath = Path.Combine(saveFolder, entry.Basename + ".pdf");
                    if (!File.Exists(pdfPath))
                    {
                        RegisterMailFailures.SkipFor(recipientIds,
                            RegisterMailFailures.MissingPdfSkip, DateTime.UtcNow);
                        continue;
                    }

                    // 3. Sidecar dedupe — filter recipients already emailed
                    //    in a previous session so a worker restart never
                    //    re-emails a recipient.
                    var emailed = await EmailedSidecar.ReadAsync(saveFolder);

                    // Surface permanently-failed recipients for manual
                    // transmission — they stay unsent.
                    var failedIds = recipientIds
                        .Where(k => emailed.TryGetValue(k, out var fe)
                                    && EmailedSidecar.IsFailedPermanent(fe))
                        .ToList();
                    // Recipients already stamped failed-permanent are reported again on each pass
                    // under a label such as "Site Instruction <ref>". Only the first one's reason
                    // is shown, and the same id list is passed for both key sets.
                    if (failedIds.Count > 0)
                        RegisterMailFailures.Record(new RegisterMailFailure(
                            targetId, saveFolder,
                            (InstructionTypeLabel(instr) + " " + Get(instr, "local_ref")).Trim(),
                            EmailedSidecar.FailedReason(emailed[failedIds[0]]), failedIds, failedIds), false);

                    // Any sidecar entry removes a recipient from the send: sent, invalid-skipped
                    // and failed-permanent alike. Only recipients with no entry at all go on.
                    var pendingRecipients = recipients
                        .Where(r => !emailed.ContainsKey(r.GetProperty("id").GetString()!))
                        .ToList();
                    if (pendingRecipients.Count == 0) continue;

                    // 4. Split pending recipients into valid / invalid email.
                    var validRecipients = new List<(string email, string name, string recipientRowId)>();
                    var invalidRecipients = new List<(string rawEmail, string recipientRowId)>();
                    foreach (var recip in pendingRecipients)
                    {
                        var rid = recip.GetProperty("id").GetString()!;
                        var rawEmail = recip.TryGetProperty("email", out var ep) && ep.ValueKind == JsonValueKind.String
                            ? ep.GetString() ?? "" : "";
                        var rawRole = recip.TryGetProperty("role", out var rp) ? rp.GetString() ?? "" : "";
                        var displayName = recip.TryGetProperty("display_name", out var dp) && dp.ValueKind == JsonValueKind.String
                            ? dp.GetString() ?? "" : "";
                        // A recipient without a display name gets a label of the capitalised role
                        // followed by the address, produced by RecipientDisplayName.
                        if (LooksLikeEmail(rawEmail))
                            validRecipients.Add((rawEmail, string.IsNullOrWhiteSpace(displayName) ? RecipientDisplayName(rawRole, rawEmail) : displayName, rid));
                        else
                            invalidRecipients.Add((rawEmail, rid));
                    }
                    // With no valid address left, the invalid ones are stamped in the sidecar
                    // and their cloud sent_at is set, so they leave the pending query.
                    if (validRecipients.Count == 0)
                    {
                        // Stamp every non-email recipient off in the sidecar so we don't loop on them forever.
                        var now = DateTimeOffset.UtcNow;
                        // When no pending recipient has a usable address, every invalid one is
                        // stamped in the sidecar and has its cloud sent_at set with a null message
                        // id. Both stamps remove it from future pending queries.
                        var nowIso = now.ToString("o");
                        foreach (var (_, rid) in invalidRecipients)
                        {
                            emailed[rid] = new EmailedSidecar.Entry(nowIso, "invalid-email-skipped", _workerId);
                            await PatchRecipientSentAsync(http, rid, nowIso, null);
                        }
                        // The sidecar is written once after all stamps, and the instruction is
                        // skipped without sending anything.
                        await EmailedSidecar.WriteAsync(saveFolder, emailed);
                        Logger.Warn($"DiaryRegisterMirrorWorker: instruction {instructionId} has {recipients.Count} recipient(s) but none look like an email — marked sidecar-skipped.");
                        continue;
                    }

                    var kindLabel = InstructionTypeLabel(instr);
                    var localRef = Get(instr, "local_ref");
                    var subject = Get(instr, "subject");
                    var body2 = Get(instr, "body");
                    var issuedAt = ExtractDateString(instr, "issued_on_site_date") ?? "";
                    // Produces a subject such as "<project> — Site Instruction <local ref>:
                    // <subject>". The target is non-null here because saveFolder resolved.
                    var emailSubject = $"{target!.Name} — {kindLabel} {localRef}: {subject}";
                    var textBody = BuildEmailText(target.Name, kindLabel, localRef, subject, body2, issuedAt);
                    var htmlBody = BuildEmailHtml(target.Name, kindLabel, localRef, subject, body2, issuedAt);

                    // The whole PDF is read into memory and sent as a single application/pdf
                    // attachment.
                    var pdfBytes = await File.ReadAllBytesAsync(pdfPath);
                    var attachName = Path.GetFileName(pdfPath);

                    // A single message goes to all valid recipients at once, so one failure or
                    // success applies to the whole group.
                    var sendResult = await _mailjet.SendDetailedAsync(
                        validRecipients.Select(r => (r.email, r.name)),
                        emailSubject, htmlBody, textBody,
                        new[] { new MailjetService.Attachment(attachName, "application/pdf", pdfBytes) },
                        null, null);

                    if (!sendResult.Ok)
                    {
                        // Instruction recipients use their own row ids as sidecar keys, so the
                        // same list serves both as the keys and as the row ids passed to the
                        // failure handler.
                        var failedRowIds = validRecipients.Select(r => r.recipientRowId).ToList();
                        if (await HandleMailFailureAsync(
                                sendResult, kindLabel + " " + localRef, targetId, saveFolder,
                                emailed, failedRowIds, failedRowIds,
                                string.IsNullOrWhiteSpace(localRef) ? attachName : localRef,
                                validRecipients.Select(r => r.email).ToList()))
                        {
                            // A true result means the daily limit or a lost sign-in. The pass
                            // stops at once, and recipients not yet reached stay pending.
                            return sentCount;   // RetryNextDay / RetryWhenSignedIn: stop the whole pass.
                        }
                        continue;
                    }

                    // 5. Stamp every recipient sent_at, then update the sidecar.
                    var sentAt = DateTimeOffset.UtcNow.ToString("o");
                    // All valid recipients share one sent_at value and the message id. A failed
                    // cloud PATCH is logged, but the sidecar entry is still written, and that
                    // entry alone prevents a resend from this folder.
                    foreach (var (_, _, rid) in validRecipients)
                    {
                        if (!await PatchRecipientSentAsync(http, rid, sentAt, sendResult.MailjetMessageId))
                            Logger.Warn($"DiaryRegisterMirrorWorker: cloud PATCH sent_at on recipient {rid} failed — sidecar still set so won't resend.");
                        emailed[rid] = new EmailedSidecar.Entry(sentAt, sendResult.MailjetMessageId, _workerId);
                    }
                    // Invalid addresses that sat beside valid ones are stamped skipped at the same
                    // sent_at, so they do not linger in the pending query.
                    foreach (var (_, rid) in invalidRecipients)
                    {
                        emailed[rid] = new EmailedSidecar.Entry(sentAt, "invalid-email-skipped", _workerId);
                        await PatchRecipientSentAsync(http, rid, sentAt, null);
                    }
                    await EmailedSidecar.WriteAsync(saveFolder, emailed);
                    // The count is per recipient, not per message. For example, 3 valid and 1
                    // invalid recipient add 3.
                    sentCount += validRecipients.Count;
                    var msgId = sendResult.MailjetMessageId ?? "?";
                    Logger.Info($"DiaryRegisterMirrorWorker: emailed {kindLabel} {localRef} → {validRecipients.Count} recipient(s); {invalidRecipients.Count} skipped as non-email; mailjet id {msgId}.");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: email pass failed for {instructionId}: {ex.Message}");
                }
            }
            return sentCount;
        }

        /// <summary>
        /// Sibling of <see cref="EmailPendingInstructionsAsync"/> for
        /// <c>diary_ncrs</c>/<c>diary_approvals</c>. Each row carries its own
        /// contractor / RE / PM recipient email columns and gets one send
        /// carrying the filed PDF; the row's <c>sent_at</c> and the emailed
        /// sidecar keep it from being sent twice.
        /// </summary>
        private async Task<int> EmailPendingNcrsOrApprovalsAsync(string tableName, string kind)
        {
            // Handles one table per call, sending one email per row to up to three role addresses.
            // The emailed sidecar is keyed "kind:id" to keep NCR and approval rows apart.
            var myUserId = _supabase.CurrentUser?.Id;
            if (string.IsNullOrEmpty(myUserId)) return 0;
            // Per-session mail circuit breaker — see MailRetryGate.
            if (!_mailGate.CanSend(_supabase.CurrentAccessToken, DateTime.UtcNow)) return 0;
            using var http = _supabase.CreateAuthenticatedHttp();

            // Unlike the instruction pass, the author, mirrored, not-deleted and unsent checks are
            // all in the query, capped at BatchLimitPerTick. The cool-down skip filter is appended
            // in the same way.
            using var pendingReq = new HttpRequestMessage(HttpMethod.Get,
                $"/rest/v1/{tableName}?author_id=eq.{myUserId}" +
                "&mirrored_at=not.is.null&deleted_at=is.null&sent_at=is.null" +
                $"&select=*&order=created_at.asc&limit={BatchLimitPerTick}" +
                RegisterMailFailures.BuildSkipFilter(DateTime.UtcNow));
            pendingReq.Headers.Add("Accept", "application/json");
            using var pendingResp = await http.SendAsync(pendingReq);
            // A failed query returns 0 without logging.
            if (!pendingResp.IsSuccessStatusCode) return 0;
            var body = await pendingResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return 0;

            int sentCount = 0;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                try
                {
                    var rowId = row.GetProperty("id").GetString()!;
                    // Prefixing the kind, as in "ncr:<id>", keeps these keys distinct from
                    // approval keys and from the bare recipient ids used by instructions in any
                    // shared sidecar.
                    var sidecarKey = kind + ":" + rowId;

                    var contractor = Get(row, "contractor_recipient_email");
                    var re = Get(row, "re_recipient_email");
                    var pm = Get(row, "pm_recipient_email");
                    // A row with all three recipient columns blank is skipped without any stamp.
                    // It stays unsent and matches the pending query again on every tick.
                    if (string.IsNullOrWhiteSpace(contractor) && string.IsNullOrWhiteSpace(re) && string.IsNullOrWhiteSpace(pm))
                        continue;

                    var targetId = Get(row, "target_id");
                    if (string.IsNullOrEmpty(targetId)) continue;
                    var target = await FetchTargetAsync(http, targetId);
                    var saveFolder = target != null
                        ? ResolveTargetFolder(target, PurposeForRegisterKind(kind)) : null;
                    if (string.IsNullOrWhiteSpace(saveFolder)) continue;
                    // A resolved folder missing on disk skips the row, with no cool-down.
                    if (!Directory.Exists(saveFolder)) continue;

                    // An NCR/approval whose PDF never made it into this
                    // folder's filing sidecar is cooled down and retried later.
                    var sidecar = await FilingSidecar.ReadAsync(saveFolder!);
                    // Cool-down for a row whose filed PDF is not yet listed in this folder's
                    // filing sidecar. The cool-down is keyed by row id, the same id the skip
                    // filter checks.
                    if (!sidecar.TryGetValue(rowId, out var entry))
                    {
                        RegisterMailFailures.SkipFor(new[] { rowId },
                            RegisterMailFailures.MissingPdfSkip, DateTime.UtcNow);
                        continue;
                    }
                    var pdfPath = Path.Combine(saveFolder, entry.Basename + ".pdf");
                    // The PDF was filed once but is gone from disk now, so the same cool-down
                    // applies.
                    if (!File.Exists(pdfPath))
                    {
                        RegisterMailFailures.SkipFor(new[] { rowId },
                            RegisterMailFailures.MissingPdfSkip, DateTime.UtcNow);
                        continue;
                    }

                    var emailed = await EmailedSidecar.ReadAsync(saveFolder);

                    // Already handled on a previous pass: surface it again if
                    // it failed permanently, otherwise nothing to do.
                    if (emailed.TryGetValue(sidecarKey, out var failedEmailed))
                    {
                        // A failed-permanent entry is reported again for manual transmission; a
                        // sent or invalid-skipped entry just ends processing here.
                        if (EmailedSidecar.IsFailedPermanent(failedEmailed))
                        {
                            var label = kind == "ncr" ? "Non-Conformance Report" : "Approval";
                            RegisterMailFailures.Record(new RegisterMailFailure(
                                targetId, saveFolder!,
                                (label + " " + Get(row, "local_ref")).Trim(),
                                EmailedSidecar.FailedReason(failedEmailed),
                                new[] { sidecarKey }, new[] { rowId }), false);
                        }
                        // Any sidecar entry ends processing for the row, even when its cloud
                        // sent_at is still null, for example after a failed sent_at PATCH.
                        continue;
                    }

                    // Each role column becomes one recipient on a single send.
                    var recipients = new[]
                    {
                        ("contractor", contractor),
                        ("re", re),
                        ("pm", pm),
                    };
                    // Blank or malformed role columns drop out of the send. Each remaining column
                    // is labelled with its role, for example "Re — <address>" for the re column.
                    var validRecipients = recipients
                        .Where(r => LooksLikeEmail(r.Item2))
                        .Select(r => (r.Item2, RecipientDisplayName(r.Item1, r.Item2)))
                        .ToList();
                    if (validRecipients.Count == 0)
                    {
                        var now = DateTimeOffset.UtcNow;
                        var nowIso = now.ToString("o");
                        emailed[sidecarKey] = new EmailedSidecar.Entry(nowIso, "invalid-email-skipped", _workerId);
                        await EmailedSidecar.WriteAsync(saveFolder!, emailed);
                        // With no usable address, the row is stamped skipped in the sidecar first
                        // and its cloud sent_at is then set. The PATCH response is not checked;
                        // the sidecar entry already blocks any retry.
                        var skipReq = new HttpRequestMessage(HttpMethod.Patch,
                            $"/rest/v1/{tableName}?id=eq.{rowId}")
                        {
                            Content = new StringContent(
                                JsonSerializer.Serialize(new { sent_at = nowIso }),
                                Encoding.UTF8, "application/json")
                        };
                        await http.SendAsync(skipReq);
                        Logger.Warn($"DiaryRegisterMirrorWorker: {kind} {rowId} has recipient fields but none look like an email — marked skipped.");
                        continue;
                    }

                    var kindLabel = kind == "ncr" ? "Non-Conformance Report" : "Approval";
                    var localRef = Get(row, "local_ref");
                    var subject = Get(row, "subject");
                    var rowBody = Get(row, "description");
                    // The email's issued date follows the same rule as the filename: raised_at for
                    // NCRs, requested_at for approvals, else today's local date.
                    var issuedAt = ExtractRegisterDate(row, kind);
                    var emailSubject = $"{target!.Name} — {kindLabel} {localRef}: {subject}";
                    var textBody = BuildEmailText(target.Name, kindLabel, localRef, subject, rowBody, issuedAt);
                    var htmlBody = BuildEmailHtml(target.Name, kindLabel, localRef, subject, rowBody, issuedAt);

                    var pdfBytes = await File.ReadAllBytesAsync(pdfPath);
                    var attachName = Path.GetFileName(pdfPath);

                    var sendResult = await _mailjet.SendDetailedAsync(
                        validRecipients.Select(r => (r.Item1, r.Item2)),
                        emailSubject, htmlBody, textBody,
                        new[] { new MailjetService.Attachment(attachName, "application/pdf", pdfBytes) },
                        null, null);

                    if (!sendResult.Ok)
                    {
                        // The sidecar key and the row id are passed separately, so a permanent
                        // failure is stamped under "kind:id" while the report still names the
                        // plain row id.
                        if (await HandleMailFailureAsync(
                                sendResult, kindLabel + " " + localRef, targetId, saveFolder!,
                                emailed, new[] { sidecarKey }, new[] { rowId },
                                string.IsNullOrWhiteSpace(localRef) ? attachName : localRef,
                                validRecipients.Select(r => r.Item1).ToList()))
                        {
                            // Daily-limit or sign-in failures end this table's pass. The next
                            // table's pass starts by consulting the gate.
                            return sentCount;
                        }
                        continue;
                    }

                    var sentAt = DateTimeOffset.UtcNow.ToString("o");
                    // sent_at is set on the row itself, since NCRs and approvals have no separate
                    // recipient rows.
                    var sentReq = new HttpRequestMessage(HttpMethod.Patch,
                        $"/rest/v1/{tableName}?id=eq.{rowId}")
                    {
                        Content = new StringContent(
                            JsonSerializer.Serialize(new { sent_at = sentAt }),
                            Encoding.UTF8, "application/json")
                    };
                    using var sentResp = await http.SendAsync(sentReq);
                    if (!sentResp.IsSuccessStatusCode)
                        Logger.Warn($"DiaryRegisterMirrorWorker: sent_at PATCH failed for {kind} {rowId} ({(int)sentResp.StatusCode}) — sidecar will still prevent a re-send.");
                    // The sidecar entry is written whether or not the PATCH succeeded, so a failed
                    // cloud stamp never leads to a second email from this folder.
                    emailed[sidecarKey] = new EmailedSidecar.Entry(sentAt, sendResult.MailjetMessageId, _workerId);
                    await EmailedSidecar.WriteAsync(saveFolder!, emailed);
                    // The count adds the number of role addresses sent to, between one and three.
                    sentCount += validRecipients.Count;
                    Logger.Info($"DiaryRegisterMirrorWorker: emailed {kindLabel} {localRef} → {validRecipients.Count} recipient(s); mailjet id {sendResult.MailjetMessageId ?? "?"}.");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"DiaryRegisterMirrorWorker: {kind} email pass row failed: {ex.Message}");
                }
            }
            return sentCount;
        }

        /// <summary>PATCHes sent_at + mailjet_message_id onto one instruction_recipients row. Returns true on 2xx.</summary>
        private static async Task<bool> PatchRecipientSentAsync(HttpClient http, string recipientId, string sentAt, string? mailjetMessageId)
        {
            // A dictionary is used so that mailjet_message_id is serialised even when null.
            // System.Text.Json writes null dictionary values by default, and the column is then
            // set to JSON null.
            var body = new Dictionary<string, object?>
            {
                ["sent_at"] = sentAt,
                ["mailjet_message_id"] = mailjetMessageId,
            };
            using var patchReq = new HttpRequestMessage(HttpMethod.Patch,
                "/rest/v1/diary_instruction_recipients?id=eq." + recipientId)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var resp = await http.SendAsync(patchReq);
            return resp.IsSuccessStatusCode;
        }

        // ── Email recipient validation + bodies ────────────────────────

        /// <summary>
        /// Lightweight shape check for an email address. We want to reject
        /// "BC9999999999999" or "contractor-x" while accepting any
        /// reasonable address; the mail service does full validation on its
        /// side — this is just a fast pre-filter so we don't even attempt
        /// the send.
        /// </summary>
        private static bool LooksLikeEmail(string? s)
        {
            // Blank input is rejected first. The trimmed value is used only for the checks;
            // callers still pass their raw string on to the send.
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (s.Contains(' ')) return false;
            var at = s.IndexOf('@');
            // Uses the first '@' only. It must not be the first or last character, so "@b.co" and
            // "a@" both fail.
            if (at <= 0 || at >= s.Length - 1) return false;
            var dot = s.IndexOf('.', at);
            return dot > at + 1 && dot < s.Length - 1;
        }

        private static string RecipientDisplayName(string role, string email)
        {
            // Uppercases only the first character: "contractor" becomes "Contractor", "re" becomes
            // "Re" and "pm" becomes "Pm".
            var capRole = string.IsNullOrEmpty(role) ? "" : char.ToUpperInvariant(role[0]) + (role.Length > 1 ? role[1..] : "");
            // An empty role falls back to the bare address; otherwise the result is "Role —
            // address".
            return string.IsNullOrEmpty(capRole) ? email : $"{capRole} — {email}";
        }

        /// <summary>
        /// Plain-text alternative sent alongside the HTML body. It carries the same fields, with an
        /// "Issued" line only when a date is known.
        /// </summary>
        private static string BuildEmailText(string project, string kindLabel, string localRef,
                                             string subject, string body, string issuedDate)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{kindLabel} — {localRef}");
            sb.AppendLine($"Project: {project}");
            if (!string.IsNullOrEmpty(issuedDate)) sb.AppendLine($"Issued: {issuedDate}");
            sb.AppendLine();
            sb.AppendLine($"Subject: {subject}");
            sb.AppendLine();
            // An empty body is replaced by a pointer to the attachment, so the Details part is
            // never blank.
            sb.AppendLine(string.IsNullOrEmpty(body) ? "(See attached PDF.)" : body);
            sb.AppendLine();
            sb.AppendLine("The full record is in the attached PDF.");
            sb.AppendLine();
            sb.AppendLine("— Syderio Diary (automated; please don't reply directly to this address).");
            return sb.ToString();
        }

        private static string BuildEmailHtml(string project, string kindLabel, string localRef,
                                             string subject, string body, string issuedDate)
        {
            // The body is HTML-encoded before newlines become <br>, so the inserted tags survive
            // while user text cannot inject markup.
            var bodyHtml = string.IsNullOrEmpty(body) ? "<em>See attached PDF.</em>" : E(body).Replace("\n", "<br>");
            // The issued-date line is left out entirely when no date is known.
            var dateRow = string.IsNullOrEmpty(issuedDate) ? "" :
                $"<div style=\"color:#666;font-size:13px;\">Issued: {E(issuedDate)}</div>";
            // An interpolated verbatim string, so the doubled quotes produce literal quote marks
            // in the HTML. Every interpolated value goes through E except the two prebuilt
            // fragments above.
            return $@"<!doctype html><html><body style=""font-family:-apple-system,Segoe UI,Arial,sans-serif;color:#1a1a2e;max-width:680px;"">
<div style=""border-bottom:2px solid #7c3aed;padding-bottom:10px;margin-bottom:16px;"">
  <div style=""font-size:11px;text-transform:uppercase;letter-spacing:2px;color:#7c3aed;font-weight:700;"">{E(kindLabel)}</div>
  <div style=""font-size:22px;font-weight:700;margin:4px 0;"">{E(localRef)}</div>
  <div style=""font-size:15px;color:#444;"">{E(project)}</div>
  {dateRow}
</div>
<div style=""font-size:13px;color:#666;margin-bottom:6px;"">Subject</div>
<div style=""font-size:15px;font-weight:600;margin-bottom:14px;"">{E(subject)}</div>
<div style=""font-size:13px;color:#666;margin-bottom:6px;"">Details</div>
<div style=""background:#f7f7fb;border-left:3px solid #7c3aed;padding:12px;font-size:13px;line-height:1.5;white-space:pre-wrap;"">{bodyHtml}</div>
<p style=""margin-top:18px;font-size:12px;color:#666;"">The full record is in the attached PDF.</p>
<p style=""font-size:11px;color:#999;margin-top:24px;border-top:1px solid #ddd;padding-top:10px;"">Syderio Diary · automated message — please don't reply directly to this address.</p>
</body></html>";
        }

        // ── Register-kind helpers ──────────────────────────────────────

        /// <summary>Resolves the save folder for a diary target and purpose
        /// through the app's folder templates. Approvals fall back to the
        /// target's <c>diary</c> folder. Creates nothing; returns null when
        /// the target has no name or no folder resolves on this machine.
        /// </summary>
        private static string? ResolveTargetFolder(DiaryRegisterMirrorWorker.TargetInfo target, string purposeKey)
        {
            // A target with a blank name cannot be resolved by template, so every caller treats it
            // as "not linked on this machine".
            if (string.IsNullOrWhiteSpace(target.Name)) return null;
            // FolderTemplates comes from the running App instance. When Application.Current is not
            // an App, tmpl is null and the method returns null.
            var tmpl = (System.Windows.Application.Current as App)?.FolderTemplates;
            // Only approvals fall back to the diary folder. A missing "instructions" or "ncrs"
            // folder yields null, and the row is kept in the cloud.
            var resolved =
                tmpl?.ResolvePathForWrite(target.Name, purposeKey)
                ?? (purposeKey == "approvals" ? tmpl?.ResolvePathForWrite(target.Name, "diary") : null);
            return resolved;
        }

        /// <summary>
        /// Internal, so other classes can share the kind-to-purpose mapping. An unknown kind throws
        /// rather than resolving to a default folder.
        /// </summary>
        internal static string PurposeForRegisterKind(string kind) => kind switch
        {
            "instruction" => "instructions",
            "ncr"         => "ncrs",
            "approval"    => "approvals",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown diary register kind."),
        };

        /// <summary>
        /// Looks up <c>name, save_path</c> for one diary target.
        /// Cached in-memory — targets seldom change and repeated lookups
        /// for the same row are wasteful.
        /// </summary>
        private async Task<DiaryRegisterMirrorWorker.TargetInfo?> FetchTargetAsync(HttpClient http, string? targetId)
        {
            // A null or empty id returns null, which callers treat like an unresolved folder.
            if (string.IsNullOrEmpty(targetId)) return null;
            // The cache is static. It is shared by every worker instance in the process and
            // outlives this worker, so a target's name is fetched once per process.
            if (_targetCache.TryGetValue(targetId, out var cached)) return cached;

            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"/rest/v1/diary_targets?id=eq.{targetId}&select=name,save_path");
            req.Headers.Add("Accept", "application/json");
            using var resp = await http.SendAsync(req);
            // Failures and missing rows are not cached, so the next call tries the lookup again.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            var row = doc.RootElement[0];
            var name = row.TryGetProperty("name", out var np) ? np.GetString() ?? "" : "";
            var savePath = row.TryGetProperty("save_path", out var sp) ? sp.GetString() ?? "" : "";
            var info = new DiaryRegisterMirrorWorker.TargetInfo(name, savePath);
            // Blank names are cached too. ResolveTargetFolder then returns null for that target on
            // every later call.
            _targetCache[targetId] = info;
            return info;
        }

        /// <summary>
        /// Stamps mirrored_at with the current UTC time in round-trip format on one row of the
        /// named table. It returns true on 2xx, and the diary pass is its only caller here.
        /// </summary>
        private async Task<bool> PatchMirroredAsync(HttpClient http, string tableName, string id)
        {
            var body = new { mirrored_at = DateTimeOffset.UtcNow.ToString("o") };
            var json = JsonSerializer.Serialize(body);
            using var req = new HttpRequestMessage(new HttpMethod("PATCH"), $"/rest/v1/{tableName}?id=eq.{id}")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            using var resp = await http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }

        /// <summary>Filing-prefix letter code for a register row. Instruction
        /// prefix is determined by the row's <c>type</c> ('si' → SI else Inst).</summary>
        private static string PrefixFor(string kind, JsonElement row) => kind switch
        {
            "instruction" => row.TryGetProperty("type", out var tp) && tp.GetString() == "si" ? "SI" : "Inst",
            "ncr"         => "NCR",
            "approval"    => "APR",
            _             => "REG", // Unreachable in normal flow.
        };

        /// <summary>Pulls the YYYY-MM-DD date component out of a register row.
        /// Each register kind has a different "the date for filing" field.</summary>
        private static string ExtractRegisterDate(JsonElement row, string kind)
        {
            // Each kind has its own filing date column. Instructions prefer the on-site issue date
            // and fall back to issued_at.
            string? s = kind switch
            {
                "instruction" => ExtractDateString(row, "issued_on_site_date") ?? ExtractDateString(row, "issued_at"),
                "ncr"         => ExtractDateString(row, "raised_at"),
                "approval"    => ExtractDateString(row, "requested_at"),
                _             => null,
            };
            // Rows with no usable date file under the day the worker runs, in the machine's local
            // time.
            return s ?? DateTime.Now.ToString("yyyy-MM-dd");
        }

        private static string? ExtractDateString(JsonElement row, string field)
        {
            // A missing or JSON-null field yields null, so the caller's fallback can apply.
            // GetString on a non-string value would throw.
            if (!row.TryGetProperty(field, out var v) || v.ValueKind == JsonValueKind.Null) return null;
            var raw = v.GetString() ?? "";
            // Any value with hyphens at positions 4 and 7 keeps its first ten characters as they
            // are. An ISO timestamp therefore keeps the calendar day written in it, without
            // local-time conversion.
            if (raw.Length >= 10 && raw[4] == '-' && raw[7] == '-') return raw.Substring(0, 10);
            // ISO timestamp — convert from cloud UTC to local date.
            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind, out var dto))
            {
                return dto.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return null;
        }

        /// <summary>First 10 chars of subject for the filename.</summary>
        private static string First10Chars(string? s)
        {
            // A blank subject yields an empty string, and the filename's trailing separator is
            // trimmed off later.
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Trim();
            // Strip characters that aren't valid in Windows filenames.
            foreach (var c in Path.GetInvalidFileNameChars()) t = t.Replace(c, '_');
            // Trims after cutting, so a cut just after a space leaves none behind. For example,
            // "Pour deck now" becomes "Pour deck".
            return t.Length <= 10 ? t.TrimEnd() : t.Substring(0, 10).TrimEnd();
        }

        // ── HTML rendering ─────────────────────────────────────────────

        /// <summary>HTML body for an NCR / approval / instruction PDF.
        /// Header-stamped with project name + register kind + numbers;
        /// metadata table; subject/body block; footer with the row's
        /// cloud id for traceability.</summary>
        private static string RenderRegisterHtml(JsonElement row, string kind, string projectName)
        {
            // Instructions show their type label, such as "Site Instruction". The fallback arm
            // cannot be reached through PrefixFor's three kinds.
            var kindLabel = kind switch
            {
                "instruction" => InstructionTypeLabel(row),
                "ncr"         => "Non-Conformance Report",
                "approval"    => "Approval",
                _             => kind.ToUpperInvariant(),
            };
            var localRef = Get(row, "local_ref");
            var formalRef = Get(row, "formal_ref");
            var subject = Get(row, "subject");
            var status = Get(row, "status");
            // The main text comes from body for instructions and from description for NCRs and
            // approvals, matching the email passes.
            var body = kind == "instruction" ? Get(row, "body") : Get(row, "description");
            var location = Get(row, "location");
            var createdAt = Get(row, "created_at");
            var id = Get(row, "id");

            // Extra per-kind fields worth showing.
            var extras = new StringBuilder();
            // AppendKv leaves out rows whose value is empty, so only the extras actually set
            // appear in the PDF.
            if (kind == "instruction")
            {
                AppendKv(extras, "Contractor", Get(row, "contractor_recipient"));
                AppendKv(extras, "RE email", Get(row, "re_recipient_email"));
                AppendKv(extras, "Confirmation deadline", FormatDt(Get(row, "confirmation_deadline_at")));
                AppendKv(extras, "Confirmed in writing", FormatDt(Get(row, "confirmed_in_writing_at")));
                var ackAt = Get(row, "acknowledged_at");
                // The acknowledgement line is built with AppendKvRaw because it combines two
                // separately encoded values around literal text.
                if (!string.IsNullOrEmpty(ackAt))
                    AppendKvRaw(extras, "Acknowledged", $"{E(FormatDt(ackAt))} — by {E(Get(row, "acknowledged_by_text"))}");
            }
            else if (kind == "ncr")
            {
                var respAt = Get(row, "contractor_response_at");
                if (!string.IsNullOrEmpty(respAt))
                    AppendKvRaw(extras, "Contractor response", $"{E(FormatDt(respAt))}<br><span class=\"pre\">{E(Get(row, "contractor_response"))}</span>");
                var closedAt = Get(row, "corrective_action_at");
                if (!string.IsNullOrEmpty(closedAt))
                    AppendKvRaw(extras, "Corrective action", $"{E(FormatDt(closedAt))}<br><span class=\"pre\">{E(Get(row, "corrective_action"))}</span>");
                AppendKv(extras, "Closed & verified", FormatDt(Get(row, "closed_verified_at")));
            }
            else if (kind == "approval")
            {
                AppendKv(extras, "Inspected", FormatDt(Get(row, "inspected_at")));
                AppendKv(extras, "Decided", FormatDt(Get(row, "decided_at")));
                var conds = Get(row, "conditions");
                if (!string.IsNullOrEmpty(conds))
                    AppendKvRaw(extras, "Conditions", $"<span class=\"pre\">{E(conds)}</span>");
            }

            // The formal ref row appears only when the value is set. Its value is encoded here
            // because it is inserted raw into the template below.
            var formalRow = string.IsNullOrEmpty(formalRef) ? "" : $"<div class=\"k\">Formal ref</div><div>{E(formalRef)}</div>";
            var bodyHeading = kind switch
            {
                "instruction" => "Instruction",
                "ncr"         => "Description",
                "approval"    => "Request",
                _             => "Body",
            };

            // extras is inserted without encoding because AppendKv and AppendKvRaw already encoded
            // every value. The status badge and body are encoded here, with "—" standing in for a
            // blank location or body.
            var sections = $@"
<div class=""section""><span class=""status"">{E(status)}</span></div>
<div class=""section""><h3>Details</h3>
<div class=""kv"">
  <div class=""k"">Local ref</div><div>{E(localRef)}</div>
  {formalRow}
  <div class=""k"">Location</div><div>{E(string.IsNullOrEmpty(location) ? "—" : location)}</div>
  {extras}
</div></div>
<div class=""section""><h3>{E(bodyHeading)}</h3>
<div class=""body"">{E(string.IsNullOrEmpty(body) ? "—" : body)}</div></div>";

            var title = $"{kindLabel} {localRef} — {subject}";
            var kindLabelOut = kindLabel;
            var headline = localRef;
            var subline = subject;
            // The meta line pairs the project name with created_at in local time, formatted by
            // FormatDt.
            var metaLine = projectName + " · " + FormatDt(createdAt);
            var footer = "Filed by Syderio Diary · id " + id;

            return BaseHtmlShell(title, kindLabelOut, headline, subline, metaLine, sections, footer);
        }

        /// <summary>HTML body for a Diary entry PDF. The <c>fields</c> jsonb
        /// column carries the structured per-day content
        /// (weather/activities/work_completed/...) — render them as labelled
        /// sections.</summary>
        private static string RenderDiaryHtml(
            JsonElement row, string projectName, string entryDate,
            string fieldsJson, string body)
        {
            // Notes come first, then structured fields in form order, then any unknown keys. If
            // nothing at all is appended, a muted placeholder section is used.
            var sections = new StringBuilder();
            if (!string.IsNullOrEmpty(body))
            {
                sections.AppendLine(
                    $"<div class=\"section\"><h3>Notes</h3>" +
                    $"<div class=\"body\">{E(body)}</div></div>");
            }
            // Order matters for the rendered PDF — match the form layout
            // (weather → site → activities → work → milestones → delays →
            // standing plant → inspections → tests → materials → H&S →
            // environmental → visitors → RFIs).
            var orderedKeys = new[] {
                "weather", "site", "activities", "work_completed",
                "milestones_completed", "delays", "standing_plant",
                "inspections", "tests", "materials_delivered",
                "health_safety", "environmental", "visitors",
                "rfis_outstanding"
            };
            // A malformed fields value is logged and rendering continues with whatever sections
            // were already built, so a bad JSON value never blocks the PDF.
            try
            {
                // Empty or "null" text is parsed as an empty object, so the checks below never see
                // a null root.
                using var fieldsDoc = JsonDocument.Parse(
                    string.IsNullOrEmpty(fieldsJson) || fieldsJson == "null" ? "{}" : fieldsJson);
                // A root that is an array or scalar produces no field sections at all.
                if (fieldsDoc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var seenKeys = new HashSet<string>();
                    foreach (var key in orderedKeys)
                    {
                        // Known keys appear in form order, even when the object stores them in a
                        // different order.
                        if (fieldsDoc.RootElement.TryGetProperty(key, out var v))
                        {
                            sections.AppendLine(RenderFieldSection(PrettyHeading(key), v));
                            seenKeys.Add(key);
                        }
                        // A key may also appear as a plain-text blob under "section_<key>",
                        // rendered right after the structured form of the same key. Example:
                        // "section_delays":"Crane down" becomes a Delays section.
                        var sectionKey = "section_" + key;
                        // section_<key> as a single string blob is rendered
                        // as one bodied section.
                        if (fieldsDoc.RootElement.TryGetProperty(sectionKey, out var sv)
                            && sv.ValueKind == JsonValueKind.String)
                        {
                            var txt = sv.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(txt))
                                sections.AppendLine(
                                    $"<div class=\"section\"><h3>{E(PrettyHeading(key))}</h3>" +
                                    $"<div class=\"body\">{E(txt)}</div></div>");
                            // Marked as seen even when the text is blank, so an empty section_ key
                            // does not reappear in the leftover loop. A non-string section_ value
                            // is not marked and is rendered there instead.
                            seenKeys.Add(sectionKey);
                        }
                    }
                    // Anything else left over (sections we don't know about
                    // yet) gets rendered after, in document order, so the PDF
                    // isn't missing newly-introduced sections.
                    foreach (var prop in fieldsDoc.RootElement.EnumerateObject())
                    {
                        // Leftovers follow in the object's own order. Example: "custom_x":5
                        // becomes a "Custom X" section whose body is 5.
                        if (seenKeys.Contains(prop.Name)) continue;
                        // The prefix check ignores case, so "Section_Notes" is labelled "Notes".
                        var label = prop.Name.StartsWith("section_",
                            StringComparison.OrdinalIgnoreCase)
                            ? PrettyHeading(prop.Name.Substring("section_".Length))
                            : PrettyHeading(prop.Name);
                        if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            var txt = prop.Value.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(txt))
                                sections.AppendLine(
                                    $"<div class=\"section\"><h3>{E(label)}</h3>" +
                                    $"<div class=\"body\">{E(txt)}</div></div>");
                        }
                        else
                        {
                            sections.AppendLine(RenderFieldSection(label, prop.Value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"DiaryRegisterMirrorWorker: render diary fields failed: {ex.Message}");
            }

            // The placeholder is used when nothing was appended at all.
            if (sections.Length == 0)
            {
                sections.Append(
                    "<div class=\"section\"><div class=\"body muted\">No content captured for this day.</div></div>");
            }

            // Diary PDFs use the date as the headline and the project as the subline. The entry id
            // goes in the meta line instead of the footer.
            return BaseHtmlShell(
                entryDate + " Diary — " + projectName,
                "Daily Diary",
                entryDate,
                projectName,
                "Diary entry · id " + Get(row, "id"),
                sections.ToString(),
                "Filed by Syderio Diary · " + entryDate);
        }

        /// <summary>
        /// Null values and empty objects or arrays render nothing, so blank form areas add no empty
        /// headings.
        /// </summary>
        private static string RenderFieldSection(string heading, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null) return "";
            if (value.ValueKind == JsonValueKind.Object && !value.EnumerateObject().Any()) return "";
            if (value.ValueKind == JsonValueKind.Array && !value.EnumerateArray().Any()) return "";
            var sb = new StringBuilder();
            sb.AppendLine($"<div class=\"section\"><h3>{E(heading)}</h3>");
            switch (value.ValueKind)
            {
                // Object members become label/value pairs in the two-column grid, with each key
                // title-cased and each value rendered inline.
                case JsonValueKind.Object:
                    sb.AppendLine("<div class=\"kv\">");
                    foreach (var p in value.EnumerateObject())
                        sb.AppendLine($"  <div class=\"k\">{E(PrettyHeading(p.Name))}</div><div>{RenderInline(p.Value)}</div>");
                    sb.AppendLine("</div>");
                    break;
                case JsonValueKind.Array:
                    // Array of flat objects → render each as a row of
                    // attr:value pairs inside a bulleted list (materials
                    // delivered, RFIs, H&S incidents, etc.).
                    sb.AppendLine("<ul class=\"list\">");
                    // Object items are rendered as "Key: value" pairs joined with " · " on one
                    // bullet; scalar items become a bullet of their own.
                    foreach (var item in value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            sb.Append("  <li>");
                            var first = true;
                            foreach (var p in item.EnumerateObject())
                            {
                                if (!first) sb.Append(" · ");
                                sb.Append($"<b>{E(PrettyHeading(p.Name))}:</b> ");
                                sb.Append(RenderInline(p.Value));
                                first = false;
                            }
                            sb.AppendLine("</li>");
                        }
                        else sb.AppendLine($"  <li>{RenderInline(item)}</li>");
                    }
                    sb.AppendLine("</ul>");
                    break;
                // Strings, numbers and booleans become a single body block.
                default:
                    sb.AppendLine($"<div class=\"body\">{RenderInline(value)}</div>");
                    break;
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders one value as an HTML fragment. Booleans become yes/no and null becomes "—".
        /// Nested objects and arrays come out as encoded raw JSON text. Numbers are not encoded
        /// because their text is digits and signs only.
        /// </summary>
        private static string RenderInline(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => E(v.GetString() ?? ""),
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True   => "yes",
            JsonValueKind.False  => "no",
            JsonValueKind.Null   => "—",
            _                    => E(v.ToString()),
        };

        private static string PrettyHeading(string key)
        {
            // A null or empty key is returned unchanged.
            if (string.IsNullOrEmpty(key)) return key;
            // snake_case → Title Case.
            var parts = key.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty parts from repeated underscores are dropped, and only the first letter of each
            // part changes. For example, "work_completed" becomes "Work Completed" and
            // "rfis__outstanding" becomes "Rfis Outstanding".
            return string.Join(' ', parts.Select(p => char.ToUpperInvariant(p[0]) + (p.Length > 1 ? p.Substring(1) : "")));
        }

        /// <summary>Shared HTML wrapper so every register PDF has the same
        /// look: title, header block (kind, ref, subject, meta line), the
        /// sections and a footer.</summary>
        private static string BaseHtmlShell(string title, string kindLabel, string headline,
                                            string subline, string metaLine,
                                            string sections, string footer)
        {
            // CSS braces are doubled because the template is an interpolated string. Every
            // argument except sections is HTML-encoded, since sections arrives as prebuilt HTML.
            return $@"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>{E(title)}</title>
<style>
body {{ font-family: -apple-system, ""Segoe UI"", Arial, sans-serif; max-width: 760px; margin: 32px auto; padding: 0 16px; color: #1a1a2e; }}
.header {{ border-bottom: 2px solid #7c3aed; padding-bottom: 14px; margin-bottom: 24px; }}
.kind {{ font-size: 11px; text-transform: uppercase; letter-spacing: 2px; color: #7c3aed; font-weight: 700; }}
.ref {{ font-size: 24px; font-weight: 700; margin: 4px 0; }}
.subject {{ font-size: 18px; margin: 4px 0 12px; color: #444; }}
.meta {{ font-size: 12px; color: #666; }}
.section {{ margin: 18px 0; }}
.section h3 {{ font-size: 12px; text-transform: uppercase; color: #7c3aed; margin: 0 0 6px; letter-spacing: 1px; }}
.body {{ white-space: pre-wrap; line-height: 1.5; background: #f7f7fb; padding: 12px; border-left: 3px solid #7c3aed; }}
.body.muted {{ color: #999; font-style: italic; }}
.kv {{ display: grid; grid-template-columns: 200px 1fr; gap: 6px 14px; font-size: 13px; }}
.kv .k {{ color: #777; }}
.pre {{ white-space: pre-wrap; }}
.status {{ display: inline-block; padding: 3px 10px; background: #ecfdf5; color: #047857; border-radius: 4px; font-size: 11px; font-weight: 700; text-transform: uppercase; }}
.list {{ margin: 0; padding-left: 20px; font-size: 13px; line-height: 1.7; }}
.footer {{ margin-top: 32px; padding-top: 12px; border-top: 1px solid #ddd; font-size: 11px; color: #999; }}
</style>
</head>
<body>
<div class=""header"">
  <div class=""kind"">{E(kindLabel)}</div>
  <div class=""ref"">{E(headline)}</div>
  <div class=""subject"">{E(subline)}</div>
  <div class=""meta"">{E(metaLine)}</div>
</div>
{sections}
<div class=""footer"">{E(footer)}</div>
</body>
</html>
";
        }

        /// <summary>
        /// An empty value leaves out the whole row, label included.
        /// </summary>
        private static void AppendKv(StringBuilder sb, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sb.Append("<div class=\"k\">").Append(E(key)).Append("</div><div>").Append(E(value)).Append("</div>");
        }
        /// <summary>
        /// The value is appended raw, so callers must encode any user text inside valueHtml
        /// themselves; the key is still encoded here.
        /// </summary>
        private static void AppendKvRaw(StringBuilder sb, string key, string valueHtml)
        {
            sb.Append("<div class=\"k\">").Append(E(key)).Append("</div><div>").Append(valueHtml).Append("</div>");
        }

        /// <summary>Title-cases the <c>type</c> enum — 'verbal' → 'Verbal
        /// Instruction', 'si' → 'Site Instruction', 'agreement' →
        /// 'On-Site Agreement'.</summary>
        private static string InstructionTypeLabel(JsonElement row)
        {
            // A missing type, or any value other than the three listed, gets the generic
            // "Instruction" label.
            var t = row.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
            return t switch
            {
                "verbal"    => "Verbal Instruction",
                "si"        => "Site Instruction",
                "agreement" => "On-Site Agreement",
                _           => "Instruction",
            };
        }

        /// <summary>
        /// Missing and JSON-null fields both become "". Non-string values come back as their JSON
        /// text, for example the number 5 becomes "5".
        /// </summary>
        private static string Get(JsonElement row, string field)
        {
            if (!row.TryGetProperty(field, out var v) || v.ValueKind == JsonValueKind.Null) return "";
            if (v.ValueKind != JsonValueKind.String) return v.ToString();
            return v.GetString() ?? "";
        }

        /// <summary>
        /// Null-tolerant HTML encoding used for every piece of user text in the PDFs and email
        /// bodies.
        /// </summary>
        private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Parseable timestamps become local "yyyy-MM-dd HH:mm". Unparseable text is returned as it
        /// is, and null or empty input returns "".
        /// </summary>
        private static string FormatDt(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind, out var dto))
            {
                return dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            return iso;
        }

        // ── Target cache ───────────────────────────────────────────────

        private sealed record TargetInfo(string Name, string SavePath);

        /// <summary>
        /// Plain Dictionary without locking. The passes run on the UI thread with their
        /// continuations resuming there, so accesses do not overlap.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, TargetInfo> _targetCache = new();

        /// <summary>
        /// Idempotent. It stops polling and disposes the mail service, but does not cancel a tick
        /// in progress. Each call is wrapped so a failure in one does not prevent the other.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer.Stop(); } catch { /* best-effort */ }
            try { _mailjet.Dispose(); } catch { /* best-effort */ }
        }
    }
}
