/*
 * Two private steps of the FloSync service. One shuts the site down when it is unhealthy: it
 * pauses each wanted folder through the Syncthing API, stops the host, then stops the on-demand
 * and in-place components, and clears the running flag and device id. The other runs only on a
 * healthy desktop site. It marks wanted folders whose local directory has vanished as declined and
 * removes declined folders from this PC's Syncthing config. Because shutdown clears _myId, the
 * deletion step returns false until an id is set again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
    {
        private async Task DisableFloSyncFoldersAsync()
        {
            FloSyncLog.WriteWarn("[FloSync] " + _site.HealthLabel + " is not healthy; pausing the folder and stopping Syncthing.");

            // The least destructive backstop: the folders stay configured and keep their file lists and versions, but Syncthing will not connect, index, send or scan them until FloSync turns them back on when it is healthy again.
            try
            {
                if (_api is not null)
                {
                    foreach (var folder in AllWanted().ToList())
                    {
                        // Every call stands alone so one bad folder never stops the rest.
                        try
                        {
                            // Each pause has its own 5-second limit. Four unresponsive folders can
                            // hold the shutdown for about 20 seconds before the host stops.
                            using var stopWait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            await _api.SetFolderPausedAsync(folder.Id, true, stopWait.Token).ConfigureAwait(false);
                        }
                        catch (Exception pauseOne)
                        {
                            FloSyncLog.WriteWarn("[FloSync] could not pause the folder " + folder.Name + ": " + pauseOne.Message);
                        }
                    }
                }
            }
            catch (Exception disableEx)
            {
                FloSyncLog.WriteWarn("[FloSync] could not pause the folders: " + disableEx.Message);
            }

            // The host is stopped only after the pauses, which are sent through the API while the
            // host is still up.
            try
            {
                // The field is copied to a local so the null check and the call see the same
                // instance.
                var host = _host;
                if (host is not null)
                {
                    // Stop is synchronous, so Task.Run keeps it off the awaiting caller's thread.
                    await Task.Run(host.Stop).ConfigureAwait(false);
                }
            }
            catch (Exception stopEx)
            {
                FloSyncLog.WriteWarn("[FloSync] stop failed: " + stopEx.Message);
            }

            try { _onDemand?.Stop(); }
            catch (Exception demandEx) { FloSyncLog.WriteWarn("[FloSync] files on demand stop failed: " + demandEx.Message); }

            try { _inPlace?.StopAll(); }
            catch (Exception ipEx) { FloSyncLog.WriteWarn("[FloSync] placeholders stop failed: " + ipEx.Message); }

            _running = false;
            _myId = null;
        }

        private async Task<bool> HonorDeletedFoldersAsync(JsonArray? configFolders, AccessRound round, SyncthingApiClient? api, CancellationToken ct)
        {
            // A false result means nothing changed in this round.
            if (_site.Kind != FloSyncSiteKind.Desktop || string.IsNullOrEmpty(_myId) || !SafeHealthy())
            {
                return false;
            }
            // A root of "D:" or "D:\" both become "D:\". If it is absent, as with an unplugged
            // drive, no folder counts as deleted.
            var drive = _site.RootFolder.TrimEnd('\\') + "\\";
            if (!Directory.Exists(drive))
            {
                return false;
            }

            // This set holds the folder ids present in Syncthing's config. Entries without an id
            // are skipped, and matching is case-sensitive.
            var configured = new HashSet<string>(StringComparer.Ordinal);
            if (configFolders is not null)
            {
                foreach (var entry in configFolders.OfType<JsonObject>())
                {
                    var folderId = entry["id"]?.GetValue<string>();
                    if (folderId is not null)
                    {
                        configured.Add(folderId);
                    }
                }
            }

            var everywhere = round.Wanted.All.Where(folder => folder.Id.StartsWith("FloSync-", StringComparison.Ordinal)).ToList();

            // The existence check is passed in, so only folders whose local path is missing are
            // candidates.
            var deleted = AccessDeclines.Deleted(everywhere, folder => Directory.Exists(_site.FolderPathFor(folder)));
            var changed = false;
            foreach (var folder in deleted)
            {
                // Only a true result from Decline counts as a change and is logged.
                if (_access.Decline(folder.Id))
                {
                    changed = true;
                    FloSyncLog.WriteInfo("[FloSync] " + folder.Name + " was deleted on this PC: it is no longer synced here and stays on every other computer. The owner can tick it again for this PC.");
                }
            }

            var wanted = round.Wanted;
            // Only declined ids still in the config need removing. ToList fixes the list before
            // the awaits below.
            foreach (var id in _access.Declined.Keys.Where(configured.Contains).ToList())
            {
                // A declined folder that is still wanted is left alone, unless it was found
                // deleted in this same round.
                if (wanted.Has(id) && !deleted.Any(folder => folder.Id == id))
                {
                    continue;
                }
                // The folder may be in neither list. FolderRemoved then receives a null path.
                var folder = wanted.All.FirstOrDefault(candidate => candidate.Id == id) ?? round.Company.FirstOrDefault(candidate => candidate.Id == id);
                // Only this PC's config is being changed.
                try
                {
                    await api!.DeleteFolderAsync(id, ct).ConfigureAwait(false);
                    try { _inPlace?.FolderRemoved(id, folder is null ? null : PathOf(folder)); }
                    catch { }
                    _markerWarnings.TryRemove(id, out _);
                    changed = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception removeEx)
                {
                    LogOnce("the deleted folder " + id + " could not be taken out of the config yet: " + removeEx.Message);
                }
            }

            // For example, three folders all missing while Deleted returned none is read as a
            // drive problem. A single folder never triggers this message.
            if (deleted.Count == 0 && everywhere.Count > 1 && everywhere.All(folder => !Directory.Exists(_site.FolderPathFor(folder))))
            {
                LogOnce("every FloSync folder is missing on this PC: taken for a drive problem, nothing is treated as deleted.");
            }
            return changed;
        }
    }
}
