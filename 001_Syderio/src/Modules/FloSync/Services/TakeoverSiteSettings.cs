using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The company's settings for moves from Resilio, in <c>takeover-settings.json</c> beside the folder list.</summary>
public static class TakeoverSiteSettings
{
    /// <summary>
    /// The top folders the company never moves. No file is an empty list; a file that cannot be
    /// read is null, so nothing is moved that may be on it.
    /// </summary>
    public static IReadOnlyList<string>? ReadNeverMove(string file)
    {
        try
        {
            if (!File.Exists(file)) return Array.Empty<string>();
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o) return null;
            if (o["neverMove"] is null) return Array.Empty<string>();
            if (o["neverMove"] is not JsonArray a) return null;
            return a.Select(n => n?.GetValue<string>()?.Trim() ?? "").Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return null; }
    }
}
