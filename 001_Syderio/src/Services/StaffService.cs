using System.Net.Http;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Pushes the roster to the cloud staff table of the active tenant.
/// </summary>
public sealed class StaffService
{
    private readonly SupabaseClient _supabase;
    public StaffService(SupabaseClient supabase) => _supabase = supabase;

    /// <summary>
    /// Upserts the whole roster for the active tenant — <c>Prefer: resolution=merge-duplicates</c> with
    /// on_conflict=tenant_id,name, so a re-push refreshes email/department/role/active in place. Rows with a
    /// blank name are skipped; failures are logged, not thrown.
    /// </summary>
    public async Task PushRosterAsync(IEnumerable<EmployeeInfo> roster)
    {
        try
        {
            // With no active tenant nothing is sent; the log is deferred once per key so repeated
            // pushes don't flood the log.
            if (TenantContext.Current is not Guid tenant)
            {
                TenantContext.LogDeferredOnce("staff_roster_push", "Staff master sync");
                return;
            }
            string tid = tenant.ToString();
            var rows = new List<object>();
            foreach (var e in roster)
            {
                // Name is half of the on_conflict key, so a blank name could not be matched to an
                // existing row.
                if (string.IsNullOrWhiteSpace(e.Name)) continue;
                rows.Add(new
                {
                    tenant_id = tid,
                    name = e.Name.Trim(),
                    email = string.IsNullOrWhiteSpace(e.Email) ? null : e.Email.Trim(),
                    department = e.Department?.Trim(),
                    role = e.Role?.Trim(),
                    is_active = e.Active,
                });
            }
            // Skips the request entirely when every row was filtered out or the roster was empty.
            if (rows.Count == 0) return;

            using var http = _supabase.CreateAuthenticatedHttp();
            // Without this header the POST is a plain insert and a re-push fails on the
            // tenant_id,name conflict.
            http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");
            var content = new StringContent(JsonSerializer.Serialize(rows), System.Text.Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("/rest/v1/staff?on_conflict=tenant_id,name", content);
            if (resp.IsSuccessStatusCode)
                Logger.Info($"StaffService: synced {rows.Count} people to the cloud staff master.");
            else
                Logger.Warn($"StaffService push failed: {(int)resp.StatusCode} {await resp.Content.ReadAsStringAsync()}");
        }
        catch (Exception ex)
        {
            // Every failure, including network errors, is swallowed here, so callers cannot tell a
            // push succeeded.
            Logger.Warn($"StaffService push error: {ex.Message}");
        }
    }
}
