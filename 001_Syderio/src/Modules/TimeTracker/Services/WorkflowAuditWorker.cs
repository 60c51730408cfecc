using System;
using System.Collections.Concurrent;
using System.Threading;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Runs workflow audit writes one after another on a background thread, so a slow disk never
/// holds up the window.
/// </summary>
public sealed class WorkflowAuditWorker : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public WorkflowAuditWorker()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Syderio workflow audit" };
        _thread.Start();
    }

    /// <summary>Queues a write; after Dispose it is dropped.</summary>
    public void Enqueue(Action write)
    {
        try { _queue.Add(write); }
        catch (InvalidOperationException) { }
    }

    private void Run()
    {
        foreach (var write in _queue.GetConsumingEnumerable())
        {
            try { write(); }
            catch (Exception ex) { Logger.Warn("[WorkflowAudit] " + ex.Message); }
        }
    }

    /// <summary>Finishes the writes already queued, then stops.</summary>
    public void Dispose()
    {
        if (_queue.IsAddingCompleted) return;
        _queue.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(5));
    }
}
