using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;

namespace Syderio.Modules.FarmGent.Services;

/// <summary>
/// The farm diary in the cloud: the caller's farm membership, the capture rows of each day
/// (farm_records), the evidence photos (farm_photos), the to do and purchase lists
/// (farm_list_metadata) and the farm archive's pictures. Every call goes through
/// SupabaseClient's authenticated HttpClient, so row-level security decides what the person
/// sees. The Q folder is the farm's archive folder on the company drive, where the farm's
/// server files the photos and writes the daily report.
/// </summary>
public sealed class FarmGentService
{
    private const string PhotoBucket = "farm-photos";

    /// <summary>Gap between list positions when an item goes at an end of a list.</summary>
    private const double PositionStep = 1024;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static readonly string[] PictureExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic"];

    private readonly SupabaseClient _supabase;

    public FarmGentService(SupabaseClient supabase) => _supabase = supabase;

    /// <summary>The farm every read and write is for; null until a membership is loaded or set.</summary>
    public FarmMembership? Membership { get; private set; }

    public void UseMembership(FarmMembership farm) => Membership = farm;

    /// <summary>
    /// The farm's archive folder on the company drive, named by the membership's archive key;
    /// null when no farm or no archive key is known.
    /// </summary>
    public string? QFolder =>
        string.IsNullOrWhiteSpace(Membership?.ArchiveKey)
            ? null
            : Path.Combine(CompanyDrive.Current.RootWithSlash, Membership.ArchiveKey.Trim());

    // ---------- membership ----------

    /// <summary>The caller's farm (the first membership farm_app_auth gives), or null for none.
    /// The membership found becomes the service's farm.</summary>
    public async Task<FarmMembership?> LoadMembershipAsync(CancellationToken ct = default)
    {
        JsonArray rows = await RpcAsync("farm_app_auth", new JsonObject(), ct);
        FarmMembership? farm = rows.OfType<JsonObject>().Select(ToMembership).FirstOrDefault();
        if (farm != null) Membership = farm;
        return farm;
    }

    /// <summary>
    /// Whether the cloud answered the membership question, and with which farm. A failed read
    /// is not an answer; an answer with no farm means no membership.
    /// </summary>
    public async Task<(bool Answered, FarmMembership? Membership)> CheckMembershipAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (true, await LoadMembershipAsync(cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or FarmGentServiceException or JsonException or TaskCanceledException)
        {
            Logger.Warn("FarmGent: membership check failed: " + ex.Message);
            return (false, null);
        }
    }

    // ---------- the day ----------

    /// <summary>One date's capture rows and photos, with the farm's list items.</summary>
    public async Task<FarmDay> ReadDayAsync(DateOnly date)
    {
        FarmMembership farm = RequireFarm();
        string day = Format(date);
        Task<JsonArray> records = GetAsync($"/rest/v1/farm_records?farm_id=eq.{farm.FarmId}&date=eq.{day}&select=*&order=updated_at.asc");
        Task<JsonArray> photos = GetAsync($"/rest/v1/farm_photos?farm_id=eq.{farm.FarmId}&date=eq.{day}&select=*&order=captured_at.asc");
        Task<JsonArray> lists = GetAsync($"/rest/v1/farm_list_metadata?farm_id=eq.{farm.FarmId}&select=*");
        await Task.WhenAll(records, photos, lists);
        return new FarmDay
        {
            Date = date,
            Records = records.Result.OfType<JsonObject>().Select(ToRecord).ToList(),
            Photos = photos.Result.OfType<JsonObject>().Select(ToPhoto).ToList(),
            ListItems = lists.Result.OfType<JsonObject>().Select(ToListItem).ToList(),
        };
    }

    /// <summary>Every row of one entity, oldest first; from <paramref name="since"/> on when given.</summary>
    public async Task<List<FarmRecord>> ReadEntityAsync(string entity, DateOnly? since = null)
    {
        FarmMembership farm = RequireFarm();
        string from = since is { } d ? "&date=gte." + Format(d) : "";
        JsonArray rows = await GetAsync($"/rest/v1/farm_records?farm_id=eq.{farm.FarmId}&entity=eq.{Uri.EscapeDataString(entity)}{from}&select=*&order=date.asc");
        return rows.OfType<JsonObject>().Select(ToRecord).ToList();
    }

    // ---------- saving and removing entries ----------

    /// <summary>
    /// Saves one entry. A new entry left blank is Nothing; an existing one cleared to blank is
    /// removed; one equal to the copy it was opened from is Unchanged; one failing the screen's
    /// rules is Invalid with its errors. Otherwise the values are prepared (previous weight,
    /// stock opening) and written, and a copy changed elsewhere since <paramref name="baseValues"/>
    /// was read is refused with a <see cref="FarmGentConflictException"/>.
    /// </summary>
    public async Task<FarmCommitResult> CommitEntryAsync(FarmRecord draft, JsonObject? baseValues, string myName)
    {
        bool isNew = baseValues == null;
        if (FarmGentRules.IsBlankEntry(draft.Values))
        {
            if (isNew) return new FarmCommitResult(FarmCommitStatus.Nothing, null, null);
            await RemoveRecordAsync(draft, myName);
            return new FarmCommitResult(FarmCommitStatus.Removed, null, null);
        }
        if (!isNew && JsonNode.DeepEquals(draft.Values, baseValues)) return new FarmCommitResult(FarmCommitStatus.Unchanged, draft, null);

        Dictionary<string, string> errors = FarmGentRules.Validate(draft.Entity, draft.Values);
        if (errors.Count > 0) return new FarmCommitResult(FarmCommitStatus.Invalid, null, errors);

        // The earlier rows of the same entity give the previous weight and the stock opening.
        List<FarmRow> entityRows = draft.Entity is "weights" or "stock"
            ? (await ReadEntityAsync(draft.Entity)).Select(r => r.ToRow()).ToList()
            : new List<FarmRow>();
        string? priorUpdatedAt = draft.UpdatedAt is null ? null : FarmRecord.FormatUpdatedAt(draft.UpdatedAt);
        JsonObject values = FarmGentRules.PrepareForSave(draft.Entity, draft.DateText, draft.Values, draft.Id.ToString(),
            entityRows, baseValues, priorUpdatedAt, DateTimeOffset.UtcNow);

        FarmRecord saved = isNew
            ? await InsertRecordAsync(draft, values)
            : await UpdateRecordAsync(draft, values);
        Logger.Info($"FarmGent: {myName} saved a {draft.Entity} entry for {draft.DateText}");
        return new FarmCommitResult(FarmCommitStatus.Saved, saved, null);
    }

    /// <summary>Marks an entry removed. It stays in the history; the day and the report stop showing it.</summary>
    public async Task RemoveRecordAsync(FarmRecord record, string myName)
    {
        JsonObject values = FarmGentJs.Copy(record.Values);
        values["_deleted"] = true;
        await UpdateRecordAsync(record, values);
        Logger.Info($"FarmGent: {myName} removed a {record.Entity} entry for {record.DateText}");
    }

    private async Task<FarmRecord> InsertRecordAsync(FarmRecord draft, JsonObject values)
    {
        var row = new JsonObject
        {
            ["id"] = draft.Id.ToString(),
            ["farm_id"] = draft.FarmId.ToString(),
            ["tenant_id"] = draft.TenantId.ToString(),
            ["author_id"] = draft.AuthorId.ToString(),
            ["date"] = draft.DateText,
            ["entity"] = draft.Entity,
            ["values"] = values,
            ["revision"] = 1,
            ["source"] = draft.Source,
            ["source_id"] = draft.SourceId,
            ["updated_at"] = IsoMillis(DateTimeOffset.UtcNow),
        };
        JsonArray rows = await SendAsync(HttpMethod.Post, "/rest/v1/farm_records", row);
        return rows.OfType<JsonObject>().Select(ToRecord).FirstOrDefault()
               ?? throw new FarmGentServiceException("The entry was not saved: the cloud returned no row.", 0, null);
    }

    /// <summary>Writes new values over the revision the entry was read at; no row back means a
    /// newer copy is in the cloud.</summary>
    private async Task<FarmRecord> UpdateRecordAsync(FarmRecord record, JsonObject values)
    {
        var patch = new JsonObject
        {
            ["values"] = values,
            ["revision"] = record.Revision + 1,
            ["updated_at"] = IsoMillis(DateTimeOffset.UtcNow),
        };
        JsonArray rows = await SendAsync(HttpMethod.Patch,
            $"/rest/v1/farm_records?id=eq.{record.Id}&revision=eq.{record.Revision}", patch);
        return rows.OfType<JsonObject>().Select(ToRecord).FirstOrDefault()
               ?? throw new FarmGentConflictException("This entry was changed on another device. Reload to see the newer copy; nothing was overwritten.");
    }

    // ---------- lists ----------

    /// <summary>Lists show by position, then by when they were added.</summary>
    public static readonly IComparer<FarmListItem> ListOrder = Comparer<FarmListItem>.Create((a, b) =>
    {
        int byPosition = a.Position.CompareTo(b.Position);
        if (byPosition != 0) return byPosition;
        int byCreated = Nullable.Compare(a.CreatedAt, b.CreatedAt);
        return byCreated != 0 ? byCreated : a.Id.CompareTo(b.Id);
    });

    /// <summary>
    /// A position between two neighbours (either may be missing at an end of the list), or null
    /// when no number fits strictly between them and the list must be spaced out again.
    /// </summary>
    public static double? PositionBetween(double? before, double? after)
    {
        if (before is null && after is null) return PositionStep;
        if (before is null) return after!.Value - PositionStep;
        if (after is null) return before.Value + PositionStep;
        double middle = before.Value + (after.Value - before.Value) / 2;
        return middle > before.Value && middle < after.Value ? middle : null;
    }

    /// <summary>Adds a to do or a purchase at the end of its list unless a position is given.</summary>
    public async Task AddListItemAsync(string kind, string title, string? notes, string? quantity, double? position)
    {
        if (kind is not ("todo" or "purchase")) throw new ArgumentException("A list item is a to do or a purchase.", nameof(kind));
        if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Add a title first.", nameof(title));
        FarmMembership farm = RequireFarm();
        if (position is null)
        {
            JsonArray last = await GetAsync($"/rest/v1/farm_list_metadata?farm_id=eq.{farm.FarmId}&kind=eq.{kind}&select=position&order=position.desc&limit=1");
            double? end = last.OfType<JsonObject>().Select(r => (double?)Number(r, "position")).FirstOrDefault();
            position = PositionBetween(end, null);
        }
        string me = Me();
        var row = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["farm_id"] = farm.FarmId.ToString(),
            ["tenant_id"] = farm.TenantId.ToString(),
            ["kind"] = kind,
            ["title"] = title.Trim(),
            ["notes"] = notes ?? "",
            ["quantity"] = (quantity ?? "").Trim(),
            ["position"] = position,
            ["revision"] = 1,
            ["created_by"] = me,
            ["updated_by"] = me,
        };
        await SendAsync(HttpMethod.Post, "/rest/v1/farm_list_metadata", row);
    }

    /// <summary>
    /// Changes one list item over the revision it was read at. Ticking done, bought or
    /// delivered stamps the time; unticking clears it. No row back means a newer copy.
    /// </summary>
    public async Task UpdateListItemAsync(Guid id, FarmListPatch patch, int revision)
    {
        if (patch.IsEmpty) return;
        if (patch.Title != null && patch.Title.Trim().Length == 0) throw new ArgumentException("Add a title first.");
        string now = IsoMillis(DateTimeOffset.UtcNow);
        var body = new JsonObject
        {
            ["revision"] = revision + 1,
            ["updated_by"] = Me(),
            ["updated_at"] = now,
        };
        if (patch.Title != null) body["title"] = patch.Title.Trim();
        if (patch.Notes != null) body["notes"] = patch.Notes;
        if (patch.Quantity != null) body["quantity"] = patch.Quantity;
        if (patch.Position is { } position) body["position"] = position;
        if (patch.Done is { } done) { body["done"] = done; body["done_at"] = done ? now : null; }
        if (patch.Purchased is { } purchased) { body["purchased"] = purchased; body["purchased_at"] = purchased ? now : null; }
        if (patch.Delivered is { } delivered) { body["delivered"] = delivered; body["delivered_at"] = delivered ? now : null; }
        JsonArray rows = await SendAsync(HttpMethod.Patch,
            $"/rest/v1/farm_list_metadata?id=eq.{id}&revision=eq.{revision}", body);
        if (rows.Count == 0)
            throw new FarmGentConflictException("This item was changed on another device. The lists show the newer copy now.");
    }

    /// <summary>
    /// What delivering a purchase could add to stock: the stock item its title matches, and the
    /// amount and unit read from its quantity (the item's last unit when none is written).
    /// Null when the title matches no stock item.
    /// </summary>
    public async Task<StockDeliveryOffer?> PrepareDeliveryAsync(FarmListItem purchase)
    {
        List<FarmRecord> records = await ReadEntityAsync("stock");
        List<FarmRow> rows = records.Select(r => r.ToRow()).ToList();
        List<string> items = FarmGentSuggestions.NamesFor(FarmGentSuggestions.Kind.StockItem, records);
        string? stockItem = FarmGentStock.MatchStockItem(purchase.Title, items);
        if (stockItem is null) return null;
        ParsedQuantity? parsed = FarmGentStock.ParseQuantity(purchase.Quantity);
        string unit = parsed is { Unit.Length: > 0 } ? parsed.Unit : FarmGentStock.LastUnitFor(rows, stockItem) ?? "";
        return new StockDeliveryOffer(purchase, stockItem,
            parsed is null ? "" : FarmGentStock.FormatAmount(parsed.Amount), unit,
            FarmGentStock.HasReceiptFor(rows, purchase.Id.ToString()));
    }

    /// <summary>Marks the purchase delivered and logs a stock receipt for it on today's farm date.</summary>
    public async Task DeliverPurchaseAsync(FarmListItem purchase, StockDeliveryOffer offer, string quantity, string unit)
    {
        double? amount = FarmGentStock.StockNumber(quantity);
        if (amount is not > 0) throw new ArgumentException("Enter the quantity delivered.");
        if (string.IsNullOrWhiteSpace(unit)) throw new ArgumentException("Enter the unit.");
        FarmMembership farm = RequireFarm();

        await UpdateListItemAsync(purchase.Id, new FarmListPatch { Delivered = true }, purchase.Revision);

        DateTimeOffset now = DateTimeOffset.UtcNow;
        var receipt = new FarmRecord
        {
            Id = Guid.NewGuid(),
            FarmId = farm.FarmId,
            TenantId = farm.TenantId,
            AuthorId = Guid.Parse(Me()),
            Date = FarmGentDayLabel.SastToday(now),
            Entity = "stock",
            Values = new JsonObject
            {
                ["kind"] = "receipt",
                ["item"] = offer.StockItem,
                ["unit"] = unit.Trim(),
                ["received"] = FarmGentStock.FormatAmount(amount.Value),
                ["receivedAt"] = IsoMillis(now),
                ["purchaseId"] = purchase.Id.ToString(),
            },
        };
        await InsertRecordAsync(receipt, receipt.Values);
    }

    // ---------- pictures ----------

    /// <summary>The farm archive's pictures of one date (metadata only).</summary>
    public async Task<List<FarmCloudPicture>> ListDayPicturesAsync(DateOnly date, CancellationToken ct = default)
    {
        FarmMembership farm = RequireFarm();
        JsonArray rows = await GetAsync($"/rest/v1/farm_pictures?farm_id=eq.{farm.FarmId}&date=eq.{Format(date)}&select=*&order=name.asc", ct);
        return rows.OfType<JsonObject>().Select(r => new FarmCloudPicture(
            Guid.Parse(Text(r, "id")),
            Text(r, "name"),
            (long)Number(r, "size_bytes"),
            Moment(r, "source_modified_at"),
            Text(r, "original_status"),
            r["original_object_key"]?.GetValue<string>())).ToList();
    }

    /// <summary>Asks the farm's archive to put a picture's original in the cloud; gives the
    /// picture's status after asking ("ready" when it is there already).</summary>
    public async Task<string> RequestPictureAsync(Guid pictureId, CancellationToken ct = default)
    {
        JsonArray rows = await RpcAsync("farm_picture_request", new JsonObject { ["p_picture"] = pictureId.ToString() }, ct);
        return rows.OfType<JsonObject>().Select(r => Text(r, "original_status")).FirstOrDefault() ?? "";
    }

    /// <summary>The bytes of a stored original.</summary>
    public async Task<byte[]> DownloadPictureAsync(string? objectKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(objectKey)) throw new FarmGentServiceException("The picture has no stored original.", 0, null);
        await _supabase.EnsureFreshTokenAsync();
        using HttpClient http = _supabase.CreateAuthenticatedHttp();
        string path = string.Join("/", objectKey.Split('/').Select(Uri.EscapeDataString));
        using HttpResponseMessage resp = await http.GetAsync($"/storage/v1/object/{PhotoBucket}/{path}", ct);
        if (!resp.IsSuccessStatusCode)
            throw new FarmGentServiceException($"The picture could not be downloaded ({(int)resp.StatusCode}).", (int)resp.StatusCode, null);
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>The photos the farm's server filed on the Q folder for a date: the picture files
    /// whose names start with the date (yyyy-MM-dd), in name order.</summary>
    public List<string> PhotoPathsFor(DateOnly date)
    {
        string? folder = QFolder;
        if (folder is null || !Directory.Exists(folder)) return new List<string>();
        string stamp = Format(date);
        return Directory.EnumerateFiles(folder, stamp + "*")
            .Where(p => PictureExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The daily report the farm's server writes on the Q folder, or null when there is
    /// no folder, it is offline, or the report is not written yet.</summary>
    public string? ReadDailyReport(DateOnly date)
    {
        string? folder = QFolder;
        if (folder is null) return null;
        try
        {
            string file = Path.Combine(folder, Format(date) + "-farmgent.txt");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn("FarmGent: the daily report could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>A moment as PostgREST and the capture values store it: UTC with milliseconds.</summary>
    public static string IsoMillis(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    // ---------- rows ----------

    private static FarmMembership ToMembership(JsonObject r) => new(
        Guid.Parse(Text(r, "farm_id")), Guid.Parse(Text(r, "tenant_id")),
        Text(r, "role"), Text(r, "farm_name"), Text(r, "archive_key"));

    private static FarmRecord ToRecord(JsonObject r) => new()
    {
        Id = Guid.Parse(Text(r, "id")),
        FarmId = GuidOf(r, "farm_id"),
        TenantId = GuidOf(r, "tenant_id"),
        AuthorId = GuidOf(r, "author_id"),
        Date = FarmGentDayLabel.ParseDate(Text(r, "date")),
        Entity = Text(r, "entity"),
        Values = r["values"] is JsonObject values ? FarmGentJs.Copy(values) : new JsonObject(),
        Revision = (int)Number(r, "revision"),
        Source = r["source"] is null ? "app" : Text(r, "source"),
        SourceId = r["source_id"]?.GetValue<string>(),
        UpdatedAt = Moment(r, "updated_at"),
    };

    private static FarmPhoto ToPhoto(JsonObject r) => new()
    {
        Id = Guid.Parse(Text(r, "id")),
        FarmId = GuidOf(r, "farm_id"),
        TenantId = GuidOf(r, "tenant_id"),
        AuthorId = GuidOf(r, "author_id"),
        Date = FarmGentDayLabel.ParseDate(Text(r, "date")),
        Category = Text(r, "category"),
        Caption = r["caption"]?.GetValue<string>(),
        StoragePath = Text(r, "storage_path"),
        CapturedAt = Moment(r, "captured_at"),
        QPath = r["q_path"]?.GetValue<string>(),
        Status = r["status"] is null ? "pending" : Text(r, "status"),
        FiledAt = Moment(r, "filed_at"),
    };

    private static FarmListItem ToListItem(JsonObject r) => new()
    {
        Id = Guid.Parse(Text(r, "id")),
        FarmId = GuidOf(r, "farm_id"),
        TenantId = GuidOf(r, "tenant_id"),
        Kind = Text(r, "kind"),
        Title = Text(r, "title"),
        Notes = Text(r, "notes"),
        Quantity = Text(r, "quantity"),
        Position = Number(r, "position"),
        Done = FarmGentJs.IsTrue(r, "done"),
        Purchased = FarmGentJs.IsTrue(r, "purchased"),
        Delivered = FarmGentJs.IsTrue(r, "delivered"),
        DoneAt = Moment(r, "done_at"),
        PurchasedAt = Moment(r, "purchased_at"),
        DeliveredAt = Moment(r, "delivered_at"),
        Revision = (int)Number(r, "revision"),
        CreatedBy = GuidOf(r, "created_by"),
        UpdatedBy = GuidOf(r, "updated_by"),
        CreatedAt = Moment(r, "created_at"),
        UpdatedAt = Moment(r, "updated_at"),
    };

    private static string Text(JsonObject r, string key) => FarmGentJs.Text(r, key);

    /// <summary>A missing or non-numeric value reads as 0.</summary>
    private static double Number(JsonObject r, string key)
    {
        double n = FarmGentJs.Number(r, key);
        return FarmGentJs.IsFinite(n) ? n : 0;
    }

    private static Guid GuidOf(JsonObject r, string key) => Guid.TryParse(Text(r, key), out Guid id) ? id : Guid.Empty;

    private static DateTimeOffset? Moment(JsonObject r, string key) =>
        DateTimeOffset.TryParse(Text(r, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset at)
            ? at : null;

    private static string Format(DateOnly date) => FarmGentDayLabel.Format(date);

    // ---------- HTTP ----------

    private FarmMembership RequireFarm() =>
        Membership ?? throw new FarmGentServiceException("No farm is chosen for this login.", 0, "no_farm");

    private string Me() =>
        _supabase.CurrentUser?.Id is { Length: > 0 } id ? id : throw new InvalidOperationException("Not signed in.");

    private Task<JsonArray> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, ct);

    private Task<JsonArray> RpcAsync(string function, JsonObject args, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/rest/v1/rpc/" + function, args, ct);

    /// <summary>One PostgREST call; writes ask for the written rows back. A refusal becomes a
    /// <see cref="FarmGentServiceException"/> with the status and the server's code.</summary>
    private async Task<JsonArray> SendAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct = default)
    {
        await _supabase.EnsureFreshTokenAsync();
        using HttpClient http = _supabase.CreateAuthenticatedHttp();
        using var req = new HttpRequestMessage(method, path);
        if (body != null)
        {
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.Add("Prefer", "return=representation");
        }
        using HttpResponseMessage resp = await http.SendAsync(req, ct);
        string text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            string? code = null;
            string message = text;
            try
            {
                if (JsonNode.Parse(text) is JsonObject error)
                {
                    code = error["code"]?.ToString();
                    message = error["message"]?.ToString() ?? text;
                }
            }
            catch (JsonException) { }
            throw new FarmGentServiceException($"The farm diary refused the request ({(int)resp.StatusCode}): {message}", (int)resp.StatusCode, code);
        }
        if (string.IsNullOrWhiteSpace(text)) return new JsonArray();
        return JsonNode.Parse(text) switch
        {
            JsonArray rows => rows,
            JsonObject one => new JsonArray(one),
            _ => new JsonArray(),
        };
    }
}
