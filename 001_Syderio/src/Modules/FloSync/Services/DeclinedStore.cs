using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Folders a user declined, each with the UTC time it was declined at. Kept across restarts in a file of our own.
/// </summary>
public sealed class DeclinedStore
{
    /// <summary>
    /// Lives beside other state files, so the name is kept distinct from them.
    /// </summary>
    public const string FileName = "access-declined.json";

    readonly string? _file;

    public DeclinedStore(string? file) => _file = file;

    /// <summary>The folder to the UTC time it was declined at. An unreadable file is no record
    /// rather than an error, the declining then is only kept until FloSync restarts.</summary>
    public Dictionary<string, DateTime> Load()
    {
        // Ordinal, so two ids that differ only in case are two entries.
        var result = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        try
        {
            // A missing file or no path means nothing was declined. That is the normal first-run
            // state, not an error.
            if (_file is null || !File.Exists(_file)) return result;
            // A document without a "declined" array throws here and lands in the catch, giving an
            // empty record.
            foreach (JsonObject? row in ((JsonNode.Parse(File.ReadAllText(_file)) as JsonObject)?["declined"] as JsonArray)!.OfType<JsonObject>())
            {
                var id = row["id"]?.GetValue<string?>();
                // A row with a bad id is skipped, so one bad row does not drop the rest.
                if (id is null || FloSyncFolders.ValidateId(id) is not null) continue;
                if (DateTime.TryParse(row["utc"]?.GetValue<string?>(), null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                    result[id] = DateTime.SpecifyKind(when, DateTimeKind.Utc);
            }
        }
        catch { result.Clear(); }
        return result;
    }

    public void Save(IReadOnlyDictionary<string, DateTime> declined)
    {
        if (_file is null) throw new InvalidOperationException("nowhere to save the declined folders");
        var directory = Path.GetDirectoryName(_file);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var rows = new JsonArray();
        // Sorted so the same set always writes the same bytes.
        foreach (var kv in declined.OrderBy(x => x.Key, StringComparer.Ordinal))
            rows.Add(new JsonObject { ["id"] = kv.Key, ["utc"] = kv.Value.ToUniversalTime().ToString("o") });
        // Written beside the target and moved over it, so a crash leaves the old file or the new
        // one, never a torn one.
        var temp = _file + ".tmp";
        File.WriteAllText(temp, new JsonObject { ["version"] = 1, ["declined"] = rows }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, _file, overwrite: true);
    }
}
