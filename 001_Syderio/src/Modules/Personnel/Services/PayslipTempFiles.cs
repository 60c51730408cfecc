namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Keeps the folder that FloPay payslip PDFs are rendered into from growing without limit.
///
/// <para>PDFs are written to <c>%TEMP%\syderio_payslips\</c>. A single file can be removed a while
/// after it was handed off with <see cref="DeleteLater"/>; anything left behind is swept by
/// <see cref="Cleanup"/>. Only our own folder is ever touched, and only <c>.pdf</c> files older than
/// the given age are removed.</para>
/// </summary>
public static class PayslipTempFiles
{
    /// <summary>Older than this and no preview or viewer can still be using it.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(10);

    /// <summary>The folder that PDFs are rendered into — <c>%TEMP%\syderio_payslips\</c> — creating it if missing.</summary>
    public static string Folder
    {
        get
        {
            // Reading this property creates the folder as a side effect.
            var folder = Path.Combine(Path.GetTempPath(), "syderio_payslips");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>Deletes payslip PDFs older than the default <see cref="KeepFor"/>.</summary>
    public static int Cleanup() => Cleanup(KeepFor);

    /// <summary>Deletes payslip PDFs in <see cref="Folder"/> not written in the last <paramref name="olderThan"/>, returns how many it removed.</summary>
    public static int Cleanup(TimeSpan olderThan, DateTime? nowUtc = null)
    {
        var removed = 0;
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "syderio_payslips");
            // The folder is checked rather than created, so clean-up never leaves an empty folder
            // behind.
            if (!Directory.Exists(folder)) return 0;

            // With the default ten minutes and a time of 12:00 UTC, files last written at or
            // before 11:50 are removed.
            var cutoff = (nowUtc ?? DateTime.UtcNow) - olderThan;
            // Only the top level is scanned; subfolders and non-PDF files are never touched.
            foreach (var path in Directory.EnumerateFiles(folder, "*.pdf"))
            {
                try
                {
                    // LastWriteTime, not CreationTime — a rewritten file counts from its last write.
                    if (File.GetLastWriteTimeUtc(path) <= cutoff)
                    {
                        File.Delete(path);
                        removed++;
                    }
                }
                catch (IOException)                 { /* in use by a viewer — take it next time */ }
                catch (UnauthorizedAccessException) { /* left alone, not our problem to fight with */ }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message or paths.
            Helpers.Logger.Warn($"Payslip temp clean-up failed — {ex.GetType().Name}");
        }
        return removed;
    }

    /// <summary>
    /// Deletes one rendered PDF once <see cref="KeepFor"/> has passed, by which time any viewer
    /// has read it. A viewer still holding the lock is retried a few times, and anything else
    /// is left to <see cref="Cleanup"/>, which is why this never raises.
    /// </summary>
    public static void DeleteLater(string path)
    {
        // Fire-and-forget: the caller returns at once, and a failure inside the task is never
        // observed.
        _ = Task.Run(async () =>
        {
            await Task.Delay(KeepFor);
            // There are up to six tries, five minutes apart after the initial ten-minute wait. A
            // file still locked after the last try waits for Cleanup.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    // A file already gone counts as done.
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(TimeSpan.FromMinutes(5)); // a viewer still has it — try again later
                }
                catch (UnauthorizedAccessException) { return; }
            }
        });
    }
}
