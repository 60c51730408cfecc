using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    /// <summary>
    /// The pause window is read as over this long before its stored end, so work that must wait
    /// for the pause stops a little early rather than run into the resume.
    /// </summary>
    private static readonly TimeSpan PauseEdge = TimeSpan.FromSeconds(5);

    /// <summary>
    /// After a resume, a file opened during the pause is settled at the latest after this long,
    /// even while Syncthing's versions still differ.
    /// </summary>
    private static readonly TimeSpan PromoteAfterAtMost = TimeSpan.FromMinutes(10);

    /// <summary>
    /// What the pause step last saw of a held file (its size and time on disk and in the global
    /// list) and the verdict reached, so an unchanged file is not asked about again.
    /// </summary>
    private sealed record PauseLook(long Size, DateTime Mod, long GSize, DateTime GMod, PauseVerdict Verdict);

    /// <summary>What one pass has read so far: the folders that could not be listed, the global list and the disk.</summary>
    private struct SeenPrep
    {
        public HashSet<string> unknownTops;
        public Dictionary<string, GlobalEntry>? global;
        public DiskWalk walk;
    }

    /// <summary>
    /// The plan for this pass from what was seen and what the engine holds; folders that could not
    /// be listed count as not looked into, like the ones the walk did not enter.
    /// </summary>
    private InPlacePlan PlanPass(bool holdBackRemake, ref SeenPrep seen)
    {
        var unlisted = new HashSet<string>(seen.walk.Unlisted, StringComparer.OrdinalIgnoreCase);
        unlisted.UnionWith(seen.unknownTops);
        return InPlacePlanner.Plan(new InPlacePlanInput
        {
            KeepAll = KeepAllNow,
            HoldBackRemake = holdBackRemake,
            IgnorePins = PauseShape,
            Global = seen.global!,
            Disk = seen.walk.Entries,
            Wanted = new HashSet<string>(_wanted.Keys, StringComparer.OrdinalIgnoreCase),
            WantedDirs = new HashSet<string>(_wantedDirs.Keys, StringComparer.OrdinalIgnoreCase),
            Known = new Dictionary<string, KnownPlaceholder>(_known, StringComparer.OrdinalIgnoreCase),
            KnownDirs = new HashSet<string>(_knownDirs.Keys, StringComparer.OrdinalIgnoreCase),
            PendingDeletes = new HashSet<string>(_pendingDeletes.Keys, StringComparer.OrdinalIgnoreCase),
            Freeing = new HashSet<string>(_freeing.Keys, StringComparer.OrdinalIgnoreCase),
            Busy = new HashSet<string>(_busy.Keys, StringComparer.OrdinalIgnoreCase),
            IsSiteIgnored = r => InPlaceNames.IsSiteIgnored(r, _opt.SitePatterns),
            IdentityOf = rel => SafeIdentityOf(rel)!,
            MassDeleteFloor = _opt.MassDeleteFloor,
            Unlisted = unlisted,
        });
    }

    /// <summary>
    /// A wanted name is worth asking the server about when the walk did not find it as a file and
    /// nothing on this PC is working on it.
    /// </summary>
    private bool IsPruneCandidate(DiskWalk walk, string rel)
    {
        if (walk.Entries.TryGetValue(rel, out var d) && !d.IsDirectory) return false;
        if (InPlaceNames.IsUnderAny(rel, walk.Unlisted)) return false;
        return !_busy.ContainsKey(rel) && !_freeing.ContainsKey(rel) && !IsMovingOut(rel);
    }

    /// <summary>The placeholder source Windows reads through: every read goes to the engine.</summary>
    private sealed class InPlaceSource : IRangedPlaceholderSource
    {
        private readonly InPlaceEngine _engine;

        public InPlaceSource(InPlaceEngine engine) => _engine = engine;

        public async Task<Stream> OpenReadAsync(string relativePath, CancellationToken ct)
            => (await _engine.OpenStreamAsync(relativePath, 0, 0, ct).ConfigureAwait(false))!;

        public async Task<Stream> OpenReadAsync(string relativePath, long offset, long length, CancellationToken ct)
            => (await _engine.OpenStreamAsync(relativePath, offset, length, ct).ConfigureAwait(false))!;
    }

    /// <summary>A verified local copy that fills a placeholder instead of the stream from Syncthing.</summary>
    private sealed record AdoptSource(string Path, long Size);
    /// <summary>
    /// Why a file on this PC may not be shown as in sync yet, or null when it may: Syncthing must
    /// hold it at the global version, and where there are computers that keep the files, one of
    /// them must have it.
    /// </summary>
    private async Task<string?> WhyNotInSyncAsync(DiskEntry e, IReadOnlyCollection<string>? holders, CancellationToken ct)
    {
        JsonObject? info;
        try { info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(e.Rel), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return "Syncthing did not answer (" + ex.Message + ")"; }
        if (info?["local"] is not JsonObject local || info["global"] is not JsonObject global)
            return "Syncthing has no record of it yet";
        if (IsTrue(local, "ignored") || IsTrue(local, "invalid") || IsTrue(local, "deleted"))
            return "Syncthing does not hold it";
        if (local["version"]?.ToJsonString() != global["version"]?.ToJsonString())
            return "Syncthing has not settled on its version yet";
        if (holders is null || holders.Count == 0) return null;
        if (info["availability"] is JsonArray devices)
        {
            foreach (var node in devices)
            {
                // Availability entries are read either as objects with an "id" or as bare strings.
                var id = (node as JsonObject)?["id"]?.GetValue<string>() ?? node?.GetValue<string>();
                if (id is not null && holders.Contains(id, StringComparer.OrdinalIgnoreCase)) return null;
            }
        }
        return "no computer that keeps the files has it yet";
    }
}
