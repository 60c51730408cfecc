using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Services;

// The farm-stock ledger: stock numbers, amount formatting, balances, item matching,
// units, quantity parsing, and the bridge between purchases and stock rows
// (StockItemOptions, MergeStockRows, HasReceiptFor).
public sealed record FarmCommitResult(
    FarmCommitStatus Status,
    FarmRecord? Record,
    Dictionary<string, string>? Errors);

public static class FarmGentStock
{
    // A fraction n/d is n divided by d; d not above 0 gives none.
    private static readonly Regex Fraction = new(
        @"^([0-9]+)\s*/\s*([0-9]+)$",
        RegexOptions.CultureInvariant);

    // A number, a number held as text, or fraction text; else none.
    public static double? StockNumber(JsonNode? raw)
    {
        if (raw is not JsonValue value)
        {
            return null;
        }
        var kind = value.GetValueKind();
        if (kind == JsonValueKind.Number)
        {
            var number = FarmGentJs.ToNumber(value);
            return FarmGentJs.IsFinite(number) ? number : null;
        }
        if (kind != JsonValueKind.String)
        {
            return null;
        }
        return StockNumber(value.GetValue<string>());
    }

    public static double? StockNumber(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        var fraction = Fraction.Match(trimmed);
        if (fraction.Success)
        {
            var numerator = FarmGentJs.ToNumber(fraction.Groups[1].Value);
            var denominator = FarmGentJs.ToNumber(fraction.Groups[2].Value);
            // A zero denominator gives none rather than infinity, so "3/0" is not a number.
            return denominator > 0 ? numerator / denominator : null;
        }

        var number = FarmGentJs.ToNumber(trimmed);
        return FarmGentJs.IsFinite(number) ? number : null;
    }

    private static double? StockNumber(JsonObject values, string key)
    {
        return values.TryGetPropertyValue(key, out var node) ? StockNumber(node) : null;
    }

    // Six decimals at most; negative zero shows as 0.
    public static string FormatAmount(double amount)
    {
        // Rounds half up to six decimals; for example 1.0000005 gives 1.000001. The check on zero
        // turns a negative zero into 0.
        var rounded = Math.Floor((amount * 1e6) + 0.5) / 1e6;
        return FarmGentJs.NumberToString(rounded == 0 ? 0 : rounded);
    }

    public static bool IsStockReceipt(JsonObject values) =>
        FarmGentJs.IsString(values, "kind", "receipt");

    private static bool Live(FarmRow row) => !FarmGentJs.IsDeleted(row.Values);

    // A string value is parsed as a time; anything else gives none.
    private static double? Time(JsonNode? raw)
    {
        return raw is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? Time(value.GetValue<string>())
            : null;
    }

    // Unix milliseconds; a time without an offset is taken as UTC.
    private static double? Time(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // AssumeUniversal makes "2024-03-01T10:00" read as UTC, so the same text gives the same
        // moment on every machine.
        return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var when)
            ? when.ToUnixTimeMilliseconds()
            : null;
    }

    // The row moment in milliseconds: the count or receipt time, else the save time, else 0.
    public static double StockMoment(FarmRow row)
    {
        JsonNode? stamp = null;
        if (FarmGentJs.IsString(row.Values, "kind", "count"))
        {
            row.Values.TryGetPropertyValue("countedAt", out stamp);
        }
        else if (FarmGentJs.IsString(row.Values, "kind", "receipt"))
        {
            row.Values.TryGetPropertyValue("receivedAt", out stamp);
        }

        // A row with neither a parseable kind time nor a save time sorts as moment 0, before any
        // timed row on the same date.
        return Time(stamp) ?? Time(row.UpdatedAt) ?? 0;
    }

    private static int CompareIds(string a, string b)
    {
        // Culture-aware comparison in English, not ordinal.
        return string.Compare(a, b, CultureInfo.GetCultureInfo("en"), CompareOptions.None);
    }

    private static readonly IComparer<FarmRow> Oldest =
        // By date, then by moment, then by id.
        Comparer<FarmRow>.Create(static (a, b) =>
        {
            var byDate = string.Compare(a.Date, b.Date, StringComparison.Ordinal);
            if (byDate != 0)
            {
                return byDate;
            }
            // Moments are compared by sign rather than returned as a difference, because a
            // millisecond difference can be fractional or too large to fit an int.
            var byMoment = StockMoment(a) - StockMoment(b);
            return byMoment != 0 ? (byMoment < 0 ? -1 : 1) : CompareIds(a.Id, b.Id);
        });

    private static string ItemOf(FarmRow row) => FarmGentSuggestions.NameKey(FarmGentSuggestions.NameText(row.Values, "item"));

    private static string UnitOf(FarmRow row) => FarmGentSuggestions.NameText(row.Values, "unit");

    // The pair's balance and the date of the last row that moved it. On the cut-off date only
    // rows before the cut-off moment count; receipts add, counts restate, manual rows move in
    // their direction.
    public static StockBalanceResult StockBalance(IEnumerable<FarmRow> rows, string item, string unit, string? excludeId = null, string? upToDate = null, string? before = null)
    {
        // Without upToDate the before time is ignored, so a cut-off moment never applies on its
        // own.
        var cutoff = string.IsNullOrEmpty(upToDate) ? (double?)null : Time(before);
        double? total = null;
        string? date = null;
        var itemKey = FarmGentSuggestions.NameKey(item);
        var unitKey = FarmGentSuggestions.NameKey(unit);
        if (itemKey.Length == 0)
        {
            // An empty item key matches nothing, so no balance and no date are returned.
            return new StockBalanceResult(total, date);
        }
        // Rows are ordered oldest first before folding, so a count restates the total and only
        // receipts or movements after it add to or take from it; changing the order changes the
        // balance.
        foreach (var row in rows
            .Where(row =>
                row.Id != excludeId &&
                Live(row) &&
                (string.IsNullOrEmpty(upToDate) || string.CompareOrdinal(row.Date, upToDate) <= 0) &&
                !(cutoff is { } limit && row.Date == upToDate && StockMoment(row) >= limit) &&
                ItemOf(row) == itemKey &&
                FarmGentSuggestions.NameKey(UnitOf(row)) == unitKey)
            .OrderBy(static row => row, Oldest))
        {
            var values = row.Values;
            if (FarmGentJs.IsString(values, "kind", "receipt"))
            {
                var amount = StockNumber(values, "received");
                if (amount is null)
                {
                    // A row without a readable amount is skipped and leaves the date unchanged,
                    // since only rows that moved the balance set it.
                    continue;
                }
                total = (total ?? 0) + amount.Value;
            }
            else if (FarmGentJs.IsString(values, "kind", "count"))
            {
                var amount = StockNumber(values, "closing");
                if (amount is null)
                {
                    continue;
                }
                // A count replaces the running total instead of adding to it, so receipts dated
                // before a count stop mattering once the count is reached.
                total = amount;
            }
            else if (FarmGentJs.IsString(values, "movement", "receipt") || FarmGentJs.IsString(values, "movement", "usage"))
            {
                var amount = StockNumber(values, "quantity");
                if (amount is null)
                {
                    continue;
                }
                // A manual row adds its quantity for a receipt movement and subtracts it for
                // usage; for example 10 received then 3 used gives 7.
                total = (total ?? 0) + (FarmGentJs.IsString(values, "movement", "receipt") ? amount.Value : -amount.Value);
            }
            else
            {
                continue;
            }
            // The date is that of the last row applied in oldest-first order, so it is the latest
            // date that changed the balance.
            date = row.Date;
        }
        return new StockBalanceResult(total, date);
    }

    /// <summary>
    /// Newest is Oldest reversed, so ties on date and moment fall back to descending id.
    /// </summary>
    private static readonly IComparer<FarmRow> Newest = Comparer<FarmRow>.Create((a, b) => Oldest.Compare(b, a));

    // The unit of the item's newest live row that has one.
    public static string? LastUnitFor(IEnumerable<FarmRow> rows, string item)
    {
        var key = FarmGentSuggestions.NameKey(item);
        if (key.Length == 0)
        {
            return null;
        }

        var newest = rows
            .Where(row => Live(row) && ItemOf(row) == key && UnitOf(row).Length > 0)
            .OrderBy(static row => row, Newest)
            .FirstOrDefault();
        return newest is null ? null : UnitOf(newest);
    }

    // Distinct units, newest first: the item's own units, then all others.
    public static List<string> UnitsFor(IEnumerable<FarmRow> rows, string item)
    {
        var key = FarmGentSuggestions.NameKey(item);
        var recovered = rows
            .Where(row => Live(row) && UnitOf(row).Length > 0)
            .OrderBy(static row => row, Newest)
            .ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        void Take(FarmRow row)
        {
            var text = UnitOf(row);
            // Units are deduplicated by name key, so the first spelling met, which is the newest,
            // is the one shown.
            if (seen.Add(FarmGentSuggestions.NameKey(text)))
            {
                result.Add(text);
            }
        }

        // The item's own units are taken first so they lead the list; the later pass over all rows
        // adds only units not yet seen.
        if (key.Length > 0)
        {
            foreach (var row in recovered.Where(row => ItemOf(row) == key))
            {
                Take(row);
            }
        }
        foreach (var row in recovered)
        {
            Take(row);
        }
        return result;
    }

    // Quantity: the free-text amount gets the leading number and its unit.
    // A comma followed by three digits is a thousands mark. When the unit is x followed
    // by a count, no unit is named.
    private static readonly Regex Thousands = new(
        @"([0-9]),([0-9]{3})(?![0-9])",
        RegexOptions.CultureInvariant);

    private static readonly Regex QuantityPattern = new(
        @"([0-9]+(?:[.,][0-9]+)?)\s*([A-Za-z]+)?(?:\s*([0-9]))?",
        RegexOptions.CultureInvariant);

    public static ParsedQuantity? ParseQuantity(string? text)
    {
        // The thousands mark is removed first so "1,250 kg" reads as 1250; "1,25" keeps its comma
        // and becomes the decimal 1.25.
        var input = Thousands.Replace(text ?? "", "$1$2");
        var match = QuantityPattern.Match(input);
        if (!match.Success)
        {
            return null;
        }

        // Only the first comma is read as a decimal point.
        var amount = FarmGentJs.ToNumber(ReplaceFirst(match.Groups[1].Value, ',', '.'));
        if (!FarmGentJs.IsFinite(amount))
        {
            return null;
        }
        var unit = match.Groups[2].Success ? match.Groups[2].Value : "";
        // For "2 x 5" the unit letter x followed by a digit is a count, so the amount is 2 and the
        // unit is empty.
        var inCount = unit.ToLowerInvariant() == "x" && match.Groups[3].Success && match.Groups[3].Value.Length > 0;
        return new ParsedQuantity(amount, inCount ? "" : unit);
    }

    private static string ReplaceFirst(string text, char from, char to)
    {
        var index = text.IndexOf(from);
        return index < 0 ? text : string.Concat(text.AsSpan(0, index), new ReadOnlySpan<char>(in to), text.AsSpan(index + 1));
    }

    // Matches an invoice title to a stock item: an exact key wins; otherwise the longest
    // item whose key starts the title, else the shortest item whose key starts with the title.
    public static string? MatchStockItem(string title, IEnumerable<string> items)
    {
        var key = FarmGentSuggestions.NameKey(title);
        if (key.Length == 0)
        {
            return null;
        }
        string? extension = null;
        string? prefix = null;
        foreach (var item in items)
        {
            var itemKey = FarmGentSuggestions.NameKey(item);
            if (itemKey.Length == 0)
            {
                continue;
            }
            if (itemKey == key)
            {
                // An exact key match returns at once, ahead of any extension or prefix found
                // earlier.
                return item;
            }
            // The trailing space makes the item match only as whole words; for example "oats"
            // starts "oats rolled" but not "oatsmeal".
            if (key.StartsWith(itemKey + " ", StringComparison.Ordinal))
            {
                if (extension is null || itemKey.Length > FarmGentSuggestions.NameKey(extension).Length)
                {
                    extension = item;
                }
            }
            if (itemKey.StartsWith(key, StringComparison.Ordinal))
            {
                if (prefix is null || itemKey.Length < FarmGentSuggestions.NameKey(prefix).Length)
                {
                    prefix = item;
                }
            }
        }
        // A longer item found in the title is preferred over an item that merely extends the
        // title.
        return extension ?? prefix;
    }

    // Item options: stock items first, then purchase titles, each name once.
    public static List<string> StockItemOptions(IEnumerable<string> stockItems, IEnumerable<string> purchaseTitles)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var options = new List<string>();
        foreach (var raw in stockItems.Concat(purchaseTitles))
        {
            var text = FarmGentSuggestions.NameText(JsonValue.Create(raw));
            var key = FarmGentSuggestions.NameKey(text);
            // Names with an empty key are dropped, and a purchase title is dropped when its key
            // matches a stock item already listed.
            if (key.Length != 0 && seen.Add(key))
            {
                options.Add(text);
            }
        }
        return options;
    }

    // Merges rows by id in first-seen order; where both lists hold an id, the local row wins.
    public static List<FarmRow> MergeStockRows(IEnumerable<FarmRow> local, IEnumerable<FarmRow> farm)
    {
        var order = new List<string>();
        var byId = new Dictionary<string, FarmRow>(StringComparer.Ordinal);
        foreach (var row in farm.Concat(local)) // local rows come later and replace the same id
        {
            // The order is fixed by where an id first appears, with farm rows first; a local row
            // replaces the farm row in that same position.
            if (!byId.ContainsKey(row.Id))
            {
                order.Add(row.Id);
            }
            byId[row.Id] = row;
        }
        return order.Select(id => byId[id]).ToList();
    }

    // Whether any live receipt names the purchase as its source.
    public static bool HasReceiptFor(IEnumerable<FarmRow> rows, string purchaseId) =>
        rows.Any(row => Live(row) && FarmGentJs.IsString(row.Values, "kind", "receipt") && FarmGentJs.IsString(row.Values, "purchaseId", purchaseId));
}
