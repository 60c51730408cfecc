using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Keeps watch, on every pass, that each company folder's link to its folder is still there and
/// still points at that folder, and pauses the folder on this PC when it is not: with the folder
/// gone, Syncthing would see every file missing and tell everyone else to delete theirs.
///
/// Paused folders are a set of ids, not one global on/off. Whether a folder is paused is read
/// from the folder list Syncthing reports on each pass.
///
/// Nothing here deletes a link, and it makes one only when a link is missing and the health
/// check passes (see <see cref="RunAsync"/>).
/// </summary>
public sealed class LinkedFolderGuard
{
    private readonly FloSyncSite _site;
    private readonly Func<bool> _healthy;
    private readonly Func<FloSyncFolder, string> _linkPathOf;
    private readonly Func<string, string, string?> _createLink;
    /// <summary>
    /// _warnings holds the current text for each id. _logged holds the last text written to the
    /// log, so a problem is logged again only when its text changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _warnings = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _logged = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the ids that this guard paused or found already paused. Dropping an id from this
    /// set sets Recovered.
    /// </summary>
    private readonly HashSet<string> _paused = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the ids whose .stfolder marker has been seen at least once. A missing marker
    /// counts as a problem only after this, so a new folder without a marker yet is not paused.
    /// </summary>
    private readonly HashSet<string> _markerSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="linkPathOf"/> is where each company's link is; left out, it is
    /// <see cref="FloSyncSite.FolderPathFor"/>. <paramref name="createLink"/> makes a link and
    /// returns an error text or null; left out, it is <see cref="FloSyncJunction.Create"/>.
    /// </summary>
    public LinkedFolderGuard(FloSyncSite site, Func<bool> healthy,
        Func<FloSyncFolder, string>? linkPathOf = null,
        Func<string, string, string?>? createLink = null)
    {
        _site = site;
        _healthy = healthy;
        _linkPathOf = linkPathOf ?? site.FolderPathFor;
        _createLink = createLink ?? FloSyncJunction.Create;
    }

    /// <summary>What is wrong with this company folder's link, to show in the Details window.</summary>
    public string? WarningOf(string folderId) => _warnings.TryGetValue(folderId, out var text) ? text : null;

    /// <summary>Whether this run found a folder paused earlier to be fine again.</summary>
    public bool Recovered { get; private set; }

    /// <summary>
    /// Puts a missing link back, or pauses a folder whose link breaks, and logs a problem ONCE
    /// when it appears rather than on every pass.
    ///
    /// An existing link is never corrected here: a different target or a folder in the link's
    /// place is only reported. A missing link is made when the health check passes.
    /// Returns the ids of the folders that should be paused.
    /// </summary>
    public async Task<IReadOnlySet<string>> RunAsync(SyncthingApiClient? api,
        IEnumerable<FloSyncFolder> list, string? myId, JsonArray? syncthingFolders, CancellationToken ct)
    {
        // This is reset on every pass. It is set only when a folder remembered as paused passes
        // its checks this time.
        Recovered = false;
        var paused = new HashSet<string>(StringComparer.Ordinal);
        var company = FloSyncFolders.CompanyFolders(list);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in company)
        {
            ct.ThrowIfCancellationRequested();
            // Every company folder counts as seen, trial ones included, before any is skipped.
            seen.Add(entry.Id);
            if (entry.IsTrial) continue;
            // This is null when Syncthing does not report the folder. The marker, path and pause
            // steps below then do nothing for it.
            var folder = syncthingFolders?.OfType<JsonObject>()
                .FirstOrDefault(f => f["id"]?.GetValue<string>() == entry.Id);
            var original = FloSyncLinkedFolders.PathFor(_site, entry, myId);
            var folderPath = entry.LocalPathFor(myId);
            LinkCheck check;
            // With no local path for this PC there is nothing to check, so the folder counts as
            // fine.
            if (folderPath != null)
            {
                check = LinkedFolderWatch.Check(folderPath, _linkPathOf(entry), entry.Name);
                // The link is made only while the health check passes. Otherwise it stays missing
                // and is tried again on the next pass. A failed creation is reported but never
                // pauses the folder.
                if (check.CreateLink && _healthy())
                {
                    var error = _createLink(_linkPathOf(entry), folderPath);
                    if (error == null)
                        FloSyncLog.WriteInfo("[FloSync] linked folder " + entry.Name + ": made the link " +
                            _linkPathOf(entry) + " to " + folderPath + ".");
                    else
                        check = new LinkCheck(LinkProblemKind.LinkPointsElsewhere,
                            "Linked folder: the link " + _linkPathOf(entry) + " could not be made (" + error + ").",
                            Pause: false, CreateLink: false);
                }
            }
            else
                check = new LinkCheck(LinkProblemKind.None, "", Pause: false, CreateLink: false);
            if (folderPath != null && Directory.Exists(Path.Combine(folderPath, ".stfolder")))
                _markerSeen.Add(entry.Id);
            // The folder is at its path, but without the marker that was once seen there.
            // Syncthing could read it as empty and delete files everywhere, so the folder is
            // paused.
            if (check.Problem == LinkProblemKind.None && folderPath != null && folder != null
                && _markerSeen.Contains(entry.Id)
                && !Directory.Exists(Path.Combine(folderPath, ".stfolder")))
                check = new LinkCheck(LinkProblemKind.OriginalMissing,
                    "Linked folder missing: " + folderPath + " is there, but it is not the shared folder any more (its FloSync marker .stfolder is missing). " +
                    entry.Name + " is paused. Put the real folder back and FloSync carries on by itself.",
                    Pause: true, CreateLink: false);
            // Even when the link is fine, the path Syncthing has for the folder is checked too:
            // a changed path there is still a changed path, and Syncthing and the link must agree.
            // Pausing is enough; nothing is changed by itself.
            if (check.Problem == LinkProblemKind.None && folder != null)
            {
                var configured = folder["path"]?.GetValue<string>();
                // The path is compared with the path from PathFor, not with folderPath. Case and a
                // trailing slash are ignored.
                if (configured != null && !LinkedFolderWatch.SamePath(configured, original))
                    check = new LinkCheck(LinkProblemKind.PathChanged,
                        "Linked folder: Syncthing has " + entry.Name + " at " + configured +
                        " but it should be at " + original + ". FloSync does not change that by itself because every file would look deleted. " +
                        entry.Name + " is paused.",
                        Pause: true, CreateLink: false);
            }
            if (check.Problem != LinkProblemKind.None)
            {
                _warnings[entry.Id] = check.Text;
                // A problem is logged when it first appears or when its text changes, not on every
                // pass.
                if (!_logged.TryGetValue(entry.Id, out var prev) || prev != check.Text)
                {
                    _logged[entry.Id] = check.Text;
                    FloSyncLog.WriteWarn("[FloSync] " + check.Text);
                }
            }
            else if (_warnings.TryRemove(entry.Id, out _) && _logged.TryRemove(entry.Id, out _))
                FloSyncLog.WriteInfo("[FloSync] linked folder " + entry.Name + " is fine again.");
            if (check.Pause)
            {
                paused.Add(entry.Id);

                // Syncthing is asked only when it does not already report the folder paused and
                // this guard has not paused it before.
                if (api != null && folder != null && !_paused.Contains(entry.Id)
                    && folder["paused"]?.GetValue<bool>() != true)
                {
                    // Once: the next pass sees `paused` and remembers it. A paused folder is not
                    // synced, so there is nothing to be afraid of in doing it early.
                    try
                    {
                        await api.SetFolderPausedAsync(entry.Id, true, ct).ConfigureAwait(false);
                        // The id is remembered only after the call succeeds, so a failed pause is
                        // tried again on the next pass.
                        _paused.Add(entry.Id);
                        FloSyncLog.WriteWarn("[FloSync] paused " + entry.Name + " so nothing is read as deleted.");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation of this run is passed on. Any other error is logged, and
                        // the pause is tried again next pass.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        FloSyncLog.WriteWarn("[FloSync] could not pause " + entry.Name + ": " + ex.Message);
                    }
                }
                else if (folder != null && folder["paused"]?.GetValue<bool>() == true)
                {
                    // Already paused, by hand or by an earlier run: remember it, but do not
                    // unpause it.
                    _paused.Add(entry.Id);
                }
            }
            else if (_paused.Remove(entry.Id))
                Recovered = true;
        }

        // A company folder can leave the list; forget what was noted about it.
        foreach (var id in _warnings.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            // Cleanup follows the ids in _warnings, so only folders that had a warning are
            // forgotten here.
            _warnings.TryRemove(id, out _);
            _logged.TryRemove(id, out _);
            _paused.Remove(id);
        }
        // The set holds every folder that should be paused this pass, whether it was paused now,
        // earlier, or the pause failed.
        return paused;
    }
}
