using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Helpers;

/// <summary>
/// Turns a silent crash into a traceable one: every exception nothing else caught is appended to
/// logs\crash.log under the local data folder (%LocalAppData%\Syderio) and to the program's log.
/// </summary>
public static class UnhandledExceptionLogger
{
    private static int _installed;
    private static readonly object Gate = new();

    /// <summary>The crash log file.</summary>
    public static string CrashLogPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "logs", "crash.log");

    /// <summary>Hooks the process-wide and background-task handlers; a second call does nothing.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Record("Unhandled process exception", args.ExceptionObject as Exception
                ?? new Exception(args.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, args) =>
            Record("Unobserved background task exception", args.Exception);
        if (System.Windows.Application.Current is { } app)
            app.DispatcherUnhandledException += (_, args) => Record("Unhandled UI exception", args.Exception);
    }

    /// <summary>Appends one crash entry: the time, what kind of failure, and the full exception.</summary>
    public static void Record(string what, Exception exception)
    {
        Logger.Error(what, exception);
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
                File.AppendAllText(CrashLogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {what}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // A crash entry that cannot be written is dropped: the program's log still has it.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
