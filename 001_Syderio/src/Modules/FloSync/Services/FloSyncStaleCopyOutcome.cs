using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One folder's result of the stale-copy clean-up.</summary>
public sealed record StaleCopyOutcome(string FolderId, string FolderName, string FolderPath,
    int ToBin, int Held, int Kept, string Line, string Problem);

/// <summary>The access-list gate of the stale-copy clean-up.</summary>
public static class TakeoverStaleListGuard
{
    /// <summary>
    /// Why the clean-up must stay out of this folder, as a sentence ending in what it is
    /// waiting for, or null when it may go ahead.
    /// </summary>
    public static string Problem(bool readsSystemFolder, ControlCheck access)
    {
        // The checks run in order: layout first, then whether the list could be checked, then its
        // signature; the first that fails decides the message.
        if (!readsSystemFolder)
            return "this PC still reads the old lists in General\\SydeRio, where it may not be "
                + "ticked for the folder yet (it reads the system folder after the next start of "
                + "Syderio)";
        // A null check result means the list could not be read or verified, which blocks the
        // clean-up as well.
        if (access is null) return "the access list this PC reads could not be checked";
        if (!access.Valid) return "the access list this PC reads is not the one the server "
            + "signed (" + access.Reason + ")";
        return null;
    }

    /// <summary>Verifies the access list with the server key as this PC reads it, or null when that fails.</summary>
    public static ControlCheck CheckAccessList(string accessFile, string registryFolder,
        DateTime nowUtc, IEnumerable<string> pinnedKeyHashes = null)
    {
        try
        {
            // A missing list gives a Missing verdict rather than null, so it is reported through
            // the signature message.
            if (!File.Exists(accessFile)) return new ControlCheck(ControlVerdict.Missing, "there is no access list", 0);
            byte[] bytes = File.ReadAllBytes(accessFile);
            string sigFile = FloSyncControlSignature.SigFileOf(accessFile);
            // A signature file over 64 KiB is not read and is passed on as null.
            string sig = File.Exists(sigFile) && new FileInfo(sigFile).Length <= 64 * 1024 ? File.ReadAllText(sigFile) : null;
            var sites = FloSyncRegistry.ReadAll(registryFolder, null, nowUtc);
            string serverKey = FloSyncControlSignature.ServerPublicKey(sites, pinnedKeyHashes);
            return FloSyncControlSignature.Verify(bytes, sig, "access", serverKey, pinnedKeyHashes);
        }
        catch { return null; }
    }

    /// <summary>The problem for one site's folder, access-list check included.</summary>
    public static string ProblemFor(FloSyncSite site, DateTime nowUtc)
    {
        // A registry folder outside the system root always gets the old-lists message, without any
        // access-list check.
        if (!SyderioSystemLayout.IsUnderSystemRoot(site.RegistryFolder)) return Problem(false, null);
        string accessFile = FileAccessStore.FileFor(site);
        return Problem(true, accessFile is null ? null : CheckAccessList(accessFile, site.RegistryFolder, nowUtc));
    }
}
