namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where each computer keeps a folder that is linked in place, keyed by device id (upper case).
/// </summary>
public sealed class LocalPathMap : IReadOnlyDictionary<string, string>
{
    private readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public LocalPathMap(IEnumerable<KeyValuePair<string, string>> paths)
    {
        foreach (var (device, path) in paths)
        {
            var id = FloSyncAccess.NormalizeDevice(device);
            if (id.Length > 0 && !string.IsNullOrWhiteSpace(path)) _paths[id] = path.Trim();
        }
    }

    public string this[string key] => _paths[key];
    public IEnumerable<string> Keys => _paths.Keys;
    public IEnumerable<string> Values => _paths.Values;
    public int Count => _paths.Count;
    public bool ContainsKey(string key) => _paths.ContainsKey(key);
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out string value) =>
        _paths.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _paths.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
