using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The wire form of the per-drive encryption list, shared by the writer and the readers so they
/// cannot drift.
/// </summary>
public static class DriveEncryptionJson
{
    /// <summary>Shared with both readers: a wire list longer than this is truncated, not rejected.</summary>
    public const int MaxDrives = 8;

    /// <summary>Writes only the keys with a meaningful value: a null Edition or Tpm moves no byte.</summary>
    public static JsonArray ToJson(IReadOnlyList<DriveEncryptionEntry> list)
    {
        var arr = new JsonArray();
        // Entries past MaxDrives are dropped silently, matching the readers.
        foreach (var e in list.Take(MaxDrives))
        {
            // The state goes on the wire normalised, so readers see only known words.
            var obj = new JsonObject { ["drive"] = e.Drive, ["state"] = DriveEncryptionStates.Normalize(e.State), ["holdsQ"] = e.HoldsQ };
            // Edition is trimmed and capped at 64 characters, the same cap FromJson applies.
            if (!string.IsNullOrWhiteSpace(e.Edition)) obj["edition"] = e.Edition!.Trim().Length <= 64 ? e.Edition!.Trim() : e.Edition!.Trim().Substring(0, 64);
            if (e.Tpm.HasValue) obj["tpm"] = e.Tpm.Value;
            arr.Add(obj);
        }
        return arr;
    }

    /// <summary>Null when the node is not an array or all its entries were unusable, so "no
    /// per-drive data on the wire" and "the machine reported no entries" stay distinguishable.
    /// Edition and Tpm default to null, i.e. a report from an older agent.</summary>
    public static IReadOnlyList<DriveEncryptionEntry>? FromJson(JsonNode? node)
    {
        try
        {
            if (node is not JsonArray arr) return null;
            var list = new List<DriveEncryptionEntry>();
            // Caps before filtering, so unusable entries still count toward the eight.
            foreach (var item in arr.Take(MaxDrives))
            {
                if (item is not JsonObject obj) continue;
                var drive = NormalizeDrive(obj["drive"]?.GetValue<string>());
                if (drive is null) continue;
                var holdsQ = false;
                // A wrong JSON type for a field falls back to its default instead of dropping the
                // entry.
                try { holdsQ = obj["holdsQ"]?.GetValue<bool>() ?? false; } catch { }
                var state = "unknown";
                try { state = DriveEncryptionStates.Normalize(obj["state"]?.GetValue<string>()); } catch { }
                // The first entry for a drive wins; a later duplicate of the same letter is
                // skipped.
                if (list.Any(x => x.Drive == drive)) continue;
                string? edition = null;
                bool? tpm = null;
                try
                {
                    edition = obj["edition"]?.GetValue<string>()?.Trim();
                    if (edition is not null && edition.Length > 64) edition = edition.Substring(0, 64);
                    if (edition == "") edition = null;
                }
                catch { }
                try { tpm = obj["tpm"]?.GetValue<bool>(); } catch { }
                list.Add(new DriveEncryptionEntry(drive, state, holdsQ, edition, tpm));
            }
            // Null, not an empty list, when nothing usable remains.
            return list.Count > 0 ? list : null;
        }
        catch { return null; }
    }

    /// <summary>"Z", "z:", and "Z:\" all become "Z:"; anything without a drive letter is refused.</summary>
    public static string? NormalizeDrive(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        // Only the first two characters are checked, so "C:\x" also becomes "C:"; a second
        // character other than ':' is refused.
        if (t.Length >= 1 && char.IsAsciiLetter(t[0]) && (t.Length == 1 || t[1] == ':')) return char.ToUpperInvariant(t[0]) + ":";
        return null;
    }

    /// <summary>A compact key of the list for change detection: drive, state and the Q: mark
    /// of every entry.</summary>
    public static string Key(IReadOnlyList<DriveEncryptionEntry>? list)
        => list is null ? "" : string.Join(";", list.Select(e => e.Drive + "=" + e.State + (e.HoldsQ ? "+q" : "")));

    /// <summary>The plain-text form (the banner line): one summary wording when every drive
    /// agrees, otherwise the per-drive list with the volume holding Q: named.</summary>
    public static string Line(IReadOnlyList<DriveEncryptionEntry>? list)
    {
        if (list is null || list.Count == 0) return "Drive encryption: not reported (older Syderio)";
        var distinct = list.Select(e => DriveEncryptionStates.Normalize(e.State)).Distinct(StringComparer.Ordinal).ToList();
        // When every drive shares one state, no drive letters are shown.
        if (distinct.Count == 1) return "Drive encryption: " + DriveEncryptionStates.Text(distinct[0]) + MachineSuffix(list);
        return "Drive encryption: " + string.Join(", ", list.Select(e => e.Drive + " "
            + DriveEncryptionStates.Text(e.State) + (e.HoldsQ && list.Count > 1 ? " (holds Q:)" : ""))) + MachineSuffix(list);
    }

    /// <summary>The machine facts, appended to the banner line when the agent reported them:
    /// " · Windows Pro, TPM yes". An older agent's list (all Edition and Tpm null) appends
    /// nothing. Pulled out so the Sites and Devices tables can show the same words.</summary>
    public static string MachineSuffix(IReadOnlyList<DriveEncryptionEntry> list)
    {
        // Machine facts are taken from the first entry that carries any; values differing on later
        // entries are not shown.
        var m = list.FirstOrDefault(x => x.Edition != null || x.Tpm != null);
        if (m is null) return "";
        var s = " · Windows " + WindowsEditionInfo.Short(m.Edition);
        if (m.Tpm != null) s += ", TPM " + (m.Tpm.Value ? "yes" : "no");
        return s;
    }
}
