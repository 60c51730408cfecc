using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The pass itself: read the place, decide, carry it out, and account for what was seen.
    /// </summary>
    public sealed partial class InPlaceEngine
    {
		        // ------------------------------------------------------------------ the pass

		        /// <summary>
		        /// One pass in order: safety checks, the global list, the disk, the plan, then the plan's
		        /// effects.
		        /// </summary>
		        public async Task ReconcileAsync(CancellationToken ct)
        {
            // Passes never overlap: a caller that drives a pass directly waits for the loop's
            // pass to finish, and the other way round.
            SeenPrep _seen = default;
            // The null check runs before taking the gate, so a pass that is not connected never
            // holds it.
            if (_root == null) throw new InvalidOperationException("call Start first");
            await _reconcileGate.WaitAsync(ct).ConfigureAwait(false);
            var started = DateTime.UtcNow; // one clock for the pass, here and in the time it actually took
            // The flag is lowered before any early return, so a skipped pass leaves the idle
            // schedule asking for another.
            _lastPassComplete = false; // raised only at the end of a pass
            _quietChange = false; // accounted for by this pass, one way or another
            try
            {
                // Every early return below still runs the finally block: the gate is released and
                // the pass end is timed.
                if (!HealthOk()) return;
                if (!Directory.Exists(_folder)) { ProblemOnce("the folder is missing; the pass was skipped."); return; }
                // Without the .stfolder marker the folder may not be the synced one, so no pass
                // touches it.
                if (!Directory.Exists(Path.Combine(_folder, ".stfolder")))
                { ProblemOnce("the folder marker (.stfolder) is missing; the pass was skipped."); return; }

                _seen.unknownTops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var global = await BrowseGlobalSafeAsync(_seen.unknownTops, ct).ConfigureAwait(false);
                // null here is "that is not settled yet", not "nothing ever".
                _seen.global = global;
                if (_seen.global == null) return; // this machine's own picture failed: keep what is kept
                NoteGlobal(_seen.global);
                // None to delete any more, or a delete pending for too long: back to waiting.
                foreach (var pending in _pendingDeletes.ToList())
                    if (!_seen.global.ContainsKey(pending.Key) || DateTime.UtcNow - pending.Value > _opt.PendingDeleteLife)
                        RemovePending(pending.Key);

                _seen.walk = WalkDisk(true);
                DropPinsThatDoNotFit(_seen.walk, RefusePinsThatDoNotFit(_seen.global, _seen.walk));
                // What the remake-hold and the remake-loop guard have to reckon with, BEFORE the
                // plan is worked out.
                var passNow = DateTime.UtcNow;
                // While a hold stands, the plan is made with remakes held back.
                var plan = PlanPass(passNow < _remakeHoldUntil, ref _seen);
                // Placeholders that were just made again and vanished again: hold off making
                // them again for a while.
                if (plan.LostView && passNow >= _remakeHoldUntil && LostViewRepeats(plan.Vanished, passNow))
                {
                    // Each hold doubles the previous one, up to the maximum, so a brief flap
                    // stays short.
                    _remakeHoldStep = _remakeHoldStep <= TimeSpan.Zero
                        ? _opt.RemakeHoldFirst
                        : (_remakeHoldStep + _remakeHoldStep > _opt.RemakeHoldMax ? _opt.RemakeHoldMax : _remakeHoldStep + _remakeHoldStep);
                    _remakeHoldUntil = passNow + _remakeHoldStep;
                    FloSyncLog.WriteWarn($"[FloSync] placeholders: {plan.Vanished.Count} placeholders that were just made again were removed again by something on this PC; "
                        + $"they are not made again for {_remakeHoldStep.TotalMinutes:0.#} minute(s). Nothing is deleted on the other computers.");
                    plan = PlanPass(true, ref _seen); // nothing is made again while the hold stands
                }
                // The guard is cleared only after a full watch period with no lost view, so the
                // back-off resets only once things are calm.
                if (!plan.LostView && _remadeAfterLoss.Count > 0 && passNow - _remadeAtUtc > _opt.RemakeWatch)
                {
                    _remadeAfterLoss.Clear();
                    _remakeHoldStep = TimeSpan.Zero; // the repeat is over: the next one starts small again
                }

                LogNotes(plan);
                // Plain copies are noted only where the host asks for it.
                try { if (_opt.WatchPlainCopies?.Invoke() ?? false) NotePlainCopies(plan.PlainCopies, passNow); }
                catch { }
                NoteNoCopyBehind(plan.NoCopyBehind);
                NoteForeign(plan.NoCopyBehind, _seen.walk.Entries);
                HoldBackMovedOut(plan);
                if (!_seen.walk.Incomplete) ForgetMovedBack(_seen.walk.Entries);
                // An incomplete walk cannot prove that anything is absent, so every delete and
                // forget in this plan is dropped.
                if (_seen.walk.Incomplete)
                {
                    plan.DeleteFiles.Clear();
                    plan.DeleteDirs.Clear();
                    plan.RemoveStubs.Clear();
                    plan.ForgetKnown.Clear();
                    plan.ForgetKnownDirs.Clear();
                }
                // Recorded before the plan runs, so the next pass can compare what vanishes with
                // what was made here.
                if (plan.LostView && plan.Create.Count + plan.MakeDirs.Count > 0)
                {
                    // The guard itself: a repeat right after this is this machine's own file system
                    // undoing the work, which may be replaced at most once (held back: remake-loop guard).
                    _remadeAfterLoss = new HashSet<string>(plan.Vanished, StringComparer.OrdinalIgnoreCase);
                    _remadeAtUtc = passNow;
                }

                await ExecuteAsync(plan, _seen.global, _seen.walk, ct).ConfigureAwait(false);
                RepairBroken(_seen.walk, _seen.global);
                // The state is saved only after a pass that got this far; a pass that returned
                // early saves nothing.
                SaveState();
                NoteWhatWasSeen(_seen.global, _seen.walk);
                _lastPassComplete = true;
                NotePassDone();
            }
            finally
            {
                // The pass's own wall time is what the scheduler counts from: a long pass added
                // to the quiet time would otherwise make the next idle tick due the moment the
                // pass ended.
                _lastPassDuration = DateTime.UtcNow - started;
                _lastPassEndUtc = DateTime.UtcNow;
                _reconcileGate.Release();
            }
        }

		        // ------------------------------------------------------------------ what a pass keeps

		        /// <summary>
		        /// Holding off the remake of things that just vanished, for a while after a remake
		        /// was undone.
		        /// </summary>
		        public bool RemakeOnHold => DateTime.UtcNow < _remakeHoldUntil;

		        /// <summary>
		        /// True when most of the listed gone-names are ones there was just a remake of here.
		        /// </summary>
		        private bool LostViewRepeats(List<string> vanished, DateTime now)
        {
            if (_remadeAfterLoss.Count == 0 || vanished.Count == 0 || now - _remadeAtUtc > _opt.RemakeWatch) return false;
            // A strict majority is needed. For example, 3 remade out of 5 vanished is a repeat; 2
            // out of 4 is not.
            return vanished.Count(v => _remadeAfterLoss.Contains(v)) * 2 > vanished.Count;
        }

		        private void NoteWhatWasSeen(Dictionary<string, GlobalEntry> global, DiskWalk walk)
        {
            _stubsOnDisk = walk.Entries.Values.Count(e => !e.IsDirectory && e.Kind == DiskKind.Stub);
            // An incomplete walk never counts as everything idle, because absent entries cannot be
            // ruled out.
            var globalAllIdle = !walk.Incomplete && global.Values.All(g => g.IsDirectory || InPlaceNames.IsSiteIgnored(g.Rel, _opt.SitePatterns) || InPlaceNames.IsInternal(g.Rel) || walk.Entries.ContainsKey(g.Rel));
            _keepsEverything = KeepAllNow && _stubsOnDisk == 0 && globalAllIdle && _appliedKey != null && _appliedKey.StartsWith("K", StringComparison.Ordinal);
            NotePauseKeepCatchUp();
            _passedOnce = true;
        }

		        // Each distinct explained state is logged once, and noticeably (a warning, not the
		        // default): "files leaving this computer mid-sync look like deletions" is a
		        // person's first concern.
		        private void LogNotes(InPlacePlan plan)
        {
            // The remembered set is replaced by this plan's notes, so a note that goes away and
            // comes back is logged again.
            var now = new HashSet<string>(plan.Notes.Concat(plan.InfoNotes));
            foreach (var n in plan.Notes)
                if (!_lastNotes.Contains(n)) FloSyncLog.WriteWarn("[FloSync] placeholders: " + n);
            // Info lines are recorded once too, but not as warnings.
            foreach (var n in plan.InfoNotes)
                if (!_lastNotes.Contains(n)) FloSyncLog.WriteInfo("[FloSync] placeholders: " + n);
            _lastNotes = now;
        }
    }
}
