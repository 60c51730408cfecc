using System.Reflection;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads the BitLocker status of one or more drives (C: and the backup drive) on a schedule, never on load.
/// It uses the shell's COM path (Shell.Application → folder → ExtendedProperty), the same one the Control Panel uses.
/// No new process is started.
/// Each drive is its own item, because one drive can be off while another is on. A refused or failed read is "unknown".
/// That is its own answer and is shown as its own thing, never as "off".
/// </summary>
public static class DriveEncryptionReader
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Tests only: when set, stands in for the shell read (state per drive).</summary>
    public static System.Func<string, object?>? ReadOverride { get; set; }

    /// <summary>
    /// Which drives to check: C:, plus the backup when it is on a drive of its own.
    /// </summary>
    public static List<(string Drive, bool IsBackup)> DrivesFor(string? systemDrive, string? qBackingPath)
    {
        var list = new List<(string Drive, bool IsBackup)>();
        var sys = DriveEncryptionJson.NormalizeDrive(systemDrive);
        var backup = DriveEncryptionJson.NormalizeDrive(qBackingPath);
        // Q: is excluded as a backup drive, so a backing path on Q: adds no drive of its own.
        if (backup is not null && string.Equals(backup, "Q:", StringComparison.Ordinal)) backup = null; // never a mapping index
        // When the backup shares the system drive, one entry covers both and is flagged as the
        // backup.
        if (sys is not null) list.Add((sys, backup == sys));
        if (backup is not null && backup != sys) list.Add((backup, true));
        return list;
    }

    /// <summary>
    /// Reads each drive's BitLocker state on a background STA thread under one bounded wait.
    /// It then adds the Windows edition and whether a TPM is present.
    /// If the wait runs out, every drive is reported as unknown.
    /// </summary>
    public static List<DriveEncryptionEntry> Read(IReadOnlyList<(string Drive, bool IsBackup)> drives, TimeSpan? timeout = null)
    {
        // Every slot starts as "unknown", so a drive the thread never reaches, or a read that
        // throws, still has a defined answer.
        var results = new string[drives.Count];
        for (var i = 0; i < results.Length; i++) results[i] = "unknown";
        try
        {
            var done = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                try
                {
                    object? shell = null;
                    try
                    {
                        for (var i = 0; i < drives.Count; i++)
                        {
                            try
                            {
                                object? raw;
                                if (ReadOverride is not null) raw = ReadOverride(drives[i].Drive);
                                else
                                {
                                    // The shell object is created once, on first need, and shared
                                    // by every drive in this pass; the finally releases it even if
                                    // a drive read throws.
                                    shell ??= CreateShell();
                                    raw = shell is null ? null : ReadShell(shell, drives[i].Drive);
                                }
                                results[i] = DriveEncryptionStates.FromShellValue(raw);
                            }
                            catch { results[i] = "unknown"; }
                        }
                    }
                    finally
                    {
                        // The COM object is released on the same STA thread that created it.
                        if (shell is not null) { try { Marshal.FinalReleaseComObject(shell); } catch { } }
                    }
                }
                catch { }
                finally { done.Set(); }
            }) { IsBackground = true, Name = "FloSync drive encryption read" };
            // Shell COM objects are created on this thread, so it is set to STA; on other
            // platforms the call is skipped.
            if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // On timeout the thread is left running as a background thread; its late writes into
            // results are never read, because this path returns fresh "unknown" entries.
            if (!done.Wait(timeout ?? DefaultTimeout))
                return drives.Select(d => new DriveEncryptionEntry(d.Drive, "unknown", d.IsBackup, null, null)).ToList();
        }
        catch { /* the degradation */ }

        // Edition and TPM are read only after the drive states are in, and they are not read at
        // all on the timeout path.
        var (edition, tpm) = WindowsEditionInfo.Read();
        lock (results)
            return drives.Select((d, i) => new DriveEncryptionEntry(d.Drive, WindowsEditionInfo.StateFor(results[i], edition), d.IsBackup, edition, tpm)).ToList();
    }

    private static object? CreateShell()
    {
        var type = Type.GetTypeFromProgID("Shell.Application");
        return type is null ? null : Activator.CreateInstance(type);
    }

    /// <summary>
    /// Asks the self item of the drive's folder for its BitLocker protection status.
    /// The status is looked up by its System.Volume.BitLockerProtection name, never by a positional index.
    /// </summary>
    private static object? ReadShell(object shell, string drive)
    {
        object? folder = null, self = null;
        try
        {
            folder = shell.GetType().InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object?[] { drive });
            // A drive the shell cannot open gives null, which becomes "unknown" and is never
            // treated as "off".
            if (folder is null) return null;
            self = folder.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, folder, null);
            if (self is null) return null;
            return self.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, self, new object?[] { "System.Volume.BitLockerProtection" });
        }
        finally
        {
            // Self is released before folder, the reverse of the order they were obtained in.
            if (self is not null) { try { Marshal.FinalReleaseComObject(self); } catch { } }
            if (folder is not null) { try { Marshal.FinalReleaseComObject(folder); } catch { } }
        }
    }
}
