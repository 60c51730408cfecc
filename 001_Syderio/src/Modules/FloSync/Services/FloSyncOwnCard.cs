using System;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Checking and republishing our OWN device cards.
/// </summary>
public static class FloSyncOwnCard
{
    // Largest card that is read at all; anything bigger counts as damaged.
    public const long MaxCardBytes = 262144L;

    /// <summary>
    /// Why a card cannot be what it says it is, or null when it is: missing,
    /// blank, too large, not parseable, or naming another device.
    /// </summary>
    public static string Damage(string file, string deviceId)
    {
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists) return "missing";
            // A zero-length file and one that IsBlank reports are both blank, so they are not also
            // reported as damaged.
            if (info.Length == 0 || DurableFile.IsBlank(file)) return "blank";
            // The size is checked before reading, so an oversized card is never loaded into
            // memory.
            if (info.Length > MaxCardBytes) return "damaged";

            var text = File.ReadAllText(file);
            // .links cards have their own format; every other name is parsed as a registry card.
            var id = file.EndsWith(".links", StringComparison.OrdinalIgnoreCase)
                ? FloSyncLinks.Parse(text)?.DeviceId
                : FloSyncRegistry.Parse(text)?.DeviceId;
            if (id == null) return "damaged";
            // A null deviceId skips the owner check and only tests that the card is readable.
            if (deviceId != null
                && !string.Equals(FloSyncAccess.NormalizeDevice(id), FloSyncAccess.NormalizeDevice(deviceId), StringComparison.Ordinal))
                return "names another device";

            return null;
        }
        catch
        {
            return "damaged";
        }
    }

    /// <summary>
    /// Why a relayed file cannot be kept, or null when it can. Only a card
    /// directly in the devices folder (.json or .links) is checked, with
    /// <see cref="Damage"/>; anything else yields null.
    /// </summary>
    public static string RelayDamage(string relative, string file, string senderId)
    {
        var clean = SyderioSystemLayout.CleanRelative(relative);
        if (string.IsNullOrEmpty(clean)) return null;
        var parts = clean.Split('\\');
        if (parts.Length != 2 || !string.Equals(parts[0], "devices", StringComparison.OrdinalIgnoreCase)) return null;
        if (!parts[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && !parts[1].EndsWith(".links", StringComparison.OrdinalIgnoreCase)) return null;
        return Damage(file, senderId);
    }

    /// <summary>
    /// Why OUR OWN card is not fine (<see cref="Damage"/> again), or null
    /// when it is.
    ///
    /// The card AND what is waiting in the outbox: checking only the first
    /// would report a healthy PC while a damaged copy sits one folder away.
    /// </summary>
    public static string Problem(string registryFolder, string outboxFolder, string machine, string user, string myId)
    {
        var fileName = FloSyncRegistry.OwnFileName(machine, user);

        var own = Damage(Path.Combine(registryFolder, fileName), myId);
        if (own != null)
            return "the card in " + Path.GetFileName(registryFolder.TrimEnd('\\')) + " is " + own;

        if (outboxFolder != null)
        {
            var pending = Path.Combine(outboxFolder, fileName);
            // An outbox copy that is absent is normal once it has been sent, so only other
            // problems are reported.
            if (File.Exists(pending) && Damage(pending, myId) is { } pendingProblem && pendingProblem != "missing")
                return "the card waiting in the outbox is " + pendingProblem;
        }

        return null;
    }

    public static string Publish(string registryFolder, string outboxFolder, FloSyncDeviceEntry entry)
    {
        // The registry card is written before the outbox copy, so an outbox failure still leaves
        // the local card current.
        FloSyncRegistry.WriteOwn(registryFolder, entry);

        if (outboxFolder == null) return null;
        return WriteOutboxCopy(outboxFolder, entry);
    }

    /// <summary>
    /// Writes the card to the outbox too and returns its path.
    /// </summary>
    public static string WriteOutboxCopy(string outboxFolder, FloSyncDeviceEntry entry)
    {
        FloSyncRegistry.WriteOwn(outboxFolder, entry);
        var path = Path.Combine(outboxFolder, FloSyncRegistry.OwnFileName(entry.Machine, entry.UserName));
        try
        {
            // A pending delete marker for the same card must not delete the
            // new one: this copy replaces it.
            var tombstone = path + ".flosync-deleted";
            // A failed delete is ignored; the card has already been written.
            if (File.Exists(tombstone)) File.Delete(tombstone);
        }
        catch
        {
        }
        return path;
    }

    public static readonly TimeSpan HealGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The state of each file when it was last reported: its last write time
    /// and length, so a message repeats only for a different state of it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> Said =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Logs <paramref name="message"/> at most once per state of the file. -1
    /// stands for a file that is gone, -2 for one that could not be looked at.
    /// </summary>
    public static void LogOnce(string file, string message)
    {
        long state;
        try
        {
            var info = new FileInfo(file);
            // Length is shifted and XORed with the write time so a change in either gives a new
            // state; -1 and -2 stand apart from these.
            state = info.Exists ? info.LastWriteTimeUtc.Ticks ^ (info.Length << 1) : -1;
        }
        catch
        {
            state = -2;
        }
        // The check and the store are separate steps, so two threads may both log the same state
        // once.
        if (Said.TryGetValue(file, out var last) && last == state) return;
        Said[file] = state;

        FloSyncLog.WriteWarn(message);
    }

    public static void LogUnreadableOnce(string file)
        => LogOnce(file, "[FloSync] card " + Path.GetFileName(file) + " cannot be read (blank or damaged), skipped.");
}
