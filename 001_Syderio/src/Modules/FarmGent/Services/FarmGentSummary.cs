/*
 * Turns one saved record, given by its entity name and its field values, into short display lines,
 * and maps entity names to labels. SummariseRecord reads every field as trimmed text through the
 * Text helper. It builds the lines in a fixed order: the "summary" text first, then the entity's
 * own lines, then the "notes" text. When all of that is empty, it falls back to listing plain
 * fields as "key: value". The private helpers Join, Pair, And and Reading put the pieces together,
 * and ShortDate shortens dates inside weight lines. The only state shared is static read-only
 * tables.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FarmGent.Services;

/// <summary>Short readable lines describing a saved Farm Gent record.</summary>
public static class FarmGentSummary
{
    /// <summary>The text standing in for a reading that is missing.</summary>
    private const string Missing = "\u2014";

    /// <summary>The dash between the two ends of a time span.</summary>
    private const string RangeJoin = "\u2013";

    /// <summary>The entity labels in the order the "what worked today" wizard offers them.</summary>
    public static readonly IReadOnlyList<string> EntityOrder =
    [
        "weather",
        "watering",
        "animals",
        "work",
        "crops",
        "supplies",
        "tools",
        "stock",
        "counts",
        "weights",
        "diary",
    ];

    /// <summary>Human labels for entities.</summary>
    public static readonly IReadOnlyDictionary<string, string> EntityLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["weather"] = "Weather",
            ["watering"] = "Watering",
            ["animals"] = "Animal problems / notes",
            ["work"] = "Labour",
            ["crops"] = "Crops",
            ["supplies"] = "Supplies",
            ["tools"] = "Tools, equipment & machinery",
            ["stock"] = "Stock",
            ["counts"] = "Herd counts",
            ["weights"] = "Animal weights",
            ["diary"] = "Diary notes",
        };

    /// <summary>Row fields that aren't worth showing in a summary line.</summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal)
    {
        "removed",
        "_deleted",
        "_deletedAt",
        "status",
        "sender",
        "source_context",
        "from_voice_note",
        "transcript",
        "mode",
        "monthlyReconcile",
        "rainNotMeasured",
        "previousWeight",
        "previousDate",
        "kind",
        "opening",
        "purchaseId",
    };

    /// <summary>
    /// Indexed by month number minus one in ShortDate.
    /// </summary>
    private static readonly string[] Months =
    [
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    ];

    /// <summary>
    /// Anchored at both ends, so only exactly four, two and two digits joined by hyphens match,
    /// with nothing before or after.
    /// </summary>
    private static readonly Regex IsoDate = new(@"^([0-9]{4})-([0-9]{2})-([0-9]{2})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Shortens an ISO date to day and month name, dropping the year. For example, a month field of
    /// 03 and a day field of 07 give "7 Mar", because int.Parse drops the leading zero.
    /// </summary>
    public static string ShortDate(string date)
    {
        Match m = IsoDate.Match(date.Trim());
        if (!m.Success)
        {
            // Anything that is not shaped like an ISO date comes back as it was given, untrimmed.
            return date;
        }
        int month = int.Parse(m.Groups[2].Value);
        // A month of 00 or 13 to 99 would fall outside Months, so the input is returned unchanged
        // instead.
        if (month < 1 || month > 12)
        {
            return date;
        }
        int day = int.Parse(m.Groups[3].Value);
        return $"{day} {Months[month - 1]}";
    }

    private static string Text(JsonObject values, string key) => FarmGentJs.TrimmedText(values, key);

    /// <summary>
    /// Empty parts are skipped so no stray commas appear: Join("a", "", "b") gives "a, b". If every
    /// part is empty the result is "", and the final filter in SummariseRecord drops that line.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(", ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// Joins a label and a detail with a colon only when both are present. If one side is empty the
    /// other is returned alone, and if both are empty the result is "".
    /// </summary>
    private static string Pair(string label, string detail)
    {
        if (label.Length <= 0 || detail.Length <= 0)
        {
            return label.Length > 0 ? label : detail;
        }
        return label + ": " + detail;
    }

    /// <summary>
    /// Gates a phrase on a field being filled: And(hours, hours + " h") is "" when hours is empty,
    /// so Join leaves it out.
    /// </summary>
    private static string And(string condition, string value) => condition.Length > 0 ? value : "";

    /// <summary>
    /// A missing array yields no rows, and elements that are not objects are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> Rows(JsonObject values, string key) =>
        FarmGentJs.ArrayOf(values, key)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

    /// <summary>
    /// Accepts the string "true" as well as whatever FarmGentJs.IsTrue accepts.
    /// </summary>
    private static bool TrueFlag(JsonObject values, string key) =>
        FarmGentJs.IsString(values, key, "true") || FarmGentJs.IsTrue(values, key);

    /// <summary>
    /// Reads sibling keys built from the base key. A minTemp of "12" gives "12 °C". A true
    /// minTempNotMeasured with a minTempNotMeasuredReason of "broken" gives "Not measured
    /// (broken)". With neither, the result is the em dash placeholder.
    /// </summary>
    private static string Reading(JsonObject values, string key, string unit)
    {
        if (TrueFlag(values, key + "NotMeasured"))
        {
            string reason = Text(values, key + "NotMeasuredReason");
            return "Not measured" + (reason.Length > 0 ? " (" + reason + ")" : "");
        }
        string text = Text(values, key);
        return text.Length > 0 ? text + " " + unit : Missing;
    }

    public static List<string> SummariseRecord(string entity, JsonObject values)
    {
        List<string> lines = [];
        string notes = Text(values, "summary");
        // The status check ignores case, so "Planned" and "PLANNED" both prefix the summary.
        bool planned = Text(values, "status").ToLowerInvariant() == "planned";
        if (notes.Length > 0)
        {
            // Several entity cases below add their own line only when there is no summary, so the
            // summary stands in for that line.
            lines.Add(planned ? "Planned: " + notes : notes);
        }

        switch (entity)
        {
            case "weather":
                // The temperature line appears once either reading is present; the absent one
                // shows as the dash.
                if (FarmGentJs.IsPresent(values, "minTemp") || FarmGentJs.IsPresent(values, "maxTemp"))
                {
                    lines.Add("Min " + Reading(values, "minTemp", "°C")
                        + ", max " + Reading(values, "maxTemp", "°C"));
                }
                if (TrueFlag(values, "rainNotMeasured"))
                {
                    string reason = Text(values, "rainNotMeasuredReason");
                    lines.Add("Rain at 07:00: Not measured"
                        + (reason.Length > 0 ? " (" + reason + ")" : ""));
                }
                else
                {
                    string rain = Reading(values, "rainfall07", "mm");
                    // A missing rain reading is still shown when there is no summary, so a bare
                    // weather record yields "Rain at 07:00: —" rather than nothing.
                    if (rain != Missing || notes.Length == 0)
                    {
                        lines.Add("Rain at 07:00: " + rain);
                    }
                }
                break;
            case "watering":
                foreach (JsonObject run in Rows(values, "runs"))
                {
                    string start = Text(run, "start");
                    string end = Text(run, "end");
                    string block = Text(run, "block");
                    // Either end alone still produces a span: a start of "06:00" with no end gives
                    // "06:00–".
                    string span = start.Length > 0 || end.Length > 0 ? start + RangeJoin + end : "";
                    lines.Add(Join(Text(run, "source"), And(block, "block " + block), span));
                }
                break;
            case "animals":
                if (Text(values, "species").Length > 0 || Text(values, "problem").Length > 0)
                {
                    lines.Add(Pair(Text(values, "species"), Text(values, "problem")));
                }
                foreach (JsonObject e in Rows(values, "events"))
                {
                    string quantity = Text(e, "quantity");
                    lines.Add(Join(
                        (Text(e, "species") + " " + Text(e, "event")).Trim(),
                        And(quantity, quantity + " counted"),
                        Text(e, "notes")));
                }
                break;
            case "work":
                // In labour mode the line is person, hours and task, regardless of any summary.
                // Other work records show crop and task only when there is no summary.
                if (FarmGentJs.IsString(values, "mode", "labour"))
                {
                    string hours = Text(values, "hours");
                    lines.Add(Join(Text(values, "person"), And(hours, hours + " h"), Text(values, "task")));
                }
                else if (notes.Length == 0)
                {
                    lines.Add(Join(Text(values, "crop"), Text(values, "task")));
                }
                break;
            case "crops":
                if (notes.Length == 0)
                {
                    lines.Add(Pair(Text(values, "crop"), Text(values, "task")));
                }
                break;
            case "supplies":
            {
                if (notes.Length == 0)
                {
                    string requested = Text(values, "requested");
                    string purchased = Text(values, "purchased");
                    string received = Text(values, "received");
                    string unit = Text(values, "unit");
                    lines.Add(Join(
                        Text(values, "item"),
                        And(requested, ("requested " + requested + " " + unit).Trim()),
                        And(purchased, "bought " + purchased),
                        And(received, "received " + received)));
                }
                break;
            }
            case "tools":
            {
                // A tool record takes one of two shapes. With an equipment name or a problem it
                // reads "equipment: problem"; otherwise it lists type, description, quantity and
                // location.
                if (notes.Length == 0
                    && (Text(values, "equipment").Length > 0 || Text(values, "problem").Length > 0))
                {
                    lines.Add(Pair(Text(values, "equipment"), Text(values, "problem")));
                }
                else if (notes.Length == 0)
                {
                    string quantity = Text(values, "quantity");
                    lines.Add(Join(
                        Text(values, "type"),
                        Text(values, "description"),
                        And(quantity, "× " + quantity),
                        Text(values, "location")));
                }
                break;
            }
            case "stock":
            {
                if (notes.Length > 0)
                {
                    break;
                }
                string unit = Text(values, "unit");
                // Every amount shares the record's single unit. The trim removes the trailing
                // space when the unit is empty.
                string Amount(string key) => (Text(values, key) + " " + unit).Trim();
                if (FarmGentJs.IsString(values, "kind", "count"))
                {
                    // Usage counts only when it has text and its number is not zero. A usage of
                    // "3" with a closing of "10" and a unit of "kg" gives "used 3 kg, 10 kg left",
                    // while a usage of "0" gives "10 kg counted".
                    bool used = Text(values, "usage").Length > 0
                        && FarmGentJs.Number(values, "usage") != 0;
                    lines.Add(Pair(
                        Text(values, "item"),
                        used ? $"used {Amount("usage")}, {Amount("closing")} left" : Amount("closing") + " counted"));
                }
                else if (FarmGentJs.IsString(values, "kind", "receipt"))
                {
                    lines.Add(Pair(Text(values, "item"), "received " + Amount("received") + " (Purchases)"));
                }
                else
                {
                    string confirmedBy = Text(values, "confirmedBy");
                    // Any movement value other than "usage", including none, is labelled
                    // "Received".
                    lines.Add(Join(
                        Text(values, "movement") == "usage" ? "Used" : "Received",
                        Amount("quantity"),
                        Text(values, "item"),
                        And(confirmedBy, "confirmed by " + confirmedBy)));
                }
                break;
            }
            case "counts":
                if (Text(values, "totalHerd").Length > 0)
                {
                    lines.Add("Total herd " + Text(values, "totalHerd"));
                }
                foreach (JsonObject e in Rows(values, "entries"))
                {
                    // Entries without a count are skipped, even when they name a species.
                    if (Text(e, "count").Length > 0)
                    {
                        lines.Add(Text(e, "species") + ": " + Text(e, "count"));
                    }
                }
                break;
            case "weights":
            {
                string species = Text(values, "species");
                // With a tag of "A12" and a species of "sheep" the label is "A12 (sheep)". With no
                // tag the trim leaves "(sheep)".
                string animal = (Text(values, "tag") + (species.Length > 0 ? " (" + species + ")" : "")).Trim();
                string previousWeight = Text(values, "previousWeight");
                string previousDate = Text(values, "previousDate");
                // The earlier weight phrase needs a previous weight; its date is added only when
                // present, for example "was 40 kg on 7 Mar".
                string previous = And(previousWeight, "was " + previousWeight + " kg"
                    + (previousDate.Length > 0 ? " on " + ShortDate(previousDate) : ""));
                string weight = Text(values, "weight");
                if (animal.Length > 0 || weight.Length > 0)
                {
                    lines.Add(Pair(animal, Join(And(weight, weight + " kg"), previous)));
                }
                break;
            }
        }

        // The notes line is added for every entity, including diary and unknown entities that have
        // no case above.
        string tail = Text(values, "notes");
        if (tail.Length > 0)
        {
            lines.Add(tail);
        }
        // The generic listing runs only when no other line came out, such as an unknown entity or
        // a diary record without notes.
        if (lines.Count == 0)
        {
            foreach (KeyValuePair<string, JsonNode?> kv in values)
            {
                string key = kv.Key;
                if (Hidden.Contains(key))
                {
                    continue;
                }
                JsonNode? v = kv.Value;
                // Nested objects, arrays and nulls are skipped, so only plain values are listed,
                // in the record's key order.
                if (v == null || v is JsonObject || v is JsonArray)
                {
                    continue;
                }
                string text = FarmGentJs.TrimmedText(v);
                if (text.Length == 0)
                {
                    continue;
                }
                // Underscores become spaces, so "source_ref" would be labelled "source ref".
                string label = key.Replace('_', ' ');
                lines.Add(label + ": " + text);
            }
        }
        // Removes the empty lines that Join or Pair return when all their inputs are empty.
        return lines.Where(line => line.Length > 0).ToList();
    }

    /// <summary>
    /// Unknown entities fall back to their raw name as the label.
    /// </summary>
    public static string LabelFor(string entity) =>
        EntityLabels.TryGetValue(entity, out string? label) ? label : entity;
}
