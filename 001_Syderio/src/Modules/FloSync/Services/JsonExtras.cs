using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The properties of a JSON object this build does not know, kept so that writing the object
/// back does not lose what a newer build put there.
/// </summary>
public sealed class JsonExtras
{
    private readonly List<KeyValuePair<string, JsonNode?>> _props;

    private JsonExtras(List<KeyValuePair<string, JsonNode?>> props) => _props = props;

    /// <summary>The properties of <paramref name="o"/> not named in <paramref name="known"/>, or null when there are none.</summary>
    public static JsonExtras? From(JsonObject o, IEnumerable<string> known)
    {
        var skip = new HashSet<string>(known, StringComparer.Ordinal);
        var props = o.Where(kv => !skip.Contains(kv.Key))
            .Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value?.DeepClone())).ToList();
        return props.Count == 0 ? null : new JsonExtras(props);
    }

    /// <summary>Adds the kept properties to <paramref name="o"/>, never over one it already has.</summary>
    public void WriteTo(JsonObject o)
    {
        foreach (var (key, value) in _props)
            if (!o.ContainsKey(key)) o[key] = value?.DeepClone();
    }
}
