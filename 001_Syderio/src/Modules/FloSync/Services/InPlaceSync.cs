using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A batch of the event stream, boiled down to what the host needs.
/// </summary>
public sealed record EventBatch(IReadOnlySet<string> Folders, long LastId, bool Reset);

/// <summary>
/// Turns an <c>/rest/events?events=...</c> reply into folder ids.
/// </summary>
public static class InPlaceEventTriggers
{
    /// <summary>The engine events worth waking up for.</summary>
    public static readonly string[] EventNames =
    [
        "LocalIndexUpdated",   // something on this machine changed
        "RemoteIndexUpdated",  // the cloud or the phone announced changes
        "ItemFinished",        // a transfer landed and is final
    ];

    /// <summary>
    /// Comma-separated, as the events query's filter parameter expects.
    /// </summary>
    public static string EventFilter => string.Join(",", EventNames);

    /// <summary>
    /// Is this event worth waking for.
    /// </summary>
    public static bool IsTrigger(string? type)
        => type != null && EventNames.Contains(type, StringComparer.Ordinal);

    /// <summary>
    /// An empty batch is still a judgement: the watermark moves on.
    /// </summary>
    public static EventBatch Read(JsonArray? events, long since)
    {
        var folders = new HashSet<string>(StringComparer.Ordinal);
        var newest = since;
        var reset = false;
        if (events == null)
        {
            return new EventBatch(folders, newest, reset);
        }

        // When every id in the reply is below the one asked for, the event
        // log has started over: the watermark restarts from its highest id.
        var maxId = 0L;
        foreach (var obj in events.OfType<JsonObject>())
        {
            long id = 0;
            try
            {
                // An id that is missing or not a long counts as 0, so it can never raise the
                // watermark.
                id = obj["id"]?.GetValue<long>() ?? 0;
            }
            catch
            {
            }

            maxId = Math.Max(maxId, id);
        }

        // since == 0 means no watermark has been set yet, so a first read can never count as a
        // reset. For example, since=900 with a reply holding ids 1..12 gives reset, and the
        // watermark drops to 12.
        if (since > 0 && maxId > 0 && maxId < since)
        {
            reset = true;
            newest = maxId;
        }

        foreach (var obj in events.OfType<JsonObject>())
        {
            long id = 0;
            try
            {
                id = obj["id"]?.GetValue<long>() ?? 0;
            }
            catch
            {
            }

            // Non-trigger events still advance the watermark, so they are not fetched again.
            if (id > newest)
            {
                newest = id;
            }

            string? type = null;
            try
            {
                type = obj["type"]?.GetValue<string>();
            }
            catch
            {
            }

            if (!IsTrigger(type))
            {
                continue;
            }

            string? folder = null;
            try
            {
                folder = ((obj["data"] as JsonObject)?["folder"])?.GetValue<string>();
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(folder))
            {
                folders.Add(folder);
            }
        }

        return new EventBatch(folders, newest, reset);
    }
}

/// <summary>
/// Long-polls the engine's event stream on a background thread.
/// </summary>
public sealed class SyncthingEventPump : IDisposable
{
    private readonly System.Func<SyncthingApiClient?> _api;
    private readonly Action<string> _onFolder;
    private readonly Action? _onReset;
    private readonly int _pollSeconds;
    private readonly TimeSpan _errorWait;

    private readonly CancellationTokenSource _cts = new();
    private Task? _task;
    private long _since;
    private long _batches;

    /// <param name="api">A live association, or null when not connected.</param>
    /// <param name="onFolder">A folder id to refresh. Never null.</param>
    /// <param name="onReset">
    /// Optional. When set, it is told whenever Syncthing says it can no longer
    /// replay every event since the caller's <c>since</c> value, so it
    /// knows to do ONE reconciliation of its roots first. Startup's first
    /// watermark is not a from-zero replay and must not trigger this.
    /// </param>
    /// <param name="pollSeconds">How long each wait lasts.</param>
    public SyncthingEventPump(
        System.Func<SyncthingApiClient?> api, Action<string> onFolder,
        Action? onReset = null,
        int pollSeconds = 55, TimeSpan? errorWait = null)
    {
        _api = api;
        _onFolder = onFolder;
        _onReset = onReset;
        // Values below 1 become 1, so a zero or negative value cannot turn the long poll into a
        // busy loop.
        _pollSeconds = Math.Max(1, pollSeconds);
        _errorWait = errorWait ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>Batches that arrived with at least one folder in them.</summary>
    public long Batches => Interlocked.Read(ref _batches);

    public void Start()
    {
        if (_task != null)
        {
            return;
        }
        _task = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var api = _api();
                if (api == null)
                {
                    first = true;
                    // Clearing since keeps a restarted engine's lower ids from being read as a
                    // reset; the next anchor sets a fresh watermark.
                    _since = 0; // reconnects under a different id
                    await Task.Delay(_errorWait, ct).ConfigureAwait(false);
                    continue;
                }

                if (first)
                {
                    // Do not replay the whole log. One tiny call anchors the
                    // watermark, then only changes after this moment are news.
                    var anchor = await api.GetEventsWaitAsync(
                        InPlaceEventTriggers.EventFilter, 0, 0, 1, ct).ConfigureAwait(false);
                    _since = InPlaceEventTriggers.Read(anchor, 0).LastId;
                    first = false;
                }

                var read = InPlaceEventTriggers.Read(await api.GetEventsWaitAsync(
                        InPlaceEventTriggers.EventFilter, _since, _pollSeconds, null, ct)
                    .ConfigureAwait(false), _since);
                // The watermark moves on even for empty or non-trigger batches. If the handlers
                // below throw, those folders are not retried.
                _since = read.LastId;
                if (read.Reset)
                {
                    try
                    {
                        _onReset?.Invoke();
                    }
                    catch
                    {
                    }
                }

                if (read.Folders.Count > 0)
                {
                    Interlocked.Increment(ref _batches);
                }

                foreach (var folder in read.Folders)
                {
                    try
                    {
                        _onFolder(folder);
                    }
                    catch
                    {
                        // One bad notification must not stop the next
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // A dead API key, rebinding port, or sleeping laptop all look
                // the same from here: wait, then anchor again.
                first = true;
                try
                {
                    await Task.Delay(_errorWait, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    public void Dispose()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        try
        {
            // Waits at most 3 s; a poll blocked in a call that does not honour the token may
            // outlive Dispose.
            _task?.Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
        }

        try
        {
            _cts.Dispose();
        }
        catch
        {
        }
    }
}
