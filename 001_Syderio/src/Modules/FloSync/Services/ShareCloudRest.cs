using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The cloud copy of share settings and links, read and written over PostgREST as the signed-in
/// user. Every request names the tenant and the cloud's row-level security then lets a user see
/// their own company's rows and nothing else, so a leaked share token still names nothing outside
/// this company.
///
/// Honest about failure: every read returns a <see cref="ShareRead{T}"/> that says whether it
/// worked, and a write a <see cref="ShareWrite"/>, both carrying the cloud's own wording. Nothing
/// here ever invents an empty settings row or an empty link set when the cloud cannot be read.
/// </summary>
public sealed class ShareCloudRest : IShareCloud
{
    /// <summary>The settings table (one row per company).</summary>
    public const string SettingsTable = "share_settings";

    /// <summary>The links table.</summary>
    public const string LinksTable = "share_links";

    /// <summary>The per-link event table.</summary>
    public const string EventsTable = "share_events";

    private readonly SupabaseRest _rest;
    private readonly Func<Guid?> _tenant;

    /// <summary>
    /// The company every request names. It is read per call, so a login on the service during the
    /// app's life is seen at once.
    /// </summary>
    public ShareCloudRest(SupabaseRest rest, Func<Guid?> tenant)
    {
        // The tenant delegate is kept rather than its value, so each call asks again; only the
        // delegate itself may not be null.
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        _tenant = tenant ?? throw new ArgumentNullException(nameof(tenant));
    }

    /// <summary>The desktop's share cloud, on the account's own signed-in HTTP client.</summary>
    public static ShareCloudRest ForDesktop(
        Func<HttpClient> http,
        string baseUrl,
        Func<Guid?> tenant,
        Func<Task>? refresh = null)
    {
        return new ShareCloudRest(new SupabaseRest(http, baseUrl, refresh), tenant);
    }

    /// <summary>The company, or <c>null</c> when it is not known yet.</summary>
    private Guid? Tenant()
    {
        // An empty Guid counts as unknown, the same as null, and a throwing delegate also gives
        // null. Every public method then returns its "not known yet" failure instead of sending a
        // request with no usable tenant filter.
        try { return _tenant() is { } t && t != Guid.Empty ? t : null; }
        catch { return null; }
    }

    /// <summary>
    /// True when the reply means the cloud does not have the table at all (the migration has not
    /// been run), as opposed to a real failure. PostgREST reports a missing table as 404, the
    /// code <c>PGRST205</c>, or the Postgres <c>42P01</c>; a table that is not in the schema
    /// cache comes back as a 400 whose code is <c>PGRST200</c>. Both are "run the migration",
    /// and the owner should be pointed at that, not shown a column failure.
    /// </summary>
    internal static bool IsMissing(SupabaseReply r)
    {
        // Any 404 counts as a missing table, whatever code comes with it.
        if (r.Status == (int)HttpStatusCode.NotFound) return true;

        // These codes mean a missing table at any status, so a 400 or 500 carrying them is still
        // flagged as missing.
        if (r.Code == "PGRST205" || r.Code == "42P01") return true;

        // PGRST200 means "missing" only on a 400; the same code on another status stays a plain
        // failure.
        return r.Status == 400 && r.Code == "PGRST200";
    }

    private static ShareRead<T> Fail<T>(SupabaseReply r)
    {
        return ShareRead<T>.Failed(r.Reason, IsMissing(r), r.Denied);
    }

    private static ShareWrite FailWrite(SupabaseReply r)
    {
        // Unanswered is set when no reply came back at all, so a caller can tell a dropped
        // connection from a refusal.
        return new ShareWrite(false, r.Reason, r.Denied, Unreachable: !r.Answered);
    }

    /// <summary>
    /// The company's settings row. No row yet gives <see cref="ShareSettings.Defaults"/>, which
    /// is the whole point of sharing out of the box; a failure is said to be a failure.
    /// </summary>
    public ShareRead<ShareSettings> ReadSettings()
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<ShareSettings>.Failed("The company is not known yet. Try again in a minute.", false, false);

        var r = _rest.Get(SettingsTable,
            SupabaseRest.And("select=*", SupabaseRest.Eq("tenant_id", tenant.Value.ToString()), "limit=1"));
        if (!r.Ok) return Fail<ShareSettings>(r);

        var rows = r.Rows();
        // A body that is not a JSON list is a failure; it is never read as "no row".
        if (rows is null) return ShareRead<ShareSettings>.Failed("the cloud sent something that is not a list", false, false);
        if (rows.Count == 0 || rows[0] is not JsonObject row) return ShareRead<ShareSettings>.Good(ShareSettings.Defaults);
        return ShareRead<ShareSettings>.Good(ShareJson.SettingsOf(row));
    }

    /// <summary>Saves the company's settings, creating the row on the first save.</summary>
    public ShareWrite SaveSettings(ShareSettings settings)
    {
        var tenant = Tenant();
        if (tenant is null) return new ShareWrite(false, "The company is not known yet. Try again in a minute.", false, false);

        // This is an upsert keyed on tenant_id. The first save inserts and later saves merge into
        // that same row, so a company never gets a second settings row.
        var r = _rest.Insert(
            SettingsTable,
            ShareJson.SettingsBody(settings, tenant.Value),
            SupabaseConflict.Merge,
            onConflict: "tenant_id");
        return r.Ok ? ShareWrite.Done : FailWrite(r);
    }

    /// <summary>Creates a share link and returns the row the cloud kept.</summary>
    public ShareRead<ShareLink> CreateLink(ShareLinkDraft draft)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<ShareLink>.Failed("The company is not known yet. Try again in a minute.", false, false);

        // Fail means a clash is reported, never merged into an existing link. returnRows asks for
        // the stored row, which carries the fields the cloud filled in.
        var r = _rest.Insert(LinksTable, ShareJson.DraftBody(draft, tenant), SupabaseConflict.Fail, returnRows: true);
        if (!r.Ok) return Fail<ShareLink>(r);

        var rows = r.Rows();
        // The first row that parses as a link wins. No rows, or none that parse, counts as a
        // failure, because the write may have happened but nothing usable came back.
        var link = rows?.Select(ShareJson.LinkOf).FirstOrDefault(l => l is not null);
        return link is null
            ? ShareRead<ShareLink>.Failed("the cloud did not give the new link back", false, false)
            : ShareRead<ShareLink>.Good(link);
    }

    /// <summary>
    /// Changes one link, its name, its end date, its passwords, its caps, its size limits, or
    /// its revocation, never its token.
    ///
    /// Changing anything but the password sends the expected password hash along
    /// (<see cref="ShareLinkChange.ExpectedPasswordHash"/>), so a password somebody else just set
    /// is not overwritten by a dialog that was opened before they set it; the SQL function says
    /// so when that happens.
    /// </summary>
    public ShareWrite UpdateLink(Guid id, ShareLinkChange change)
    {
        var tenant = Tenant();
        if (tenant is null) return new ShareWrite(false, "The company is not known yet. Try again in a minute.", false, false);

        var fields = change.ToJson();
        // An empty change sends no request and counts as done, so it is never treated as a failed
        // patch.
        if (fields.Count == 0) return ShareWrite.Done;

        // The tenant is part of the filter alongside the id, so an id from another company matches
        // no row.
        var r = _rest.Patch(LinksTable,
            SupabaseRest.And(SupabaseRest.Eq("id", id.ToString()), SupabaseRest.Eq("tenant_id", tenant.Value.ToString())),
            fields);
        if (!r.Ok) return FailWrite(r);

        // PostgREST answers a filter that matched nothing with an empty list, not an error, so
        // an answer that updated no row is reported rather than taken as done.
        var rows = r.Rows();
        // An empty result is reported with Denied set to true, because the filter found no row for
        // this company.
        return rows is { Count: > 0 }
            ? ShareWrite.Done
            : new ShareWrite(false, "the link was not changed (it is not yours to change, or it is gone)", true, false);
    }

    /// <summary>The company's links, newest first; <paramref name="createdBy"/> limits to one person.</summary>
    public ShareRead<IReadOnlyList<ShareLink>> ReadLinks(Guid? createdBy)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<IReadOnlyList<ShareLink>>.Failed("The company is not known yet. Try again in a minute.", false, false);

        var filter = SupabaseRest.And(
            SupabaseRest.Eq("tenant_id", tenant.Value.ToString()),
            createdBy is { } by ? SupabaseRest.Eq("created_by", by.ToString()) : null);

        // Every page, not the first: the Shares tab reconciles its rows against this list, so a
        // company with more links than one page's worth would otherwise have its later links left
        // off screen and treated as deleted, and an event poll that then asks which of those
        // links it has never seen would find them over and over. GetAll follows the pages, Cap
        // rows at a time, until it has them all.
        const int Cap = 1000;
        // id breaks ties between links created at the same moment, which keeps the order stable
        // across pages so no link is skipped or repeated at a page edge.
        var all = _rest.GetAll(LinksTable, filter, order: "created_at.desc,id.desc", pageSize: Cap);
        if (!all.Ok)
        {
            // GetAll carries the same missing-table signal as a single read, in its error text.
            var missing = all.Error.Contains("(PGRST205)", StringComparison.Ordinal)
                          || all.Error.Contains("(42P01)", StringComparison.Ordinal);
            return ShareRead<IReadOnlyList<ShareLink>>.Failed(all.Error, missing, false);
        }

        return ShareRead<IReadOnlyList<ShareLink>>.Good(all.Rows.Select(ShareJson.LinkOf).Where(l => l is not null).Select(l => l!).ToList());
    }

    /// <summary>
    /// The links with these ids (draft removal). An empty id set is a good,
    /// empty answer with no request made; a failure is reported as one.
    /// </summary>
    public ShareRead<IReadOnlyList<ShareLink>> ReadLinksById(IReadOnlyCollection<Guid> ids)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<IReadOnlyList<ShareLink>>.Failed("The company is not known yet. Try again in a minute.", false, false);
        // This returns before building the filter, because an empty in.() list would be a
        // malformed request.
        if (ids.Count == 0) return ShareRead<IReadOnlyList<ShareLink>>.Good(Array.Empty<ShareLink>());

        // Duplicate ids are dropped so each id appears once in the in.(...) list. Guid text holds
        // no commas or parentheses, so the list needs no quoting.
        var list = string.Join(",", ids.Distinct().Select(g => g.ToString()));
        var r = _rest.Get(LinksTable,
            SupabaseRest.And("select=*", SupabaseRest.Eq("tenant_id", tenant.Value.ToString()), $"id=in.({list})"));
        if (!r.Ok) return Fail<IReadOnlyList<ShareLink>>(r);

        var rows = r.Rows();
        if (rows is null) return ShareRead<IReadOnlyList<ShareLink>>.Failed("the cloud sent something that is not a list", false, false);
        return ShareRead<IReadOnlyList<ShareLink>>.Good(
            rows.Select(ShareJson.LinkOf).Where(l => l is not null).Select(l => l!).ToList());
    }

    /// <summary>
    /// The newest few events of one link. An empty answer means no traffic yet,
    /// which is common and perfectly good; a cloud without <c>share_events</c> is reported like
    /// any other read so the missing-table stop-and-tell path applies.
    /// </summary>
    public ShareRead<IReadOnlyList<ShareEvent>> ReadEvents(Guid shareId, int limit)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<IReadOnlyList<ShareEvent>>.Failed("The company is not known yet. Try again in a minute.", false, false);

        // Out-of-range limits are pulled into range, never rejected: 0 becomes 1 and 9999 becomes
        // 500.
        limit = Math.Clamp(limit, 1, 500);
        var r = _rest.Get(EventsTable, SupabaseRest.And(
            "select=*", SupabaseRest.Eq("tenant_id", tenant.Value.ToString()), SupabaseRest.Eq("share_id", shareId.ToString()),
            "order=at.desc,id.desc", "limit=" + limit.ToString(CultureInfo.InvariantCulture)));
        return EventsOf(r);
    }

    /// <summary>
    /// Company-wide events of one action after a watermark id, oldest first in
    /// <paramref name="limit"/> each. The ascending order is what lets a caller
    /// page through a backlog by advancing the watermark.
    /// </summary>
    public ShareRead<IReadOnlyList<ShareEvent>> ReadEventsAfter(string action, long afterId, int limit)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<IReadOnlyList<ShareEvent>>.Failed("The company is not known yet. Try again in a minute.", false, false);

        // The same 1 to 500 clamp applies here, so one page never exceeds 500 events.
        limit = Math.Clamp(limit, 1, 500);
        var r = _rest.Get(EventsTable, SupabaseRest.And(
            "select=*", SupabaseRest.Eq("tenant_id", tenant.Value.ToString()), SupabaseRest.Eq("action", action),
            "id=gt." + Math.Max(0L, afterId).ToString(CultureInfo.InvariantCulture),
            "order=id.asc", "limit=" + limit.ToString(CultureInfo.InvariantCulture)));
        return EventsOf(r);
    }

    /// <summary>The newest event id of one action, or <c>null</c> when there are none yet.</summary>
    public ShareRead<long?> LatestEventId(string action)
    {
        var tenant = Tenant();
        if (tenant is null) return ShareRead<long?>.Failed("The company is not known yet. Try again in a minute.", false, false);

        var r = _rest.Get(EventsTable, SupabaseRest.And(
            "select=id", SupabaseRest.Eq("tenant_id", tenant.Value.ToString()), SupabaseRest.Eq("action", action),
            "order=id.desc", "limit=1"));
        if (!r.Ok) return Fail<long?>(r);

        var rows = r.Rows();
        if (rows is null) return ShareRead<long?>.Failed("the cloud sent something that is not a list", false, false);
        // No rows means there are no events yet, which is good. A first row with an id that is
        // missing or not a number also gives null rather than a failure.
        return ShareRead<long?>.Good(rows.Count == 0 ? null : ShareJson.LongOrNull((rows[0] as JsonObject)?["id"]));
    }

    private static ShareRead<IReadOnlyList<ShareEvent>> EventsOf(SupabaseReply r)
    {
        // This is shared by both event reads, so either one reports a missing share_events table
        // through IsMissing in the same way.
        if (!r.Ok) return Fail<IReadOnlyList<ShareEvent>>(r);

        var rows = r.Rows();
        if (rows is null) return ShareRead<IReadOnlyList<ShareEvent>>.Failed("the cloud sent something that is not a list", false, false);
        // Rows that do not parse as events are dropped rather than failing the whole read.
        return ShareRead<IReadOnlyList<ShareEvent>>.Good(
            rows.Select(ShareJson.EventOf).Where(e => e is not null).Select(e => e!).ToList());
    }
}
