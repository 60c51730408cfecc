using System;

namespace Syderio.Services;

/// <summary>
/// Hands every row the local workflow audit writes on to the shared evidence copy, while the
/// window is open. The window disposes the shared copy itself.
/// </summary>
internal sealed class WorkflowRecorder : IDisposable
{
    private readonly LocalWorkflowAudit _audit;
    private readonly SharedWorkflowEvidence? _shared;

    public WorkflowRecorder(LocalWorkflowAudit audit, SharedWorkflowEvidence? shared)
    {
        _audit = audit;
        _shared = shared;
        _audit.RowRecorded += OnRowRecorded;
    }

    private void OnRowRecorded(string[] row, DateTimeOffset occurredUtc) => _shared?.Enqueue(row, occurredUtc);

    public void Dispose()
    {
        _audit.RowRecorded -= OnRowRecorded;
    }
}
