/*
 * Holds the per-screen rules for daily farm entries kept as JSON objects. It supplies starting
 * values, a recursive blank test, validation into a map from field key to message, removal of
 * stored errors when a field is edited, and a prepared copy of the values before saving. Validate
 * reads the herd-count rows through CountOf. ClearFieldErrors knows the grouped keys that Validate
 * writes for runs and herd counts. PrepareForSave fills derived fields from the entity's other
 * rows through FarmGentWeights and FarmGentStock.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Services;

/// <summary>The entity-shaped rules of the farm screens: default values, the blank test,
/// validation and preparation before a save.</summary>
public static class FarmGentRules
{
    /// <summary>
    /// Screen ids, labels and hints in display order; LabelFor looks an id up here first.
    /// </summary>
    public static readonly IReadOnlyList<FarmScreen> Screens = new[]
    {
        new FarmScreen("weather", "Weather", "Manual minimum, maximum and rainfall at 07:00."),
        new FarmScreen("watering", "Watering", "Record every source, block and run."),
        new FarmScreen("animals", "Animal problems / notes", "Sick, injured, missing or anything to note. Counts go on the Herd count screen."),
        new FarmScreen("work", "Labour", "Who worked, for how long and on what."),
        new FarmScreen("crops", "Crops", "What was done on which crop."),
        new FarmScreen("tools", "Tools, equipment & machinery", "Problems, and what was fixed or noted."),
        new FarmScreen("stock", "Stock", "What was used and what is left. Deliveries from Purchases are added for you."),
        new FarmScreen("counts", "Herd counts", "Friday count: the whole herd, or sheep and goats."),
        new FarmScreen("weights", "Animal weights", "Weigh an animal and compare it with its last weight."),
    };

    /// <summary>
    /// The animals screen accepts only these exact strings, compared case-sensitively, so "sheep"
    /// fails.
    /// </summary>
    public static readonly IReadOnlyList<string> AnimalSpecies = new[] { "Sheep", "Goats", "All animals" };
    /// <summary>
    /// The weights screen allows a blank species, but a non-blank one must match one of these two
    /// exactly.
    /// </summary>
    public static readonly IReadOnlyList<string> WeightSpecies = new[] { "Sheep", "Goats" };

    /// <summary>Choice fields that are not real entries when the values are judged blank.</summary>
    private static readonly HashSet<string> DefaultChoices = new(StringComparer.Ordinal)
    {
        "mode", "event", "species", "monthlyReconcile", "rainNotMeasured", "previousWeight",
        "previousDate", "kind", "unit", "opening", "countedAt",
    };

    /// <summary>A whole number: one or more digits.</summary>
    private static readonly Regex Whole = new("^[0-9]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds a new object on each call, so callers may change it. The counts screen starts with a
    /// Sheep row and a Goats row, which CountOf and the blank test rely on. Weather and unknown
    /// entities start empty.
    /// </summary>
    public static JsonObject InitialValues(string entity)
    {
        return entity switch
        {
            "watering" => new JsonObject { ["runs"] = new JsonArray { new JsonObject { ["source"] = "", ["block"] = "", ["start"] = "", ["end"] = "" } }, ["notes"] = "" },
            "animals" => new JsonObject { ["species"] = "", ["problem"] = "", ["notes"] = "" },
            "work" => new JsonObject { ["mode"] = "labour", ["person"] = "", ["hours"] = "", ["task"] = "", ["notes"] = "" },
            "crops" => new JsonObject { ["crop"] = "", ["task"] = "", ["notes"] = "" },
            "tools" => new JsonObject { ["equipment"] = "", ["problem"] = "", ["notes"] = "" },
            "counts" => new JsonObject { ["totalHerd"] = "", ["entries"] = new JsonArray(new JsonObject { ["species"] = "Sheep", ["count"] = "" }, new JsonObject { ["species"] = "Goats", ["count"] = "" }), ["notes"] = "" },
            "weights" => new JsonObject { ["tag"] = "", ["species"] = "", ["weight"] = "", ["notes"] = "" },
            "stock" => new JsonObject { ["item"] = "", ["unit"] = "", ["usage"] = "", ["closing"] = "", ["notes"] = "" },
            _ => new JsonObject(),
        };
    }

    /// <summary>
    /// A key listed in DefaultChoices counts as blank whatever its value, so preset choices such as
    /// work's mode "labour" never make a form look filled in. Example: InitialValues("counts") is
    /// blank because totalHerd, each count and notes are empty text, and each row's species is
    /// skipped.
    /// </summary>
    public static bool IsBlankEntry(JsonNode? value, string key = "")
    {
        if (DefaultChoices.Contains(key)) return true;
        // An empty array is blank, because All over no items is true.
        if (value is JsonArray array) return array.All(item =>
        {
            // Inside herd-count rows the preset species is ignored, so only a typed count makes a
            // row non-blank.
            if (key == "entries" && item is JsonObject entry) return entry.All(pair => pair.Key == "species" || IsBlankEntry(pair.Value, pair.Key));
            return IsBlankEntry(item);
        });
        // Objects, such as watering runs, are blank when every value under its own key is blank.
        if (value is JsonObject generic) return generic.All(pair => IsBlankEntry(pair.Value, pair.Key));
        return FarmGentJs.Text(value).Trim() == "";
    }

    /// <summary>how many of a species the Herd count screen holds.</summary>
    public static string CountOf(JsonObject? values, string species)
    {
        // Returns the count text, untrimmed, of the first row whose trimmed species matches
        // ignoring case. It returns "" when there is no entries array or no row matches.
        var entries = FarmGentJs.ArrayOf(values, "entries");
        if (entries is null) return "";
        foreach (var entry in entries)
        {
            var row = entry as JsonObject;
            if (FarmGentJs.Text(row, "species").Trim().ToLowerInvariant() == species.ToLowerInvariant())
                return FarmGentJs.Text(row, "count");
        }
        return "";
    }

    /// <summary>
    /// Returns an empty map when the values are valid; unknown entities always validate.
    /// Watering-run errors use keys such as "run-1-end", and herd-count errors use "sheep", "goats"
    /// and "totalHerd".
    /// </summary>
    public static Dictionary<string, string> Validate(string entity, JsonObject? values)
    {
        var v = values;
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        // Each helper writes into errors, so a later failing check on the same key replaces the
        // earlier message.
        void Required(string key) { if (FarmGentJs.Text(v, key).Trim().Length == 0) errors[key] = "Required"; }
        void Numeric(string key, bool optional = false)
        {
            if (optional && FarmGentJs.Text(v, key).Trim().Length == 0) return;
            if (!FarmGentJs.IsFinite(FarmGentJs.Number(v, key))) errors[key] = "Enter a number";
        }

        switch (entity)
        {
            case "weather":
                Required("minTemp"); Required("maxTemp");
                Numeric("minTemp"); Numeric("maxTemp");
                // Example: min 12 and max 8 puts "Must be at least minimum" on maxTemp, replacing
                // any earlier message there.
                if (FarmGentJs.Number(v, "maxTemp") < FarmGentJs.Number(v, "minTemp")) errors["maxTemp"] = "Must be at least minimum";
                // Rainfall is required and non-negative unless rainNotMeasured is exactly the
                // string "true". In that case any text, even spaces, must be cleared.
                if (!FarmGentJs.IsString(v, "rainNotMeasured", "true")) { Required("rainfall07"); Numeric("rainfall07"); if (FarmGentJs.Text(v, "rainfall07").Trim().Length > 0 && FarmGentJs.Number(v, "rainfall07") < 0) errors["rainfall07"] = "Cannot be negative"; }
                else if (FarmGentJs.Text(v, "rainfall07").Length > 0) errors["rainfall07"] = "Clear the value when rain was not measured";
                break;
            case "watering":
                var runs = FarmGentJs.ArrayOf(v, "runs");
                // A missing or empty runs array is an error. Each run then needs all four fields;
                // for example, a blank end on the second run gives "run-1-end".
                if (runs is null || runs.Count == 0) errors["runs"] = "Add at least one watering run";
                if (runs is not null)
                    for (var index = 0; index < runs.Count; index++)
                    {
                        var run = runs[index] as JsonObject;
                        foreach (var field in new[] { "source", "block", "start", "end" })
                            if (FarmGentJs.Text(run, field).Trim().Length == 0) errors[$"run-{index}-{field}"] = "Required";
                    }
                break;
            case "animals":
                if (!AnimalSpecies.Contains(FarmGentJs.Text(v, "species"))) errors["species"] = "Choose a species";
                Required("problem");
                break;
            case "work":
                Required("person");
                Required("hours"); Numeric("hours");
                Required("task");
                // The sign check runs only when hours has no error yet, so "Required" or "Enter a
                // number" is kept. Example: "-2" gives "Cannot be negative".
                if (!errors.ContainsKey("hours") && FarmGentJs.Text(v, "hours").Trim().Length > 0 && FarmGentJs.Number(v, "hours") < 0) errors["hours"] = "Cannot be negative";
                break;
            case "crops":
                Required("crop"); Required("task");
                break;
            case "tools":
                Required("equipment"); Required("problem");
                break;
            case "weights":
                Required("tag"); Required("weight"); Numeric("weight", optional: true);
                // Numeric is optional here, so a blank weight shows only "Required". Zero or less
                // fails.
                if (!errors.ContainsKey("weight") && FarmGentJs.Text(v, "weight").Trim().Length > 0 && FarmGentJs.Number(v, "weight") <= 0) errors["weight"] = "Must be greater than zero";
                if (FarmGentJs.Text(v, "species").Length > 0 && !WeightSpecies.Contains(FarmGentJs.Text(v, "species"))) errors["species"] = "Choose sheep or goats";
                break;
            case "stock":
                Required("item"); Required("unit");
                // Closing is required and usage optional; both, when present and numeric, must not
                // be negative.
                Numeric("usage", optional: true); Required("closing"); Numeric("closing", optional: true);
                foreach (var field in new[] { "usage", "closing" })
                    if (!errors.ContainsKey(field) && FarmGentJs.Text(v, field).Trim().Length > 0 && FarmGentJs.Number(v, field) < 0) errors[field] = "Cannot be negative";
                break;
            case "counts":
                // Valid input is either a total, or both the sheep and goats counts, each made of
                // digits only. Example: a blank total, sheep "40" and goats blank gives "Enter
                // both counts or a total" on goats.
                var total = FarmGentJs.Text(v, "totalHerd").Trim();
                var sheep = CountOf(v, "Sheep").Trim();
                var goats = CountOf(v, "Goats").Trim();
                if (total.Length > 0 && !Whole.IsMatch(total)) errors["totalHerd"] = "Enter a whole count";
                if (sheep.Length > 0 && !Whole.IsMatch(sheep)) errors["sheep"] = "Enter a whole count";
                if (goats.Length > 0 && !Whole.IsMatch(goats)) errors["goats"] = "Enter a whole count";
                if (total.Length == 0 && sheep.Length > 0 && goats.Length == 0) errors["goats"] = "Enter both counts or a total";
                if (total.Length == 0 && goats.Length > 0 && sheep.Length == 0) errors["sheep"] = "Enter both counts or a total";
                if (total.Length == 0 && sheep.Length == 0 && goats.Length == 0) errors["totalHerd"] = "Enter a whole count";
                break;
        }

        return errors;
    }

    /// <summary>
    /// Returns a new map without the errors tied to the edited field. Editing runs clears every
    /// "run-" key. Editing entries clears the sheep, goats, totalHerd and "count-" keys. Any other
    /// field clears only its own key.
    /// </summary>
    public static Dictionary<string, string> ClearFieldErrors(IReadOnlyDictionary<string, string> errors, string field)
    {
        Func<string, bool> belongs = field switch
        {
            "runs" => key => key.StartsWith("run-", StringComparison.Ordinal) || key == "runs",
            "entries" => key => key.StartsWith("count-", StringComparison.Ordinal) || key is "sheep" or "goats" or "totalHerd",
            _ => key => key == field,
        };
        return errors.Where(pair => !belongs(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Works on a copy, so the caller's values stay unchanged. For weights, the previous weight and
    /// date for the same tag are looked up with the date and id passed on. They are removed when
    /// none is found, so values carried over from an earlier save do not remain.
    /// </summary>
    public static JsonObject PrepareForSave(string entity, string date, JsonObject values, string? id, IReadOnlyList<FarmRow> entityRows, JsonObject? priorValues, string? priorUpdatedAt, DateTimeOffset now)
    {
        var v = FarmGentJs.Copy(values);
        if (entity == "counts") v.Remove("monthlyReconcile");
        if (entity == "weights")
        {
            var last = FarmGentWeights.LastWeightFor(entityRows, FarmGentJs.Text(v, "tag"), date, id);
            if (last is not null) { v["previousWeight"] = last.Weight; v["previousDate"] = last.Date; }
            else { v.Remove("previousWeight"); v.Remove("previousDate"); }
        }
        // Stock entries are always stored as counts, with the movement fields dropped. countedAt
        // comes from the prior values, then the prior update time, then now, so a re-save keeps
        // the first count time. The opening balance is formatted from the computed balance, or
        // left "" when there is none.
        if (entity == "stock")
        {
            v["kind"] = "count";
            foreach (var key in new[] { "movement", "quantity", "confirmedBy", "counted" }) v.Remove(key);
            var countedAt = FarmGentJs.Text(priorValues, "countedAt");
            if (countedAt.Length == 0) countedAt = priorUpdatedAt ?? "";
            if (countedAt.Length == 0) countedAt = FarmGentService.IsoMillis(now);
            v["countedAt"] = countedAt;
            var balance = FarmGentStock.StockBalance(entityRows, FarmGentJs.Text(v, "item"), FarmGentJs.Text(v, "unit"), id, date, countedAt);
            v["opening"] = balance.Balance is { } amount ? FarmGentStock.FormatAmount(amount) : "";
        }
        return v;
    }

    /// <summary>
    /// Falls back to FarmGentSummary.EntityLabels, and then to the entity id itself.
    /// </summary>
    public static string LabelFor(string entity) => Screens.FirstOrDefault(s => s.Id == entity)?.Label ?? FarmGentSummary.EntityLabels.GetValueOrDefault(entity, entity);
}
