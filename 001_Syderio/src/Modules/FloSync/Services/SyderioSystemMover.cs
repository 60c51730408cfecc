using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Syderio's OWN files (schedules, voting systems, the word list, templates, word-mining
/// settings) MOVE from General\Syderio into the hidden Syderio System folder - after
/// every computer reports Syderio 4.0.39 (server 1.0.42), whose Syderio reads the system
/// folder.
///
/// Moving, not copying:
/// - while no computer is behind on those versions, each area is moved into the system
///   folder (copy, prove it with sha256, then mark the General copy as an archive),
///   carrying a manifest (path, size, sha256 per file);
/// - every run afterwards is the CATCH-UP: any file that General's newer build wrote
///   after the move is brought across per its kind (see KindOf);
/// - an area's General copy is only archived once every active computer lists it under
///   `System` (or stops appearing / retires, or the settle time has passed); until then
///   the General copy stays a read-only archive.
/// </summary>
public sealed class SyderioSystemMover
{
    /// <summary>An active computer counts only if seen within this window, so a
    /// long-dead computer cannot hold the move forever (its bytes stay in its own
    /// General folder either way).</summary>
    public static readonly TimeSpan CountsIfSeenWithin = TimeSpan.FromDays(30);

    /// <summary>An area's General copy is archived once every counted computer lists the
    /// area under `System`, or once this time has passed since the move.</summary>
    public static readonly TimeSpan SettleAfterAtMost = TimeSpan.FromDays(7);

    /// <summary>The installers kept in both installer folders: Company\Installer in the
    /// system folder, with an identical copy kept in General\Installer.</summary>
    public static readonly IReadOnlyList<string> InstallerFiles =
        ["Syderio-Setup.exe", "FloDrive-Server-Setup.exe", "RestoreFloDrive.exe"];

    /// <summary>
    /// Caches content comparisons of installer pairs, keyed by both paths with their sizes and
    /// write times. A changed file therefore produces a new key, and an old verdict is never reused
    /// for new bytes.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _sameCache
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly SyderioDataLocations _loc;
    private readonly Func<DateTime> _clock;

    public SyderioSystemMover(string siteRoot, Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
        _loc = new SyderioDataLocations(siteRoot, _clock);
    }

    public string GeneralRoot { get => _loc.GeneralRoot; }
    public string SystemRoot { get => _loc.SystemRoot; }

    /// <summary>The computers being waited for to update: active, seen recently, and not
    /// yet on a build that reads the system folder.</summary>
    public IReadOnlyList<FloSyncDeviceEntry> Blocking(
        IEnumerable<FloSyncDeviceEntry> registry, Func<string, bool> isRetired)
        => Counting(registry, isRetired)
            .Where(e => SyderioSystemLayout.IsBehind(e.AppKind, e.AppVersion))
            .ToList();

    private IEnumerable<FloSyncDeviceEntry> Counting(
        IEnumerable<FloSyncDeviceEntry> registry, Func<string, bool> isRetired)
    {
        // The clock is read once, so every entry is held against the same cut-off during this
        // pass.
        var now = _clock();
        // Entries with an invalid device id or a retired id are dropped, as are entries not seen
        // within CountsIfSeenWithin. When one computer has several entries, matched without regard
        // to case, only its latest UpdatedUtc counts. An older duplicate entry showing a stale
        // version cannot hold up the move.
        return registry
            .Where(e => FloSyncRegistry.IsValidDeviceId(e.DeviceId)
                        && !isRetired(e.DeviceId)
                        && now - e.UpdatedUtc <= CountsIfSeenWithin)
            .GroupBy(e => e.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First());
    }

    /// <summary>One pass. Safe to run every server tick: while any counted computer is
    /// behind, nothing happens; afterwards the installer mirror and the catch-up run and
    /// each area's move finishes.</summary>
    public SyderioMoveReport RunOnce(
        IEnumerable<FloSyncDeviceEntry> registry, Func<string, bool> isRetired,
        string by = "server")
    {
        // The switch file lives inside the system folder. Reading it comes before the existence
        // check, so ReadSwitch has to cope with a system root that is not there.
        var sw = SyderioAreaFiles.ReadSwitch(SystemRoot);
        if (!sw.Enabled)
            return new("The move of Syderio's own files is off.", Array.Empty<string>(), null, 0, 0, 0);
        if (!Directory.Exists(SystemRoot))
            return new("The system folder is not there yet.", Array.Empty<string>(), null, 0, 0, 0);

        // The registry is materialised once. Blocking and Settled both walk it, and a lazy source
        // would otherwise be enumerated twice.
        var reg = registry.ToList();
        var blocking = Blocking(reg, isRetired);
        var note = blocking.Select(b => $"{b.DisplayName} ({b.AppVersion ?? "version unknown"})").ToList();

        // MoveAnyway lets the run go ahead even with computers still behind. Those computers
        // remain in the note, and because blocking.Count stays above zero, archiving is still held
        // back further down.
        if (blocking.Count > 0 && !sw.MoveAnyway)
            return new($"Waiting: {blocking.Count} computer(s) are not on Syderio 4.0.39 (server 1.0.42) yet.",
                note, null, 0, 0, 0);

        // The installers are kept in both installer folders: an old Syderio 4 updated
        // from General\Installer must find its installer there too.
        int mirrored = MirrorInstallers();

        // The catch-up runs before any new area is moved. That way the areas already moved are
        // brought current even on a pass that goes on to start the next area and return early.
        int copied = 0, newer = 0;
        foreach (var a in SyderioSystemLayout.MoveOrder)
        {
            var st = SyderioAreaFiles.ReadState(SystemRoot, a);
            if (st.Stage != SyderioAreaStage.Moved) continue;
            var (c, d) = CatchUp(st);
            copied += c; newer += d;
        }
        // Per-computer entries are pruned before the settle checks, so computers never wait on
        // those files.
        foreach (var a in SyderioSystemLayout.MoveOrder)
            PrunePerComputerFiles(a);

        // At most one area is moved per pass, and a pass stops at the first moved area that has
        // not settled. Areas therefore go across and settle strictly in MoveOrder.
        foreach (var a in SyderioSystemLayout.MoveOrder)
        {
            var st = SyderioAreaFiles.ReadState(SystemRoot, a);
            if (st.Stage != SyderioAreaStage.Moved)
            {
                // A failed move comes back as a message with a count of 0 and leaves the stage at
                // Moving. The next pass sees a stage other than Moved and tries that same area
                // again.
                var (msg, moved) = MoveArea(a, by);
                // The locations are refreshed after a move, because which root a path maps to may
                // now have changed.
                _loc.Refresh();
                return new(msg, note, a, mirrored + moved, copied, newer);
            }

            if (st.SettledUtc == null)
            {
                if (Settled(st, reg, isRetired))
                {
                    // SettledUtc is stored so the settle check runs only once per area. Once it is
                    // set, later passes pass straight through.
                    SyderioAreaFiles.WriteState(SystemRoot, st with { SettledUtc = _clock() });
                    FloSyncLog.WriteInfo("[FloSync] Syderio's own files: " + SyderioSystemLayout.AreaName(a) +
                                         " has settled in the system folder.");
                }
                else
                    return new($"Waiting for every computer to follow {SyderioSystemLayout.AreaName(a)}.",
                        note, a, mirrored, copied, newer);
            }
        }

        // Archiving also needs blocking.Count to be zero. With MoveAnyway set and computers still
        // behind, the General copies stay in place for those builds to reach.
        if (sw.Archive && blocking.Count == 0)
        {
            // Everything is in the system folder and settled; the old General copies are
            // archived so they stop looking live.
            int archived = ArchiveAll();
            return new(archived > 0 ? "The old General\\SydeRio parts went to the archive." : "Everything has moved.",
                note, null, mirrored, copied, newer);
        }
        return new("Everything has moved; the old copy in General stays as an archive.",
            note, null, mirrored, copied, newer);
    }

    /// <summary>Keep each installer in both installer folders, General's copy winning, so
    /// an old Syderio 4 updating from either installer folder finds the installer.</summary>
    public int MirrorInstallers()
    {
        int copied = 0;
        string generalInstall = Path.Combine(GeneralRoot, "Installer");
        string sysInstall = Path.Combine(SystemRoot, "Company", "Installer");
        // Nothing is mirrored until both General and the system folder's Company folder exist.
        // Installer itself is created by CopyVerified when needed.
        if (!Directory.Exists(GeneralRoot) ||
            !Directory.Exists(Path.Combine(SystemRoot, "Company"))) return 0;
        foreach (var name in InstallerFiles)
        {
            // Each installer is handled on its own, so one locked or missing file does not stop
            // the others.
            try
            {
                string g = Path.Combine(generalInstall, name);
                string s = Path.Combine(sysInstall, name);
                // When both copies exist, General's is always the source. The system copy is only
                // ever used to fill a General copy that is missing.
                string? source = File.Exists(g) ? g : File.Exists(s) ? s : null;
                if (source == null) continue;
                string target = string.Equals(source, g, StringComparison.OrdinalIgnoreCase) ? s : g;
                // General's copy is the source when it exists; otherwise the system copy
                // fills the missing General one.
                if (File.Exists(target) && LooksSame(source, target)) continue;
                CopyVerified(source, target);
                copied++;
                FloSyncLog.WriteInfo($"[FloSync] the installer {name} was copied to {target} " +
                                     "(both installer folders keep the newest one).");
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn($"[FloSync] the installer {name} could not be copied between the " +
                                     "installer folders: " + ex.Message);
            }
        }
        return copied;
    }

    private static bool LooksSame(string a, string b)
    {
        var fa = new FileInfo(a); var fb = new FileInfo(b);
        if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
        // If the lengths match and the write times are equal, the files are taken as the same
        // without hashing. CopyVerified sets the target's write time to the source's, so this is
        // exactly what a verified copy leaves behind.
        if (fa.LastWriteTimeUtc == fb.LastWriteTimeUtc) return true;
        // A content hash costs little for an installer but there is no reason to redo
        // it: remember per (path, size, time) until the mtimes differ again.
        string key = a + "|" + fa.Length + "|" + fa.LastWriteTimeUtc.Ticks + "|" +
                     b + "|" + fb.Length + "|" + fb.LastWriteTimeUtc.Ticks;
        if (_sameCache.TryGetValue(key, out bool cached)) return cached;
        bool same = SameFile(a, b);
        // The cache is cleared outright once it holds more than 200 entries. This caps memory, at
        // the cost of an occasional rehash.
        if (_sameCache.Count > 200) _sameCache.Clear();
        _sameCache[key] = same;
        return same;
    }

    /// <summary>Copy an area's files into the system folder, record the manifest, then
    /// leave markers in the General copies (they stay in place as an archive until the
    /// area has settled). The system copy is verified before it counts.</summary>
    private (string, int) MoveArea(SyderioArea a, string by)
    {
        string name = SyderioSystemLayout.AreaName(a);
        var now = _clock();
        // The Moving stage is written before any copying begins. A crash part-way through leaves
        // the area short of Moved, so it is redone from the start on the next pass.
        SyderioAreaFiles.WriteState(SystemRoot, new SyderioAreaStatus(
            a, SyderioAreaStage.Moving, null, Array.Empty<SyderioManifestFile>(), by));
        var manifest = new List<SyderioManifestFile>();
        try
        {
            foreach (var part in SyderioSystemLayout.GeneralParts(a))
            foreach (var rel in FilesOf(part))
            {
                // Files with no mapping into the system layout are left where they are and kept
                // out of the manifest.
                if (!SyderioSystemLayout.TryMap(rel, out var mapped, out var newRel)) continue;
                string from = Path.Combine(GeneralRoot, rel);
                string to = Path.Combine(SystemRoot, newRel);
                // A destination that already carries the same bytes (a restart after a
                // partial move, or an installer refresh landing during the move) is
                // kept verified instead of being overwritten.
                if (!File.Exists(to) || !SameFile(from, to)) CopyVerified(from, to);
                // Per-computer control files are copied but kept out of the manifest, so settling
                // never waits on them. Each manifest entry is hashed from the destination copy,
                // not the source.
                if (!SyderioPerComputerFiles.IsPerComputerControlPath(newRel))
                    manifest.Add(new SyderioManifestFile(newRel, new FileInfo(to).Length, Sha256(to)));
            }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn($"[FloSync] moving {name} into the system folder stopped: {ex.Message}. " +
                                 "Everything keeps using General; trying again.");
            return ("Moving " + name + " stopped: " + ex.Message, 0);
        }

        // State is written as Moved only after every file has been copied and verified. The
        // General marker follows after that; if it fails, it is logged and does not undo the move.
        var status = new SyderioAreaStatus(a, SyderioAreaStage.Moved, now, manifest, by);
        SyderioAreaFiles.WriteState(SystemRoot, status);
        try
        {
            SyderioAreaFiles.WriteGeneralMarker(GeneralRoot, status);
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn($"[FloSync] the marker of {name} could not be written in General: {ex.Message}");
        }
        // The General copies stay where a not-yet-updated build can still reach them:
        // nothing is deleted here. The archive step (after settle) renames them.
        foreach (var part in SyderioSystemLayout.GeneralParts(a))
        {
            string g = Path.Combine(GeneralRoot, part);
            try
            {
                if (Directory.Exists(g))
                    File.WriteAllText(Path.Combine(g, "MOVED-TO-SYDERIO-SYSTEM.txt"),
                        "Moved on " + now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                        " UTC into the hidden Syderio System " +
                        "folder. This is an archive copy: Syderio no longer reads or writes it.",
                        new System.Text.UTF8Encoding(false));
            }
            catch { /* the marker is cosmetic */ }
        }
        FloSyncLog.WriteInfo($"[FloSync] Syderio's own files: {name} moved into the system folder ({manifest.Count} files checked).");
        return (name + " moved (" + manifest.Count + " files).", manifest.Count);
    }

    /// <summary>The files of one General part: a file part is itself, a folder part its
    /// contents (recursively, its own marker, temp files and dot-paths left out).</summary>
    private IEnumerable<string> FilesOf(string part)
    {
        // A part may be a single file or a folder. A part that is absent yields nothing and is not
        // treated as an error.
        string p = Path.Combine(GeneralRoot, part);
        if (File.Exists(p)) { yield return part; yield break; }
        if (!Directory.Exists(p)) yield break;
        foreach (var full in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
        {
            string fn = Path.GetFileName(full);
            // Skips the marker this class writes and leftover temp files from CopyVerified
            // (".tmp-"). Any path with a segment beginning with a dot is also skipped. The split
            // is on backslash only.
            if (string.Equals(fn, "MOVED-TO-SYDERIO-SYSTEM.txt", StringComparison.OrdinalIgnoreCase)) continue;
            if (fn.Contains(".tmp-", StringComparison.OrdinalIgnoreCase)) continue;
            if (SyderioSystemFolder.IsIgnoredName(fn)) continue;
            if (full.Split('\\').Any(s => s.StartsWith('.'))) continue;
            yield return Path.GetRelativePath(GeneralRoot, full);
        }
    }

    // --- the catch-up: what General's newer build wrote after the move -------------

    /// <summary>How a General file that a newer build changed after the move comes
    /// across: the shared JSONL files carry their own entries, so a set-union merge
    /// loses nothing; files with one writer are copied; everything else is shared.</summary>
    public static SyderioCatchUpKind KindOf(string generalRelative)
    {
        // The path is lowercased once, so every later test can use ordinal comparison. A path that
        // cannot be cleaned becomes an empty string and falls through to Shared.
        string rel = (SyderioSystemLayout.CleanRelative(generalRelative) ?? "").ToLowerInvariant();
        // The shared logs: entries from both.
        if (rel.EndsWith(".jsonl", StringComparison.Ordinal)) return SyderioCatchUpKind.Append;
        // Schedules and voting systems: one writer (the server). The others are the
        // central company settings (written only on save) and the word-mining stamps
        // (per-machine slot files).
        if (SyderioSystemLayout.TryMap(rel, out var map, out _) &&
            (map == SyderioArea.Reports || map == SyderioArea.Lists)) return SyderioCatchUpKind.SingleWriter;
        // Matches a capture-settings.json anywhere under personel\, at any depth.
        if (rel.StartsWith("personel\\", StringComparison.Ordinal) &&
            rel.EndsWith("\\capture-settings.json", StringComparison.Ordinal)) return SyderioCatchUpKind.SingleWriter;
        // Per-computer files: one writer each (the PC running FloSync) - heartbeats,
        // device registry, access holds, the takeover's own files.
        foreach (var prefix in new[]
        {
            "flosync\\devices\\", "flosync\\access-holds\\", "flosync\\takeover\\",
            "flosync\\access-history\\", "flosync\\resilio-remove\\",
        })
            if (rel.StartsWith(prefix, StringComparison.Ordinal)) return SyderioCatchUpKind.SingleWriter;
        // Under flosync\cloud\, only paths with at least three backslashes count as single writer,
        // meaning at least two folders below cloud, and company.json is excluded. For example,
        // "flosync\cloud\a\b.json" has three and qualifies. "flosync\cloud\a.json" has two and is
        // Shared.
        if (rel.StartsWith("flosync\\cloud\\", StringComparison.Ordinal) &&
            !rel.EndsWith("\\company.json", StringComparison.Ordinal) && rel.Count(c => c == '\\') >= 3)
            return SyderioCatchUpKind.SingleWriter;
        return SyderioCatchUpKind.Shared; // word lists, templates, everything else
    }

    /// <summary>Bring across what General's newer build wrote since the move.</summary>
    internal (int copied, int conflicts) CatchUp(SyderioAreaStatus st)
    {
        int copied = 0, conflicts = 0;
        foreach (var part in SyderioSystemLayout.GeneralParts(st.Area))
        {
            List<string> rels;
            // Listing happens up front, so a part removed in the middle of a listing is skipped as
            // a whole rather than breaking the loop.
            try { rels = FilesOf(part).ToList(); }
            catch { continue; } // the part is gone (a folder part removed): nothing to bring
            foreach (var rel in rels)
            {
                try
                {
                    if (!SyderioSystemLayout.TryMap(rel, out _, out var newRel)) continue;
                    string from = Path.Combine(GeneralRoot, rel);
                    string to = Path.Combine(SystemRoot, newRel);
                    if (!File.Exists(to))
                    {
                        CopyVerified(from, to); copied++; Log(st.Area, "new in General, copied: " + rel);
                        continue;
                    }
                    var gi = new FileInfo(from); var si = new FileInfo(to);
                    // Nothing is done when General's copy is not newer than the system copy, or
                    // when the bytes match. A newer write time with the same content gets no copy
                    // and no log line.
                    if (gi.LastWriteTimeUtc <= si.LastWriteTimeUtc || SameFile(from, to)) continue;
                    var kind = KindOf(rel);
                    if (kind == SyderioCatchUpKind.Append)
                    {
                        // A merge counts as copied only when it actually added lines.
                        if (MergeLines(from, to)) { copied++; Log(st.Area, "merged: " + rel); }
                    }
                    else if (kind == SyderioCatchUpKind.SingleWriter)
                    {
                        CopyVerified(from, to); copied++;
                        Log(st.Area, "newer in General, copied: " + rel);
                    }
                    else
                    {
                        // A system copy untouched since the move takes General's change;
                        // when both changed, the system copy is kept and the General copy
                        // is put beside it for the owner to look at.
                        if (st.MovedUtc != null && si.LastWriteTimeUtc <= st.MovedUtc)
                        {
                            CopyVerified(from, to); copied++; Log(st.Area, "changed in General only, copied: " + rel);
                            // The system copy keeps the move time, so a later General-only change
                            // still counts as untouched on the system side.
                            File.SetLastWriteTimeUtc(to, st.MovedUtc.Value);
                        }
                        else
                        {
                            // The name beside the system copy carries the first 8 hex characters
                            // of General's hash. For example, "list.txt" becomes
                            // "list.from-general-1A2B3C4D.txt". The same General content gives the
                            // same name, so an existing copy is not written again on later passes.
                            string beside = Path.Combine(Path.GetDirectoryName(to)!,
                                Path.GetFileNameWithoutExtension(to) + ".from-general-" +
                                Sha256(from)[..8] + Path.GetExtension(to));
                            if (!File.Exists(beside))
                            {
                                CopyVerified(from, beside); conflicts++;
                                FloSyncLog.WriteWarn($"[FloSync] Syderio's own files: {rel} changed in both places " +
                                    "after the move. The system copy is kept; the General copy is beside it as " +
                                    $"{Path.GetFileName(beside)} for the owner to look at.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    FloSyncLog.WriteWarn($"[FloSync] Syderio's own files: {rel} could not be caught up: {ex.Message}");
                }
            }
        }
        return (copied, conflicts);
    }

    /// <summary>Per-computer control files leave the manifest, so computers no longer
    /// wait for them before settle and archive.</summary>
    internal int PrunePerComputerFiles(SyderioArea a)
    {
        try
        {
            var st = SyderioAreaFiles.ReadState(SystemRoot, a);
            if (st.Stage != SyderioAreaStage.Moved) return 0;
            // The stage is checked before pruning, because a Moving or unmoved area has no final
            // manifest to trim.
            var keep = st.Manifest.Where(f => !SyderioPerComputerFiles.IsPerComputerControlPath(f.Path)).ToList();
            int removed = st.Manifest.Count - keep.Count;
            if (removed == 0) return 0;
            SyderioAreaFiles.WriteState(SystemRoot, st with { Manifest = keep });
            FloSyncLog.WriteInfo($"[FloSync] Syderio's own files: {removed} per-computer files were taken out of " +
                                 $"the {SyderioSystemLayout.AreaName(a)} list; computers no longer wait for them.");
            return removed;
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn($"[FloSync] Syderio's own files: the per-computer files could not be taken out of the {SyderioSystemLayout.AreaName(a)} list: {ex.Message}");
            return 0;
        }
    }

    /// <summary>Set-union merge of two shared JSONL logs: non-empty lines only in
    /// General's copy are appended to the system one.</summary>
    internal static bool MergeLines(string general, string system)
    {
        var have = File.ReadAllLines(system).ToList();
        var seen = new HashSet<string>(have, StringComparer.Ordinal);
        // seen.Add removes duplicates inside General's own copy as well as lines already in the
        // system copy. Lines are compared exactly, so a line that differs only in trailing
        // whitespace counts as new.
        var add = File.ReadAllLines(general).Where(l => l.Length > 0 && seen.Add(l)).ToList();
        if (add.Count == 0) return false;
        var sb = new System.Text.StringBuilder();
        // The current text is read again so it can be kept exactly as written. A missing final
        // newline gets a CRLF first, so the first appended line does not run onto the last
        // existing one.
        string cur = File.ReadAllText(system);
        sb.Append(cur);
        if (cur.Length > 0 && !cur.EndsWith('\n')) sb.Append("\r\n");
        foreach (var line in add) sb.Append(line).Append("\r\n");
        SyderioAreaFiles.WriteAtomic(system, sb.ToString());
        return true;
    }

    // --- settle / archive -----------------------------------------------------------

    /// <summary>True when every counted computer lists the area under `System` (or stops
    /// counting) - or 7 days have passed since the move, whichever comes first.</summary>
    private bool Settled(SyderioAreaStatus st, IReadOnlyList<FloSyncDeviceEntry> reg, Func<string, bool> isRetired)
    {
        // MovedUtc carries a 7-day cap from the move. Past it, the area settles no matter what
        // computers report.
        if (st.MovedUtc != null && _clock() - st.MovedUtc.Value >= SettleAfterAtMost) return true;
        var seen = SyderioAreaFiles.ReadAllSeen(SystemRoot)
                      .ToDictionary(s => s.DeviceId, StringComparer.OrdinalIgnoreCase);
        foreach (var e in Counting(reg, isRetired))
        {
            // Computers that are behind are skipped here. Blocking already governs them, so they
            // cannot stall settling on their own.
            if (SyderioSystemLayout.IsBehind(e.AppKind, e.AppVersion)) continue; // drained by Blocking
            // A counted computer with no seen record, or with no entry for this area, blocks
            // settling just as much as one reporting General does.
            if (!seen.TryGetValue(e.DeviceId, out var s) || !s.Areas.TryGetValue(st.Area, out var place) ||
                place != SyderioAreaPlace.System) return false;
        }
        return true;
    }

    /// <summary>Rename the General parts of each settled area into
    /// General\_Archive YYYY-MM-DD\. The rename (not a copy) is what keeps the old
    /// paths from being treated as live again.</summary>
    private int ArchiveAll()
    {
        int archived = 0;
        // The archive folder name uses the date of the run. Areas archived on different days go to
        // different folders.
        string archive = Path.Combine(GeneralRoot, "_Archive " +
            _clock().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        foreach (var a in SyderioSystemLayout.MoveOrder)
        {
            var st = SyderioAreaFiles.ReadState(SystemRoot, a);
            if (st.Stage != SyderioAreaStage.Moved || st.ArchivedUtc != null || st.SettledUtc == null) continue;
            foreach (var part in SyderioSystemLayout.GeneralParts(a))
            {
                string g = Path.Combine(GeneralRoot, part);
                string dst = Path.Combine(archive, part);
                try
                {
                    Directory.CreateDirectory(archive);
                    // An existing destination is never overwritten. If a same-day archive already
                    // holds the part, the General copy stays put, yet the area is still stamped as
                    // archived below.
                    if (Directory.Exists(g) && !Directory.Exists(dst)) { Directory.Move(g, dst); archived++; }
                    else if (File.Exists(g) && !File.Exists(dst)) { File.Move(g, dst); archived++; }
                }
                catch (Exception ex)
                {
                    FloSyncLog.WriteWarn($"[FloSync] {part} could not go to the archive: {ex.Message}");
                }
            }
            // ArchivedUtc is stamped even when a part failed to move, so a failed rename is not
            // retried on a later pass.
            SyderioAreaFiles.WriteState(SystemRoot, st with { ArchivedUtc = _clock() });
        }
        return archived;
    }

    // --- small file helpers ---------------------------------------------------------

    internal static void CopyVerified(string from, string to, bool durable = false)
    {
        string? dir = Path.GetDirectoryName(to);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The copy is written to a temp file in the target folder and verified by hash before it
        // replaces the target. The target is therefore never left half written. The ".tmp-" name
        // is what FilesOf filters out.
        string tmp = to + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            if (durable) DurableFile.CopyToDurable(from, tmp); else File.Copy(from, tmp, true);
            if (!SameFile(from, tmp)) throw new IOException("the copy of " + Path.GetFileName(from) + " does not match the original");
            File.Move(tmp, to, true);
            // The target takes the source's write time. LooksSame and CatchUp's newer-than tests
            // depend on matching times after a copy.
            File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* temp cleanup is cosmetic */ }
        }
    }

    internal static bool SameFile(string a, string b)
    {
        var fa = new FileInfo(a); var fb = new FileInfo(b);
        if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
        return Sha256(a) == Sha256(b);
    }

    internal static string Sha256(string path)
    {
        // The file is opened with ReadWrite and Delete sharing, so a file another process has open
        // or is replacing can still be hashed.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
    }

    private static void Log(SyderioArea a, string what)
        => FloSyncLog.WriteInfo($"[FloSync] Syderio's own files ({SyderioSystemLayout.AreaName(a)}): {what}");
}
