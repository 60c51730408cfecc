using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Services;

/// <summary>
/// Looking up the weights recorded for an animal before.
/// </summary>
public static class FarmGentWeights
{
    /// <summary>
    /// The most recent weight recorded for an animal on or before a date.
    ///
    /// Deleted rows, rows without a weight and the row with the excluded id are left out;
    /// the animal is matched on its tag, case and spacing aside. Rows on the same date go
    /// to the most recently updated one.
    /// </summary>
    public static LastWeight? LastWeightFor(
        IEnumerable<FarmRow> rows, string tag, string date, string? excludeId = null)
    {
        string key = FarmGentSuggestions.NameKey(tag);
        // A blank tag would match every untagged row, so it finds nothing instead.
        if (key.Length == 0)
        {
            return null;
        }
        FarmRow? last = rows
            .Where(row =>
                row.Id != excludeId
                && !FarmGentJs.IsDeleted(row.Values)
                && string.CompareOrdinal(row.Date, date) <= 0
                && FarmGentSuggestions.NameKey(FarmGentSuggestions.NameText(row.Values, "tag")) == key
                && FarmGentSuggestions.NameText(row.Values, "weight").Length > 0)
            .OrderByDescending(row => row.Date, StringComparer.Ordinal)
            .ThenByDescending(row => row.UpdatedAt, StringComparer.Ordinal)
            .FirstOrDefault();
        return last == null
            ? null
            : new LastWeight(
                FarmGentSuggestions.NameText(last.Values, "weight"), last.Date,
                FarmGentSuggestions.NameText(last.Values, "species"));
    }
}
