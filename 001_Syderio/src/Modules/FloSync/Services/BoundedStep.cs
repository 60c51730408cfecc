namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Runs one step <b>boundedly and with narration</b>, so a Syncthing answer
/// that never comes stops that one step instead of the whole tool, and the user always sees how it ended.
/// </summary>
public static class BoundedStep
{
    /// <summary>
    /// The limit in the words of a line, so a change of that limit shows up in the text
    /// instead of a line that quietly keeps the old number.
    /// </summary>
    public static string LimitText(TimeSpan limit) => limit.TotalMinutes >= 1
        ? (int)Math.Round(limit.TotalMinutes) is var m && m == 1 ? "1 minute" : m + " minutes"
        : Math.Max(1, (int)Math.Round(limit.TotalSeconds)) is var s && s == 1 ? "1 second" : s + " seconds";

    /// <summary>
    /// Runs <paramref name="step"/> with <paramref name="limit"/> as its own
    /// deadline and writes one line on the way out: limit by the program, no answer, or error.
    /// A zero or infinite <paramref name="limit"/> sets no deadline.
    /// Returns the outcome; a cancellation by <paramref name="ct"/> still propagates.
    /// </summary>
    public static async Task<BoundedStepOutcome> RunAsync(
        Func<CancellationToken, Task> step, TimeSpan limit, string what, Action<string> log, CancellationToken ct)
    {
        using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A zero, negative or infinite limit means no deadline, and the step then ends only
        // through ct.
        if (limit > TimeSpan.Zero && limit != Timeout.InfiniteTimeSpan)
            bounded.CancelAfter(limit);
        try
        {
            await step(bounded.Token).ConfigureAwait(false);
            return BoundedStepOutcome.Done;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation is checked first and rethrown, so a shutdown is never
            // reported as a step that took too long.
            throw;
        }
        catch (OperationCanceledException) when (bounded.IsCancellationRequested)
        {
            // Only this branch says "took longer": the deadline set above fired while ct did not.
            log(what + " took longer than " + LimitText(limit) + " and was stopped; the next one starts again.");
            return BoundedStepOutcome.TookTooLong;
        }
        catch (OperationCanceledException)
        {
            // The step was cancelled by some token other than ct or the deadline, for example a
            // cancellation inside the step itself, and it is reported as Syncthing not answering.
            log(what + " failed: Syncthing did not answer in time; the next one starts again.");
            return BoundedStepOutcome.NotAnswered;
        }
        catch (Exception exception)
        {
            // Every other exception is logged and turned into an outcome instead of being thrown,
            // so one failing step does not end the run.
            log(what + " failed: " + exception.Message);
            return BoundedStepOutcome.Failed;
        }
    }
}
