using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Keeps FloSync's own background work from slowing the computer down.
///
/// Helper processes are moved to below-normal CPU priority and very-low disk
/// I/O priority, and a walk over files can be run on a thread that is put
/// into background mode while it reads.
/// </summary>
/// <remarks>
/// Lowering the <i>process</i> priority class alone moves only the <i>CPU</i>
/// priority. The reading of the files is done by the <i>disk</i>, so the disk
/// <i>I/O</i> priority is lowered as well.
/// </remarks>
public static class BackgroundPriority
{
    /// <summary>The information class that sets or reads the I/O priority of a process.</summary>
    /// <remarks>"Very low" is level 0.</remarks>
    private const int ProcessIoPriority = 0x21, IoPriorityVeryLow = 0;

    /// <summary>
    /// The values that put the calling <i>thread</i> into and out of background
    /// mode: <c>THREAD_MODE_BACKGROUND_BEGIN</c> and <c>THREAD_MODE_BACKGROUND_END</c>.
    /// </summary>
    private const int ThreadModeBackgroundBegin = 0x00010000, ThreadModeBackgroundEnd = 0x00020000;

    /// <summary>
    /// The information class that reads the I/O priority of a thread.
    /// </summary>
    private const int ThreadIoPriority = 0x16;

    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationProcess(IntPtr process, int infoClass, ref int info, int length);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, out int info, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadPriority(IntPtr thread, int priority);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationThread(IntPtr thread, int infoClass, out int info, int length, out int returned);

    /// <summary>
    /// Puts a helper process to one side: below normal CPU priority and
    /// very-low disk I/O priority. Returns whether the disk priority was
    /// lowered; when it was not, a warning is logged.
    /// </summary>
    public static bool Apply(Process p)
    {
        var allAdjusted = false;
        // Setting the priority class can throw if the process has exited or access is refused. The
        // CPU part is best effort; only the disk priority decides the result.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { }
        try
        {
            int info = IoPriorityVeryLow;
            // NtSetInformationProcess returns an NTSTATUS, and only 0 counts as success. Any other
            // status, or an exception, leaves the result false.
            allAdjusted = NtSetInformationProcess(p.Handle, ProcessIoPriority, ref info, sizeof(int)) == 0;
        }
        catch { allAdjusted = false; }
        if (!allAdjusted)
            FloSyncLog.WriteWarn("[FloSync] could not lower the disk priority of " + SafeName(p) + "; it may slow down opening files on this computer.");
        return allAdjusted;
    }

    /// <summary>
    /// The disk I/O priority a process has actually got, or <c>-1</c> if it
    /// cannot be asked.
    /// </summary>
    public static int IoPriorityOf(Process p)
    {
        // When the query fails, -1 is returned instead of the unwritten info value, so a caller
        // never mistakes it for level 0.
        try { return NtQueryInformationProcess(p.Handle, ProcessIoPriority, out var info, sizeof(int), out _) == 0 ? info : -1; }
        catch { return -1; }
    }

    private static string SafeName(Process p)
    {
        // ProcessName throws once the process has exited, so the warning text falls back to a
        // generic name.
        try { return p.ProcessName; }
        catch { return "a helper"; }
    }

    /// <summary>
    /// The disk I/O priority the thread calling this is running at, or <c>-1</c>
    /// if it cannot be asked.
    /// </summary>
    public static int CurrentThreadIoPriority()
    {
        // GetCurrentThread is a pseudo-handle for the calling thread, so this reports whichever
        // thread calls it, not the walking thread.
        try { return NtQueryInformationThread(GetCurrentThread(), ThreadIoPriority, out var info, sizeof(int), out _) == 0 ? info : -1; }
        catch { return -1; }
    }

    /// <summary>
    /// Yields the items of <paramref name="source"/> one at a time, enumerating
    /// them on a separate thread that runs in background mode. A channel with
    /// room for one item sits between that thread and the consumer, so the
    /// walk never runs far ahead of what is read.
    ///
    /// When the consumer stops, the channel is completed, which makes the
    /// walking thread stop and return its priority to normal.
    /// </summary>
    public static async IAsyncEnumerable<T> OnBackgroundThread<T>(IEnumerable<T> source, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Capacity 1 means the walking thread can be at most one item ahead of the consumer before
        // it blocks.
        var channel = System.Threading.Channels.Channel.CreateBounded<T>(
            new System.Threading.Channels.BoundedChannelOptions(1) { SingleReader = true, SingleWriter = true });

        var thread = new Thread(() =>
        {
            bool lowered = false;
            // Background mode can be set only by a thread on itself, so it must be entered here on
            // the walking thread. It cannot be entered from the thread that started it.
            try { lowered = SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundBegin); }
            catch { }
            Exception? failure = null;

            try
            {
                foreach (var item in source)
                {
                    ct.ThrowIfCancellationRequested();
                    // This blocks the walking thread until the single slot is free. It returns
                    // false once the consumer's finally has completed the writer, which ends the
                    // walk.
                    if (!channel.Writer.WaitToWriteAsync(ct).AsTask().GetAwaiter().GetResult())
                        break; // channel completed because the consumer stopped
                    channel.Writer.TryWrite(item);
                }
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                // Background mode is left only if it was entered; ending a mode that was never
                // begun is not attempted.
                if (lowered)
                    try { SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundEnd); }
                    catch { }
                // Completing with the captured exception makes the reader's WaitToReadAsync
                // rethrow it after the buffered item is drained. A null failure ends the read loop
                // normally.
                channel.Writer.TryComplete(failure);
            }
        })
        {
            // A background thread does not keep the process alive if the consumer abandons a walk
            // that is blocked inside the source.
            IsBackground = true,
            Name = "Syderio background walk"
        };
        thread.Start();

        try
        {
            // Cancelling ct makes WaitToReadAsync throw, and the finally below still runs.
            while (await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                while (channel.Reader.TryRead(out var item))
                    yield return item;
        }
        finally
        {
            // This runs on early break, exception or cancellation, and wakes the walker's
            // WaitToWriteAsync with false. TryComplete is a no-op if the walker already completed
            // the channel.
            channel.Writer.TryComplete();
        }
    }
}
