using System.Globalization;
using System.Text.Json.Nodes;
using Syderio.Modules.FarmGent.Services;
// These shapes mirror 0008_farm_records.sql. Models stay free of Supabase mapping
// attributes; the API service maps JSON into these pure records.
namespace Syderio.Modules.FarmGent.Models;

/// <summary>One caller's membership in a farm as returned by farm_app_auth.</summary>
public sealed record FarmMembership(
    Guid FarmId,
    Guid TenantId,
    string Role,
    string FarmName,
    string ArchiveKey)
{
    /// <summary>
    /// Role comparison is ordinal and case-sensitive, so "Owner" is not treated as an owner.
    /// </summary>
    public bool IsOwner => string.Equals(Role, "owner", StringComparison.Ordinal);
    /// <summary>
    /// Only owner and supervisor may capture; any other role string, including an unknown one,
    /// cannot.
    /// </summary>
    public bool CanCapture => Role is "owner" or "supervisor";
}

/// <summary>Raw capture row before day_json/user_json parsing.</summary>
public sealed class FarmRecord
{
    public Guid Id { get; set; }
    public Guid FarmId { get; set; }
    public Guid TenantId { get; set; }
    public Guid AuthorId { get; set; }
    public DateOnly Date { get; set; }
    public string Entity { get; set; } = "";
    public JsonObject Values { get; set; } = new();
    public int Revision { get; set; }
    /// <summary>app or whatsapp (0012_capture_source.sql).</summary>
    public string Source { get; set; } = "app";
    public string? SourceId { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// A record stays in Records when deleted; the deletion marker lives inside Values, so callers
    /// filter on this rather than dropping rows.
    /// </summary>
    public bool IsRemoved => FarmGentJs.IsDeleted(Values);

    /// <summary>PostgREST's date shape; the same text keys day_json.</summary>
    public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Id is sent as text; a record with no UpdatedAt sends an empty string, not null.
    /// </summary>
    public FarmRow ToRow() => new(Id.ToString(), DateText, FormatUpdatedAt(UpdatedAt), Values);

    internal static string FormatUpdatedAt(DateTimeOffset? at)
    {
        // A null timestamp becomes an empty string so FarmRow never carries null text.
        if (at is not { } value) return "";
        // Full fraction precision keeps the push baseline tight; PostgREST returns 7 fraction
        // digits, and seconds-only would make a scrubbed copy look newer (or older) than truth.
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }
}

/// <summary>One capture row as day_json receives it (id present = known, absent = add).</summary>
public sealed record FarmRow(string Id, string Date, string UpdatedAt, JsonObject Values);

/// <summary>One evidence row; the binary lives at storage_path in the farm-photos bucket.</summary>
public sealed class FarmPhoto
{
    public Guid Id { get; set; }
    public Guid FarmId { get; set; }
    public Guid TenantId { get; set; }
    public Guid AuthorId { get; set; }
    public DateOnly Date { get; set; }
    public string Category { get; set; } = "";
    public string Caption { get; set; }
    public string StoragePath { get; set; } = "";
    public DateTimeOffset? CapturedAt { get; set; }
    public string QPath { get; set; }
    public string Status { get; set; } = "pending";
    public DateTimeOffset? FiledAt { get; set; }
}

/// <summary>One farm_list_metadata row using the shipped wire field names.</summary>
public sealed class FarmListItem
{
    public Guid Id { get; set; }
    public Guid FarmId { get; set; }
    public Guid TenantId { get; set; }
    public string Kind { get; set; } = "todo";
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Quantity { get; set; } = "";
    public double Position { get; set; }
    public bool Done { get; set; }
    public bool Purchased { get; set; }
    public bool Delivered { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public DateTimeOffset? PurchasedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public int Revision { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid UpdatedBy { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }

    public bool IsArchived => Kind == "todo" ? Done : Delivered;
}

public sealed class FarmListPatch
{
    public string Title { get; set; }
    public string Notes { get; set; }
    public string Quantity { get; set; }
    public double? Position { get; set; }
    public bool? Done { get; set; }
    public bool? Purchased { get; set; }
    public bool? Delivered { get; set; }
    /// <summary>
    /// True when no field is set; only null counts as unset, so an empty Title or Notes string is a
    /// real edit that clears the field.
    /// </summary>
    public bool IsEmpty => Title == null && Notes == null && Quantity == null && Position == null
        && Done == null && Purchased == null && Delivered == null;
}

/// <summary>One farm date's records and rostered photos.</summary>
public sealed class FarmDay
{
    public DateOnly Date { get; init; }
    public IReadOnlyList<FarmRecord> Records { get; init; } = Array.Empty<FarmRecord>();
    public IReadOnlyList<FarmPhoto> Photos { get; init; } = Array.Empty<FarmPhoto>();
    public IReadOnlyList<FarmListItem> ListItems { get; init; } = Array.Empty<FarmListItem>();

    /// <summary>
    /// Live capture groups ordered by FarmGentSummary.EntityOrder; unknown entities keep name order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, IReadOnlyList<FarmRecord>>> LiveByEntity
    {
        get
        {
            // Entity order is read on every access, and the grouping is rebuilt each time, so
            // callers looping over this should cache the result.
            IReadOnlyList<string> entityOrder = FarmGentSummary.EntityOrder;
            return Records
                .Where(r => !r.IsRemoved)
                .GroupBy(r => r.Entity)
                .OrderBy(g =>
                {
                    // Linear scan, which is fine for a short entity list; the first match wins if
                    // a name repeats.
                    int order = IndexOf(entityOrder, g.Key);
                    // Unknown entities sort after every known one.
                    return order < 0 ? int.MaxValue : order;
                })
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                // Within a section, WhatsApp captures sit above the app's own, each block most
                // recent first.
                .Select(g => new KeyValuePair<string, IReadOnlyList<FarmRecord>>(
                    g.Key,
                    g.OrderBy(r => r.Source == "whatsapp" ? 0 : 1)
                     .ThenByDescending(r => r.UpdatedAt ?? DateTimeOffset.MinValue)
                     .ToList()))
                .ToList();
        }
    }

    /// <summary>
    /// Counts live records of one entity using the same removal rule as LiveByEntity, so badge
    /// counts match the listed rows.
    /// </summary>
    public int CountFor(string entity) => Records.Count(r => r.Entity == entity && !r.IsRemoved);

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // Matching is ordinal and case-sensitive, so "Feed" and "feed" are different entities.
            if (list[i] == value) return i;
        }
        return -1;
    }
}
