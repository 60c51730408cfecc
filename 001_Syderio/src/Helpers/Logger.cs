using System;
using System.IO;

namespace Syderio.Helpers;

/// <summary>
/// The program's log: one line a message in syderio.log under the local data folder
/// (%LocalAppData%\Syderio), the file FloDrive's health check reads back. When the file passes
/// its size limit it is moved to syderio.log.old and a new one is begun.
/// </summary>
public static class Logger
{
    private const long MaxBytes = 5 * 1024 * 1024;
    private static readonly object Gate = new();

    /// <summary>The file the log is written to.</summary>
    public static string LogPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "syderio.log");

    public static void Debug(string message) => Write("DEBUG", message);

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception == null ? message : message + ": " + exception);

    /// <summary>True for the processes that run the test suites (testhost, dotnet test, xunit runners).</summary>
    public static bool IsTestHost(string processName) =>
        !string.IsNullOrEmpty(processName)
        && (processName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
            || processName.Contains("xunit", StringComparison.OrdinalIgnoreCase)
            || processName.Contains("vstest", StringComparison.OrdinalIgnoreCase));

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var file = new FileInfo(LogPath);
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(LogPath, LogPath + ".old", overwrite: true);
                File.AppendAllText(LogPath, line);
            }
            catch (IOException)
            {
                // A log line that cannot be written is dropped: logging never stops the program.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
