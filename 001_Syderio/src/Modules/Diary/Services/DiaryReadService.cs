/*
 * Reads diary, visit, logsheet, programme and settings data from Supabase Postgrest tables for the
 * signed-in user and returns model lists or single rows. Methods that depend on the user first
 * call GetCurrentUserIdAsync, which caches the parsed auth id on the instance. Most queries drop
 * soft-deleted rows by requiring deleted_at to be null. GetEditWindowAsync fills two cached fields
 * together, the edit window and the admin id list, and CanEditOnDateAsync reads both through it.
 * The later lookups catch any exception, log a warning and return an empty list or null instead of
 * throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Modules.Diary.Models;
using Supabase.Postgrest.Constants;
using Syderio.Services;
using Supabase.Postgrest.Responses;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Read-side diary queries: pinned targets, the open visit, lists of
/// instructions/NCRs/approvals/photos/audio for a target, and the
/// logsheet visits for a month. Tenant-level settings are looked up via
/// <see cref="TenantContext.ReadFilter"/>.
/// </summary>
public sealed class DiaryReadService
{
    /// <summary>
    /// Supplies both the signed-in user (CurrentUser) and the Postgrest client that every query in
    /// this class runs through.
    /// </summary>
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Local database, read here only for the FirstName and Surname settings behind the display
    /// name.
    /// </summary>
    private readonly SyderioDatabase _db;
    private readonly TimesheetSync _sync;
    /// <summary>
    /// Returned as the display name when neither name setting has any text.
    /// </summary>
    private readonly string _currentUserEmail;

    /// <summary>
    /// Re-reads TenantContext.ReadFilter on each access rather than storing it, so the
    /// DiarySettings lookups use whatever tenant is current at call time.
    /// </summary>
    private static System.Guid TenantFilter => TenantContext.ReadFilter;

    public DiaryReadService(SupabaseClient supabase, SyderioDatabase db, TimesheetSync sync, string currentUserEmail)
    {
        _supabase = supabase;
        _db = db;
        _sync = sync;
        _currentUserEmail = currentUserEmail;
    }

    /// <summary>
    /// Resolves the signed-in user's auth uid (a GUID string), cached
    /// after the first successful lookup.
    /// </summary>
    public async Task<System.Guid> GetCurrentUserIdAsync()
    {
        // Once a parse has succeeded, no further call touches the Supabase session.
        if (_cachedUserId is System.Guid id) return id;
        // A missing user throws without caching anything, so a later call made after sign-in can
        // still succeed.
        var user = _supabase.CurrentUser ?? throw new System.InvalidOperationException("Not signed in to Supabase.");
        // The auth user's Id is a string; anything that is not a valid GUID throws, because every
        // user-scoped filter below needs it as a GUID.
        if (!System.Guid.TryParse(user.Id, out var parsed))
            throw new System.InvalidOperationException("Supabase user has no parseable UUID.");
        _cachedUserId = parsed;
        return parsed;
    }

    /// <summary>
    /// Null until the first successful lookup and never reset by this class, so the instance keeps
    /// answering with the first user it resolved.
    /// </summary>
    private System.Guid? _cachedUserId;

    /// <summary>
    /// Returns the current user's full name ("First Surname") as stored in the local settings
    /// table. Falls back to the email address if both fields are empty.
    /// </summary>
    public string GetCurrentUserDisplayName()
    {
        // A missing setting becomes an empty string so the concatenation below never sees null.
        var firstName = _db.GetSetting("FirstName") ?? "";
        var surname = _db.GetSetting("Surname") ?? "";
        // Trim removes the joining space when only one part is set, and turns two empty parts into
        // an empty string, which selects the email fallback.
        var full = (firstName + " " + surname).Trim();
        return string.IsNullOrEmpty(full) ? _currentUserEmail : full;
    }

    /// <summary>The user's pinned targets (Diary_UserTargets), ordered.</summary>
    public async Task<List<SiteSummary>> ListPinnedSitesAsync()
    {
        var userId = await GetCurrentUserIdAsync();
        // Only live pins: rows whose removed_at is still null.
        var pinsResult = await _supabase.Client.From<DiaryUserTarget>()
            .Filter("user_id", Operator.Equals, userId.ToString())
            .Filter("removed_at", Operator.Is, "null")
            .Get();
        var userTargets = pinsResult.Models ?? new List<DiaryUserTarget>();
        // Returning early avoids sending an In filter with an empty id list.
        if (userTargets.Count == 0) return new List<SiteSummary>();

        // Distinct makes two pins on the same target fetch that target only once.
        var ids = userTargets.Select(ut => ut.TargetId.ToString()).Distinct().ToList();
        var targetsResult = await _supabase.Client.From<DiaryTarget>()
            .Filter("id", Operator.In, ids)
            .Filter("deactivated_at", Operator.Is, "null")
            .Get();
        // Deactivated targets are filtered out server-side, so they never reach this dictionary
        // and their pins are skipped in the loop below.
        var targets = (targetsResult.Models ?? new List<DiaryTarget>()).ToDictionary(t => t.Id);

        // Fetches all of the user's open visits, not only those at pinned targets, in a single
        // query; the loop picks out the ones it needs by target id.
        var visits = await _supabase.Client.From<DiarySiteVisit>()
            .Filter("user_id", Operator.Equals, userId.ToString())
            .Filter("check_out_at", Operator.Is, "null")
            .Filter("deleted_at", Operator.Is, "null")
            .Get();
        // When a target has several open visits, the first row in each group is kept; the query
        // sets no order, so which row that is has no guarantee.
        var openVisits = (visits.Models ?? new List<DiarySiteVisit>())
            .GroupBy(v => v.TargetId)
            .ToDictionary(g => g.Key, g => g.First());

        var summaries = new List<SiteSummary>();
        foreach (var ut in userTargets)
        {
            // A pin whose target is missing or deactivated produces no summary.
            if (!targets.TryGetValue(ut.TargetId, out var target)) continue;
            // A target with no open visit gets a null visit in its summary.
            openVisits.TryGetValue(ut.TargetId, out var open);
            summaries.Add(new SiteSummary(target, ut, open));
        }

        // Sorts by SortOrder ascending, then by most recent visit. A null LastVisitedAt counts as
        // DateTime.MinValue, so among pins with equal SortOrder, never-visited ones come last.
        return summaries.OrderBy(s => s.UserTarget.SortOrder).ThenByDescending(s => s.UserTarget.LastVisitedAt ?? System.DateTime.MinValue).ToList();
    }

    /// <summary>The current user's open visit at a target, if any.</summary>
    public async Task<DiarySiteVisit?> GetOpenVisitAsync(System.Guid targetId)
    {
        var userId = await GetCurrentUserIdAsync();
        var result = await _supabase.Client.From<DiarySiteVisit>()
            .Filter("user_id", Operator.Equals, userId.ToString())
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("check_out_at", Operator.Is, "null")
            .Filter("deleted_at", Operator.Is, "null")
            .Get();
        // Null when there is no open visit; when there are several, only the first returned row is
        // used.
        return result.Models?.FirstOrDefault();
    }

    /// <summary>The current user's diary entry for a target+date, or null if there is none.</summary>
    public async Task<DiaryEntry?> GetMyEntryAsync(System.Guid targetId, System.DateTime date)
    {
        var userId = await GetCurrentUserIdAsync();
        // Formats only the calendar date to match entry_date, so any time-of-day part of the
        // argument is ignored.
        var d = date.ToString("yyyy-MM-dd");
        var result = await _supabase.Client.From<DiaryEntry>()
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("author_id", Operator.Equals, userId.ToString())
            .Filter("entry_date", Operator.Equals, d)
            .Filter("deleted_at", Operator.Is, "null")
            .Get();
        // Null when no entry exists; if several match, the first returned row is used.
        return result.Models?.FirstOrDefault();
    }

    public async Task<List<DiaryInstruction>> ListInstructionsAsync(System.Guid targetId)
    {
        // Newest issued instruction first.
        var result = await _supabase.Client.From<DiaryInstruction>()
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Order("issued_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return result.Models ?? new List<DiaryInstruction>();
    }

    public async Task<List<DiaryNcr>> ListNcrsAsync(System.Guid targetId)
    {
        // Includes NCRs of every status, newest raised first; ListOpenNcrsForTargetAsync is the
        // filtered variant.
        var result = await _supabase.Client.From<DiaryNcr>()
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Order("raised_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return result.Models ?? new List<DiaryNcr>();
    }

    public async Task<List<DiaryApproval>> ListApprovalsAsync(System.Guid targetId)
    {
        // Newest request first.
        var result = await _supabase.Client.From<DiaryApproval>()
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Order("requested_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return result.Models ?? new List<DiaryApproval>();
    }

    public async Task<List<DiaryPhoto>> ListPhotosForEntryAsync(System.Guid entryId)
    {
        // Ascending sequence_number gives the photos in their stored order within the entry.
        var result = await _supabase.Client.From<DiaryPhoto>()
            .Filter("entry_id", Operator.Equals, entryId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Order("sequence_number", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models ?? new List<DiaryPhoto>();
    }

    public async Task<List<DiaryAudioNote>> ListAudioForEntryAsync(System.Guid entryId)
    {
        // Oldest recording first, unlike the meeting list below, which is newest first.
        var result = await _supabase.Client.From<DiaryAudioNote>()
            .Filter("entry_id", Operator.Equals, entryId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Order("recorded_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models ?? new List<DiaryAudioNote>();
    }

    /// <summary>All non-deleted meetings for one target, newest first, keyed to the site's target_id regardless of which entry they were recorded into.</summary>
    public async Task<List<DiaryAudioNote>> ListMeetingsForTargetAsync(System.Guid targetId)
    {
        // Filters on target_id and kind "meeting" rather than entry_id, so meetings from every
        // entry at the target come back together.
        var result = await _supabase.Client.From<DiaryAudioNote>()
            .Filter("target_id", Operator.Equals, targetId.ToString())
            .Filter("kind", Operator.Equals, "meeting")
            .Filter("deleted_at", Operator.Is, "null")
            .Order("recorded_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Get();
        return result.Models ?? new List<DiaryAudioNote>();
    }

    /// <summary>
    /// All of the current user's visits in a given month, ordered by
    /// check-in, joined to their targets for display.
    /// </summary>
    public async Task<List<LogsheetRow>> ListVisitsForMonthAsync(int year, int month)
    {
        var userId = await GetCurrentUserIdAsync();
        // The month is treated as the half-open range from its first day to the first day of the
        // next month. For month 12, AddMonths rolls the year forward, so the end is January 1 of
        // the following year. A month outside 1 to 12 makes the DateTime constructor throw.
        var start = new System.DateTime(year, month, 1);
        var end = start.AddMonths(1);
        var visitsResult = await _supabase.Client.From<DiarySiteVisit>()
            .Filter("user_id", Operator.Equals, userId.ToString())
            .Filter("visit_date", Operator.GreaterThanOrEqual, start.ToString("yyyy-MM-dd"))
            .Filter("visit_date", Operator.LessThan, end.ToString("yyyy-MM-dd"))
            .Filter("deleted_at", Operator.Is, "null")
            .Order("check_in_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        var visits = visitsResult.Models ?? new List<DiarySiteVisit>();
        // An empty month returns before the target query, so no empty In list is ever sent.
        if (visits.Count == 0) return new List<LogsheetRow>();

        var targetIds = visits.Select(v => v.TargetId.ToString()).Distinct().ToList();
        // This lookup has no deactivated_at filter, so visits to targets deactivated since then
        // still show their target.
        var targetsResult = await _supabase.Client.From<DiaryTarget>()
            .Filter("id", Operator.In, targetIds)
            .Get();
        var targets = (targetsResult.Models ?? new List<DiaryTarget>()).ToDictionary(t => t.Id);

        // A visit whose target was not returned gets a row with a null target instead of being
        // dropped.
        return visits.Select(v => new LogsheetRow(v, targets.TryGetValue(v.TargetId, out var t) ? t : null)).ToList();
    }

    public async Task<List<DiaryLogsheetPeriod>> ListClosedPeriodsForMonthAsync(int year, int month)
    {
        // Same half-open month range as ListVisitsForMonthAsync.
        var start = new System.DateTime(year, month, 1);
        var end = start.AddMonths(1);
        // This is an overlap test: a period is returned when it ends on or after the month start
        // and starts before the next month. A period that spans a month boundary therefore appears
        // in both months. No user or tenant filter is applied here.
        var result = await _supabase.Client.From<DiaryLogsheetPeriod>()
            .Filter("period_end", Operator.GreaterThanOrEqual, start.ToString("yyyy-MM-dd"))
            .Filter("period_start", Operator.LessThan, end.ToString("yyyy-MM-dd"))
            .Filter("deleted_at", Operator.Is, "null")
            .Get();
        return result.Models ?? new List<DiaryLogsheetPeriod>();
    }

    /// <summary>
    /// Tenant's "who can edit which days" policy. Cached
    /// for the service's lifetime - the window setting changes rarely
    /// enough that per-call re-fetching is wasted round-trips.
    /// </summary>
    public async Task<string> GetEditWindowAsync()
    {
        // The window and the admin list are cached together, so a non-null window means
        // _cachedAdmins has been set as well.
        if (_cachedEditWindow is not null) return _cachedEditWindow;
        try
        {
            // Single expects exactly one settings row for the tenant; any exception it raises is
            // caught below.
            var row = await _supabase.Client.From<DiarySettings>()
                .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
                .Single();
            // A null row or a null EditWindow both fall back to the strictest policy.
            _cachedEditWindow = row?.EditWindow ?? "TodayOnly";
            _cachedAdmins = row?.AdminUserIds ?? new List<System.Guid>();
        }
        catch (System.Exception ex)
        {
            // No row / RLS transient failure - fail safe to today-only.
            Syderio.Helpers.Logger.Warn($"DiaryReadService.GetEditWindowAsync failed: {ex.Message}");
            // A failure is cached too, so this instance keeps "TodayOnly" and an empty admin list
            // without retrying the query.
            _cachedEditWindow = "TodayOnly";
            _cachedAdmins = new List<System.Guid>();
        }
        return _cachedEditWindow;
    }

    /// <summary>
    /// Both fields are null until the first GetEditWindowAsync call completes, and never cleared
    /// afterwards.
    /// </summary>
    private string? _cachedEditWindow;
    private List<System.Guid>? _cachedAdmins;

    /// <summary>The current user passes the tenant's edit-window check for this log date.</summary>
    public async Task<bool> CanEditOnDateAsync(System.DateTime date)
    {
        // Must be awaited before the admin check, because this call is what fills _cachedAdmins.
        var window = await GetEditWindowAsync();
        var userId = await GetCurrentUserIdAsync();
        // Tenant admins may edit any date, whatever the window setting says.
        if (_cachedAdmins is not null && _cachedAdmins.Contains(userId)) return true;
        // Uses the local machine's date; the comparisons below use date.Date, so the time of day
        // is ignored.
        var today = System.DateTime.Today;
        // For example, under "TodayAndYesterday" a date one day back passes and a future date
        // fails. An unrecognised window string is treated like "TodayOnly".
        return window switch
        {
            "TodayOnly" => date.Date == today,
            "TodayAndYesterday" => date.Date >= today.AddDays(-1) && date.Date <= today,
            "AnyPastDay" => date.Date <= today,
            _ => date.Date == today
        };
    }

    public async Task<List<ProjectPersonnel>> ListProjectPersonnelAsync(System.Guid projectId)
    {
        try
        {
            // Archived personnel are excluded server-side.
            var result = await _supabase.Client.From<ProjectPersonnel>()
                .Filter("project_id", Operator.Equals, projectId.ToString())
                .Filter("archived_at", Operator.Is, "null")
                .Get();
            // Descending on a bool puts internal staff (true) ahead of external contacts, and each
            // group is sorted by name.
            return (result.Models ?? new List<ProjectPersonnel>())
                .OrderByDescending(p => p.IsInternalStaff).ThenBy(p => p.Name).ToList();
        }
        catch (System.Exception ex)
        {
            // Project_Personnel not migrated yet - treat as no contacts on file.
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListProjectPersonnelAsync failed: {ex.Message}");
            return new List<ProjectPersonnel>();
        }
    }

    /// <summary>
    /// The highest-version Project_Programmes row for a project, or null
    /// if none has been uploaded yet. Falls back to null (rather than
    /// throwing) when the query fails.
    /// </summary>
    public async Task<ProjectProgramme?> GetCurrentProgrammeAsync(System.Guid projectId)
    {
        try
        {
            // Descending version with a limit of 1 fetches only the newest programme row.
            var result = await _supabase.Client.From<ProjectProgramme>()
                .Filter("project_id", Operator.Equals, projectId.ToString())
                .Order("version", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            // Null when the project has no programme rows.
            return result.Models?.FirstOrDefault();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.GetCurrentProgrammeAsync failed: {ex.Message}");
            return null;
        }
    }

    public async Task<List<ProjectProgrammeActivity>> ListProgrammeActivitiesAsync(System.Guid programmeId)
    {
        try
        {
            var result = await _supabase.Client.From<ProjectProgrammeActivity>()
                .Filter("programme_id", Operator.Equals, programmeId.ToString())
                .Get();
            // A null WbsCode sorts as an empty string, so among activities with the same start
            // date it comes first.
            return (result.Models ?? new List<ProjectProgrammeActivity>()).OrderBy(a => a.StartDate).ThenBy(a => a.WbsCode ?? "").ToList();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListProgrammeActivitiesAsync failed: {ex.Message}");
            return new List<ProjectProgrammeActivity>();
        }
    }

    /// <summary>
    /// The subset of a programme's activities whose planned span covers
    /// the given date (start_date &lt;= date &lt;= finish_date) - pulls the
    /// date filtering server-side instead of loading every activity the
    /// way ListProgrammeActivitiesAsync does.
    /// </summary>
    public async Task<List<ProjectProgrammeActivity>> ListActivitiesForDateAsync(System.Guid programmeId, System.DateTime date)
    {
        try
        {
            var d = date.ToString("yyyy-MM-dd");
            // Both bounds are inclusive, so an activity that starts or finishes on the given date
            // is included.
            var result = await _supabase.Client.From<ProjectProgrammeActivity>()
                .Filter("programme_id", Operator.Equals, programmeId.ToString())
                .Filter("start_date", Operator.LessThanOrEqual, d)
                .Filter("finish_date", Operator.GreaterThanOrEqual, d)
                .Get();
            return (result.Models ?? new List<ProjectProgrammeActivity>()).OrderBy(a => a.StartDate).ThenBy(a => a.WbsCode ?? "").ToList();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListActivitiesForDateAsync failed: {ex.Message}");
            return new List<ProjectProgrammeActivity>();
        }
    }

    /// <summary>Per-activity statuses for a diary entry. Tenant comes via the entry RLS.</summary>
    public async Task<List<DiaryActivityStatus>> ListActivityStatusForEntryAsync(System.Guid entryId)
    {
        try
        {
            // Returns the statuses as stored, in server order; no ordering is requested.
            var result = await _supabase.Client.From<DiaryActivityStatus>()
                .Filter("diary_entry_id", Operator.Equals, entryId.ToString())
                .Get();
            return result.Models ?? new List<DiaryActivityStatus>();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListActivityStatusForEntryAsync failed: {ex.Message}");
            return new List<DiaryActivityStatus>();
        }
    }

    /// <summary>Ad-hoc "Other Works" activities logged against an entry.</summary>
    public async Task<List<DiaryCustomActivity>> ListCustomActivitiesForEntryAsync(System.Guid entryId)
    {
        try
        {
            // Oldest custom activity first, matching the order in which they were added.
            var result = await _supabase.Client.From<DiaryCustomActivity>()
                .Filter("diary_entry_id", Operator.Equals, entryId.ToString())
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return result.Models ?? new List<DiaryCustomActivity>();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListCustomActivitiesForEntryAsync failed: {ex.Message}");
            return new List<DiaryCustomActivity>();
        }
    }

    /// <summary>Per-reporter resource breakdown for an entry.</summary>
    public async Task<List<DiaryPersonnel>> ListPersonnelForEntryAsync(System.Guid entryId)
    {
        try
        {
            var result = await _supabase.Client.From<DiaryPersonnel>()
                .Filter("diary_entry_id", Operator.Equals, entryId.ToString())
                .Get();
            return result.Models ?? new List<DiaryPersonnel>();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListPersonnelForEntryAsync failed: {ex.Message}");
            return new List<DiaryPersonnel>();
        }
    }

    /// <summary>
    /// The target's open NCRs, for the Site Instructions &amp; NCRs banner -
    /// every NCR whose status is not <c>closed_verified</c>.
    /// </summary>
    public async Task<List<DiaryNcr>> ListOpenNcrsForTargetAsync(System.Guid targetId)
    {
        try
        {
            // Excludes only the "closed_verified" status, so every other status value counts as
            // open.
            var result = await _supabase.Client.From<DiaryNcr>()
                .Filter("target_id", Operator.Equals, targetId.ToString())
                .Filter("status", Operator.NotEqual, "closed_verified")
                .Filter("deleted_at", Operator.Is, "null")
                .Order("raised_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();
            return result.Models ?? new List<DiaryNcr>();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.ListOpenNcrsForTargetAsync failed: {ex.Message}");
            return new List<DiaryNcr>();
        }
    }

    /// <summary>One target's Diary_ProjectSettings row (one-to-one with Diary_Targets). Null if none / unreachable.</summary>
    public async Task<DiaryProjectSettings?> GetProjectSettingsAsync(System.Guid targetId)
    {
        try
        {
            // Uses Get plus FirstOrDefault rather than Single, so a missing row gives null instead
            // of an exception.
            var result = await _supabase.Client.From<DiaryProjectSettings>()
                .Filter("target_id", Operator.Equals, targetId.ToString())
                .Get();
            return result.Models?.FirstOrDefault();
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.GetProjectSettingsAsync failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A target's section toggles: its own SectionsJson if set,
    /// else the tenant default, else every known group on.
    /// </summary>
    public async Task<Dictionary<string, bool>> GetSectionsAsync(System.Guid targetId)
    {
        // GetProjectSettingsAsync returns null on failure, so an unreachable project row falls
        // through to the tenant default.
        var ps = await GetProjectSettingsAsync(targetId);
        if (ps?.SectionsJson is not null) return ps.ParseSections();

        // Inherit the tenant default schema before falling back to everything-on.
        try
        {
            var tSettings = await _supabase.Client.From<DiarySettings>()
                .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
                .Get();
            var tDefault = tSettings.Models?.FirstOrDefault();
            if (tDefault?.DefaultSectionsJson is not null)
            {
                // Malformed JSON throws here and is caught below, leading to the all-on default.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, bool>>(tDefault.DefaultSectionsJson);
                if (parsed is not null)
                {
                    // The tenant values are laid over a copy of DefaultSections. With defaults
                    // {A:true, B:true} and a tenant value of {B:false}, the result is {A:true,
                    // B:false}; tenant keys that are not in the defaults are added as well.
                    var merged = new System.Collections.Generic.Dictionary<string, bool>(Syderio.Modules.Diary.Models.DiaryProjectSettings.DefaultSections);
                    foreach (var kv in parsed) merged[kv.Key] = kv.Value;
                    return merged;
                }
            }
        }
        catch (System.Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryReadService.GetSectionsAsync (tenant default) failed: {ex.Message}");
        }

        // Returns a new dictionary copied from DefaultSections, so a caller that edits the result
        // does not change the shared default.
        return new Dictionary<string, bool>(DiaryProjectSettings.DefaultSections);
    }
}
