using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Turns protected sign in rows wrapped for one Windows profile into rows wrapped for the computer, so every profile
/// that uses the machine folder can still read them after the folder moved.
/// </summary>
/// <remarks>
/// No plaintext is ever printed or returned, and it is wiped once it has been wrapped again.
/// </remarks>
public static class FloSyncDpapiRewrap
{
    /// <summary>The Microsoft Protected Data provider guid, in the order a DPAPI_PROVIDER_GUID blob stores it.</summary>
    private static readonly Guid DpapiProvider = new("df9d8cd0-1501-11d1-8c7a-00c04fc297eb");

    /// <summary>Reads the file's native format header: only this provider's blobs are ours to change.</summary>
    public static bool IsDpapiBlob(byte[] b) =>
        b.Length > 48 && BitConverter.ToUInt32(b, 0) == 0x00000001
        && new Guid(b.AsSpan(4, 16)) == DpapiProvider;

    /// <summary>The 0x4 flag: wrapped for the computer rather than for a profile.</summary>
    public static bool IsMachineScope(byte[] b) => IsDpapiBlob(b) && (BitConverter.ToUInt32(b, 40) & 0x4u) != 0;

    /// <summary>
    /// Rewraps every .key, .token and .drive file under the keys and cloud folders of the given FloSync data folder into
    /// computer scope. A file that is not a DPAPI blob or is already machine scoped is left alone; a file that cannot be
    /// read here stays untouched, is counted, and the whole pass goes on.
    /// </summary>
    public static Result Run(string stateRoot)
    {
        var done = 0;
        var skipped = 0;
        foreach (var dir in new[] { Path.Combine(stateRoot, "keys"), Path.Combine(stateRoot, "cloud") })
        {
            List<string> files;
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".key", StringComparison.OrdinalIgnoreCase)
                                || f.EndsWith(".token", StringComparison.OrdinalIgnoreCase)
                                || f.EndsWith(".drive", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                continue;
            }
            foreach (var f in files)
            {
                try
                {
                    // Only blobs wrapped for a profile are changed.
                    var blob = File.ReadAllBytes(f);
                    // Machine-scoped blobs are skipped, so running this twice changes nothing the
                    // second time.
                    if (!IsDpapiBlob(blob) || IsMachineScope(blob))
                    {
                        continue;
                    }
                    byte[] plain;
                    try
                    {
                        // Unprotecting in user scope succeeds only for the user who wrapped the
                        // blob, which is why Finish calls this just for the running user's own
                        // move.
                        plain = Dpapi.Unprotect(blob, machineScope: false);
                    }
                    catch
                    {
                        // This user cannot read the wrapping: nothing is changed, only counted.
                        skipped++;
                        continue;
                    }
                    try
                    {
                        // The new blob goes to a .tmp file and then replaces the original, so a
                        // failed write leaves the original blob whole.
                        var tmp = f + ".tmp";
                        File.WriteAllBytes(tmp, Dpapi.Protect(plain, machineScope: true));
                        File.Move(tmp, f, overwrite: true);
                        done++;
                    }
                    finally
                    {
                        // The plaintext is wiped even when writing or replacing fails; a failure
                        // there is counted as skipped by the outer catch.
                        CryptographicOperations.ZeroMemory(plain);
                    }
                }
                catch
                {
                    skipped++;
                }
            }
        }
        return new Result(done, skipped);
    }

    /// <summary>Rows rewrapped for the computer, and rows that could not be read or rewrapped here.</summary>
    public sealed record Result(int Rewrapped, int Failed);
}
