using System;
using System.Collections.Generic;

namespace Syderio.Services;

internal sealed partial class SharedWorkflowEvidence
{
    /// <summary>
    /// Writes the queued rows to the shared files, at most MaxBatchRows of one UTC day per batch.
    /// A batch leaves the queue only once it has been written; a failed write keeps it queued for
    /// the next retry and sets LastError.
    /// </summary>
    internal void Flush()
    {
        lock (_flushGate)
        {
            while (true)
            {
                var batch = new List<QueuedRow>();
                lock (_gate)
                {
                    foreach (var item in _queue)
                    {
                        if (batch.Count >= MaxBatchRows
                            || (batch.Count > 0 && DayKey(item.OccurredUtc) != DayKey(batch[0].OccurredUtc))) break;
                        batch.Add(item);
                    }
                }
                if (batch.Count == 0) return;
                try
                {
                    TryAppendBatch(batch);
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    throw;
                }
                lock (_gate)
                {
                    // Rows dropped for the queue limits meanwhile were the oldest, so only the
                    // written rows still at the front are taken off.
                    foreach (var written in batch)
                    {
                        if (_queue.Count == 0 || !ReferenceEquals(_queue.Peek(), written)) continue;
                        _queuedChars -= _queue.Dequeue().Chars;
                    }
                }
            }
        }
    }
}
