/*
 * Holds the outcome of one folder's stale-copy clean-up, renders it as a readable sentence, and
 * converts it to and from JSON. ToJson writes the counts, at most 50 kept names, the problem, the
 * finish time and the computed text. FromJson reads back the same keys except the text, which Text
 * rebuilds. It returns null rather than throwing on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The note left for a synchronised folder after a stale-copy clean-up.
/// </summary>
public sealed record StaleCopyNote(int Removed, int ToBin, int Held, int Kept,
    IReadOnlyList<string> KeptNames, string Where, string Problem, DateTime DoneUtc,
    string KeptListFile)
{
    /// <summary>A readable summary of the clean-up.</summary>
    public string Text
    {
        get
        {
            // N0 with the invariant culture adds thousands separators: Removed 1 and Kept 1234
            // give "removed 1 file, kept 1,234".
            string text = "removed " + Removed.ToString("N0", CultureInfo.InvariantCulture) +
                (Removed == 1 ? " file" : " files") + ", kept " + Kept.ToString("N0", CultureInfo.InvariantCulture);
            // Kept may exceed the names listed: with names "a" and "b" and Kept 5 this appends ":
            // a, b and 3 more".
            if (KeptNames.Count > 0)
                text += ": " + string.Join(", ", KeptNames) +
                    (Kept > KeptNames.Count ? " and " + (Kept - KeptNames.Count) + " more" : "");
            if (!string.IsNullOrWhiteSpace(Problem))
                text += ". Stopped: " + Problem;
            return text;
        }
    }

    public JsonObject ToJson()
    {
        var kept = new JsonArray();
        // Only the first 50 names are stored, but the "text" value below is built from the full
        // list.
        foreach (string item in KeptNames.Take(50)) kept.Add(item);
        var body = new JsonObject
        {
            ["removed"] = Removed,
            ["toRecycleBin"] = ToBin,
            ["toRemovedCopies"] = Held,
            ["kept"] = Kept,
            ["keptNames"] = kept,
            ["where"] = Where,
            ["problem"] = Problem,
            ["doneUtc"] = DoneUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["keptListFile"] = KeptListFile,
            ["text"] = Text,
        };
        return body;
    }

    public static StaleCopyNote? FromJson(JsonNode? n)
    {
        try
        {
            if (n is not JsonObject o) return null;
            var names = new List<string>();
            if (o["keptNames"] is JsonArray list)
                foreach (JsonNode? item in list.Take(50))
                {
                    // A non-string element makes GetValue throw, so the catch returns null for the
                    // whole note.
                    string? name = item?.GetValue<string>();
                    // Names of 600 characters or more are dropped without error.
                    if (name is not null && name.Length < 600) names.Add(name);
                }
            // If doneUtc is missing or unparsable, done stays DateTime.MinValue, because the
            // TryParse result is ignored.
            DateTime.TryParse(o["doneUtc"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime done);
            // Missing counts read as 0, and negative counts are raised to 0 by Math.Max.
            return new StaleCopyNote(
                Math.Max(0, o["removed"]?.GetValue<int>() ?? 0),
                Math.Max(0, o["toRecycleBin"]?.GetValue<int>() ?? 0),
                Math.Max(0, o["toRemovedCopies"]?.GetValue<int>() ?? 0),
                Math.Max(0, o["kept"]?.GetValue<int>() ?? 0),
                names,
                o["where"]?.GetValue<string>() ?? "",
                o["problem"]?.GetValue<string>() ?? "",
                DateTime.SpecifyKind(done, DateTimeKind.Utc),
                o["keptListFile"]?.GetValue<string>() ?? "");
        }
        catch { return null; }
    }
}
