using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

public static class FloSyncClearedLines
{
    // How long a Cleared remembers it was cleared before it is put back, so it stops
    // staying off for good once the reason behind it has been dealt with.
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(60);

    // The two Cleared sections.
    public const string KindOldCopies = "old-copies";
    public const string KindSetAside = "set-aside";

    // One folder/computer pair. Its computer can sit once under each heading, so
    // the heading is part of the key. The stamp is its newest setback when it was
    // cleared: a setback after that is a new one, so the line shows again.
    public static string KeyOf(string kind, string folderId, string deviceId, string stamp)
        => kind + "|" + folderId + "|" + (deviceId ?? "").ToUpperInvariant() + "|" + stamp;

    /// <summary>
    /// Ticks give an exact, culture-free stamp, so a later setback always yields a different key.
    /// </summary>
    public static string StampOf(DateTime utc) => utc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The age is measured against UTC, so values stored as local time still age correctly.
    /// </summary>
    public static bool IsKept(DateTime clearedUtc, DateTime nowUtc) => nowUtc - clearedUtc.ToUniversalTime() <= KeepFor;

    // Drops the ones cleared too long ago, and how many it dropped.
    public static int Prune(IDictionary<string, DateTime> cleared, DateTime nowUtc)
    {
        var dead = cleared.Where(kv => !IsKept(kv.Value, nowUtc)).Select(kv => kv.Key).ToList();
        foreach (var k in dead) cleared.Remove(k);
        return dead.Count;
    }

    // The keys that are still cleared, tidying the settings back down while it has the file open.
    public static HashSet<string> Load(DateTime nowUtc, string? path = null)
    {
        var keep = new HashSet<string>(System.StringComparer.Ordinal);
        try
        {
            var settings = FloSyncTraySettingsStore.Load(path);
            foreach (var kv in settings.ClearedLines)
                if (IsKept(kv.Value, nowUtc)) keep.Add(kv.Key);
            // The file is written back only when something expired, so a plain read never rewrites
            // the settings.
            if (keep.Count != settings.ClearedLines.Count)
                FloSyncTraySettingsStore.Update(x => Prune(x.ClearedLines, nowUtc), path);
        }
        catch { }
        return keep;
    }

    public static bool Clear(string key, DateTime nowUtc, string? path = null)
    {
        try
        {
            return FloSyncTraySettingsStore.Update(s =>
            {
                s.ClearedLines[key] = nowUtc.ToUniversalTime();
                // Pruning on every clear keeps the stored set from growing past sixty days of
                // entries.
                Prune(s.ClearedLines, nowUtc);
            }, path);
        }
        catch { return false; }
    }
}
