using System;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which Google APP an account's working memory was saved under.
/// A saved rclone token identifies its app only in a field buried in the saved json, so "is this still the same app" reads that field and compares it.
/// The bisync memory at <see cref="CloudListings.Directory"/> is not tied to the account, a google account was created on one app and signed in on ours,
/// and a new folder came from the account rather than from the app. The app that made the memory is therefore recorded next to it, and the two being
/// different decides what is done with the memory.
///
/// The record is a single line and nothing else, so it appears and disappears together with the memory it belongs to.
/// </summary>
public static class CloudListingsKey
{
    /// <summary>
    /// The record sits beside the memory as "&lt;provider key&gt;.listings-client", for example
    /// "google.listings-client".
    /// </summary>
    public const string Extension = ".listings-client";

    /// <summary>The record's place beside the memory of one provider. One per provider, google and onedrive stand apart entirely.</summary>
    public static string RecordPath(string folder, CloudProvider p) => Path.Combine(folder, CloudProviderInfo.Key(p) + Extension);

    /// <summary>
    /// The oauth app a saved account is tied to.
    /// A provider whose app cannot be read out of the saved values at all, onedrive's and dropbox's apps sit in a section of the token the saved
    /// json does not keep, gives none.
    /// </summary>
    public static string? ClientIdOf(CloudProvider p, string? tokenJson)
    {
        // Only Google's token names its client, so every other provider records an empty app.
        // Because of that, two sign-ins there never count as a change of app.
        if (p != CloudProvider.GoogleDrive) { return null; }
        return RcloneCommands.ClientOf(tokenJson)?.ClientId;
    }

    public static bool HasRecord(string folder, CloudProvider p) => File.Exists(RecordPath(folder, p));

    public static string? Recorded(string folder, CloudProvider p)
    {
        // Trimming undoes any trailing newline or space added by hand. A file that cannot be read
        // counts as having no record, the same as a missing one.
        try { var f = RecordPath(folder, p); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; }
        catch { return null; }
    }

    public static void Record(string folder, CloudProvider p, string? clientId)
    {
        // Creating the folder first lets the first record be written before any run has made it.
        Directory.CreateDirectory(folder);
        var f = RecordPath(folder, p);
        var tmp = f + ".tmp";
        // The value goes to a temporary file and is then moved over the record. A reader therefore
        // sees either the old line or the whole new one, never half of it. A null id is written as
        // an empty line, so the record still exists.
        File.WriteAllText(tmp, (clientId ?? "").Trim());
        File.Move(tmp, f, true);
    }

    /// <summary>
    /// Called before a saved account is replaced.
    /// A memory still on disk at that moment was worked out against the account being replaced, its record comes from what it was before it goes.
    /// A record already there is the app that memory was done with and is left alone.
    /// </summary>
    public static void BeforeReplace(string folder, CloudProvider p, string? oldToken)
    {
        // Only the first replacement writes the old app. Later replacements keep that first
        // record, which is the app the memory was really built under.
        if (!HasRecord(folder, p)) { Record(folder, p, ClientIdOf(p, oldToken)); }
    }

    /// <summary>True when the record (or the memory it stands for) was made under a different app from the one this account is now signed in under.</summary>
    public static bool Changed(string folder, CloudProvider p, string? tokenJson)
    {
        // When the account gives no client, "now" is empty, and that matches a record written as
        // an empty line.
        var now = ClientIdOf(p, tokenJson) ?? "";
        var was = Recorded(folder, p);
        if (was == null)
        {
            // The file exists but could not be read. It is treated as a change so the memory gets
            // discarded rather than trusted.
            if (HasRecord(folder, p)) { return true; } // the memory was kept somewhere that did not say what it was
            // With no record at all, the current app is adopted. This is the first sight of the
            // memory, so it counts as unchanged.
            Record(folder, p, now);
            return false;
        }
        // Ordinal comparison: client ids that differ only in case count as different apps.
        return !string.Equals(was, now, StringComparison.Ordinal);
    }

    /// <summary>Every working directory this provider's runs have used, its own and the legacy one for any folder id.</summary>
    public static string[] Workdirs(string folder, CloudProvider p)
    {
        // The reparse-point test is what makes this safe: a symlink or junction anywhere in there leads out of the folder this is deleting from.
        var prefix = "bisync-" + CloudProviderInfo.Key(p);
        // Any failure while listing gives an empty array, so nothing is deleted rather than
        // something partly checked.
        try
        {
            if (!Directory.Exists(folder)) { return Array.Empty<string>(); }
            return Directory.EnumerateDirectories(folder)
                .Where(d => { var n = Path.GetFileName(d); return string.Equals(n, prefix, StringComparison.OrdinalIgnoreCase) || (n.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase) && FloSyncFolders.ValidateId(n[(prefix.Length + 1)..]) == null); })
                .Where(d => (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Removes a provider's memory and records the app it was removed under, it does not wipe the config, that holds the provider's one shared account.
    /// Returns the number of working directories that held listings, so a stopped folder can say so rather than wait forever for memory that was taken away.
    /// </summary>
    public static int Discard(string folder, CloudProvider p, string? clientId)
    {
        // Counts the directories that held listings before anything was deleted from them.
        var n = 0;
        foreach (var dir in Workdirs(folder, p))
        {
            if (CloudBisyncOutput.HasListings(dir) || CloudListings.LocalListing(dir) != null) { n++; }
            // The list is copied before deleting so the enumeration is not reading a folder that
            // changes under it.
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
            {
                // Kept across the wipe, so a pending delete instruction survives the app change.
                if (string.Equals(Path.GetFileName(f), "delete-everywhere.pending", StringComparison.OrdinalIgnoreCase)) { continue; } // the operator's own instruction
                File.Delete(f);
            }
            // Any listing that is still there stops the discard before the record is rewritten.
            // The next check then still sees the old app and tries again.
            if (Directory.EnumerateFiles(dir, "*.lst*", SearchOption.AllDirectories).Any())
            {
                throw new IOException("the listings in " + dir + " could not be removed");
            }
        }
        // What is here now carries no memory onto the next run.
        Record(folder, p, clientId);
        return n;
    }
}
