/*
 * Loads and saves the personal folder links as a JSON object whose "links" array holds one entry
 * per link. Read returns the links with a flag saying whether the file could be understood. A
 * missing file counts as readable and empty. Malformed JSON, a non-object root or any exception
 * gives an empty list flagged unreadable. Write replaces the whole file through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Reads and writes the personal links file.</summary>
public static class PersonalLinkStore
{
    public static (List<PersonalLink> Links, bool Readable) Read(string file)
    {
        try
        {
            // A missing file is the first-run case, so it is reported as readable, which lets
            // callers tell it apart from a corrupt file.
            if (!File.Exists(file)) return (new(), true);
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject root) return (new(), false);
            var links = new List<PersonalLink>();
            if (root["links"] is JsonArray arr)
                foreach (var node in arr)
                {
                    if (node is not JsonObject o) continue;
                    var provider = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
                    var id = o["id"]?.GetValue<string>() ?? "";
                    var name = o["name"]?.GetValue<string>() ?? "";
                    var path = o["path"]?.GetValue<string>() ?? "";
                    // Only Google Drive and OneDrive entries with an id of 1 to 40 characters, a
                    // non-empty path and a name that ValidateName accepts are kept; any other
                    // entry is skipped without failing the read.
                    if (provider is not (CloudProvider.GoogleDrive or CloudProvider.OneDrive)
                        || id.Length == 0 || id.Length > 40
                        || name.Length == 0 || path.Length == 0
                        || FloSyncFolders.ValidateName(name, out _) is null) continue;
                    // A missing or unparsable createdUtc falls back to the current time, and a
                    // timestamp with no offset is taken as UTC.
                    if (!DateTime.TryParse(o["createdUtc"]?.GetValue<string>(),
                                           null, System.Globalization.DateTimeStyles.AssumeUniversal
                                                | System.Globalization.DateTimeStyles.AdjustToUniversal,
                                           out var c)) c = DateTime.UtcNow;
                    links.Add(new PersonalLink(id, provider.Value, name, path, DateTime.SpecifyKind(c, DateTimeKind.Utc)));
                }
            return (links, true);
        }
        catch { return (new(), false); }
    }

    public static void Write(string file, IEnumerable<PersonalLink> links)
    {
        var arr = new JsonArray();
        foreach (var l in links)
            arr.Add(new JsonObject
            {
                ["id"] = l.Id,
                ["provider"] = CloudProviderInfo.Key(l.Provider),
                ["name"] = l.Name,
                ["path"] = l.LocalPath,
                ["createdUtc"] = l.CreatedUtc.ToUniversalTime().ToString("o"),
            });
        var doc = new JsonObject { ["version"] = 1, ["links"] = arr };
        var dir = Path.GetDirectoryName(file);
        // GetDirectoryName is empty for a bare file name, and then no directory is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        // Writing to the .tmp file first means a failure while writing leaves the previous links
        // file untouched.
        File.WriteAllText(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, overwrite: true);
    }
}
