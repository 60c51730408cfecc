using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Inputs to <see cref="InPlacePlaceholderLifecycle"/>.</summary>
public sealed record InPlaceOptions
{
    /// <summary>The canonical provider GUID, set literally so every suite shares one value.</summary>
    public static readonly Guid DefaultProviderId = new("0b3d9d1e-3f7a-4a54-8f0c-5e2f8a6c1d47");

    /// <summary>
    /// Required, and has no default: every lifecycle needs its own state file, and two lifecycles
    /// sharing one path would overwrite each other's records.
    /// </summary>
    public required string StatePath { get; init; }
    /// <summary>
    /// Defaults to the service's own ignore list; a caller that replaces it takes over the whole
    /// list rather than adding to it.
    /// </summary>
    public IReadOnlyList<string> SitePatterns { get; init; } = FloSyncService.IgnorePatterns;
    /// <summary>The provider name.</summary>
    public string ProviderName { get; init; } = "FloSync";
    /// <summary>
    /// Defaults to the literal shared id so every instance built without an override agrees; a
    /// different value gives a separate provider identity.
    /// </summary>
    public Guid ProviderId { get; init; } = DefaultProviderId;
    /// <summary>
    /// Each single pin fetch times out on this. At 3 minutes it sits above the 150-second open
    /// window, so a slow recall can still finish before the fetch gives up.
    /// </summary>
    public TimeSpan FetchTimeout { get; init; } = TimeSpan.FromMinutes(3);
    /// <summary>
    /// 150 seconds matches the file pin path's "≤150 s by construction" noted on RenameWait, which
    /// in turn must stay above this at 4 minutes.
    /// </summary>
    public TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(150);
    /// <summary>
    /// The periodic full reconcile; other windows such as RemakeWatch state that nothing rebinds
    /// faster than this 5-minute pace.
    /// </summary>
    public TimeSpan ReconcileInterval { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Events closer together than 500 ms fold into one pass, so a burst of changes on disk
    /// produces a single pass rather than one per event.
    /// </summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(500);
    /// <summary>One event pass is the floor spacing between two; the rest trail in one
    /// <see cref="MinEventPassGap"/>-long batch (only the first earns the preempt).</summary>
    public TimeSpan MinEventPassGap { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The floor spacing between disk-driven passes, kept shorter than the 20-second gap between
    /// event passes.
    /// </summary>
    public TimeSpan MinDiskPassGap { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A full pass runs at least this often even when idle, so state the watcher missed is picked
    /// up within 30 minutes.
    /// </summary>
    public TimeSpan IdleFullPassEvery { get; init; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Changes the module makes itself are ignored for this long, so its own writes are not read
    /// back as user edits.
    /// </summary>
    public TimeSpan SelfTouchQuiet { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>A batch opening this soon after the last one closed folds into it — interleaving
    /// molecule + cell files with a pause between them otherwise opens a pass per pause.</summary>
    public TimeSpan FreeUpBatchWait { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>How long one availability demand may run before the batch stops recalling it: a Pin
    /// that cannot recall because OneDrive refuses to (the AE.16 standoff), or a fetch that stalls
    /// with no event, must not keep <c>free_up_pending</c> up forever. Measured from the FIRST
    /// recall attempt; a merge inside holds it by the still-needing rule, so one demand on one
    /// endlessly merging file would otherwise run against the deadline forever. Even when it
    /// expires, the path STAYS in the seen-table (the spec's keep-retrying rule remains the
    /// end-state) — the batch gives it back to the default pace and clears its larger per-pass
    /// retry and event-preempt claims, whichever trigger next brings it back.</summary>
    public TimeSpan FreeUpRetryFor { get; init; } = TimeSpan.FromMinutes(30);
    /// <summary>How many pin fetches one availability batch lets run at once: the cloud files of one
    /// molecule request are independent, so they ride several connections rather than queueing
    /// behind one whose single recall can sit 150+ seconds. Each fetch still times out on
    /// <see cref="FetchTimeout"/>.</summary>
    public int PinFetchParallel { get; init; } = 3;
    /// <summary>A cap on how long an availability batch waits for its fetches to land.</summary>
    public TimeSpan FreeUpWait { get; init; } = TimeSpan.FromSeconds(40);

    /// <summary>The ceiling on one seq-guarded pin attempt once a mutation flips the path in-sync:
    /// see <see cref="IPlaceholderWire.TryPin"/>. An in-sync FILE blocks on the OS answer and this
    /// never fires; in a FOLDER the answer is the attribute flip (CfSetPinState's recursive
    /// PINNED → POLICY_INHERIT), which returns — or fails — in milliseconds even when the folder
    /// HOLDS an evicted descendant: emptying a hydrated folder is one pass, not a pass per resident
    /// tail. The timer therefore meters only the slow path — a mutation landing squarely on this
    /// path's NTFS check — and abandons THAT pass there, so the FAILED record waits out its
    /// back-offs but the next mutation (the next wake, the next reconcile) resumes from the
    /// intact <c>seq</c>; without it a caught mutation strands the path, because the cursor can
    /// pass that seq while nothing fires later. Raise it on a host where a mid-maintenance folder
    /// pin is genuinely observed minutes long — the file path (≤150 s by construction) and the
    /// instant folder path never need this window.
    /// </summary>
    public TimeSpan RenameWait { get; init; } = TimeSpan.FromMinutes(4);

    /// <summary>How long a disk-observed disappearance survives as a corroboration target before
    /// its record is pruned and the deletion treated as permanently observed-without-the-disk —
    /// which an in-session OneDrive restore of the file would then tombstone wrongly. The file
    /// watcher's Deleted event corroborates the SAME deletion within seconds in normal use; ten
    /// minutes absorbs a suspend or event-drain delay between the two. Measured in the module's
    /// own clock (the event passes' <c>DateTimeOffset.UtcNow</c> stamps), never wall ticks: the
    /// lifecycle must be transplantable under a simulated clock without walking ten real minutes.</summary>
    public TimeSpan PendingDeleteLife { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>A disk-observed disappearance batch this large (among the recent stamps, within
    /// twice <see cref="PendingDeleteLife"/>) tombstones without a watcher corroboration — a
    /// compaction of more files than the user deletes in any ordinary session. Smaller batches
    /// observe only.</summary>
    public int MassDeleteFloor { get; init; } = 50;

    /// <summary>The initial first-run remake settle and the watcher's retry interval while the
    /// per-provider cloud root is not openable (deleted and recreated while the module runs).
    /// Only the INITIAL attach wait is floored at this: once attached the floor is forgone — the
    /// root exists, and no rebind is promised faster than the 5-minute reconcile.</summary>
    public TimeSpan RemakeWatch { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>Consecutive rebind-storm completions this close together debounce as one storm,
    /// continuing at this interval — the full 5-minute reconcile is too slow for a folder being
    /// torn down beside a freshly bound root.</summary>
    public TimeSpan RemakeHoldFirst { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>Storm re-attempts back off to this bound while the old root stays unattachable.</summary>
    public TimeSpan RemakeHoldMax { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>True while the remote circuit breaker is closed. Null means always healthy.</summary>
    public Func<bool>? Healthy { get; init; }
    /// <summary>
    /// Null is taken to let every path through; when set, it is the filter that decides whether a
    /// path is handled at all.
    /// </summary>
    public Func<string, bool>? PathAllowed { get; init; }
    /// <summary>Retained presentations of paths the sync root does not own (placeholders left
    /// under the cloud root by a deleted registration) — each one's next suppressed maintenance
    /// event removes its retained registration handle so the holder's content NOTIFY clears; a
    /// user who wants those files back recovers them from the OneDrive recycle bin.</summary>
    public Func<IReadOnlyCollection<string>>? FreeUpHolders { get; init; }
    /// <summary>
    /// On by default; turning it off keeps the lifecycle from registering a sync root of its own,
    /// for hosts where one is already present.
    /// </summary>
    public bool RegisterSyncRoot { get; init; } = true;
    /// <summary>First retry delay for a busy disappearance delete (file held by its reader).</summary>
    public TimeSpan RemoveRetryFirst { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Busy-delete retries back off to this bound until the deletion is decided — a
    /// perpetually-held holder must neither resolve as a missing file nor leave the seen-table.</summary>
    public TimeSpan RemoveRetryMax { get; init; } = TimeSpan.FromHours(6);
    /// <summary>
    /// The clock for busy-delete retries; null presumably means the real clock, and setting it lets
    /// those back-offs run without waiting real hours.
    /// </summary>
    public Func<DateTime>? RemoveClock { get; init; }
    /// <summary>True while <c>plain_copies</c> is on: disk-first paths are watched; off, they are
    /// not, and a disk-first FILE (zero owned entries) is adopted on the spot — removal of a
    /// wholly-failed disk file is only ever observable through the watcher.</summary>
    public Func<bool>? WatchPlainCopies { get; init; }
    /// <summary>Deletes one plain disk copy, directories included (filesystem removal the recycle
    /// bin can restore), for the plain-copies lifecycle.</summary>
    public Action<string>? PlainDelete { get; init; }
    /// <summary>True when no folder between the placeholder and the cloud root carries the
    /// caller's exact tombstone this side — path, file identity and the deleting
    /// <c>TargetModified</c> a local Recycle leaves in the cloud's own <c>.elephant-tombstones/</c>
    /// record; a folder that does makes the caller's retirement an echo of that tombstone.</summary>
    public Func<string, string, long, DateTime, bool>? Tombstoned { get; init; }
    /// <summary>How many clean registered paths each pass probes against recorded identity —
    /// clean means nothing attentionable this pass, a watcher record still pending counting as not
    /// clean. Every probed path's answer is Current (suppressed maintenance — the read hydrated and
    /// the mark was re-asserted) or Degraded (the pin bridge could not keep up — attention raised),
    /// so the cycle is self-cancelling. 0 disables detection.</summary>
    public int RepairProbePerPass { get; init; } = 2000;
    /// <summary>The wall-clock floor between repair probe runs, independent of pass cadence —
    /// event passes carry the debounce.</summary>
    public TimeSpan RepairProbeEvery { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Must read the placeholder's actual recorded in-sync identity and state WITHOUT a
    /// content read — the caller owns the one hydrating-state gate across the provider. Repair
    /// never itself calls an operation that hydrates the file it probes.</summary>
    public Func<string, PlaceholderIdentityRead>? ProbeIdentity { get; init; }
    /// <summary>Removes one broken local placeholder whose repair has already failed to settle;
    /// while unwired broken placeholders are only reported, never quarantined silently.</summary>
    public Action<string>? RemoveBroken { get; init; }
    /// <summary>The disk space a new file's hydrated size would displace: target drive total and
    /// free. Null disables the gate.</summary>
    public Func<(long Total, long Free)>? DiskSpace { get; init; }

    /// <summary>PROTOTYPE — when a Recycle empties a directory, that emptied presentation survives as
    /// a held empty provider FOLDER carrying only its cfapi visual handle (no blob): a registration
    /// the tray's attention scan then names. An emptied presentation carries nothing OneDrive would
    /// destroy, so it takes a second, half-size registration instead of a retryable attention
    /// record. It exists to observe whether OneDrive then deletes it on its own; the flag defaults
    /// off. The whole release failing still resolves to the attention record.</summary>
    public bool KeepHeldAsPlaceholders { get; init; }

    /// <summary>True while the <c>file_moves</c> preference holds its effective ON posture; when
    /// false every deferred watcher move realizes as retire-and-adopt instead of carrying its
    /// identity. Defaults to off.</summary>
    public bool NotifyMoves { get; init; }

    /// <summary>True to present every cloud FOLDER as a provider-implemented handful-of-bytes
    /// blob (the zero-byte directory shape proved byte-for-byte against an OneDrive folder):
    /// never a full folder description to ACL/CSC scan engines, and the pin bridge's
    /// NO_HYDRATION case disappears. The live module passes the pairing's resolved value, null
    /// meaning the mode decides.</summary>
    public bool? FoldersAsPlaceholders { get; init; }

    /// <summary>How long a moved-back disk original's tombstone suppresses re-creating the deleted
    /// side: a phantom rename whose source is absent from the disk for this long is adopted
    /// as itself instead of re-running the deletion that created it.</summary>
    public TimeSpan MovedBackGrace { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Clean paths checked per pass for a live in-sync mark whose placeholder content
    /// verification (<c>BypassHydration|OpenNoRecall</c>) cannot complete — the signature of a host
    /// faulter frozen dead out of OneDrive.exe's gating path: such a placeholder renders online-only
    /// in Explorer with a repair that reports done, forever un-openable. 0 disables detection.</summary>
    public int InSyncChecksPerPass { get; init; } = 1000;

    /// <summary>Delay before a confirmed in-sync content failure detaches its descendants, verifies
    /// everything, and re-stamps the path fresh. Confirmation first re-reads the path itself — only
    /// a failure that repeats after this delay (an API-only-attribute result can book between the
    /// attributes write and <c>CfSetInSyncState</c>) is worth the detach.</summary>
    public TimeSpan InSyncRetry { get; init; } = TimeSpan.FromSeconds(30);
}
