namespace Syderio.Modules.FloSync.Services;

using System;
using System.Collections.Generic;
using System.Linq;

public static class InPlacePlanner
{
    /// <summary>
    /// Builds one pass's plan from the disk scan, the global list and the known records; every loop
    /// walks keys in case-insensitive ordinal order, so the plan lists come out in a stable order.
    /// </summary>
    public static InPlacePlan Plan(InPlacePlanInput i)
    {
        var plan = new InPlacePlan();
        var global = i.Global;
        var disk = i.Disk;
        bool IsUnlisted(string rel) => InPlaceNames.IsUnderAny(rel, i.Unlisted);

        if (i.Unlisted.Count > 0)
        {
            var first = i.Unlisted.OrderBy(u => u, StringComparer.OrdinalIgnoreCase).First();
            plan.InfoNotes.Add($"{i.Unlisted.Count} folder(s) not looked into (a link, or a folder that could not be listed), "
                        + $"first '{(first.Length == 0 ? "." : first)}': nothing under them is made, changed or read as deleted.");
        }

        // Keep-everything mode: every placeholder that is not busy is removed.
        if (i.KeepAll)
        {
            // Busy placeholders are left alone even here, so a pass that owns them is not
            // undercut.
            foreach (var s in disk.Values.Where(x => !x.IsDirectory && x.Kind == DiskKind.Stub && !i.Busy.Contains(x.Rel)).OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase))
            {
                plan.RemoveStubs.Add(s.Rel);
            }
            return plan;
        }

        // Only valid once the pinned tops have been filled in; before that it answers false for
        // everything.
        bool InPin(string rel) => plan.PinnedTop.Count > 0 && InPlacePins.IsUnderAny(rel, plan.PinnedTop);
        bool Internal(string r) => i.IsSiteIgnored(r) || InPlaceNames.IsInternal(r);

        // Pinned: always-on-device picks and sub-folders in the place: do not move, rename or delete anything on disk.
        if (!i.IgnorePins)
        {
            plan.PinnedTop.AddRange(InPlacePins.PinnedTop(disk.Values, Internal));
        }

        // Which placeholders still have the content behind them: paired on content identity, else on exact path.
        var pairOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only placeholders that fail the exact match on size and time against both the global
        // entry and the known record get an identity lookup; a fully matching one never enters
        // pairOf.
        foreach (var s in disk.Values.Where(x => !x.IsDirectory && x.Kind == DiskKind.Stub))
        {
            if (i.IsSiteIgnored(s.Rel) || InPlaceNames.IsInternal(s.Rel)) continue;
            // Must exactly match the global entry and the known record to count as in-sync; otherwise its identity is looked up.
            if (!global.TryGetValue(s.Rel, out var gIso) || gIso.IsDirectory
                || !i.Known.TryGetValue(s.Rel, out var known)
                || s.Length != gIso.Size
                || !InPlaceNames.SameTime(s.ModifiedUtc, gIso.ModifiedUtc)
                || known.Size != gIso.Size
                || !InPlaceNames.SameTime(known.ModifiedUtc, gIso.ModifiedUtc))
            {
                // A null value is kept on purpose: it marks a placeholder whose identity could not
                // be read, which later counts as not pointing elsewhere.
                pairOf[s.Rel] = SafeIdentity(i, s.Rel);
            }
        }

        // Match disk placeholders whose identity points at another path to global entries missing on disk:
        // the same file moved.
        var takenRel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorted so that when two placeholders claim the same target, the first by name wins the
        // rename and the rest are left as they are.
        foreach (var (disk_, identity) in pairOf.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (identity is null || string.Equals(identity, disk_, StringComparison.OrdinalIgnoreCase) || i.IsSiteIgnored(identity) || InPlaceNames.IsInternal(identity)) continue;
            if (IsUnlisted(identity))
            {
                // Marked as moved without a rename so it is neither refreshed nor removed while
                // its target cannot be seen.
                moved.Add(disk_); // the content sits under a folder nobody showed us
                continue;
            }
            // takenRel.Add fails for a target already claimed, so each global path gets at most
            // one rename.
            if (global.TryGetValue(identity, out var g) && !g.IsDirectory
                && !disk.ContainsKey(identity)
                && takenRel.Add(identity))
            {
                moved.Add(disk_);
                // A busy source still counts as moved and still takes the target, but its rename
                // is left to the owning pass.
                if (!i.Busy.Contains(disk_)) plan.Renames.Add((identity, disk_));
            }
        }
        // Busy rows in the global list that are not on disk count as taken.
        foreach (var r in i.Busy)
        {
            // Keeps a busy global entry that is missing on disk from being read as vanished or
            // recreated.
            if (global.ContainsKey(r) && !disk.ContainsKey(r))
            {
                takenRel.Add(r);
            }
        }

        var vanished = new List<string>();
        var vanishedDirs = new List<string>();
        foreach (var p in global.Values.OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase))
        {
            if (i.IsSiteIgnored(p.Rel) || InPlaceNames.IsInternal(p.Rel) || IsUnlisted(p.Rel)) continue;
            disk.TryGetValue(p.Rel, out var d);
            // Remembered as gone: only the disk confirms it; a tombstone is never made out of it.
            if (p.Orphan && d is null)
            {
                // An orphan that is also gone from disk is only forgotten, never added to the
                // vanished or delete lists.
                if (p.IsDirectory)
                {
                    if (i.KnownDirs.Contains(p.Rel)) plan.ForgetKnownDirs.Add(p.Rel);
                }
                else if (i.Known.ContainsKey(p.Rel))
                {
                    plan.OrphanVanished.Add(p.Rel);
                }
                continue;
            }
            if (p.IsDirectory)
            {
                if (d is null)
                {
                    if (!i.PendingDeletes.Contains(p.Rel))
                    {
                        // A folder this side once had and no longer has counts as vanished; one
                        // never seen is made.
                        if (i.KnownDirs.Contains(p.Rel) || i.WantedDirs.Contains(p.Rel)) vanishedDirs.Add(p.Rel);
                        else plan.MakeDirs.Add(p.Rel);
                    }
                }
                else if (d.IsDirectory && !i.KnownDirs.Contains(p.Rel)) plan.AdoptDirs.Add(p.Rel);
                continue;
            }

            if (d is null)
            {
                // Vanished placeholder. Busy rows are kept: a placeholder can reappear after the pass starts
                // and a forget or tombstone built off the earlier look would be wrong; the next pass decides.
                if (!i.Wanted.Contains(p.Rel) && !i.Freeing.Contains(p.Rel) && !i.Busy.Contains(p.Rel)
                    && !i.PendingDeletes.Contains(p.Rel) && !takenRel.Contains(p.Rel))
                {
                    // Checked before the known test, so a missing pinned file is forgotten rather
                    // than deleted or recreated.
                    if (InPin(p.Rel))
                    {
                        // Always-on-device: no removal is declared for it.
                        if (i.Known.ContainsKey(p.Rel)) plan.ForgetKnown.Add(p.Rel);
                    }
                    else if (i.Known.ContainsKey(p.Rel))
                    {
                        vanished.Add(p.Rel);
                    }
                    else
                    {
                        // Unknown and not on disk: a new global file, so a placeholder is made.
                        plan.Create.Add(p);
                    }
                }
                continue;
            }

            if (d.IsDirectory) continue;

            switch (d.Kind)
            {
                case DiskKind.Stub:
                    // Busy or freeing rows are left to the operation running on them.
                    if (i.Busy.Contains(p.Rel) || i.Freeing.Contains(p.Rel)) continue;
                    if (i.Wanted.Contains(p.Rel))
                    {
                        plan.DropWanted.Add(p.Rel);
                    }
                    else if (!moved.Contains(p.Rel))
                    {
                        if (InPin(p.Rel)) plan.ReleaseStubs.Add(p.Rel);
                        else
                        {
                            var hasPair = pairOf.TryGetValue(p.Rel, out var pairIso);
                            // A paired identity at another path, or a size or time mismatch with
                            // the global entry, means the placeholder holds stale content.
                            if ((hasPair && pairIso != null && !string.Equals(pairIso, p.Rel, StringComparison.OrdinalIgnoreCase)) || d.Length != p.Size || !InPlaceNames.SameTime(d.ModifiedUtc, p.ModifiedUtc))
                                plan.Refresh.Add(p); // content at another address, or a new version: refresh it
                            else
                            {
                                if (!i.Known.ContainsKey(p.Rel)) plan.AdoptStubs.Add(p);
                                // A pin asks for the content here: attach a fetch on the same pass
                                if (d.Pin == PinState.Pinned && !i.IgnorePins) plan.PinFetch.Add(p.Rel);
                            }
                        }
                    }
                    break;
                case DiskKind.Normal:
                    // A plain file on disk is taken as wanted.
                    if (i.Wanted.Contains(p.Rel) || i.Freeing.Contains(p.Rel) || i.Busy.Contains(p.Rel) || InPin(p.Rel)) continue;
                    // A plain file counts as wanted whether or not it still matches the known
                    // record.
                    plan.AddWanted.Add(p.Rel);
                    // Edited after the last sync: the version on disk gets a plain copy
                    if (i.Known.TryGetValue(p.Rel, out var saved) && (d.Length != saved.Size || !InPlaceNames.SameTime(d.ModifiedUtc, saved.ModifiedUtc)))
                        plan.PlainCopies.Add(p.Rel);
                    break;
                case DiskKind.Hydrated:
                    // A busy row is left for the pass that owns it.
                    if (i.Busy.Contains(p.Rel)) continue;
                    if (!i.Wanted.Contains(p.Rel) && !i.Freeing.Contains(p.Rel) && !InPin(p.Rel)) plan.AddWanted.Add(p.Rel);
                    // Freeing rows are already on their way back to placeholders, so no second
                    // revert is queued.
                    if (!i.Freeing.Contains(p.Rel)) plan.RevertHydrated.Add(p.Rel);
                    break;
            }
        }

        // Entries on disk that the global list does not have.
        foreach (var d in disk.Values.OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase))
        {
            if (global.ContainsKey(d.Rel) || i.IsSiteIgnored(d.Rel) || InPlaceNames.IsInternal(d.Rel)) continue;
            if (d.IsDirectory)
            {
                // DiskKind.Other folders are neither adopted nor removed.
                if (d.Kind == DiskKind.Other) continue;
                if (i.KnownDirs.Contains(d.Rel)) plan.RemoveEmptyDirs.Add(d.Rel);
                else if (!i.WantedDirs.Contains(d.Rel)) plan.AddWantedDirs.Add(d.Rel);
                continue;
            }
            switch (d.Kind)
            {
                case DiskKind.Stub:
                    if (i.Busy.Contains(d.Rel) || moved.Contains(d.Rel)) continue;
                    // Removed only when known and not pointing at another path; an unknown stub,
                    // or one whose content sits elsewhere, goes to NoCopyBehind.
                    if (i.Known.ContainsKey(d.Rel) && (!pairOf.TryGetValue(d.Rel, out var dIso) || dIso is null || string.Equals(dIso, d.Rel, StringComparison.OrdinalIgnoreCase)))
                        plan.RemoveStubs.Add(d.Rel);
                    else
                        plan.NoCopyBehind.Add(d.Rel);
                    break;
                case DiskKind.Normal:
                    if (i.Wanted.Contains(d.Rel) || i.Freeing.Contains(d.Rel) || i.Busy.Contains(d.Rel) || InPin(d.Rel)) continue;
                    plan.AddWanted.Add(d.Rel);
                    break;
                case DiskKind.Hydrated:
                    if (i.Busy.Contains(d.Rel)) continue;
                    if (!i.Wanted.Contains(d.Rel) && !i.Freeing.Contains(d.Rel) && !InPin(d.Rel)) plan.AddWanted.Add(d.Rel);
                    if (!i.Freeing.Contains(d.Rel)) plan.RevertHydrated.Add(d.Rel);
                    break;
            }
        }

        // Known records under ignored or internal names
        foreach (var k in i.Known.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // Only keys that are ignored or internal are handled here; busy and unlisted ones
            // wait.
            if (!(i.IsSiteIgnored(k) || InPlaceNames.IsInternal(k)) || i.Busy.Contains(k) || IsUnlisted(k)) continue;
            if (!disk.TryGetValue(k, out var dk)) plan.ForgetKnown.Add(k);
            else if (!dk.IsDirectory && dk.Kind == DiskKind.Stub) plan.RemoveStubs.Add(k);
        }

        // Only the topmost vanished folders are deleted; files under them go with them.
        var topDirs = vanishedDirs.Where(d => !vanishedDirs.Any(o => InPlaceNames.IsUnder(d, o))).ToList();
        // Files under a folder that is deleted as a whole are dropped so they are not deleted
        // twice.
        var deletedFiles = vanished.Where(f => !topDirs.Any(d => InPlaceNames.IsUnder(f, d))).ToList();

        // Mass-vanish guard: when most of what is known vanished at once, it is not read as deletes.
        var priorTotal = i.Known.Count + i.KnownDirs.Count;
        var wiped = vanished.Count + vanishedDirs.Count;
        var chainLength = topDirs.Count + deletedFiles.Count;
        // All three must hold: e.g. 40 vanished of 60 known (40*2 > 60) trips it only if 40
        // exceeds MassDeleteFloor and the top-level count exceeds LostGestureFloor.
        if (wiped > i.MassDeleteFloor && wiped * 2 > priorTotal && chainLength > i.LostGestureFloor)
        {
            plan.LostView = true;
            plan.Vanished.AddRange(vanished);
            plan.Vanished.AddRange(vanishedDirs);
            if (i.HoldBackRemake)
            {
                plan.Notes.Add($"{wiped} placeholders vanished at once again ({chainLength} separate things); not read as deletes, not made again for now (something on this PC keeps removing them).");
            }
            else
            {
                plan.Notes.Add($"{wiped} placeholders vanished at once ({chainLength} separate things); not read as deletes, they are made again.");
                // global[f] cannot throw: every entry in vanished came from the global list.
                foreach (var f in vanished) { plan.ForgetKnown.Add(f); plan.Create.Add(global[f]); }
                foreach (var d in vanishedDirs) { plan.ForgetKnownDirs.Add(d); plan.MakeDirs.Add(d); }
            }
        }
        else
        {
            foreach (var dir in topDirs)
            {
                // A rename or busy row below the folder makes its delete wait.
                if (takenRel.Any(s => InPlaceNames.IsUnder(s, dir)) || i.Busy.Any(b => InPlaceNames.IsUnder(b, dir) && global.ContainsKey(b)))
                    plan.InfoNotes.Add($"delete of folder '{dir}' waits for a rename below it.");
                else plan.DeleteDirs.Add(dir);
            }
            plan.DeleteFiles.AddRange(deletedFiles);
            // Making a folder that is about to be deleted would resurrect it
            plan.MakeDirs.RemoveAll(d => plan.DeleteDirs.Any(t => InPlaceNames.IsUnder(d, t)));
            plan.Create.RemoveAll(g => plan.DeleteDirs.Any(t => InPlaceNames.IsUnder(g.Rel, t)));
        }

        // Known rows that neither side has any more are forgotten.
        foreach (var k in i.Known.Keys)
        {
            // takenRel rows are kept even though neither side has them, since a rename is about to
            // produce them.
            if (global.ContainsKey(k) || disk.ContainsKey(k) || i.Busy.Contains(k) || takenRel.Contains(k) || IsUnlisted(k)) continue;
            plan.ForgetKnown.Add(k);
        }
        foreach (var d in i.KnownDirs)
        {
            if (global.ContainsKey(d) || disk.ContainsKey(d) || IsUnlisted(d)) continue;
            plan.ForgetKnownDirs.Add(d);
        }

        // Mass removal guard, without a gesture attached
        if (plan.RemoveStubs.Count > i.MassDeleteFloor && plan.RemoveStubs.Count * 2 > i.Known.Count)
        {
            // Only flags the plan; RemoveStubs is left filled for the caller to act on or hold.
            plan.MassRemoval = true;
            plan.Notes.Add($"{plan.RemoveStubs.Count} placeholders have no global file (or a name that is never shown now); removal waits for the next pass to say the same.");
        }
        return plan;
    }


    /// <summary>
    /// Returns null for any failure, an empty result, or a path with a ".." segment, so a bad
    /// identity never yields a rename outside the folder.
    /// </summary>
    private static string? SafeIdentity(InPlacePlanInput i, string rel)
    {
        try
        {
            var raw = i.IdentityOf(rel);
            if (string.IsNullOrEmpty(raw)) return null;
            var clean = InPlaceNames.Normalize(raw);
            // Splits on backslash only, so the ".." check relies on Normalize producing backslash
            // separators.
            return clean.Length > 0 && !clean.Split('\\').Any(p => p == "..") ? clean : null;
        }
        catch { return null; }
    }
}
