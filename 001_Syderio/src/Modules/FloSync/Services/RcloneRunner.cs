using System.Diagnostics;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>How one rclone run ended: its exit code and what it wrote, or that it was stopped.</summary>
public sealed record RcloneRunResult(int ExitCode, string StdOut, string StdErr, bool TimedOut = false, bool Cancelled = false)
{
    /// <summary>Only a run that finished by itself with exit code 0 succeeded.</summary>
    public bool Success => ExitCode == 0 && !TimedOut && !Cancelled;
}

/// <summary>One rclone run to make: what is run, with what, for how long, and who hears its lines.</summary>
public sealed record RcloneCall(
    string Exe,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string>? Env,
    TimeSpan Timeout,
    Action<string>? OnLine,
    Func<string, bool>? Keep);

/// <summary>Runs rclone.exe as a child process, hidden, and collects what it writes.</summary>
public static class RcloneRunner
{
    /// <summary>The most of each stream that is kept; a long run keeps its last lines.</summary>
    public const int MaxKeptChars = 1024 * 1024;

    /// <summary>
    /// Runs rclone with <paramref name="args"/> and the variables in <paramref name="env"/>. A run
    /// past <paramref name="timeout"/> or cancelled is killed, with its whole process tree. Every
    /// line goes to <paramref name="onLine"/>; only lines <paramref name="keep"/> allows (all when
    /// null) are kept in the result.
    /// </summary>
    public static async Task<RcloneRunResult> RunAsync(string exe, IEnumerable<string> args,
        IReadOnlyDictionary<string, string>? env, TimeSpan timeout, KillOnCloseJob? job,
        CancellationToken cancellationToken = default, Action<string>? onLine = null, Func<string, bool>? keep = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null)
            foreach (var (k, v) in env) psi.Environment[k] = v;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        void Take(StringBuilder into, string? line)
        {
            if (line == null) return;
            try { onLine?.Invoke(line); } catch { }
            if (keep != null && !keep(line)) return;
            lock (into)
            {
                into.AppendLine(line);
                if (into.Length > MaxKeptChars) into.Remove(0, into.Length - MaxKeptChars);
            }
        }

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.OutputDataReceived += (_, e) => Take(stdout, e.Data);
        proc.ErrorDataReceived += (_, e) => Take(stderr, e.Data);
        try
        {
            if (!proc.Start()) return new RcloneRunResult(-1, "", "rclone could not be started");
        }
        catch (Exception ex)
        {
            return new RcloneRunResult(-1, "", "rclone could not be started: " + ex.Message);
        }
        job?.Assign(proc);
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await proc.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            // The streams are drained once the process has ended.
            proc.WaitForExit();
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            try { proc.WaitForExit(5000); } catch { }
            var cancelled = cancellationToken.IsCancellationRequested;
            return new RcloneRunResult(-1, Text(stdout), Text(stderr), TimedOut: !cancelled, Cancelled: cancelled);
        }
        return new RcloneRunResult(proc.ExitCode, Text(stdout), Text(stderr));
    }

    private static string Text(StringBuilder sb)
    {
        lock (sb) return sb.ToString();
    }
}
