/*
 * Keeps a local queue of per-day JSON snapshots of time blocks and mirrors each day into the cloud
 * time_entries table. QueueDay writes one file per date. FlushPendingAsync walks those files in
 * date order; it is started by the hourly timer, by RequestFlush and by Dispose. For each day it
 * calls MirrorDayAsync through a wrapper that retries once after a 401. MirrorDayAsync reads the
 * person's phone rows and trims the desktop blocks against them, posts rows with content-derived
 * ids by kind, then deletes that person's stale rows. Refused rows, days waiting for a company,
 * owed meeting-lane days and failed days are tracked in memory and in subfolders of the queue, and
 * feed the two waiting-days counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Services;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// Mirrors days of time blocks to the Supabase `time_entries` table; days are queued locally until they can be sent.
    /// </summary>
    public sealed class TimeEntriesCloudMirror : IDisposable, IRecoveryCloud
    {
        /// <summary>
        /// Shared by the queue files, the owed meeting copies and the POST bodies. QueueDay and
        /// DeleteQueueFileIfUnchanged compare serialized text character by character, so every
        /// writer of a day file must use these same options or an unchanged day would look changed.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        /// <summary>
        /// Supplies the session state, the current user id, token refreshes and the authenticated
        /// HttpClient that every request here goes through.
        /// </summary>
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Project name to cloud project id (projects table).
        /// </summary>
        private readonly ProjectNameLookup _projectLookup;

        // Days are queued locally first, then sent to the cloud in batches (hourly and at startup).
        private string _queueFolder;
        /// <summary>
        /// Where days wait while no user id is known. It is null when an override queue folder was
        /// given without an unresolved override, and AdoptUnresolvedDays then has nothing to move.
        /// </summary>
        private readonly string _unresolvedFolder;
        /// <summary>
        /// True only when no override was given and no user id parsed at construction;
        /// EnsureQueueOwner uses it to switch to the user's own folder once a user id appears.
        /// </summary>
        private readonly bool _queueFolderIsUnresolved;
        /// <summary>
        /// When set, SetTimesheetOwner keeps the given folder instead of switching to the owner's
        /// queue folder.
        /// </summary>
        private readonly bool _queueFolderIsOverride;
        /// <summary>
        /// The owner or person id in lowercase "D" form, or null. A null value means no owner
        /// restriction, and UploadsBlocked is then false.
        /// </summary>
        private string _timesheetOwnerId;
        /// <summary>
        /// 0 until the first owner-block message; Interlocked.Exchange turns it to 1, so the
        /// message is written once per instance.
        /// </summary>
        private int _ownerBlockLogged;
        /// <summary>
        /// Set by SetPersonStore; it makes UploaderIsOwner false, which keeps rows without a
        /// machine out of the stale delete.
        /// </summary>
        private bool _personStore;
        private const string UnresolvedOwner = "unresolved-user";
        /// <summary>
        /// Guards every change of _queueFolder and the file moves that follow it. Monitor locks are
        /// reentrant, so EnsureQueueOwner can call AdoptUnresolvedDays, which takes the same lock
        /// again.
        /// </summary>
        private readonly object _adoptLock = new object();
        /// <summary>
        /// Drives FlushPendingAsync; it is disposed first in Dispose so no timed flush starts
        /// during the shutdown flush.
        /// </summary>
        private readonly System.Threading.Timer _hourlyTimer;
        /// <summary>
        /// A single permit. FlushPendingAsync takes it with a zero timeout, so a second flush that
        /// overlaps a running one returns at once instead of queuing behind it.
        /// </summary>
        private readonly SemaphoreSlim _flushGate = new(1, 1);
        /// <summary>
        /// The phone rows last read for each date by MirrorDayAsync; an empty list means the read
        /// worked and found none.
        /// </summary>
        private readonly ConcurrentDictionary<string, IReadOnlyList<PhoneRow>> _phoneByDate = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaceable clock for the policy date checks of private and unallocated rows;
        /// MachineName below and UtcNow further down are replaceable the same way.
        /// </summary>
        internal Func<DateTime> Today { get; set; } = () => DateTime.Today;
        internal Func<string> MachineName { get; set; } = () => Environment.MachineName;
        /// <summary>
        /// Dates refused because the server does not know the user's company yet; used as a set,
        /// the byte value is ignored.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _companyHeldDays = new(StringComparer.Ordinal);
        /// <summary>
        /// Read with Volatile because it is written with Interlocked from flushes that may run on
        /// timer threads.
        /// </summary>
        public int DaysWaitingForCompany => Volatile.Read(ref _daysWaitingForCompany);
        public event Action DaysWaitingForCompanyChanged;
        private int _daysWaitingForCompany;
        /// <summary>
        /// Interlocked.Exchange returns the previous count, so listeners are only told when the
        /// number really changes; a throwing listener is logged and cannot break the flush.
        /// </summary>
        private void SetDaysWaitingForCompany(int count)
        {
            if (Interlocked.Exchange(ref _daysWaitingForCompany, count) == count)
            {
                return;
            }
            try
            {
                DaysWaitingForCompanyChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] waiting-days listener failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Hands the deferred-sync message to TenantContext under a fixed key, which decides how
        /// often it is written.
        /// </summary>
        private static void LogCompanyUnknownOnce()
        {
            TenantContext.LogDeferredOnce(
                "timesheet-cloud",
                "Cloud sync of time rows (the hours are kept on this PC and will sync when the company is known)");
        }

        /// <summary>
        /// A 401 or 403 always counts as "company unknown". Other statuses count only when the body
        /// holds one of a fixed error code or three phrases, so a 400 whose body says "permission
        /// denied" returns true, and any status with an empty body other than 401 or 403 returns
        /// false.
        /// </summary>
        internal static bool IsCompanyUnknownRefusal(int status, string body)
        {
            if (status == 401 || status == 403)
            {
                return true;
            }
            if (string.IsNullOrEmpty(body))
            {
                return false;
            }
            return body.Contains("42501", StringComparison.Ordinal)
                   || body.Contains("no valid tenant", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("row-level security", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("permission denied", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A 401 also flags _unauthorizedSeen so MirrorDayWithUnauthorizedRetryAsync refreshes the
        /// sign-in. TryAdd logs the warning only the first time a date is held, until the date
        /// leaves the set.
        /// </summary>
        private void HoldDayForCompany(string dateStr, int status, string body)
        {
            if (status == 401)
            {
                _unauthorizedSeen = true;
            }
            if (_companyHeldDays.TryAdd(dateStr, 0))
            {
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the server does not know this user's company yet (HTTP {status}: {body}). " +
                            "The day stays queued and is sent in full once the company is known. Nothing was deleted in the cloud.");
            }
        }

        /// <summary>
        /// A row refused this many times no longer blocks its day.
        /// </summary>
        internal const int MaxRefusalAttempts = 10;
        /// <summary>
        /// These three flags log the private, unallocated and meeting-lane refusals once per
        /// instance, while the pause each one guards can be extended many times.
        /// </summary>
        private bool _loggedPrivateRefused;
        private bool _loggedUnallocatedRefused;
        private bool _loggedParallelRefused;
        /// <summary>
        /// The number of distinct dates reported as waiting for the cloud, set by
        /// UpdateDaysWaitingForCloud.
        /// </summary>
        private int _daysWaitingForCloud;
        /// <summary>
        /// Set on a 401 answer from the server.
        /// </summary>
        private volatile bool _unauthorizedSeen;
        /// <summary>
        /// MinValue means private rows are not paused; MarkPrivateWorkRefused moves it six hours
        /// ahead. The next two fields work the same way for unallocated and meeting-lane rows.
        /// </summary>
        private DateTime _privateRefusedUntilUtc = DateTime.MinValue;

        private DateTime _unallocatedRefusedUntilUtc = DateTime.MinValue;
        private DateTime _parallelRefusedUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Per stable row id: how many times the server refused it and when it may be posted again.
        /// Because ids come from row contents, the same block content always maps to the same
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Attempts, DateTime NextRetryUtc)> _refused = new();
        /// <summary>
        /// Refusal details kept for the failed-days report; the first failure time survives later
        /// refusals of the same id.
        /// </summary>
        private readonly ConcurrentDictionary<string, RefusedRowInfo> _refusedInfo = new(StringComparer.Ordinal);
        /// <summary>
        /// Dates with a row at MaxRefusalAttempts; FinishQueuedDay moves such a day out of the live
        /// queue into the failed folder.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _stuckDays = new(StringComparer.Ordinal);
        /// <summary>
        /// Dates with refused rows that still have attempts left; they are counted as waiting while
        /// their queue file still exists.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _refusedPendingDays = new(StringComparer.Ordinal);
        /// <summary>
        /// A plain HashSet, so RecordRefusal locks it; it makes the refusal warning appear once per
        /// date.
        /// </summary>
        private readonly HashSet<string> _loggedRefusalDays = new(StringComparer.Ordinal);
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// MinValue lets the first flush with a known company retry the failed folder at once;
        /// after that the retry waits 24 hours.
        /// </summary>
        private DateTime _lastFailedRetryUtc = DateTime.MinValue;
        /// <summary>
        /// End of the 401 backoff; FlushPendingAsync sends nothing before it. The minutes below
        /// double from 5 up to 60.
        /// </summary>
        private DateTime _unauthorizedUntilUtc = DateTime.MinValue;
        private int _unauthorizedBackoffMinutes;
        /// <summary>
        /// Null until the first recovery read; false once the server rejected the lane column,
        /// after which the column is no longer requested.
        /// </summary>
        private bool? _laneReadSupported;

        /// <summary>
        /// An invalid or empty id clears the owner, which unblocks uploads. When another user is
        /// signed in, the queue switches to the owner's folder under TimesheetOwner.QueueRoot, so
        /// days queued from now wait there for the owner. `owner` is valid at that point because
        /// UploadsBlocked needs a parsed owner id.
        /// </summary>
        internal void SetTimesheetOwner(string ownerId, string bannerText = null)
        {
            _timesheetOwnerId = Guid.TryParse(ownerId, out var owner) && owner != Guid.Empty ? owner.ToString("D") : null;
            OwnerBanner = UploadsBlocked ? bannerText : null;
            if (!UploadsBlocked || _queueFolderIsOverride)
            {
                return;
            }
            lock (_adoptLock)
            {
                _queueFolder = Path.Combine(TimesheetOwner.QueueRoot, owner.ToString("N"));
                Directory.CreateDirectory(_queueFolder);
            }
            Logger.Info("[TimeEntriesCloudMirror] signed in as someone other than this PC's timesheet owner: nothing is uploaded, days stay queued for the owner.");
        }

        internal string OwnerBanner { get; private set; }

        /// <summary>
        /// Unlike SetTimesheetOwner, this never changes the queue folder. An invalid id clears both
        /// the person id and the person-store mode, while the banner is set either way.
        /// </summary>
        internal void SetPersonStore(string personId, string bannerText)
        {
            _timesheetOwnerId = Guid.TryParse(personId, out var person) && person != Guid.Empty ? person.ToString("D") : null;
            _personStore = _timesheetOwnerId != null;
            OwnerBanner = bannerText;
        }

        internal bool IsPersonStore => _personStore;

        internal string ReviewBanner { get; set; }

        /// <summary>
        /// True only when an owner id is set and the signed-in user is not that owner; with no user
        /// signed in, the outcome rests on TimesheetOwner.IsOwner with a null id.
        /// </summary>
        internal bool UploadsBlocked =>
            _timesheetOwnerId != null && !TimesheetOwner.IsOwner(_timesheetOwnerId, _supabase.CurrentUser?.Id);

        /// <summary>
        /// Passed to the stale delete as includeNullMachine: rows without a machine are only
        /// deleted when this uploader is treated as the owner.
        /// </summary>
        private bool UploaderIsOwner =>
            !_personStore && (_timesheetOwnerId == null || TimesheetOwner.IsOwner(_timesheetOwnerId, _supabase.CurrentUser?.Id));

        /// <summary>
        /// Uses the same once-only flag for every caller, so only the first blocked action is named
        /// in the log.
        /// </summary>
        private void LogOwnerBlockOnce(string what)
        {
            if (Interlocked.Exchange(ref _ownerBlockLogged, 1) == 0)
            {
                Logger.Info("[TimeEntriesCloudMirror] " + what + ": not this PC's timesheet owner, nothing sent or deleted.");
            }
        }

        /// <summary>
        /// Uses the per-user folder under local application data as the queue.
        /// </summary>
        public TimeEntriesCloudMirror(SupabaseClient supabase, ProjectNameLookup projectLookup)
            : this(supabase, projectLookup, null)
        {
        }

        /// <summary>
        /// The override folders replace the default queue and unresolved paths; with an override,
        /// owner switching and unresolved adoption are off unless an unresolved override is also
        /// given.
        /// </summary>
        internal TimeEntriesCloudMirror(
            SupabaseClient supabase,
            ProjectNameLookup projectLookup,
            string queueFolderOverride,
            string unresolvedFolderOverride = null)
        {
            _supabase = supabase;
            _projectLookup = projectLookup;

            // Each user gets a subfolder of this root named by the user id in "N" form (32 hex
            // digits without dashes); unknown users share the unresolved-user folder.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syderio",
                "TimesheetCloudQueue");
            // The folder is chosen from the user signed in at construction; a user who signs in
            // later is handled by EnsureQueueOwner.
            bool ownerKnown = Guid.TryParse(_supabase.CurrentUser?.Id, out var owningUserId);
            _queueFolder = queueFolderOverride ?? Path.Combine(root, ownerKnown ? owningUserId.ToString("N") : UnresolvedOwner);
            // With the default root, the unresolved folder is a sibling of the user folder; with
            // an override it is whatever was passed, possibly null.
            _unresolvedFolder = queueFolderOverride == null ? Path.Combine(root, UnresolvedOwner) : unresolvedFolderOverride;
            _queueFolderIsUnresolved = queueFolderOverride == null && !ownerKnown;
            _queueFolderIsOverride = queueFolderOverride != null;
            // Created up front so the file enumerations in FlushPendingAsync and QueuedDates find
            // the folder.
            Directory.CreateDirectory(_queueFolder);
            // A known user takes over the days left in the unresolved folder right away; an
            // unresolved instance adopts them later through EnsureQueueOwner.
            if (!_queueFolderIsUnresolved)
            {
                AdoptUnresolvedDays();
            }

            // First flush after 1 minute, then every hour.
            _hourlyTimer = new Timer(_ => _ = FlushPendingAsync(),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Stores the day's blocks as the next snapshot to mirror, replacing any earlier snapshot
        /// of that date. Nothing is sent here, and failures are only logged, so callers never see
        /// an exception.
        /// </summary>
        public void QueueDay(string dateStr, IReadOnlyList<TimeBlock> blocks)
        {
            try
            {
                // Only exact yyyy-MM-dd passes, so "2024-1-5" is dropped. The date becomes the
                // file name and must match the ????-??-??.json pattern that the flush enumerates.
                if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return;
                }

                // Called first so a user who signed in since construction gets the day in their
                // own folder.
                EnsureQueueOwner();
                var path = Path.Combine(_queueFolder, dateStr + ".json");
                var json = JsonSerializer.Serialize(blocks, _json);
                // An identical snapshot is not rewritten, which leaves the file's write time alone
                // for HasQueuedDayNewerThan and avoids a needless re-send.
                if (File.Exists(path) && string.Equals(File.ReadAllText(path), json, StringComparison.Ordinal))
                {
                    return;
                }

                // Written to a unique temp file and then moved over the target, so a flush reading
                // the day never sees a half-written file.
                var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, json);
                File.Move(temp, path, true);
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] queue " + dateStr + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a flush of the queued days without waiting for it.
        /// </summary>
        public void RequestFlush()
        {
            _ = FlushPendingAsync();
        }

        /// <summary>
        /// Works through its guards in order: sign-in, owner block, queue owner, 401 backoff, known
        /// company and project list. Then it requeues owed meeting days, mirrors each queued day in
        /// date order, clears held days that left the queue, retries the failed folder when due,
        /// and refreshes the waiting counter.
        /// </summary>
        internal async Task FlushPendingAsync()
        {
            // Returns immediately when another flush holds the gate; the running flush will pick
            // up any newly queued files it has not reached yet.
            if (!await _flushGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }
            try
            {
                if (!_supabase.IsSignedIn) // no session: the days stay queued
                {
                    return;
                }
                // An owner block stops the flush before anything is read or deleted.
                if (UploadsBlocked)
                {
                    LogOwnerBlockOnce("flush");
                    return;
                }
                // May move the queue folder, so the Directory.Exists check must come after it.
                EnsureQueueOwner();
                if (!Directory.Exists(_queueFolder))
                {
                    return;
                }
                // Cached 401: no requests until the backoff ends.
                if (InUnauthorizedBackoff())
                {
                    return;
                }
                // With no company known, every queued day counts as waiting for the company and
                // the whole queue as waiting for the cloud.
                if (!TenantContext.IsKnown)
                {
                    SetDaysWaitingForCompany(Directory.EnumerateFiles(_queueFolder, "????-??-??.json").Count());
                    UpdateDaysWaitingForCloud(true);
                    LogCompanyUnknownOnce();
                    return;
                }
                // Loads the project names before TryBuildRow resolves them; an empty or unloaded
                // list keeps every day queued.
                await _projectLookup.EnsureLoadedAsync().ConfigureAwait(false);
                if (!ProjectListReady)
                {
                    var waiting = Directory.EnumerateFiles(_queueFolder, "????-??-??.json").Count();
                    if (waiting > 0)
                    {
                        Logger.Warn($"[TimeEntriesCloudMirror] project list not loaded: {waiting} day(s) kept queued, retry next pass.");
                    }
                    return;
                }

                // Runs before the enumeration below so days copied back from the owed folder are
                // mirrored in this same pass.
                RequeueOwedMeetingDays();

                // Ordinal order of yyyy-MM-dd names is date order, so the oldest day goes first.
                foreach (var path in Directory.EnumerateFiles(_queueFolder, "????-??-??.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var dateStr = Path.GetFileNameWithoutExtension(path);
                    try
                    {
                        // The exact text is kept so FinishQueuedDay can tell later whether
                        // QueueDay rewrote the file during the upload.
                        var snapshotJson = File.ReadAllText(path);
                        var blocks = JsonSerializer.Deserialize<List<TimeBlock>>(snapshotJson, _json)
                                     ?? new List<TimeBlock>();
                        var (ok, backedOff) = await MirrorDayWithUnauthorizedRetryAsync(dateStr, blocks).ConfigureAwait(false);
                        // A second 401 ends the pass at once; later days are not tried against a
                        // session that already failed.
                        if (backedOff)
                        {
                            // Sign-in blocked for the whole pass: the days stay waiting, not failed.
                            UpdateDaysWaitingForCloud(true);
                            return;
                        }
                        // A day that is not ok keeps its queue file and is tried again on the next
                        // flush.
                        if (ok)
                        {
                            FinishQueuedDay(dateStr, path, snapshotJson);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[TimeEntriesCloudMirror] queued day " + dateStr + " failed: " + ex.Message);
                    }
                }

                // Company-held days that left the queue are no longer waiting.
                foreach (var date in _companyHeldDays.Keys.ToList())
                {
                    // A held day whose queue file is gone, because it was sent or moved, no longer
                    // waits for the company.
                    if (!File.Exists(Path.Combine(_queueFolder, date + ".json")))
                    {
                        _companyHeldDays.TryRemove(date, out _);
                    }
                }
                // After the loop only days still held count, so a company that became known lowers
                // the counter here.
                SetDaysWaitingForCompany(_companyHeldDays.Count);

                // True means the failed-day retry hit a second 401 and already set the counter
                // with all queued days included.
                if (await RetryFailedDaysIfDueAsync().ConfigureAwait(false))
                {
                    return; // 401 during the failed days: the count was already updated.
                }

                // Without the allQueued flag, only held, refused-pending, and failed days are
                // counted.
                UpdateDaysWaitingForCloud(false);
            }
            finally
            {
                // Released in finally so an exception in any step cannot lock out all later
                // flushes.
                _flushGate.Release();
            }
        }

        /// <summary>
        /// Two cases: an instance that started unresolved and now sees a user id renames its queue
        /// to that user's folder and moves the days over; any other instance just pulls in days
        /// from the unresolved folder.
        /// </summary>
        private void EnsureQueueOwner()
        {
            lock (_adoptLock)
            {
                if (_queueFolderIsUnresolved
                    && Guid.TryParse(_supabase.CurrentUser?.Id, out var userId)
                    && string.Equals(Path.GetFileName(_queueFolder), UnresolvedOwner, StringComparison.Ordinal))
                {
                    // The user folder is a sibling of the unresolved folder, named by the user id
                    // in "N" form.
                    var resolved = Path.Combine(Path.GetDirectoryName(_queueFolder), userId.ToString("N"));
                    Directory.CreateDirectory(resolved);
                    var previous = _queueFolder;
                    _queueFolder = resolved;
                    // _queueFolder is switched before the move, so days queued from now on go
                    // straight to the user's folder.
                    MoveDays(previous, resolved);
                    return;
                }
                AdoptUnresolvedDays();
            }
        }

        /// <summary>
        /// Nothing happens when there is no unresolved folder or when it is the current queue
        /// folder; the paths are compared in full form and ignoring case.
        /// </summary>
        private void AdoptUnresolvedDays()
        {
            lock (_adoptLock)
            {
                if (_unresolvedFolder == null
                    || string.Equals(Path.GetFullPath(_unresolvedFolder), Path.GetFullPath(_queueFolder), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                MoveDays(_unresolvedFolder, _queueFolder);
            }
        }

        /// <summary>
        /// ToList takes the file list before moving, so the moves cannot disturb the enumeration.
        /// Each file is handled on its own, so one failing file does not stop the others, and a
        /// date present in both folders goes to ResolveSameDateClash.
        /// </summary>
        private void MoveDays(string from, string to)
        {
            try
            {
                if (!Directory.Exists(from))
                {
                    return;
                }
                foreach (var file in Directory.EnumerateFiles(from, "????-??-??.json").ToList())
                {
                    var name = Path.GetFileName(file);
                    var dest = Path.Combine(to, name);
                    try
                    {
                        if (!File.Exists(dest))
                        {
                            File.Move(file, dest);
                            continue;
                        }
                        ResolveSameDateClash(file, dest, to, name);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[TimeEntriesCloudMirror] could not adopt queued day " + name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] queue adoption failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the day was fully handled: rows posted or intentionally skipped,
        /// stale rows deleted, and no refused row still waiting to be retried. Any false leaves the
        /// caller's queue file in place. Returning early never deletes anything in the cloud.
        /// </summary>
        internal async Task<bool> MirrorDayAsync(string dateStr, IReadOnlyList<TimeBlock> blocks)
        {
            try
            {
                // These checks return false without logging or calling the server, apart from the
                // owner and company messages.
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    return false;
                }
                if (UploadsBlocked)
                {
                    LogOwnerBlockOnce(dateStr);
                    return false;
                }

                if (!TenantContext.IsKnown)
                {
                    LogCompanyUnknownOnce();
                    return false;
                }

                if (!Guid.TryParse(_supabase.CurrentUser?.Id, out var userId))
                {
                    return false;
                }

                if (!DateTime.TryParse(dateStr, out _))
                {
                    return false;
                }

                if (!ProjectListReady)
                {
                    Logger.Info($"[TimeEntriesCloudMirror] {dateStr}: project list not loaded, day kept queued.");
                    return false;
                }

                // The token is refreshed before the HttpClient is created, so the client carries a
                // current token.
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();

                // The phone rows are read first because they decide which desktop blocks may be
                // sent at all.
                var phoneRead = await ReadPhoneRowsAsync(http, userId, new[] { dateStr }).ConfigureAwait(false);
                // A null Rows value means the read failed; this is kept apart from "no phone
                // rows", which would let desktop rows overwrite phone edits.
                if (phoneRead.Rows == null)
                {
                    // An unreadable phone read leaves the day untouched; it is retried later.
                    if (IsCompanyUnknownRefusal(phoneRead.Status, phoneRead.Body))
                    {
                        HoldDayForCompany(dateStr, phoneRead.Status, phoneRead.Body);
                    }
                    else
                    {
                        Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: phone rows could not be read (HTTP {phoneRead.Status}: {phoneRead.Body}); " +
                                    "the day is not rewritten this pass and is retried later.");
                    }
                    return false;
                }

                // Stored even when empty, so KnownPhoneRows returns an empty list, not null, once
                // the date was read.
                var phone = phoneRead.Rows.GetValueOrDefault(dateStr) ?? new List<PhoneRow>();
                _phoneByDate[dateStr] = phone;
                // The untrimmed blocks are kept for the machine list of the stale delete and for
                // PhoneDayApplied.
                var snapshot = blocks;
                // A block whose built row id equals a phone row id, compared ignoring case, is
                // dropped, and PhoneEdits.Trim then cuts the rest against the phone rows. A block
                // that cannot be built yet has no id and is kept.
                if (phone.Count > 0)
                {
                    var phoneIds = new HashSet<string>(phone.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
                    blocks = PhoneEdits.Trim(blocks.Where(b =>
                    {
                        var row = TryBuildRow(b, dateStr, userId);
                        return row == null || !phoneIds.Contains(row["id"].ToString());
                    }), phone, null);
                }
                // Red time under the person's booked time on other machines is dropped before upload.
                blocks = await DropRedUnderBookedAsync(http, userId, dateStr, blocks, StaleDeleteMachines(snapshot)).ConfigureAwait(false);
                // Null means the other machines' rows could not be read; the day is not sent, so
                // red time is not uploaded on top of booked time.
                if (blocks == null)
                {
                    return false;
                }
                // Rows are split by kind, because each kind is posted separately and a refusal of
                // one kind is handled on its own.
                var rows = new List<Dictionary<string, object>>();
                var unallocRows = new List<Dictionary<string, object>>();
                var privateRows = new List<Dictionary<string, object>>();
                var parallelRows = new List<Dictionary<string, object>>();
                var blockById = new Dictionary<string, TimeBlock>(StringComparer.Ordinal);
                // Set when a meeting-lane block produced no row; this later restricts the stale
                // delete to the main lane.
                bool meetingSkipped = false;
                foreach (var b in blocks)
                {
                    var row = TryBuildRow(b, dateStr, userId);
                    if (row == null)
                    {
                        // TryBuildRow returns null for a meeting block while lane rows are paused,
                        // but also for an unready block, so this flag alone does not make the day
                        // owed.
                        if (IsMeetingLaneBlock(b))
                        {
                            meetingSkipped = true;
                        }
                        continue;
                    }
                    // The first block wins for an id; the map only serves the refusal details.
                    blockById.TryAdd(row["id"].ToString(), b);

                    // The lane is checked first, so a meeting-lane row goes with the meeting rows
                    // even when it is also private or unallocated.
                    if (row.ContainsKey("lane"))
                    {
                        parallelRows.Add(row);
                    }
                    else if (IsPrivateWorkRow(row))
                    {
                        privateRows.Add(row);
                    }
                    else if (row.ContainsKey("entry_kind"))
                    {
                        unallocRows.Add(row);
                    }
                    else
                    {
                        rows.Add(row);
                    }
                }

                // Identical blocks give identical ids; one POST must not carry the same id twice.
                rows = DedupById(dateStr, rows);
                unallocRows = DedupById(dateStr, unallocRows);
                privateRows = DedupById(dateStr, privateRows);
                parallelRows = DedupById(dateStr, parallelRows);

                // Rows still in refusal backoff are not posted this pass.
                var sitOut = rows.Where(r => InRefusalBackoff(r["id"].ToString())).ToList();
                // Rows at MaxRefusalAttempts always sit out but no longer keep the day pending; a
                // sitting-out row with attempts left does.
                var postRows = rows.Except(sitOut).ToList();
                bool refusedPending = sitOut.Any(r => _refused.TryGetValue(r["id"].ToString(), out var st)
                                                      && st.Attempts < MaxRefusalAttempts);

                // Seeded with the request ids so the stale delete keeps them even if the response
                // cannot be parsed; AddReturnedIds then appends the ids the server returned.
                var newIds = postRows.Select(row => row["id"].ToString()).ToList();
                if (postRows.Count > 0)
                {
                    var outcome = await PostWithIdsAsync(http, postRows).ConfigureAwait(false);
                    if (outcome.Ok)
                    {
                        AddReturnedIds(outcome.Body, newIds);
                    }
                    else
                    {
                        // Checked before Transient because a 401 counts as both; going through
                        // HoldDayForCompany flags _unauthorizedSeen so the wrapper refreshes the
                        // sign-in.
                        if (outcome.CompanyUnknown)
                        {
                            HoldDayForCompany(dateStr, outcome.Status, outcome.Body);
                            return false;
                        }
                        // Transient failures are 5xx, 401, 408 and 429. The day returns before any
                        // delete, so the rows already in the cloud stay as they were.
                        if (outcome.Transient)
                        {
                            Logger.Warn($"[TimeEntriesCloudMirror] INSERT {dateStr} ({postRows.Count} rows) HTTP {outcome.Status}: {outcome.Body} " +
                                        "— day left untouched in cloud (old rows intact).");
                            return false;
                        }
                        // One refused row no longer sinks the whole day: the rows are pushed one at a time
                        // and the refused one backs off.
                        newIds = new List<string>();
                        // After a refusal that is neither company-unknown nor transient, each row
                        // is posted alone. Stored rows go into newIds and lose their refusal
                        // state, while a refused row gets a backoff.
                        foreach (var row in postRows)
                        {
                            var id = row["id"].ToString();
                            var one = await PostWithIdsAsync(http, new List<Dictionary<string, object>> { row }).ConfigureAwait(false);
                            if (one.Ok)
                            {
                                newIds.Add(id);
                                _refused.TryRemove(id, out _);
                            }
                            else if (one.CompanyUnknown)
                            {
                                HoldDayForCompany(dateStr, one.Status, one.Body);
                                return false;
                            }
                            else if (one.Transient)
                            {
                                return false;
                            }
                            else
                            {
                                RecordRefusal(dateStr, id, one.Status, one.Body, blockById.GetValueOrDefault(id));
                                // The indexer is safe because RecordRefusal has just written this
                                // id.
                                if (_refused[id].Attempts < MaxRefusalAttempts)
                                {
                                    refusedPending = true;
                                }
                            }
                        }
                    }
                }
                else if (rows.Count == 0 && parallelRows.Count == 0 && blocks.Any(b => !TimeBlockPolicy.IsNonProjectTimesheetName(b.ProjectName)))
                {
                    // There are no main rows and no meeting rows to send, yet some block has a
                    // project name. With an empty keep list the stale delete would remove all of
                    // this machine's rows for the day, so the day stops here. If every main row
                    // only sits out, rows.Count is above zero and this branch does not apply.
                    Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: {blocks.Count} block(s) but 0 buildable rows " +
                                $"— skipping cloud delete to avoid wiping the day.");
                    return false;
                }

                // A plain refusal of unallocated rows pauses that kind for six hours but lets the
                // day go on; the rows stay only in the CSV.
                if (unallocRows.Count > 0)
                {
                    var unallocOutcome = await PostWithIdsAsync(http, unallocRows).ConfigureAwait(false);
                    if (unallocOutcome.Ok)
                    {
                        AddReturnedIds(unallocOutcome.Body, newIds);
                    }
                    else if (unallocOutcome.CompanyUnknown)
                    {
                        HoldDayForCompany(dateStr, unallocOutcome.Status, unallocOutcome.Body);
                        return false;
                    }
                    else if (unallocOutcome.Transient)
                    {
                        return false;
                    }
                    else
                    {
                        MarkUnallocatedRefused(dateStr, unallocOutcome.Status, unallocOutcome.Body);
                    }
                }

                // Private work refused: project rows have already been sent.
                if (privateRows.Count > 0)
                {
                    var privateOutcome = await PostWithIdsAsync(http, privateRows).ConfigureAwait(false);
                    if (privateOutcome.Ok)
                    {
                        AddReturnedIds(privateOutcome.Body, newIds);
                    }
                    else if (privateOutcome.CompanyUnknown)
                    {
                        HoldDayForCompany(dateStr, privateOutcome.Status, privateOutcome.Body);
                        return false;
                    }
                    else if (privateOutcome.Transient)
                    {
                        return false;
                    }
                    else
                    {
                        MarkPrivateWorkRefused(dateStr, privateOutcome.Status, privateOutcome.Body);
                    }
                }

                // Meeting rows the cloud did not take are owed; the day itself is not refused.
                bool meetingOwed = false;

                // A meeting-lane refusal never fails the day: the main lane goes on, and the day
                // is recorded as owing its meeting rows.
                if (parallelRows.Count > 0)
                {
                    var parallelOutcome = await PostWithIdsAsync(http, parallelRows).ConfigureAwait(false);
                    if (parallelOutcome.Ok)
                    {
                        AddReturnedIds(parallelOutcome.Body, newIds);
                    }
                    else if (parallelOutcome.CompanyUnknown)
                    {
                        HoldDayForCompany(dateStr, parallelOutcome.Status, parallelOutcome.Body);
                        return false;
                    }
                    else if (parallelOutcome.Transient)
                    {
                        return false;
                    }
                    else if (IsMissingLaneColumn(parallelOutcome.Status, parallelOutcome.Body))
                    {
                        // A missing lane column pauses meeting rows for six hours, which also
                        // makes TryBuildRow skip them on the following passes.
                        MarkParallelRefused(dateStr, parallelOutcome.Status, parallelOutcome.Body);
                        meetingOwed = true;
                    }
                    else
                    {
                        Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the cloud refused this day's meeting-lane rows (HTTP {parallelOutcome.Status}: {parallelOutcome.Body}); " +
                                    "the day's main lane is sent, its meeting rows are owed and re-sent once later.");
                        meetingOwed = true;
                    }
                }
                // Meeting blocks skipped because lane rows are paused are owed as well; meeting
                // blocks skipped for other reasons are not.
                if (meetingSkipped && !ParallelCloudEnabled())
                {
                    meetingOwed = true;
                }
                // A day that sent its meeting rows, or had none to owe, is taken off the owed
                // list.
                if (meetingOwed)
                {
                    OweMeetingDay(dateStr, blocks);
                }
                else
                {
                    ClearOwedMeetingDay(dateStr);
                }

                // Also drops the refusal state of every id that was stored in this pass.
                var keep = KeepIdsForStaleDelete(rows, newIds);
                // When any meeting row was skipped or not stored, only main-lane rows are deleted,
                // so the meeting rows already in the cloud survive.
                var mainLaneOnly = meetingSkipped
                                   || parallelRows.Any(r => !newIds.Contains(r["id"].ToString()));
                // The machines come from the untrimmed snapshot, so rows of a machine whose blocks
                // were all trimmed away are still cleared. A failed delete returns false and the
                // day stays queued.
                if (!await DeleteStaleRowsAsync(http, userId, dateStr, keep, StaleDeleteMachines(snapshot), mainLaneOnly, UploaderIsOwner).ConfigureAwait(false))
                {
                    return false;
                }
                try
                {
                    // Listener errors are logged only; the cloud side of the day is already done
                    // at this point.
                    PhoneDayApplied?.Invoke(dateStr, snapshot, phone);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: CSV not brought in line with the phone rows: " + ex.Message);
                }
                // Returns false while a refused row of the day still has attempts left, so the day
                // stays queued for them.
                return CompleteDayPass(dateStr, rows, refusedPending);
            }
            catch (Exception ex)
            {
                // Any exception keeps the day queued; nothing after the failing step has run.
                Logger.Warn("[TimeEntriesCloudMirror] MirrorDayAsync(" + dateStr + ") failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Raised after a day was mirrored, with the uploaded snapshot and the day's phone rows.
        /// </summary>
        internal Action<string, IReadOnlyList<TimeBlock>, IReadOnlyList<PhoneRow>> PhoneDayApplied
        {
            get;
            set;
        }

        /// <summary>
        /// Phone rows last read for the date, or null when the date was not read.
        /// </summary>
        internal IReadOnlyList<PhoneRow> KnownPhoneRows(string dateStr)
        {
            // Dates not read by MirrorDayAsync since start give null, which is different from an
            // empty list.
            return _phoneByDate.TryGetValue(dateStr, out var rows) ? rows : null;
        }

        /// <summary>
        /// Drops red time that lies under booked time of this day or of the person's other machines.
        /// Returns null when the other machines' rows could not be read.
        /// </summary>
        private async Task<IReadOnlyList<TimeBlock>> DropRedUnderBookedAsync(
            HttpClient http, Guid userId, string dateStr, IReadOnlyList<TimeBlock> blocks,
            IReadOnlyList<string> ownMachines)
        {
            // Without red blocks the input list itself comes back and no request is made.
            if (!blocks.Any(UnallocatedTrim.IsRed))
            {
                return blocks;
            }

            // Only booked blocks that would really be sent can hide red time.
            var booked = blocks
                .Where(b => UnallocatedTrim.IsBooked(b) && TryBuildRow(b, dateStr, userId) != null)
                .ToList();
            // Blocks written by machines in ownMachines are excluded by
            // ReadOtherMachineBookedAsync; those blocks are already present in this snapshot.
            var otherMachine = await ReadOtherMachineBookedAsync(http, userId, dateStr, ownMachines)
                .ConfigureAwait(false);
            if (otherMachine == null)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the person's rows of other machines could not be read; " +
                            "the day is not sent this pass and is retried later.");
                return null;
            }
            var red = blocks.Where(UnallocatedTrim.IsRed).ToList();
            var dropped = UnallocatedTrim.DropUnderBooked(red, booked.Concat(otherMachine));
            // Compares element by element by reference, so an untouched list returns the input
            // unchanged and nothing is logged.
            if (dropped.Count == red.Count && dropped.Zip(red).All(p => ReferenceEquals(p.First, p.Second)))
            {
                return blocks;
            }
            Logger.Info($"[TimeEntriesCloudMirror] {dateStr}: red time under booked time dropped before upload.");
            // The result has the non-red blocks first, then the trimmed red ones; the original
            // block order is not kept.
            return blocks.Where(b => !UnallocatedTrim.IsRed(b)).Concat(dropped).ToList();
        }

        /// <summary>
        /// The user's own booked project rows of the day that were written by other machines.
        /// </summary>
        private async Task<List<TimeBlock>> ReadOtherMachineBookedAsync(HttpClient http, Guid userId, string dateStr, IReadOnlyList<string> ownMachines)
        {
            // An empty list means nothing to subtract; null means the read failed.
            var result = new List<TimeBlock>();
            try
            {
                if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return result;
                }
                // The doubled braces leave a literal {0} in the URL, which string.Format fills
                // with the page offset.
                var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?user_id=eq.{userId}" +
                          $"&entry_date=eq.{dateStr}&project_id=not.is.null&select=*" +
                          $"&order=start_time.asc&limit=1000&offset={{0}}";
                var offset = 0;
                while (true)
                {
                    using var response = await http.GetAsync(string.Format(url, offset)).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _unauthorizedSeen = true;
                        }
                        // Null rather than an empty list, so the caller does not treat a failed
                        // read as "no other machines".
                        return null;
                    }

                    using var doc = JsonDocument.Parse(body);
                    var page = 0;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        page++;
                        // Missing and non-string properties read as null, so a row without user_id
                        // or project_id is skipped below.
                        string Field(string name) =>
                            el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

                        // Only the authenticated user's own booked project rows.
                        if (!string.Equals(Field("user_id"), userId.ToString(), StringComparison.OrdinalIgnoreCase)
                            || string.IsNullOrWhiteSpace(Field("project_id"))
                            || string.Equals(Field("entry_kind"), "unallocated", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Field("entry_kind"), "private", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Phone rows are left out here because they are handled by
                        // PhoneEdits.Trim.
                        if (string.Equals(Field("source")?.Trim(), "phone", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Rows without a machine, or written by a machine in this snapshot, are
                        // not other-machine rows.
                        var elMachine = Field("machine");
                        if (string.IsNullOrWhiteSpace(elMachine) || ownMachines.Contains(elMachine, StringComparer.Ordinal))
                        {
                            continue;
                        }

                        var startText = Field("start_time") ?? "";
                        // Only HH:mm is parsed, so "08:15:30" becomes 08:15.
                        startText = startText.Length >= 5 ? startText.Substring(0, 5) : startText;
                        var endText = Field("end_time") ?? "";
                        endText = endText.Length >= 5 ? endText.Substring(0, 5) : endText;
                        if (!TimeSpan.TryParse(startText, CultureInfo.InvariantCulture, out var s0)
                            || !TimeSpan.TryParse(endText, CultureInfo.InvariantCulture, out var e0))
                        {
                            continue;
                        }

                        var busyStart = date + s0;
                        // An end at or before the start is taken as crossing midnight: 22:00 to
                        // 01:00 gives an end at 01:00 on the next day, and equal times give a
                        // 24-hour block.
                        var busyEnd = e0 > s0 ? date + e0 : date + e0 + TimeSpan.FromDays(1);

                        // These blocks only mark busy time for DropUnderBooked; they are never
                        // uploaded.
                        result.Add(new TimeBlock
                        {
                            Date = dateStr,
                            StartTime = busyStart,
                            EndTime = busyEnd,
                            ProjectName = "(other machine)",
                            Machine = elMachine,
                            Lane = Models.TimeBlockLane.Normalize(Field("lane"))
                        });
                    }

                    // A page with fewer than 1000 rows is the last; a full page asks for the next
                    // 1000.
                    if (page < 1000)
                    {
                        break;
                    }
                    offset += 1000;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: other machines' rows not read: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A row at MaxRefusalAttempts stays in backoff until its refusal state is cleared by a
        /// success or by the failed-day retry.
        /// </summary>
        private bool InRefusalBackoff(string id)
        {
            return _refused.TryGetValue(id, out var st)
                   && (st.Attempts >= MaxRefusalAttempts || UtcNow() < st.NextRetryUtc);
        }

        /// <summary>
        /// Records a refused row with an exponential backoff of at most 24 hours.
        /// </summary>
        private void RecordRefusal(string dateStr, string id, int status, string body, TimeBlock block = null)
        {
            // Details are recorded before the counter is raised, so the report and the attempts
            // stay in step.
            NoteRefusedRow(dateStr, id, status, body, block);
            var attempts = _refused.TryGetValue(id, out var st) ? st.Attempts + 1 : 1;
            // The wait doubles per refusal with a cap: attempt 1 waits 1 hour, 2 waits 2, 3 waits
            // 4, 4 waits 8, 5 waits 16, and attempt 6 and later wait 24.
            var hours = Math.Min(Math.Pow(2, attempts - 1), 24);
            _refused[id] = (attempts, UtcNow().AddHours(hours));
            bool firstForDay;
            // The refusal warning is written once per date for the lifetime of the instance.
            lock (_loggedRefusalDays)
            {
                firstForDay = _loggedRefusalDays.Add(dateStr);
            }
            if (firstForDay)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the server refused a row (HTTP {status}: {body}). " +
                            "The other rows of the day were pushed; the refused row is retried on later syncs with a backoff.");
            }
        }

        /// <summary>
        /// Serializes the read, change and write of owed.json and the copies next to it.
        /// </summary>
        private readonly object _owedGate = new object();

        /// <summary>
        /// Keeps the first row of each id in input order; a null id is grouped under the empty
        /// string.
        /// </summary>
        private static List<Dictionary<string, object>> DedupById(string dateStr, List<Dictionary<string, object>> rows)
        {
            var before = rows.Count;
            var result = rows
                .GroupBy(row => row["id"]?.ToString() ?? "", StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
            if (before != result.Count)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: removed {before - result.Count} identical block(s) before upload.");
            }
            return result;
        }

        /// <summary>
        /// Sorted key names joined by commas, such as "a,b,id"; rows with and without lane or
        /// entry_kind differ here.
        /// </summary>
        internal static string KeySetOf(Dictionary<string, object> row)
        {
            return string.Join(",", row.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        // A PostgREST bulk insert needs one key set per request.
        internal static List<List<Dictionary<string, object>>> SplitByKeySet(
            IReadOnlyList<Dictionary<string, object>> rows)
        {
            // Groups keep the order in which each key set first appears; rows keep their order
            // within a group.
            return rows.GroupBy(KeySetOf, StringComparer.Ordinal)
                       .Select(g => g.ToList())
                       .ToList();
        }

        /// <summary>
        /// A single key set is posted as it is. Several are posted one after another and the first
        /// failure is returned, so earlier groups may already be stored. Success bodies are joined
        /// into one array: "[{a}]" and "[{b}]" give "[{a},{b}]", empty "[]" bodies are skipped, and
        /// the status reported is 201.
        /// </summary>
        private static async Task<PostOutcome> PostWithIdsAsync(HttpClient http, IReadOnlyList<Dictionary<string, object>> rows)
        {
            var groups = SplitByKeySet(rows);
            if (groups.Count <= 1)
            {
                return await PostOneKeySetAsync(http, rows).ConfigureAwait(false);
            }
            var bodies = new List<string>();
            foreach (var group in groups)
            {
                var outcome = await PostOneKeySetAsync(http, group).ConfigureAwait(false);
                if (!outcome.Ok)
                {
                    return outcome;
                }
                var body = outcome.Body.Trim();
                if (body.StartsWith('[') && body.EndsWith(']') && body.Length > 2)
                {
                    bodies.Add(body[1..^1]);
                }
            }
            return new PostOutcome(true, false, 201, "[" + string.Join(",", bodies) + "]");
        }

        /// <summary>
        /// An upsert on id: because ids come from the row contents, re-sending the same block
        /// updates the same row instead of adding one, and select=id with return=representation
        /// sends back the stored ids.
        /// </summary>
        private static async Task<PostOutcome> PostOneKeySetAsync(HttpClient http, IReadOnlyList<Dictionary<string, object>> rows)
        {
            var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?on_conflict=id&select=id";
            using var insReq = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(rows, _json), Encoding.UTF8, "application/json")
            };
            insReq.Headers.Add("Prefer", "resolution=merge-duplicates,return=representation");
            using var resp = await http.SendAsync(insReq).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // Server errors, 401, 408 and 429 are worth retrying later rather than treated as a
            // refusal of the row.
            var transient = code >= 500 || code == 401 || code == 408 || code == 429;
            // CompanyUnknown is only set on failure; a 401 is both transient and company-unknown.
            return new PostOutcome(resp.IsSuccessStatusCode, transient, code, body,
                                   !resp.IsSuccessStatusCode && IsCompanyUnknownRefusal(code, body));
        }

        /// <summary>
        /// Reads each element's "id"; a string id keeps its text without the quotes. A parse
        /// failure is logged and leaves the list as it was, which already holds the request ids.
        /// </summary>
        private static void AddReturnedIds(string body, List<string> ids)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    if (el.TryGetProperty("id", out var idProp))
                    {
                        ids.Add(idProp.GetRawText().Trim('"'));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] INSERT id parse failed: {ex.Message} (ids from the request are used).");
            }
        }

        /// <summary>
        /// Compares the entry_kind value as invariant text, ignoring case.
        /// </summary>
        internal static bool IsPrivateWorkRow(IReadOnlyDictionary<string, object> row)
        {
            return row.TryGetValue("entry_kind", out var kind)
                   && string.Equals(Convert.ToString(kind, CultureInfo.InvariantCulture), "private",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Open only when the policy allows private work for today and no refusal pause is running.
        /// </summary>
        internal bool PrivateWorkCloudEnabled()
        {
            return TimeBlockPolicy.PrivateWorkApplies(Today(), null) && UtcNow() >= _privateRefusedUntilUtc;
        }

        /// <summary>
        /// Every refusal pushes the pause six hours from now, but the message is logged once.
        /// </summary>
        private void MarkPrivateWorkRefused(string dateStr, int status, string body)
        {
            _privateRefusedUntilUtc = UtcNow().AddHours(6);
            if (_loggedPrivateRefused)
            {
                return;
            }
            _loggedPrivateRefused = true;
            Logger.Info($"[TimeEntriesCloudMirror] {dateStr}: the cloud refused private work rows (HTTP {status}: {body}); " +
                        "they stay in the CSV and are tried again in 6 hours (the database may not have the private kind yet).");
        }

        /// <summary>
        /// The same pairing of a date policy and a six-hour refusal pause, for unallocated rows.
        /// </summary>
        internal bool UnallocatedCloudEnabled()
        {
            return TimeBlockPolicy.UnallocatedCloudOpen(Today()) && UtcNow() >= _unallocatedRefusedUntilUtc;
        }

        private void MarkUnallocatedRefused(string dateStr, int status, string body)
        {
            _unallocatedRefusedUntilUtc = UtcNow().AddHours(6);
            if (_loggedUnallocatedRefused)
            {
                return;
            }
            _loggedUnallocatedRefused = true;
            Logger.Info($"[TimeEntriesCloudMirror] {dateStr}: the cloud refused unallocated rows (HTTP {status}: {body}); " +
                        "they stay CSV-only until the schema accepts them. Project rows are unaffected.");
        }

        /// <summary>
        /// Only the refusal pause applies to meeting-lane rows; there is no date policy.
        /// </summary>
        internal bool ParallelCloudEnabled()
        {
            return UtcNow() >= _parallelRefusedUntilUtc;
        }

        /// <summary>
        /// Needs a 400, the word "lane" and one of four markers, so an ordinary 400 about another
        /// field does not pause meeting rows.
        /// </summary>
        internal static bool IsMissingLaneColumn(int status, string body)
        {
            // A 400 that names the lane column, not any 400.
            return status == 400 && body.Contains("lane", StringComparison.OrdinalIgnoreCase)
                   && (body.Contains("PGRST204", StringComparison.Ordinal)
                       || body.Contains("42703", StringComparison.Ordinal)
                       || body.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                       || body.Contains("could not find", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A refusal that arrives while no pause is running starts a new hold, which lets days owed
        /// under an earlier hold be re-sent once more.
        /// </summary>
        private void MarkParallelRefused(string dateStr, int status, string body)
        {
            if (UtcNow() >= _parallelRefusedUntilUtc)
            {
                StartMeetingHold();
            }

            _parallelRefusedUntilUtc = UtcNow().AddHours(6);
            if (_loggedParallelRefused)
            {
                return;
            }
            _loggedParallelRefused = true;
            Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the cloud refused meeting-lane rows (HTTP {status}: {body}); " +
                        "they stay CSV-only until time_entries.lane exists (docs/supabase/2026-10-06-time-entries-lane.sql). Main-lane rows are unaffected.");
        }

        /// <summary>
        /// The block's own machine, trimmed, wins over this computer's name.
        /// </summary>
        private string MachineOfBlock(TimeBlock b)
        {
            if (!string.IsNullOrWhiteSpace(b.Machine))
            {
                return b.Machine.Trim();
            }
            return MachineName();
        }

        /// <summary>
        /// Start, end, lane and upper-cased machine. The project is not part of the key, so two
        /// blocks in the same slot with different projects collide and the newer one wins in
        /// MergeBySlot.
        /// </summary>
        private string SlotKey(TimeBlock b)
        {
            return string.Join("|",
                new[]
                {
                    BlockTime.Format(b.StartTime), BlockTime.Format(b.EndTime),
                    TimeBlockPolicy.EffectiveLane(b), MachineOfBlock(b).ToUpperInvariant()
                });
        }

        /// <summary>
        /// Returns null for a missing, unreadable or invalid file, and also for a file holding JSON
        /// null.
        /// </summary>
        private static List<TimeBlock> ReadDayFile(string path)
        {
            try
            {
                return JsonSerializer.Deserialize<List<TimeBlock>>(File.ReadAllText(path), _json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The newer file is chosen by write time, and a tie counts the existing destination as
        /// newer. With an unreadable file, or blocks from at most one machine, the newer file
        /// replaces the older one whole. Blocks from several machines are merged slot by slot
        /// instead. Either way the replaced files go to the superseded subfolder, whose names and
        /// depth keep them out of the queue pattern.
        /// </summary>
        private void ResolveSameDateClash(string src, string dest, string to, string name)
        {
            var date = Path.GetFileNameWithoutExtension(name);
            var srcNewer = File.GetLastWriteTimeUtc(src) > File.GetLastWriteTimeUtc(dest);
            var newerPath = srcNewer ? src : dest;
            var olderPath = srcNewer ? dest : src;
            var newer = ReadDayFile(newerPath);
            var older = ReadDayFile(olderPath);
            var parked = Path.Combine(to, "superseded");
            Directory.CreateDirectory(parked);
            // Each call gives a new name such as 2024-03-05-<guid>.json, so several parked files
            // of one date never overwrite each other.
            string Stop() => Path.Combine(parked, date + "-" + Guid.NewGuid().ToString("N") + ".json");
            var fullCover = newer == null || older == null
                            || newer.Concat(older)
                                    .Select(b => MachineOfBlock(b).ToUpperInvariant())
                                    .Distinct()
                                    .Count() <= 1;
            if (newer != null && older != null)
            {
                // Logging needs both files readable; it lists the older file's slots that the
                // newer one does not hold with the same project.
                LogSupersededSlots(date, older, newer, !fullCover);
            }
            if (fullCover)
            {
                // When the source is newer, the destination is renamed first, so the date's queue
                // file is briefly missing and never half-written; when the destination is newer,
                // the source itself is parked.
                var parkPath = olderPath;
                if (srcNewer)
                {
                    parkPath = dest + ".replaced";
                    File.Move(dest, parkPath, true);
                    File.Move(src, dest);
                }
                File.Move(parkPath, Stop(), true);
                return;
            }
            // The merge is written to a temp file and moved in last, so the destination always
            // holds a whole day.
            var merged = dest + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(merged, JsonSerializer.Serialize(MergeBySlot(older, newer), _json));
            // Both originals are parked before the merged file replaces the destination.
            File.Copy(dest, Stop(), true);
            File.Move(src, Stop(), true);
            File.Move(merged, dest, true);
        }

        /// <summary>
        /// Newer blocks overwrite older ones of the same slot; the result is sorted by start time
        /// and then end time.
        /// </summary>
        private List<TimeBlock> MergeBySlot(IEnumerable<TimeBlock> older, IEnumerable<TimeBlock> newer)
        {
            var bySlot = new Dictionary<string, TimeBlock>(StringComparer.Ordinal);
            foreach (var b in older)
            {
                bySlot[SlotKey(b)] = b;
            }
            foreach (var b in newer)
            {
                bySlot[SlotKey(b)] = b;
            }
            return bySlot.Values.OrderBy(b => b.StartTime).ThenBy(b => b.EndTime).ToList();
        }

        /// <summary>
        /// Lines for the loser's slots that the winner does not hold with the same project.
        /// </summary>
        internal List<string> SupersededSlotLines(
            string date, IEnumerable<TimeBlock> loser, IEnumerable<TimeBlock> winner)
        {
            // A slot counts as held only with the same project: an older 09:00-10:00 main block on
            // project A is listed when the newer file has project B in that slot.
            var inWinner = new HashSet<string>(
                winner.Select(b => SlotKey(b) + "|" + b.ProjectName), StringComparer.Ordinal);
            return loser.Where(b => !inWinner.Contains(SlotKey(b) + "|" + b.ProjectName))
                        .Select(b => $"{date} {b.StartTime:HH:mm}-{b.EndTime:HH:mm} " +
                                     $"{TimeBlockPolicy.EffectiveLane(b)} {b.ProjectName} {MachineOfBlock(b)}")
                        .ToList();
        }

        /// <summary>
        /// Only called when both files were readable; the suffix says whether the slot survives in
        /// a merge or only in the parked copy.
        /// </summary>
        private void LogSupersededSlots(string date, IEnumerable<TimeBlock> loser, IEnumerable<TimeBlock> winner, bool merged)
        {
            foreach (var line in SupersededSlotLines(date, loser, winner))
            {
                Logger.Warn("[TimeEntriesCloudMirror] superseded queue slot " + line +
                            (merged ? " (kept in the merged day)" : " (parked in superseded)"));
            }
        }

        /// <summary>
        /// Uses the effective lane from TimeBlockPolicy, so a block's stored lane may differ from
        /// what counts here.
        /// </summary>
        private static bool IsMeetingLaneBlock(TimeBlock b)
        {
            var lane = TimeBlockPolicy.EffectiveLane(b);
            return Models.TimeBlockLane.IsMeeting(lane);
        }

        /// <summary>
        /// Ids the stale delete keeps: the new ids plus refused rows still in backoff.
        /// </summary>
        private List<string> KeepIdsForStaleDelete(List<Dictionary<string, object>> rows, List<string> newIds)
        {
            // Rows that were not stored but are known refusals are kept too, so the delete does
            // not remove a cloud copy of a row that is waiting to be retried.
            var keep = new List<string>(newIds);
            foreach (var row in rows)
            {
                var id = row["id"].ToString();
                if (!newIds.Contains(id) && _refused.ContainsKey(id))
                {
                    keep.Add(id);
                }
            }
            // Ids that were stored in this pass lose their refusal state and details.
            foreach (var id in newIds)
            {
                _refused.TryRemove(id, out _);
                _refusedInfo.TryRemove(id, out _);
            }
            return keep;
        }

        /// <summary>
        /// Machine names from the snapshot, compared exactly and without trimming, plus this
        /// computer's name; the stale delete only touches rows of these machines.
        /// </summary>
        private List<string> StaleDeleteMachines(IReadOnlyList<TimeBlock> blocks)
        {
            var machines = new List<string>();
            foreach (var block in blocks)
            {
                if (!string.IsNullOrWhiteSpace(block.Machine) && !machines.Contains(block.Machine, StringComparer.Ordinal))
                {
                    machines.Add(block.Machine);
                }
            }
            var current = MachineName();
            if (!string.IsNullOrWhiteSpace(current) && !machines.Contains(current, StringComparer.Ordinal))
            {
                machines.Add(current);
            }
            return machines;
        }

        /// <summary>
        /// Filters to this user and date. It excludes the kept ids, limits the machine to the given
        /// names, or also null when includeNullMachine is set, skips phone rows, and can limit to
        /// the main lane. Example: keep a,b and machine PC1 give id=not.in.(a,b) and
        /// or=(machine.is.null,machine.in.("PC1")), then the source filter.
        /// </summary>
        internal static string BuildStaleDeleteUrl(Guid userId, string dateStr, IReadOnlyCollection<string> keepIds,
                                                   IReadOnlyList<string> machines, bool mainLaneOnly,
                                                   bool includeNullMachine = true)
        {
            var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?user_id=eq.{userId}&entry_date=eq.{dateStr}";
            // With no kept ids, every matching row of the day is deleted.
            if (keepIds.Count > 0)
            {
                url += "&id=not.in.(" + string.Join(",", keepIds) + ")";
            }
            // Names are quoted, with backslashes and double quotes escaped, so commas or
            // parentheses in a machine name do not break the list.
            var machineList = string.Join(",", machines.Select(m => "\"" + m.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            // With no machines and no null machine, machine.in.("") matches only rows whose
            // machine is the empty string.
            var ownerCondition = !includeNullMachine
                ? machines.Count > 0 ? $"(machine.in.({machineList}))" : "(machine.in.(\"\"))"
                : machines.Count > 0 ? $"(machine.is.null,machine.in.({machineList}))" : "(machine.is.null)";
            url += "&or=" + Uri.EscapeDataString(ownerCondition);
            url += "&and=" + Uri.EscapeDataString("(or(source.is.null,source.neq.phone))");
            if (mainLaneOnly)
            {
                url += "&lane=eq.main";
            }
            return url;
        }

        /// <summary>
        /// Checks the owner again because the sign-in may change between the POST and the delete.
        /// </summary>
        private async Task<bool> DeleteStaleRowsAsync(
            HttpClient http, Guid userId, string dateStr, IReadOnlyCollection<string> keepIds,
            IReadOnlyList<string> machines, bool mainLaneOnly, bool includeNullMachine)
        {
            if (UploadsBlocked)
            {
                LogOwnerBlockOnce(dateStr);
                return false;
            }

            var url = BuildStaleDeleteUrl(userId, dateStr, keepIds, machines, mainLaneOnly, includeNullMachine);
            var (ok, status, body) = await SendStaleDeleteAsync(http, url).ConfigureAwait(false);
            // Lane filter refused: one unfiltered retry before the duplicate warning.
            if (!ok && mainLaneOnly && TimesheetCloudReader.IsMissingLaneColumn(status, body))
            {
                (ok, status, body) = await SendStaleDeleteAsync(
                    http, BuildStaleDeleteUrl(userId, dateStr, keepIds, machines, false, includeNullMachine)).ConfigureAwait(false);
            }

            // A failed delete leaves the new rows stored, so both old and new rows may show until
            // the day is synced again.
            if (ok)
            {
                return true;
            }
            // A 401 here also triggers the wrapper's refresh and retry.
            if (status == 401)
            {
                _unauthorizedSeen = true;
            }
            Logger.Warn($"[TimeEntriesCloudMirror] stale-row DELETE {dateStr} HTTP {status}: {body} " +
                        "— temporary duplicates possible until the next sync of this day.");
            return false;
        }

        /// <summary>
        /// With return=minimal the success body is empty, so only a failed response is read.
        /// </summary>
        private static async Task<(bool ok, int status, string body)> SendStaleDeleteAsync(HttpClient http, string url)
        {
            using var delReq = new HttpRequestMessage(HttpMethod.Delete, url);
            delReq.Headers.Add("Prefer", "return=minimal");
            using var delResp = await http.SendAsync(delReq).ConfigureAwait(false);
            var body = delResp.IsSuccessStatusCode ? "" : await delResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (delResp.IsSuccessStatusCode, (int)delResp.StatusCode, body);
        }

        /// <summary>
        /// Receives the rows for the audit list each time the failed folder changes or is retried.
        /// </summary>
        internal Action<IReadOnlyList<CloudFailedDayRow>> FailedDaysReport { get; set; }

        public int DaysWaitingForCloud => Volatile.Read(ref _daysWaitingForCloud);

        public event Action DaysWaitingForCloudChanged;

        /// <summary>
        /// Follows _queueFolder, so it moves along when the queue switches owner.
        /// </summary>
        private string FailedFolder => Path.Combine(_queueFolder, "failed");

        /// <summary>
        /// Enumerated lazily; callers read it at once.
        /// </summary>
        internal IEnumerable<string> QueuedDates()
        {
            if (!Directory.Exists(_queueFolder))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.EnumerateFiles(_queueFolder, "????-??-??.json").Select(f => Path.GetFileNameWithoutExtension(f));
        }

        /// <summary>
        /// Sorted and materialized, so files can be moved or deleted while the list is walked.
        /// </summary>
        private IEnumerable<string> FailedFolderFiles()
        {
            if (!Directory.Exists(FailedFolder))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.EnumerateFiles(FailedFolder, "????-??-??.json").OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The count is of distinct dates: all queued days when allQueued is set or the company is
        /// unknown, plus company-held days, refused-pending days still queued, and failed-folder
        /// days. Example: two held days and one failed day with the same date as a held day count
        /// 2.
        /// </summary>
        private void UpdateDaysWaitingForCloud(bool allQueued)
        {
            try
            {
                var queued = new HashSet<string>(QueuedDates(), StringComparer.Ordinal);
                var result = new HashSet<string>(StringComparer.Ordinal);
                if (allQueued || !TenantContext.IsKnown)
                {
                    result.UnionWith(queued);
                }
                result.UnionWith(_companyHeldDays.Keys);
                result.UnionWith(_refusedPendingDays.Keys.Where(queued.Contains));
                result.UnionWith(FailedFolderFiles().Select(f => Path.GetFileNameWithoutExtension(f)));
                if (Interlocked.Exchange(ref _daysWaitingForCloud, result.Count) == result.Count)
                {
                    return;
                }
                try
                {
                    DaysWaitingForCloudChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] waiting-days listener failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] waiting-days count failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the in-memory sets for the day and returns whether it can leave the queue. A day
        /// with retriable refusals stays held and pending. A day with any row out of attempts is
        /// marked stuck and moved to the failed folder by FinishQueuedDay.
        /// </summary>
        private bool CompleteDayPass(string dateStr, List<Dictionary<string, object>> rows, bool refusedPending)
        {
            if (!refusedPending)
            {
                _companyHeldDays.TryRemove(dateStr, out _);
            }
            if (refusedPending)
            {
                _refusedPendingDays[dateStr] = 0;
            }
            else
            {
                _refusedPendingDays.TryRemove(dateStr, out _);
            }
            if (rows.Any(r => _refused.TryGetValue(r["id"].ToString(), out var st) && st.Attempts >= MaxRefusalAttempts))
            {
                _stuckDays[dateStr] = 0; // a row of the day ran out of refusal attempts
            }
            else
            {
                _stuckDays.TryRemove(dateStr, out _);
            }
            return !refusedPending;
        }

        /// <summary>
        /// Keeps the first failure time of an id across refusals; a missing block gives empty slot,
        /// project, lane and machine.
        /// </summary>
        private void NoteRefusedRow(string dateStr, string id, int status, string body, TimeBlock block)
        {
            var firstFailed = _refusedInfo.TryGetValue(id, out var known) ? known.FirstFailedUtc : UtcNow();
            _refusedInfo[id] = new RefusedRowInfo(
                dateStr,
                block == null ? "" : $"{block.StartTime:HH:mm}-{block.EndTime:HH:mm}",
                block?.ProjectName ?? "",
                block == null ? "" : TimeBlockPolicy.EffectiveLane(block),
                block == null ? "" : MachineOfBlock(block),
                status,
                body,
                firstFailed);
        }

        /// <summary>
        /// Only called after a successful mirror.
        /// </summary>
        private void FinishQueuedDay(string dateStr, string path, string snapshotJson)
        {
            // A stuck day leaves the live queue for the failed folder.
            if (_stuckDays.ContainsKey(dateStr))
            {
                MoveQueueFileToFailed(dateStr, path, snapshotJson);
                return;
            }
            // A file rewritten during the upload stays queued for the next pass, and any failed
            // copy of the date is kept for now.
            if (!DeleteQueueFileIfUnchanged(path, snapshotJson))
            {
                return;
            }
            // The day went through, so an older failed copy of it is removed and the report
            // refreshed.
            var failedPath = Path.Combine(FailedFolder, dateStr + ".json");
            try
            {
                if (File.Exists(failedPath))
                {
                    File.Delete(failedPath);
                    ReportFailedDays();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] failed copy of " + dateStr + " not removed: " + ex.Message);
            }
        }

        /// <summary>
        /// Same check as DeleteQueueFileIfUnchanged: a rewritten file is not moved, and the new
        /// version goes through the next flush.
        /// </summary>
        private void MoveQueueFileToFailed(string dateStr, string path, string snapshotJson)
        {
            try
            {
                if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), snapshotJson, StringComparison.Ordinal))
                {
                    return; // Rewritten in the middle — the new file is what counts, next flush.
                }
                Directory.CreateDirectory(FailedFolder);
                File.Move(path, Path.Combine(FailedFolder, dateStr + ".json"), true);
                // Setting the retry time to now makes this day wait a full day before the failed
                // folder is retried.
                _lastFailedRetryUtc = UtcNow();
                Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: a row was refused {MaxRefusalAttempts} times. The day moved to the failed folder " +
                            "(kept, retried daily) and is listed in the Timesheet Audit.");
                ReportFailedDays();
            }
            catch (Exception ex)
            {
                // Move failed — the file stays in the live queue; the next flush refuses again and retries the move.
                Logger.Warn("[TimeEntriesCloudMirror] " + dateStr + " not moved to failed: " + ex.Message);
            }
        }

        // Once a day the failed days get another try; a newer queued version of a day takes precedence.
        private async Task<bool> RetryFailedDaysIfDueAsync()
        {
            // At most once per 24 hours. The time is set before any work, so a pass with no user
            // or an empty folder also waits a day.
            var now = UtcNow();
            if (now - _lastFailedRetryUtc < TimeSpan.FromHours(24))
            {
                return false;
            }
            _lastFailedRetryUtc = now;
            if (!Directory.Exists(FailedFolder) || !Guid.TryParse(_supabase.CurrentUser?.Id, out var userId))
            {
                return false;
            }

            var any = false;
            foreach (var path in FailedFolderFiles().ToList())
            {
                var dateStr = Path.GetFileNameWithoutExtension(path);
                try
                {
                    // A newer queued version of the date is mirrored by the normal loop instead.
                    if (File.Exists(Path.Combine(_queueFolder, dateStr + ".json")))
                    {
                        continue; // a new version of the day is already waiting for upload
                    }
                    var json = File.ReadAllText(path);
                    var blocks = JsonSerializer.Deserialize<List<TimeBlock>>(json, _json) ?? new List<TimeBlock>();
                    // Clears the refusal state of each row so InRefusalBackoff does not skip them
                    // and the backoff starts again from the first attempt.
                    foreach (var b in blocks)
                    {
                        var row = TryBuildRow(b, dateStr, userId);
                        if (row == null)
                        {
                            continue;
                        }
                        var id = row["id"].ToString();
                        _refused.TryRemove(id, out _);
                        _refusedInfo.TryRemove(id, out _);
                    }
                    // True means a second 401; the remaining failed days wait for the next due
                    // retry.
                    var (ok, backedOff) = await MirrorDayWithUnauthorizedRetryAsync(dateStr, blocks).ConfigureAwait(false);
                    if (backedOff)
                    {
                        UpdateDaysWaitingForCloud(true);
                        return true;
                    }
                    any = true;
                    // A day that is stuck again keeps its failed file; a successful one is removed
                    // only when the file is unchanged.
                    if (ok && !_stuckDays.ContainsKey(dateStr))
                    {
                        DeleteQueueFileIfUnchanged(path, json);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] retry of failed day " + dateStr + " failed: " + ex.Message);
                }
            }
            if (any)
            {
                ReportFailedDays();
            }
            UpdateDaysWaitingForCloud(false);
            return false;
        }

        /// <summary>
        /// Reports the rows of the failed days with the refusal details known in memory.
        /// </summary>
        private void ReportFailedDays()
        {
            // Copied to a local so a concurrent change of the delegate cannot null it between the
            // check and the call.
            var report = FailedDaysReport;
            if (report == null)
            {
                return;
            }
            try
            {
                var rows = new List<CloudFailedDayRow>();
                // Guid.Empty is used when no user id parses; ids are rebuilt to match the refusal
                // details in memory.
                Guid.TryParse(_supabase.CurrentUser?.Id, out var userId);
                foreach (var file in FailedFolderFiles())
                {
                    var date = Path.GetFileNameWithoutExtension(file);
                    var blocks = ReadDayFile(file) ?? new List<TimeBlock>();
                    var slots = new List<(string Id, TimeBlock Block)>();
                    foreach (var b in blocks)
                    {
                        var row = TryBuildRow(b, date, userId);
                        if (row != null)
                        {
                            slots.Add((row["id"].ToString(), b));
                        }
                    }
                    // When any row of the day has details, only rows with details are listed; when
                    // none do, every buildable block is listed with a placeholder text.
                    var noted = slots.Any(s => _refusedInfo.ContainsKey(s.Id));
                    foreach (var (id, block) in slots)
                    {
                        if (_refusedInfo.TryGetValue(id, out var info))
                        {
                            var attempts = _refused.TryGetValue(id, out var st) ? st.Attempts : 0;
                            rows.Add(new CloudFailedDayRow(date, info.Slot, info.Project, info.Lane, info.Machine, info.Status, info.Body, attempts,
                                info.FirstFailedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                        }
                        else if (!noted)
                        {
                            rows.Add(new CloudFailedDayRow(date,
                                $"{block.StartTime:HH:mm}-{block.EndTime:HH:mm}",
                                block.ProjectName ?? "", TimeBlockPolicy.EffectiveLane(block), MachineOfBlock(block),
                                0, "refusal details are not in memory (not retried since the app started)", 0, ""));
                        }
                    }
                }
                report(rows);
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] failed-days report not written: " + ex.Message);
            }
        }

        /// <summary>
        /// Compared with the replaceable clock, so the backoff can be moved in time.
        /// </summary>
        private bool InUnauthorizedBackoff()
        {
            return UtcNow() < _unauthorizedUntilUtc;
        }

        /// <summary>
        /// Called after a successful day, so the next 401 backoff starts again at 5 minutes.
        /// </summary>
        private void ResetUnauthorizedBackoff()
        {
            _unauthorizedBackoffMinutes = 0;
            _unauthorizedUntilUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Mirrors one day; on a 401 the sign-in is refreshed once and the day retried.
        /// A second 401 starts a backoff (5 minutes, doubling up to 60) and returns BackedOff.
        /// </summary>
        private async Task<(bool Ok, bool BackedOff)> MirrorDayWithUnauthorizedRetryAsync(
            string dateStr, IReadOnlyList<TimeBlock> blocks)
        {
            // Cleared before each attempt; the helpers set it on any 401 answer they see.
            _unauthorizedSeen = false;
            var ok = await MirrorDayAsync(dateStr, blocks).ConfigureAwait(false);
            if (!_unauthorizedSeen)
            {
                if (ok)
                {
                    ResetUnauthorizedBackoff();
                }
                return (ok, BackedOff: false);
            }

            Logger.Warn($"[TimeEntriesCloudMirror] {dateStr}: the server answered 401, refreshing the sign-in once and retrying the day.");
            // The forced refresh happens only after a 401, not on every day.
            await _supabase.ForceRefreshTokenAsync().ConfigureAwait(false);
            _unauthorizedSeen = false;
            ok = await MirrorDayAsync(dateStr, blocks).ConfigureAwait(false);
            if (!_unauthorizedSeen)
            {
                if (ok)
                {
                    ResetUnauthorizedBackoff();
                }
                return (ok, BackedOff: false);
            }

            // Backoff grows 5, 10, 20, 40, 60, and then stays at 60 minutes until a day succeeds.
            _unauthorizedBackoffMinutes = _unauthorizedBackoffMinutes == 0
                ? 5
                : Math.Min(_unauthorizedBackoffMinutes * 2, 60);
            _unauthorizedUntilUtc = UtcNow().AddMinutes(_unauthorizedBackoffMinutes);
            Logger.Warn($"[TimeEntriesCloudMirror] still 401 after a refresh: the pass stops, the queued days are kept, next try in {_unauthorizedBackoffMinutes} min.");
            return (false, BackedOff: true);
        }

        /// <summary>
        /// True when the date's queue file was written after the given UTC moment.
        /// </summary>
        internal bool HasQueuedDayNewerThan(string date, DateTime utc)
        {
            // Moves the queue to the current owner first so the right folder's file is checked;
            // any error returns false.
            try
            {
                EnsureQueueOwner();
                var path = Path.Combine(_queueFolder, date + ".json");
                return File.Exists(path) && File.GetLastWriteTimeUtc(path) > utc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One date per line, written in ordinal order.
        /// </summary>
        private string HeldDaysPath => Path.Combine(_queueFolder, "held-days.txt");

        // The old parked-days.txt is read once, merged into held-days.txt and renamed.
        private string LegacyParkedDaysPath => Path.Combine(_queueFolder, "parked-days.txt");

        /// <summary>
        /// Lines whose trimmed length is 10 are kept without checking the date. The legacy
        /// parked-days file is merged into held-days.txt and then renamed, so it is only merged
        /// once; a failure leaves it for the next call.
        /// </summary>
        public IReadOnlyList<string> LoadHeldDays()
        {
            var result = new SortedSet<string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(HeldDaysPath))
                {
                    foreach (var line in File.ReadAllLines(HeldDaysPath))
                    {
                        if (line.Trim().Length == 10)
                        {
                            result.Add(line.Trim());
                        }
                    }
                }
                if (File.Exists(LegacyParkedDaysPath))
                {
                    foreach (var line in File.ReadAllLines(LegacyParkedDaysPath))
                    {
                        if (line.Trim().Length == 10)
                        {
                            result.Add(line.Trim());
                        }
                    }
                    // The merged list is written before the rename, so no legacy date is lost if
                    // the rename fails.
                    File.WriteAllLines(HeldDaysPath, result);
                    File.Move(LegacyParkedDaysPath, LegacyParkedDaysPath + ".released", true);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] held days not read: " + ex.Message);
            }
            return result.ToList();
        }

        /// <summary>
        /// Duplicates are removed and the dates sorted; an empty list deletes the file, so
        /// LoadHeldDays then returns nothing.
        /// </summary>
        public void SaveHeldDays(IEnumerable<string> days)
        {
            try
            {
                var list = days.Distinct(StringComparer.Ordinal).OrderBy(d => d, StringComparer.Ordinal).ToList();
                if (list.Count == 0)
                {
                    if (File.Exists(HeldDaysPath))
                    {
                        File.Delete(HeldDaysPath);
                    }
                    return;
                }
                File.WriteAllLines(HeldDaysPath, list);
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] held days not saved: " + ex.Message);
            }
        }

        /// <summary>
        /// The signed-in user's cloud rows with a project in the date range, or null when they could not be read.
        /// </summary>
        public async Task<IReadOnlyList<RecoveryCloudRow>> GetOwnRowsAsync(DateTime from, DateTime to)
        {
            // Returns null, not an empty list, when the user is not signed in, is blocked, or a
            // read fails, so callers can tell "no rows" from "not read".
            try
            {
                if (!_supabase.IsSignedIn || !Guid.TryParse(_supabase.CurrentUser?.Id, out var userId))
                {
                    return null;
                }
                if (UploadsBlocked)
                {
                    LogOwnerBlockOnce("recovery read");
                    return null;
                }
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                var result = new List<RecoveryCloudRow>();
                var offset = 0;
                while (true)
                {
                    // The offset is built into the URL directly here; the lane column is left out
                    // once the server refused it.
                    var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?user_id=eq.{userId}" +
                              $"&entry_date=gte.{from:yyyy-MM-dd}&entry_date=lte.{to:yyyy-MM-dd}" +
                              "&order=entry_date.asc,start_time.asc" +
                              "&select=entry_date,start_time,end_time,project_id,machine,source" +
                              // The lane column is asked for unless the server refused it.
                              (_laneReadSupported == false ? "" : ",lane") +
                              $"&limit=1000&offset={offset}";
                    using var response = await http.GetAsync(url).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A missing lane column switches the lane off for this instance and
                        // repeats the same page without it.
                        if (_laneReadSupported != false && TimesheetCloudReader.IsMissingLaneColumn((int)response.StatusCode, body))
                        {
                            _laneReadSupported = false;
                            continue;
                        }
                        return null;
                    }
                    // Set to true only on the first successful read; a false value is never
                    // changed back.
                    _laneReadSupported ??= true;
                    using var doc = JsonDocument.Parse(body);
                    var page = 0;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        page++;
                        // GetProperty throws on a missing property; the exception is caught below
                        // and the whole read returns null.
                        var entryDate = el.GetProperty("entry_date").GetString() ?? "";
                        var start = el.GetProperty("start_time").GetString() ?? "";
                        var end = el.GetProperty("end_time").GetString() ?? "";
                        // Rows without a project are left out.
                        if (!el.TryGetProperty("project_id", out var projectProp) || projectProp.ValueKind != JsonValueKind.Null)
                        {
                            // Rows whose project_id is JSON null are left out. Times are cut to
                            // HH:mm, a missing lane reads as main, and a blank machine becomes
                            // null.
                            result.Add(new RecoveryCloudRow(
                                entryDate,
                                start.Length >= 5 ? start.Substring(0, 5) : start,
                                end.Length >= 5 ? end.Substring(0, 5) : end,
                                el.GetProperty("project_id").GetString() ?? "",
                                // Older rows without the column are main-lane rows.
                                el.TryGetProperty("lane", out var ln) && ln.ValueKind == JsonValueKind.String
                                    ? Models.TimeBlockLane.Normalize(ln.GetString())
                                    : "main",
                                el.TryGetProperty("machine", out var mach) && mach.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(mach.GetString())
                                    ? mach.GetString().Trim()
                                    : null,
                                el.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.String
                                    ? src.GetString()
                                    : null));
                        }
                    }

                    // Paged by 1000 like the other reads; a short page ends the loop.
                    if (page < 1000)
                    {
                        break;
                    }
                    offset += 1000;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] recovery read failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The cloud project id for a project name, or null when it is not a cloud project.
        /// </summary>
        public string CloudProjectKey(string projectName)
        {
            // Null and blank names resolve like the empty name; a known alias also gives an id.
            var id = ResolveProjectId((projectName ?? "").Trim());
            return id?.ToString();
        }

        /// <summary>
        /// Needs a loaded, non-empty project list; TryBuildRow and the flush wait on it.
        /// </summary>
        public bool ProjectListReady => _projectLookup is { IsLoaded: true, Count: > 0 };

        /// <summary>
        /// Upserts recovered time blocks; blocks edited on a phone are trimmed first.
        /// Returns what was pushed, what was refused and whether a retry is needed.
        /// </summary>
        public async Task<RecoveryCloudPushResult> UpsertRecoveryRowsAsync(IReadOnlyList<TimeBlock> blocks)
        {
            // Counters live outside the try so the catch can report what was pushed before the
            // failure.
            var pushed = 0;
            var rejected = 0;
            var rejectedBlocks = new List<TimeBlock>();
            try
            {
                if (!_supabase.IsSignedIn || !Guid.TryParse(_supabase.CurrentUser?.Id, out var userId))
                {
                    // Each early exit pushes nothing and asks for a retry.
                    return new RecoveryCloudPushResult(0, 0, true);
                }
                if (UploadsBlocked)
                {
                    LogOwnerBlockOnce("recovery");
                    return new RecoveryCloudPushResult(0, 0, true);
                }
                if (!TenantContext.IsKnown)
                {
                    LogCompanyUnknownOnce();
                    return new RecoveryCloudPushResult(0, 0, true);
                }
                if (!ProjectListReady)
                {
                    Logger.Warn($"[TimeEntriesCloudMirror] project list not loaded: {blocks.Count} recovery row(s) kept for the next pass.");
                    return new RecoveryCloudPushResult(0, 0, true);
                }

                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                // One phone read covers every distinct date in the recovery set.
                var phoneRead = await ReadPhoneRowsAsync(http, userId,
                    blocks.Select(b => b.Date).Distinct(StringComparer.Ordinal).ToList()).ConfigureAwait(false);
                if (phoneRead.Rows == null)
                {
                    Logger.Warn($"[TimeEntriesCloudMirror] recovery: phone rows could not be read (HTTP {phoneRead.Status}); nothing pushed, retried later.");
                    return new RecoveryCloudPushResult(0, 0, true);
                }
                // Ids are compared ignoring case; any phone row turns on the trimming below.
                var phoneIds = new HashSet<string>(
                    phoneRead.Rows.Values.SelectMany(v => v).Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
                if (phoneIds.Count > 0)
                {
                    // Blocks that match a phone row id are dropped, and the rest are trimmed with
                    // their own date's phone rows; dates without phone rows pass through as they
                    // are.
                    blocks = blocks
                        .Where(b => { var row = TryBuildRow(b, b.Date, userId); return row == null || !phoneIds.Contains(row["id"].ToString()); })
                        .GroupBy(b => b.Date, StringComparer.Ordinal)
                        .SelectMany(g => phoneRead.Rows.TryGetValue(g.Key, out var phone) ? PhoneEdits.Trim(g, phone, null) : g.ToList())
                        .ToList();
                }

                var rows = new List<Dictionary<string, object>>();
                var blockById = new Dictionary<string, TimeBlock>(StringComparer.Ordinal);
                foreach (var b in blocks)
                {
                    // Non-project names are skipped without counting as rejected.
                    if (TimeBlockPolicy.IsNonProjectTimesheetName(b.ProjectName))
                    {
                        continue;
                    }
                    // Each block uses its own date, unlike MirrorDayAsync, which builds one date.
                    var built = TryBuildRow(b, b.Date, userId);
                    if (built == null)
                    {
                        rejected++;
                        rejectedBlocks.Add(b);
                        continue;
                    }
                    rows.Add(built);
                    blockById.TryAdd(built["id"].ToString(), b);
                }
                // The first row of each id wins, so duplicate blocks are pushed once.
                rows = rows.GroupBy(row => row["id"]?.ToString() ?? "", StringComparer.Ordinal)
                           .Select(group => group.First())
                           .ToList();

                // Posted in chunks of 100; a chunk that succeeds counts all its rows as pushed.
                foreach (var chunk in rows.Chunk(100))
                {
                    // A refused chunk is retried row by row so one refused row does not sink the others.
                    var outcome = await PostRowsAsync(http, chunk).ConfigureAwait(false);
                    if (outcome == null)
                    {
                        pushed += chunk.Length;
                        continue;
                    }
                    // A transient failure stops the whole push with the retry flag set, keeping
                    // the counts gathered so far.
                    if (outcome == RecoveryPost.Transient)
                    {
                        return new RecoveryCloudPushResult(pushed, rejected, true, rejectedBlocks);
                    }
                    // A refused chunk is retried row by row; refused rows are counted and their
                    // blocks returned.
                    foreach (var one in chunk)
                    {
                        var o = await PostRowsAsync(http, new[] { one }).ConfigureAwait(false);
                        if (o == null)
                        {
                            pushed++;
                            continue;
                        }
                        if (o == RecoveryPost.Transient)
                        {
                            return new RecoveryCloudPushResult(pushed, rejected, true, rejectedBlocks);
                        }
                        rejected++;
                        if (blockById.TryGetValue(one["id"].ToString(), out var block))
                        {
                            rejectedBlocks.Add(block);
                        }
                    }
                }
                return new RecoveryCloudPushResult(pushed, rejected, false, rejectedBlocks);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] recovery upsert failed: {ex.Message}");
                return new RecoveryCloudPushResult(pushed, rejected, true, rejectedBlocks);
            }
        }

        /// <summary>
        /// A null result of PostRowsAsync stands for success.
        /// </summary>
        private enum RecoveryPost { Refused, Transient }

        /// <summary>
        /// Null on success, otherwise whether the failure was a refusal or transient.
        /// </summary>
        private static async Task<RecoveryPost?> PostRowsAsync(HttpClient http, IReadOnlyList<Dictionary<string, object>> rows)
        {
            // Unlike PostOneKeySetAsync, nothing is returned on success; a company-unknown refusal
            // counts as transient here, so recovery retries it later.
            var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?on_conflict=id";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(rows, _json), Encoding.UTF8, "application/json")
            };
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return null;
            }
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            Logger.Warn($"[TimeEntriesCloudMirror] recovery POST HTTP {code}: {body}");
            return code >= 500 || code == 401 || code == 408 || code == 429
                   || IsCompanyUnknownRefusal(code, body)
                ? RecoveryPost.Transient : RecoveryPost.Refused;
        }

        /// <summary>
        /// Reads the user's phone rows for the dates, grouped by date. Rows is null when the read failed.
        /// </summary>
        private async Task<PhoneRead> ReadPhoneRowsAsync(HttpClient http, Guid userId, IReadOnlyCollection<string> dates)
        {
            // An empty date list returns an empty success without any request.
            var byDate = new Dictionary<string, List<PhoneRow>>(StringComparer.Ordinal);
            if (dates.Count == 0)
            {
                return new PhoneRead(byDate, 200, "");
            }
            try
            {
                // Dates are sent 100 at a time; a single date uses eq, several use an in list.
                foreach (var chunk in dates.Chunk(100))
                {
                    var dateFilter = chunk.Length == 1
                        ? "entry_date=eq." + chunk[0]
                        : "entry_date=in.(" + string.Join(",", chunk) + ")";
                    var url = $"{Syderio.Services.SupabaseClient.SupabaseUrl}/rest/v1/time_entries?user_id=eq.{userId}&{dateFilter}" +
                              $"&source=eq.phone&select=*&order=entry_date.asc,start_time.asc" +
                              $"&limit=1000&offset={{0}}";
                    var offset = 0;
                    while (true)
                    {
                        using var resp = await http.GetAsync(string.Format(url, offset)).ConfigureAwait(false);
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                        {
                            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                _unauthorizedSeen = true;
                            }
                            // The first failing page fails the whole read, including dates from
                            // chunks that already succeeded.
                            return new PhoneRead(null, (int)resp.StatusCode, body); // a read error is not "no phone rows"
                        }
                        using var doc = JsonDocument.Parse(body);
                        var page = 0;
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            page++;
                            var row = ParsePhoneRow(el);
                            if (row == null)
                            {
                                continue;
                            }
                            if (!byDate.TryGetValue(row.Date, out var list))
                            {
                                byDate[row.Date] = list = new List<PhoneRow>();
                            }
                            list.Add(row);
                        }
                        if (page < 1000)
                        {
                            break;
                        }
                        offset += 1000;
                    }
                }
                // Status 200 with an empty body reports a successful read.
                return new PhoneRead(byDate, 200, "");
            }
            catch (Exception ex)
            {
                // Status 0 marks an exception rather than an HTTP answer.
                return new PhoneRead(null, 0, ex.Message);
            }
        }

        private PhoneRow ParsePhoneRow(JsonElement el)
        {
            string P(string name) =>
                el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var source = P("source")?.Trim();
            // The query already asks for phone rows; this check also guards against rows from
            // another source.
            if (!string.Equals(source, "phone", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var id = P("id") ?? "";
            var date = P("entry_date") ?? "";
            // The date is cut to ten characters and the times to HH:mm.
            date = date.Length >= 10 ? date.Substring(0, 10) : date;
            var start = P("start_time") ?? "";
            var end = P("end_time") ?? "";
            start = start.Length >= 5 ? start.Substring(0, 5) : start;
            end = end.Length >= 5 ? end.Substring(0, 5) : end;
            var projectId = P("project_id");
            // Unallocated and private rows carry no project id; private rows get the "Private
            // work" name so they are not read as a project.
            if (string.Equals(P("entry_kind"), "unallocated", StringComparison.OrdinalIgnoreCase))
            {
                projectId = null;
            }
            var isPrivateWork = string.Equals(P("entry_kind"), "private", StringComparison.OrdinalIgnoreCase);
            if (isPrivateWork)
            {
                projectId = null;
            }
            string projectName = isPrivateWork ? "Private work" : null;
            // Only a project id that parses as a Guid is looked up; an unknown id leaves the name
            // as the lookup returns it.
            if (Guid.TryParse(projectId, out var pid))
            {
                projectName = _projectLookup.GetName(pid);
            }

            // The row's moment: updated_at, else created_at.
            DateTime? updated = null;
            // Takes updated_at when it parses and falls back to created_at; a value without an
            // offset is read as UTC.
            foreach (var name in new[] { "updated_at", "created_at" })
            {
                if (updated is null && DateTimeOffset.TryParse(P(name), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var dto2))
                {
                    updated = dto2.UtcDateTime;
                }
            }
            // A numeric stage is rounded to the nearest whole number; missing or non-numeric
            // stages stay null.
            int? stage = el.TryGetProperty("stage", out var st) && st.ValueKind == JsonValueKind.Number
                ? (int?)Math.Round(st.GetDouble())
                : null;
            var pct = el.TryGetProperty("additional_pct", out var ap) && ap.ValueKind == JsonValueKind.Number
                ? ap.GetDouble() : 0d;
            var additional = el.TryGetProperty("is_additional_work", out var ai) && ai.ValueKind == JsonValueKind.True;
            var row = new PhoneRow(id, date, start, end, projectId, projectName,
                Models.TimeBlockLane.Normalize(P("lane")),
                P("description") ?? "", stage, additional, pct, P("additional_reason"), P("additional_instructor"),
                P("additional_work_description"), updated);
            // The row is still returned, so it still blocks desktop rows with the same id.
            if (!row.HasTimes)
            {
                Logger.Warn($"[TimeEntriesCloudMirror] phone row {id} of {date} has no usable start and end time: it is kept in the cloud but cannot cut desktop time.");
            }
            return row;
        }

        /// <summary>
        /// Builds the cloud row for a block, or null when the block must not be sent (yet).
        /// </summary>
        internal Dictionary<string, object> TryBuildRow(TimeBlock block, string dateStr, Guid userId)
        {
            // Returns null for any block that must not be sent on this pass, so the callers treat
            // null as "skip", never as an error.
            if (block == null)
            {
                return null;
            }

            var projectName = (TimeBlockPolicy.ResolveKnownProjectName(block.ProjectName) ?? "").Trim();
            var unallocated = TimeBlockPolicy.IsUnallocatedProjectName(projectName);
            var privateWork = TimeBlockPolicy.IsPrivateWorkName(projectName);
            // Unallocated blocks must be closed and not idle; other blocks must pass the
            // official-timesheet readiness check at the current local time.
            if (unallocated
                ? (block.IsIdle || !TimeBlockPolicy.IsClosed(block, DateTime.Now))
                : !TimeBlockPolicy.IsReadyForOfficialTimesheet(block, DateTime.Now))
            {
                return null;
            }
            // A blank name or the name "0" is never sent.
            if (string.IsNullOrWhiteSpace(projectName) || projectName == "0")
            {
                return null;
            }
            // Paused or policy-closed kinds are held back, not converted into another kind.
            if (unallocated && !UnallocatedCloudEnabled())
            {
                return null;
            }
            if (privateWork && !PrivateWorkCloudEnabled())
            {
                return null;
            }

            Guid? projectId = null;
            // Unallocated and private rows do not look up a project.
            if (!unallocated && !privateWork)
            {
                projectId = ResolveProjectId(projectName);
                if (projectId is null)
                {
                    // An unknown name while the list is still loading waits, so it is not sent as
                    // Unallocated by mistake.
                    if (!ProjectListReady)
                    {
                        Logger.Info($"[TimeEntriesCloudMirror] {dateStr} waiting: project list not loaded, '{projectName}' not sent yet.");
                        return null;
                    }
                    // An open or idle block with an unknown name waits until it is closed.
                    if (block.IsIdle || !TimeBlockPolicy.IsClosed(block, DateTime.Now))
                    {
                        return null;
                    }
                    // The name is not a cloud project: the closed block is sent as Unallocated.
                    if (!UnallocatedCloudEnabled())
                    {
                        return null;
                    }
                    Logger.Warn($"[TimeEntriesCloudMirror] {dateStr} project '{projectName}' is not a cloud project; uploaded as Unallocated.");
                    // From here on the row is built as unallocated, with a null project id.
                    unallocated = true;
                }
            }

            // Rounded to whole minutes: 1 h 29 min 40 s gives 90, which is 1 h 30 min. Zero or
            // negative lengths are not sent.
            var duration = block.EndTime - block.StartTime;
            var total = (int)Math.Round(duration.TotalMinutes);
            if (total <= 0)
            {
                return null;
            }
            var hours = total / 60;
            var minutes = total % 60;
            // Longer blocks are capped: 25 hours is sent as 23 h 59 min.
            if (hours > 23)
            {
                hours = 23;
                minutes = 59;
            }

            // Only the time of day is used, so a block that crosses midnight keeps an end earlier
            // than its start.
            var start = ToMod24Hm(block.StartTime.TimeOfDay);
            var end = ToMod24Hm(block.EndTime.TimeOfDay);

            // Additional time applies only to project rows; the description falls back to the
            // reason and then to fixed text.
            var additional = !unallocated && !privateWork && block.IsAdditionalTime;
            string additionalDesc = null;
            if (additional)
            {
                additionalDesc = block.AdditionalTimeDescription;
                if (string.IsNullOrWhiteSpace(additionalDesc))
                {
                    additionalDesc = block.AdditionalTimeReason;
                }
                if (string.IsNullOrWhiteSpace(additionalDesc))
                {
                    additionalDesc = "Additional time";
                }
            }

            // The block's own machine wins over this computer's name; the stale delete matches
            // rows by this value.
            var machine = MachineOfBlock(block);

            // Meeting-lane blocks get lane="meeting"; main-lane rows carry no lane.
            var row = new Dictionary<string, object>
            {
                ["user_id"] = userId.ToString(),
                ["project_id"] = projectId?.ToString(),
                ["entry_date"] = dateStr,
                ["hours"] = hours,
                ["minutes"] = minutes,
                ["description"] = privateWork ? "" : (block.Description ?? ""),
                ["is_additional_work"] = additional,
                ["additional_work_description"] = additionalDesc,
                ["status"] = "approved",
                ["source"] = "desktop",
                ["start_time"] = start,
                ["end_time"] = end,
                ["machine"] = machine,
                ["stage"] = privateWork ? (int?)null : block.Stage,
                ["confidence"] = null,
                ["additional_pct"] = additional ? block.AdditionalTimePercent : (double?)null,
                ["additional_reason"] = string.IsNullOrWhiteSpace(block.AdditionalTimeReason) ? null : block.AdditionalTimeReason,
                ["additional_instructor"] = string.IsNullOrWhiteSpace(block.AdditionalTimeInstructor) ? null : block.AdditionalTimeInstructor,
                ["created_by"] = userId.ToString()
            };
            // Private is set after unallocated, so its value wins if both apply.
            if (unallocated)
            {
                row["entry_kind"] = "unallocated";
            }
            if (privateWork)
            {
                row["entry_kind"] = "private";
            }
            // A meeting block is not sent while lane rows are paused; the null makes
            // MirrorDayAsync mark the meeting as skipped.
            if (Models.TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block)))
            {
                if (!ParallelCloudEnabled())
                {
                    return null;
                }
                row["lane"] = "meeting";
            }
            // The id comes from every other field, so any change to a block gives a new id, and
            // the old row is removed by the stale delete.
            row["id"] = CreateStableEntryId(row).ToString();
            return row;
        }

        /// <summary>
        /// A version-5 style Guid from the SHA-256 of the row's sorted key=value pairs (id excluded).
        /// </summary>
        internal static Guid CreateStableEntryId(IReadOnlyDictionary<string, object> row)
        {
            // Keys are sorted and written as key=value lines. A null value converts to an empty
            // string, so null and "" give the same id.
            var assigned = string.Join("\n", row
                .Where(pair => !string.Equals(pair.Key, "id", StringComparison.OrdinalIgnoreCase))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
            // The same row contents always hash to the same bytes, so every machine computes the
            // same id for the same row.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(assigned));
            var bytes = hash.Take(16).ToArray();
            // Fixed bit patterns are written into bytes 6 and 8; the remaining bits come straight
            // from the hash.
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }

        /// <summary>
        /// An exact lookup comes first; three desktop names are then mapped to other cloud project
        /// names, and anything else returns null.
        /// </summary>
        private Guid? ResolveProjectId(string name)
        {
            var id = _projectLookup.TryGetIdByName(name);
            if (id.HasValue)
            {
                return id;
            }

            // Desktop names that map to another cloud project.
            var trimmed = name.Trim();
            if (trimmed.Equals("Plaas", StringComparison.OrdinalIgnoreCase))
            {
                return _projectLookup.TryGetIdByName("Boerdery");
            }

            if (trimmed.Equals("Prilebex Invoices", StringComparison.OrdinalIgnoreCase))
            {
                return _projectLookup.TryGetIdByName("Admin");
            }

            if (trimmed.Equals("Private", StringComparison.OrdinalIgnoreCase))
            {
                return _projectLookup.TryGetIdByName("Break/Private");
            }

            return null;
        }

        /// <summary>
        /// Whole minutes since midnight, taken modulo a day: 13:07:59 gives 787 minutes and
        /// "13:07". A negative value wraps into the day.
        /// </summary>
        private static string ToMod24Hm(TimeSpan t)
        {
            var totalMinutes = (int)Math.Floor(t.TotalMinutes) % 1440;
            if (totalMinutes < 0)
            {
                totalMinutes += 1440;
            }

            var h = totalMinutes / 60;
            var m = totalMinutes % 60;
            return $"{h:D2}:{m:D2}";
        }

        /// <summary>
        /// How long an owed meeting day waits before it is re-sent once.
        /// </summary>
        internal static readonly TimeSpan OwedMeetingRetryAfter = TimeSpan.FromMinutes(30);
        /// <summary>
        /// At most this many owed meeting days are kept (the newest).
        /// </summary>
        internal const int MaxOwedMeetingDays = 31;

        /// <summary>
        /// Lives under the current queue folder, so owed days move with the owner switch.
        /// </summary>
        private string OwedFolder => Path.Combine(_queueFolder, "owed-meeting");
        private string OwedStatePath => Path.Combine(OwedFolder, "owed.json");

        /// <summary>
        /// Uses default serializer options, not _json; a missing or unreadable file gives an empty
        /// state.
        /// </summary>
        private OwedMeetingState ReadOwed()
        {
            try
            {
                if (File.Exists(OwedStatePath))
                {
                    return JsonSerializer.Deserialize<OwedMeetingState>(File.ReadAllText(OwedStatePath)) ?? new OwedMeetingState();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] owed meeting days not read: " + ex.Message);
            }
            return new OwedMeetingState();
        }

        /// <summary>
        /// Written to a temp file and moved in, so a crash cannot leave a half-written owed.json.
        /// </summary>
        private void WriteOwed(OwedMeetingState state)
        {
            Directory.CreateDirectory(OwedFolder);
            var temp = OwedStatePath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            File.Move(temp, OwedStatePath, true);
        }

        /// <summary>
        /// Returns the dictionary of a freshly read state, so later writes do not change it.
        /// </summary>
        internal IReadOnlyDictionary<string, OwedMeetingDay> OwedMeetingDays()
        {
            lock (_owedGate)
            {
                return ReadOwed().Days;
            }
        }

        /// <summary>
        /// Starts a new hold: days owed under an earlier hold may be re-sent again.
        /// </summary>
        private void StartMeetingHold()
        {
            // Increments Hold and saves; OweMeetingDay and RequeueOwedMeetingDays compare each
            // day's hold with this value.
            lock (_owedGate)
            {
                try
                {
                    var state = ReadOwed();
                    state.Hold += 1;
                    WriteOwed(state);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] meeting hold not recorded: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Records the day as owing its meeting-lane rows and keeps a copy of its blocks.
        /// </summary>
        internal void OweMeetingDay(string dateStr, IReadOnlyList<TimeBlock> blocks)
        {
            // The first owed time of a date is kept. The retried flag survives only when the day
            // was already retried under the current hold. The blocks copy is rewritten each time,
            // so the latest snapshot is re-sent.
            lock (_owedGate)
            {
                try
                {
                    var state = ReadOwed();
                    var retried = state.Days.TryGetValue(dateStr, out var prev) && prev.Retried && prev.Hold == state.Hold;
                    state.Days[dateStr] = new OwedMeetingDay(prev?.SinceUtc ?? UtcNow(), state.Hold, retried);
                    Directory.CreateDirectory(OwedFolder);
                    File.WriteAllText(Path.Combine(OwedFolder, dateStr + ".json"),
                                      JsonSerializer.Serialize(blocks, _json));
                    // Only the newest 31 dates in ordinal order are kept: with 32 owed, the oldest
                    // date and its copy are removed.
                    foreach (var old in state.Days.Keys.OrderByDescending(k => k, StringComparer.Ordinal).Skip(MaxOwedMeetingDays).ToList())
                    {
                        state.Days.Remove(old);
                        TryDelete(Path.Combine(OwedFolder, old + ".json"));
                    }
                    WriteOwed(state);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] " + dateStr + ": owed meeting day not recorded: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Nothing is written when there is no owed file or the date is not listed.
        /// </summary>
        private void ClearOwedMeetingDay(string dateStr)
        {
            lock (_owedGate)
            {
                try
                {
                    if (!File.Exists(OwedStatePath))
                    {
                        return;
                    }
                    var state = ReadOwed();
                    if (!state.Days.Remove(dateStr))
                    {
                        return;
                    }
                    TryDelete(Path.Combine(OwedFolder, dateStr + ".json"));
                    WriteOwed(state);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] " + dateStr + ": owed meeting day not cleared: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies owed meeting days that are due back into the queue, once per day.
        /// </summary>
        private void RequeueOwedMeetingDays()
        {
            // While meeting rows are paused nothing is requeued, because they would only be
            // skipped again.
            if (!ParallelCloudEnabled())
            {
                return;
            }
            lock (_owedGate)
            {
                try
                {
                    if (!File.Exists(OwedStatePath))
                    {
                        return;
                    }
                    var state = ReadOwed();
                    // Due means not yet retried and owed for at least 30 minutes.
                    var due = state.Days
                                   .Where(kv => !kv.Value.Retried && UtcNow() - kv.Value.SinceUtc >= OwedMeetingRetryAfter)
                                   .Select(kv => kv.Key)
                                   .OrderBy(k => k, StringComparer.Ordinal)
                                   .ToList();
                    if (due.Count == 0)
                    {
                        return;
                    }
                    var requeued = new List<string>();
                    foreach (var date in due)
                    {
                        var src = Path.Combine(OwedFolder, date + ".json");
                        var dest = Path.Combine(_queueFolder, date + ".json");
                        // A date already in the queue is not overwritten but is still marked
                        // retried, so each owed day is re-sent at most once per hold.
                        if (File.Exists(src) && !File.Exists(dest))
                        {
                            File.Copy(src, dest);
                            requeued.Add(date);
                        }
                        state.Days[date] = state.Days[date] with { Retried = true };
                    }
                    WriteOwed(state);
                    Logger.Warn("[TimeEntriesCloudMirror] meeting-lane rows owed, re-sent once now: " +
                                (requeued.Count > 0 ? string.Join(", ", requeued) : "none (already queued)") + ".");
                }
                catch (Exception ex)
                {
                    Logger.Warn("[TimeEntriesCloudMirror] owed meeting days not re-sent: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Errors are ignored, so a leftover copy never stops the owed list from being saved.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The timer is disposed first, then one last flush runs for up to 10 seconds. If another
        /// flush holds the gate, this one returns at once.
        /// </summary>
        public void Dispose()
        {
            _hourlyTimer.Dispose();
            try // shutdown flush, waits at most 10 seconds
            {
                FlushPendingAsync().Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimeEntriesCloudMirror] shutdown flush failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the queue file only when it still holds the uploaded snapshot.
        /// True when the file is gone; false when it was rewritten meanwhile or could not be deleted.
        /// </summary>
        internal static bool DeleteQueueFileIfUnchanged(string path, string uploadedSnapshot)
        {
            // A file that no longer exists counts as deleted; a read or delete error returns false
            // and the file stays.
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }
                if (!string.Equals(File.ReadAllText(path), uploadedSnapshot, StringComparison.Ordinal))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Status and body come from the last request made; Ok is set for a combined multi-group
        /// success.
        /// </summary>
        private sealed record PostOutcome(bool Ok, bool Transient, int Status, string Body, bool CompanyUnknown = false);

        /// <summary>
        /// Slot is "HH:mm-HH:mm", or empty when the block was unknown.
        /// </summary>
        private sealed record RefusedRowInfo(
            string Date, string Slot, string Project, string Lane, string Machine, int Status, string Body, DateTime FirstFailedUtc);

        /// <summary>
        /// Rows is null when the read failed; Status 0 means an exception.
        /// </summary>
        private sealed record PhoneRead(Dictionary<string, List<PhoneRow>> Rows, int Status, string Body);

        /// <summary>
        /// SinceUtc is when the day first became owed, Hold is the hold it was owed under, and
        /// Retried marks the single re-send.
        /// </summary>
        internal sealed record OwedMeetingDay(DateTime SinceUtc, int Hold, bool Retried);

        /// <summary>
        /// Hold counts the meeting-lane pauses that started; the days are keyed by date with
        /// ordinal comparison.
        /// </summary>
        private sealed class OwedMeetingState
        {
            public int Hold { get; set; }

            public Dictionary<string, OwedMeetingDay> Days { get; set; } = new(StringComparer.Ordinal);
        }
    }
}
