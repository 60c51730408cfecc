using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Services;

/// <summary>
/// The autofill suggestion logic: names pulled back out of saved Farm Gent records as
/// you type. Entirely pure.
/// </summary>
public static class FarmGentSuggestions
{
    /// <summary>Runs of white space, collapsed to a single space.</summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>The culture names are folded and compared in.</summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en");

    /// <summary>The kind of name a field completes.</summary>
    public enum Kind
    {
        Person,
        Crop,
        Equipment,
        StockItem,
        AnimalTag,
        Unit,
    }

    /// <summary>Which record types carry names of each kind.</summary>
    public static IReadOnlyList<string> EntitiesFor(Kind kind) => kind switch
    {
        Kind.Person => ["work"],
        Kind.Crop => ["crops", "work"],
        Kind.Equipment => ["tools"],
        Kind.StockItem => ["stock"],
        Kind.AnimalTag => ["weights"],
        Kind.Unit => ["stock"],
        _ => [],
    };

    /// <summary>The name values one record contributes for a kind.</summary>
    public static IEnumerable<JsonNode?> Pick(Kind kind, string entity, JsonObject values)
    {
        switch (kind)
        {
            case Kind.Person:
                return [Value(values, "person")];
            case Kind.Crop:
                if (entity == "crops")
                {
                    return [Value(values, "crop")];
                }
                return FarmGentJs.IsString(values, "mode", "crop") ? [Value(values, "crop")] : [];
            case Kind.Equipment:
                // A tool record names something either as equipment or as its type.
                return [Value(values, "equipment") ?? Value(values, "type")];
            case Kind.StockItem:
                return [Value(values, "item")];
            case Kind.AnimalTag:
                return [Value(values, "tag")];
            case Kind.Unit:
                return [Value(values, "unit")];
            default:
                return [];
        }
    }

    /// <summary>The raw value stored under a key, or null when the key is absent.</summary>
    private static JsonNode? Value(JsonObject values, string key) =>
        values.TryGetPropertyValue(key, out JsonNode? node) ? node : null;

    /// <summary>
    /// The key two names are compared by: trimmed, lower-cased and with runs of spaces
    /// collapsed, so that two spellings differing only in case and spacing land together.
    /// </summary>
    public static string NameKey(string name) => Spaces.Replace((name ?? "").Trim().ToLower(Culture), " ");

    /// <summary>
    /// Read a name out of a value: a string trimmed with its spaces collapsed, a finite
    /// number as its text; anything else is empty.
    /// </summary>
    public static string NameText(JsonNode? raw)
    {
        if (raw is JsonValue v)
        {
            switch (v.GetValueKind())
            {
                case JsonValueKind.Number:
                    double number = FarmGentJs.ToNumber(v);
                    return !FarmGentJs.IsFinite(number) ? "" : FarmGentJs.NumberToString(number);
                case JsonValueKind.String:
                    return Spaces.Replace(v.GetValue<string>().Trim(), " ");
            }
        }
        return "";
    }

    /// <summary>The name stored under a key of a record, or empty when there is none.</summary>
    public static string NameText(JsonObject? values, string key)
    {
        if (values == null || !values.TryGetPropertyValue(key, out JsonNode? node))
        {
            return "";
        }
        return NameText(node);
    }

    /// <summary>The case-less order names are kept in.</summary>
    public static int CompareBase(string a, string b) =>
        string.Compare(a, b, Culture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

    /// <summary>
    /// The names worth offering: names shorter than two letters are dropped, and so is a
    /// name that is only the leading words of a longer name on the list.
    /// </summary>
    public static List<string> ProperNames(IEnumerable<string> names)
    {
        // The list and its keys share indexes, so the filter below can look up each name's key by
        // position.
        List<string> list = [.. names];
        List<string> keys = [.. list.Select(NameKey)];
        HashSet<string> extended = new(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            int index = key.IndexOf(' ');
            // Index 0 would be a leading space, which NameKey has already trimmed away; each space
            // splits off a prefix, so "green bean pod" marks "green" and "green bean" as extended.
            while (index > 0)
            {
                extended.Add(key[..index]);
                index = key.IndexOf(' ', index + 1);
            }
        }
        // A name is dropped when its whole key is a word prefix of another key; "bean" is kept
        // beside "beans" because the match needs a space boundary.
        return [.. list.Where((_, index) => keys[index].Length >= 2 && !extended.Contains(keys[index]))];
    }

    /// <summary>
    /// The suggestions to offer as a person types, put in order: names that start with what
    /// has been typed, then names that contain it, each group kept in the order the list was
    /// handed in. A typed value that is already a name on the list yields nothing.
    /// </summary>
    public static List<string> FilterSuggestions(string input, IEnumerable<string> options, int limit = 6)
    {
        string typed = NameKey(input);
        List<string> list = [.. options];
        // An empty or all-space input would match every option as a prefix, so it offers nothing
        // instead.
        if (typed.Length == 0)
        {
            return [];
        }
        // Once the typed value names an option exactly, offering longer matches would only get in
        // the way of accepting it.
        if (list.Any(option => NameKey(option) == typed))
        {
            return [];
        }
        List<string> starts = [];
        List<string> contains = [];
        foreach (string option in list)
        {
            string key = NameKey(option);
            if (key.StartsWith(typed, StringComparison.Ordinal))
            {
                starts.Add(option);
            }
            else if (key.Contains(typed, StringComparison.Ordinal))
            {
                contains.Add(option);
            }
        }
        // A negative limit is clamped to zero rather than passed to Take.
        return [.. starts.Concat(contains).Take(Math.Max(0, limit))];
    }

    /// <summary>
    /// Accumulate the names out of a collection of (date, values) pairs. Deleted records are
    /// skipped. Each name keeps the spelling of its latest use, that use's date and how often
    /// it was used; the result is in the base order.
    /// </summary>
    public static List<NameSuggestion> CollectNames(
        IEnumerable<(string Date, JsonObject? Values)> rows, Func<JsonObject, IEnumerable<JsonNode?>> pick)
    {
        // Keys are already folded by NameKey, so ordinal comparison is enough here.
        Dictionary<string, (string Name, string LastDate, int Uses)> found = new(StringComparer.Ordinal);
        List<string> order = [];
        foreach ((string date, JsonObject? values) in rows)
        {
            if (values == null || FarmGentJs.IsDeleted(values))
            {
                continue;
            }
            foreach (JsonNode? raw in pick(values))
            {
                string name = NameText(raw);
                if (name.Length == 0)
                {
                    continue;
                }
                string key = NameKey(name);
                if (!found.TryGetValue(key, out (string Name, string LastDate, int Uses) entry))
                {
                    // The first sighting sets the spelling and date even when the row is older
                    // than later rows; later rows replace it only when their date is not earlier.
                    found[key] = (name, date, 1);
                    order.Add(key);
                    continue;
                }
                entry.Uses++;
                // Dates are compared as ordinal text, which orders correctly only for fixed-width
                // dates such as yyyy-MM-dd; an equal date lets the later row in the input win the
                // spelling.
                if (string.CompareOrdinal(date, entry.LastDate) >= 0)
                {
                    entry.LastDate = date;
                    entry.Name = name;
                }
                found[key] = entry;
            }
        }
        // The insertion order is discarded by the final sort; it only fixes which entry each key
        // maps to.
        return [.. order.Select(key => found[key]).Select(v => new NameSuggestion(v.Name, v.LastDate, v.Uses)).OrderBy(n => n.Name, Comparer<string>.Create(CompareBase))];
    }

    /// <summary>Most recently used first; ties in the base order.</summary>
    public static List<NameSuggestion> ByRecentUse(IEnumerable<NameSuggestion> names) =>
        [.. names
            .OrderByDescending(n => n.LastDate, StringComparer.Ordinal)
            .ThenBy(n => n.Name, Comparer<string>.Create(CompareBase))];

    /// <summary>The names of a kind out of the records, most recently used first.</summary>
    public static List<string> NamesFor(Kind kind, IEnumerable<FarmRecord> records)
    {
        IReadOnlyList<string> entities = EntitiesFor(kind);
        return [.. ByRecentUse(CollectNames(
            records.Where(r => entities.Contains(r.Entity)).Select(r => (
                r.DateText,
                r.IsRemoved ? new JsonObject { ["_deleted"] = true } : NamesRow(kind, r))),
            values => FarmGentJs.ArrayOf(values, "names")?.ToList() ?? [])).Select(n => n.Name)];
    }

    /// <summary>A record reduced to just the names it holds for a kind.</summary>
    private static JsonObject NamesRow(Kind kind, FarmRecord record)
    {
        JsonArray names = [];
        foreach (JsonNode? node in Pick(kind, record.Entity, record.Values))
        {
            // Nodes are cloned because a JsonNode can have only one parent, and these still belong
            // to the record's values.
            names.Add(node?.DeepClone());
        }
        return new JsonObject { ["names"] = names };
    }

    /// <summary>The people named in the person field of a collection of records.</summary>
    public static List<NameSuggestion> CollectPeople(IEnumerable<(string Date, JsonObject? Values)> rows)
    {
        return CollectNames(rows, values =>
        {
            // Only string values count here, so a numeric person field contributes nothing, unlike
            // NameText which would read a number.
            return values.TryGetPropertyValue("person", out JsonNode? node)
                && node is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    ? new JsonNode?[] { node }
                    : [];
        });
    }

    /// <summary>People with a record in the last month, in the base order.</summary>
    public static List<NameSuggestion> RecentPeople(IEnumerable<NameSuggestion> people, string today, int days = 31) =>
        Since(people, today, days);

    /// <summary>People with a record in the last year, in the base order.</summary>
    public static List<NameSuggestion> KnownPeople(IEnumerable<NameSuggestion> people, string today, int days = 365) =>
        Since(people, today, days);

    private static List<NameSuggestion> Since(IEnumerable<NameSuggestion> people, string today, int days)
    {
        // The cutoff is compared as text against LastDate, so both must be in the same date
        // format; a name last used exactly on the cutoff date is kept.
        string from = FarmGentDayLabel.ShiftDate(today, -days);
        return people.Where(p => string.CompareOrdinal(p.LastDate, from) >= 0)
            .OrderBy(p => p.Name, Comparer<string>.Create(CompareBase))
            .ToList();
    }
}
