using System.Text;

namespace Syderio.Services.DesktopUpdate;

/// <summary>
/// The small shared log, so support can see why an update was refused.
///
/// Every line begins with its timestamp and the machine it is from, and the file is cut in half once it
/// grows past <see cref="MaximumBytes"/>.
/// </summary>
public static class DesktopUpdateLog
{
    public const long MaximumBytes = 1_000_000;

    /// <summary>One line: local timestamp, then the machine, then the message on a single line.</summary>
    public static string FormatLine(DateTimeOffset now, string message)
    {
        // Line breaks are flattened to spaces so one message can never appear as several log
        // lines; a null message becomes an empty line body.
        var clean = (message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // The zzz offset is included so lines from machines in different time zones can still be
        // ordered.
        return now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz") + "  [" + Environment.MachineName + "] " + clean;
    }

    /// <summary>Appends one line and never throws: a log file someone has locked must not stop the update.</summary>
    public static void Append(DesktopUpdatePaths paths, string message)
    {
        try
        {
            Directory.CreateDirectory(paths.Root);
            // Trim runs before the append, so the file can exceed MaximumBytes by the one line
            // just written.
            Trim(paths.LogFile);

            // FileShare.ReadWrite lets another process read or write the log while this line is
            // added.
            using var stream = new FileStream(paths.LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine(FormatLine(DateTimeOffset.Now, message));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Trim(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaximumBytes) return;

            var lines = File.ReadAllLines(path);
            // Keeps the newer half by line count, e.g. 9 lines keeps the last 5; bytes dropped
            // depend on line lengths.
            var keep = lines.Skip(lines.Length / 2).ToArray();
            File.WriteAllLines(path, keep, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keeping an oversized log is harmless next to losing the record of this run.
        }
    }
}
