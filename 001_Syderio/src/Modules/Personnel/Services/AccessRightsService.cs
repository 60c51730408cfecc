/*
 * Manages tenant-wide access roles, each person's role assignment and per-permission overrides,
 * all stored behind a Supabase REST API and scoped to the current tenant. Built-in permission and
 * role lists and a fixed default table (DefaultLevel) act as fallbacks when the server has nothing
 * or fails. Read methods log failures and return whatever they have so far, often the built-in
 * data. Save methods post to server RPC functions through PostRpcAsync and let failures propagate
 * to the caller. A caller resolves an access level by combining a role default with a person's
 * override through EffectiveLevel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services
{
    /// <summary>Tenant-wide access roles. Permissions are independent so a role can be given exactly what it needs.</summary>
    public sealed class AccessRightsService
    {
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Read on each access, so every query built in this class filters by the tenant current at
        /// that moment.
        /// </summary>
        private static System.Guid Tenant => TenantContext.ReadFilter;

        /// <summary>
        /// Snake-case naming maps DTO properties such as RoleKey to columns like role_key. The
        /// anonymous RPC payloads already use snake_case, so their names pass through unchanged.
        /// Null properties are omitted from written JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy         = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive  = true,
            DefaultIgnoreCondition       = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Built-in permission catalogue; its keys seed ListRoleDefaultsAsync and are the keys
        /// DefaultLevel recognises. Only leave_approve is marked action-only, and it is the one key
        /// for which DefaultLevel can return "allow" rather than view or edit.
        /// </summary>
        public static IReadOnlyList<PermissionDefinition> Permissions { get; } = new[]
        {
            new PermissionDefinition("access_manage", "Access", "Manage permissions", "Can open this screen and change other people's access.", false),
            new PermissionDefinition("timesheets_all", "Timesheets", "All staff hours", "Can see all personnel in timesheet reports.", false),
            new PermissionDefinition("timesheets_department", "Timesheets", "Department hours", "Reserved for department-scoped reports.", false),
            new PermissionDefinition("timesheets_project", "Timesheets", "Project hours", "Project-scoped hours through PM/project membership.", false),
            new PermissionDefinition("invoice", "Finance", "Invoices", "Company invoice and payout access.", false),
            new PermissionDefinition("invoice_project", "Finance", "Project invoices", "Project-scoped invoice visibility.", false),
            new PermissionDefinition("salary", "Personnel", "Salary and rates", "Salary history and charge-out/cost rates.", false),
            new PermissionDefinition("payroll", "Personnel", "Payroll and payslips", "Pay packages, payroll runs and payslip admin.", false),
            new PermissionDefinition("banking", "Personnel", "Banking and ID", "Banking, tax, ID and passport details.", false),
            new PermissionDefinition("warnings", "Personnel", "Warnings and reviews", "Personnel warnings and performance reviews.", false),
            new PermissionDefinition("leave_approve", "Personnel", "Approve leave", "Can approve or reject leave requests.", actionOnly: true),
            new PermissionDefinition("personnel_docs", "Personnel", "Personnel documents", "Can view or manage staff documents.", false),
            new PermissionDefinition("projects", "Projects", "Projects", "Project setup, filing and assignments.", false),
            new PermissionDefinition("planner", "Modules", "Planner", "Planner task access.", false),
            new PermissionDefinition("diary", "Modules", "Diary", "Diary module access.", false),
            new PermissionDefinition("email_archive", "Modules", "Email archive", "Project email linking and archive status.", false),
            new PermissionDefinition("health_safety", "Modules", "Health and Safety", "Health and Safety module access.", false),
            new PermissionDefinition("ai_assistant", "Modules", "Flo AI", "Flo AI assistant features.", false),
        };

        /// <summary>
        /// Built-in roles, all flagged as system roles, ordered by sort order in steps of ten.
        /// ListRolesAsync returns a copy of this list when the server call fails.
        /// </summary>
        public static IReadOnlyList<PositionDefinition> Positions { get; } = new[]
        {
            new PositionDefinition("owner", "Tenant Owner", true, 10),
            new PositionDefinition("ceo", "CEO", true, 20),
            new PositionDefinition("director", "Director", true, 30),
            new PositionDefinition("finance_head", "Finance Head", true, 40),
            new PositionDefinition("project_manager", "Project Manager", true, 50),
            new PositionDefinition("engineer", "Engineer", true, 60),
            new PositionDefinition("staff", "Staff", true, 70),
        };

        public AccessRightsService(SupabaseClient supabase) => _supabase = supabase;

        /// <summary>
        /// Hard-coded default level for a role and permission, returning one of "edit", "view",
        /// "allow" or "off". A null role counts as staff, and both keys are compared lower-case.
        /// Example: ("Finance_Head", "payroll") becomes "finance_head"/"payroll" and returns
        /// "edit". Unknown roles, staff, and any key not listed under a role fall through to "off".
        /// </summary>
        public static string DefaultLevel(string? positionKey, string permissionKey)
        {
            var p = (positionKey ?? "staff").ToLowerInvariant();
            var key = (permissionKey ?? "").ToLowerInvariant();

            // Owner and CEO get "edit" on every key, including unknown ones and leave_approve.
            if (p is "owner" or "ceo") return "edit";

            if (p == "director")
            {
                if (key is "projects" or "planner" or "diary" or "email_archive" or "health_safety") return "edit";
                if (key is "timesheets_department" or "personnel_docs") return "view";
                return "off";
            }

            if (p == "finance_head")
            {
                if (key is "invoice" or "payroll") return "edit";
                if (key is "salary" or "banking" or "timesheets_all" or "personnel_docs") return "view";
                if (key == "leave_approve") return "allow";
                return "off";
            }

            if (p == "project_manager")
            {
                if (key is "projects" or "planner" or "diary" or "email_archive" or "health_safety") return "edit";
                if (key is "timesheets_project" or "invoice_project") return "view";
                return "off";
            }

            // Engineer has no closing return of its own; unlisted keys drop to the final "off".
            if (p == "engineer")
            {
                if (key is "planner" or "diary") return "edit";
                if (key == "projects") return "view";
            }

            return "off";
        }

        /// <summary>
        /// An override of "inherit" (any case) yields the role default; any other override value is
        /// returned as given. Example: ("view", "INHERIT") returns "view", and ("view", "off")
        /// returns "off".
        /// </summary>
        public static string EffectiveLevel(string defaultLevel, string? overrideLevel)
            => string.Equals(overrideLevel, "inherit", System.StringComparison.OrdinalIgnoreCase)
                ? defaultLevel : overrideLevel!;

        /// <summary>
        /// Display text for a level. Null is shown as "Off", and an unrecognised value is returned
        /// unchanged with its original casing.
        /// </summary>
        public static string LevelLabel(string? level) => (level ?? "off").ToLowerInvariant() switch
        {
            "inherit" => "Inherit",
            "off" => "Off",
            "view" => "View",
            "edit" => "Edit",
            "allow" => "Allow",
            _ => level!,
        };

        // ---------------- roles ----------------

        public async Task<List<PositionDefinition>> ListRolesAsync()
        {
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                var resp = await http.GetAsync(
                    $"/rest/v1/staff_access_roles?tenant_id=eq.{Tenant}&active=eq.true&select=role_key,role_name,is_system,sort_order&order=sort_order.asc,role_name.asc");
                // A non-success status falls back to the built-in roles. A successful but empty
                // response yields an empty list, not the fallback.
                if (!resp.IsSuccessStatusCode) return Positions.ToList();
                var body = await resp.Content.ReadAsStringAsync();
                // Sorting again in memory by sort order and then name keeps the order the server
                // requested, and defines the order when rows come back unordered.
                return (JsonSerializer.Deserialize<List<RoleRowDto>>(body, JsonOpts) ?? new())
                    .Select(r => new PositionDefinition(r.RoleKey, r.RoleName, r.IsSystem, r.SortOrder))
                    .OrderBy(r => r.SortOrder).ThenBy(r => r.Name).ToList();
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Access rights: ListRolesAsync failed: " + ex.Message);
                return Positions.ToList();
            }
        }

        public async Task<Dictionary<string, string>> ListRoleDefaultsAsync(string roleKey)
        {
            // Blank or null keys become "staff". Others are trimmed and lower-cased, so " Director
            // " queries and defaults as "director".
            var key = string.IsNullOrWhiteSpace(roleKey) ? "staff" : roleKey.Trim().ToLowerInvariant();
            // The case-insensitive dictionary starts from the hard-coded defaults for every
            // catalogued permission. Server rows then replace matching keys, and any unknown keys
            // they carry are added. On failure the caller still gets the full code defaults.
            var result = Permissions.ToDictionary(p => p.Key, p => DefaultLevel(key, p.Key), System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                var resp = await http.GetAsync(
                    $"/rest/v1/staff_access_role_defaults?tenant_id=eq.{Tenant}&role_key=eq.{System.Uri.EscapeDataString(key)}&select=permission_key,access_level");
                if (!resp.IsSuccessStatusCode) return result;
                var body = await resp.Content.ReadAsStringAsync();
                foreach (var row in JsonSerializer.Deserialize<List<DefaultRowDto>>(body, JsonOpts) ?? new())
                    result[row.PermissionKey] = row.AccessLevel;
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Access rights: ListRoleDefaultsAsync failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Persists a role through the set_access_role RPC. It throws InvalidOperationException on
        /// a non-success response.
        /// </summary>
        public async Task SaveRoleAsync(string roleKey, string roleName)
        {
            var json = JsonSerializer.Serialize(new { p_role_key = roleKey, p_role_name = roleName }, JsonOpts);
            await PostRpcAsync("set_access_role", json);
        }

        /// <summary>
        /// Persists one role-level default through the set_access_role_default RPC. Failures
        /// propagate from PostRpcAsync.
        /// </summary>
        public async Task SaveRoleDefaultAsync(string roleKey, string permissionKey, string accessLevel)
        {
            var json = JsonSerializer.Serialize(new
            {
                p_role_key = roleKey,
                p_permission_key = permissionKey,
                p_access_level = accessLevel,
            }, JsonOpts);
            await PostRpcAsync("set_access_role_default", json);
        }

        // ---------------- people ----------------

        public async Task<List<PermissionPerson>> ListPeopleAsync()
        {
            var people = new List<PermissionPerson>();
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                var staffResp = await http.GetAsync(
                    $"/rest/v1/staff?tenant_id=eq.{Tenant}&active=eq.true&select=id,name,email,department,job_title,active,profile_id&order=name.asc");
                // A failed staff query throws here, is caught below, and the method returns an
                // empty list.
                staffResp.EnsureSuccessStatusCode();
                var staffBody = await staffResp.Content.ReadAsStringAsync();
                var staff = JsonSerializer.Deserialize<List<StaffAccessDto>>(staffBody, JsonOpts) ?? new();

                // Position assignments are optional. A failed response leaves the map empty, so
                // every person's position is inferred from the job title.
                var posResp = await http.GetAsync(
                    $"/rest/v1/staff_access_positions?tenant_id=eq.{Tenant}&select=staff_id,position_key");
                var positions = new Dictionary<System.Guid, string>();
                if (posResp.IsSuccessStatusCode)
                {
                    var posBody = await posResp.Content.ReadAsStringAsync();
                    foreach (var row in JsonSerializer.Deserialize<List<PositionRowDto>>(posBody, JsonOpts) ?? new())
                        positions[row.StaffId] = row.PositionKey;
                }

                foreach (var s in staff)
                {
                    // An explicit stored position takes precedence. Otherwise a best guess comes
                    // from the job title.
                    var position = positions.TryGetValue(s.Id, out var p) ? p : InferPosition(s);
                    people.Add(new PermissionPerson
                    {
                        StaffId = s.Id,
                        UserId = s.ProfileId,
                        Name = s.Name,
                        Email = s.Email ?? "",
                        Department = s.Department ?? "",
                        JobTitle = s.JobTitle ?? "",
                        Active = s.Active,
                        PositionKey = position,
                        HasLogin = s.ProfileId.HasValue,
                    });
                }
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Access rights: ListPeopleAsync failed: " + ex.Message);
            }
            return people;
        }

        /// <summary>
        /// Checks for "director" before "engineer", case-insensitively, so "Engineering Director"
        /// maps to director. Any other title, or none, maps to staff.
        /// </summary>
        private static string InferPosition(StaffAccessDto s)
        {
            var title = s.JobTitle ?? "";
            if (title.Contains("director", System.StringComparison.OrdinalIgnoreCase)) return "director";
            if (title.Contains("engineer", System.StringComparison.OrdinalIgnoreCase)) return "engineer";
            return "staff";
        }

        /// <summary>
        /// Returns only the stored overrides for one staff member, keyed case-insensitively. The
        /// map is empty on failure or when nothing is stored, and callers treat missing keys as
        /// inheriting the role default.
        /// </summary>
        public async Task<Dictionary<string, string>> ListOverridesAsync(System.Guid staffId)
        {
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                var resp = await http.GetAsync(
                    $"/rest/v1/staff_access_overrides?tenant_id=eq.{Tenant}&staff_id=eq.{staffId}&select=permission_key,access_level");
                if (!resp.IsSuccessStatusCode) return result;
                var body = await resp.Content.ReadAsStringAsync();
                foreach (var row in JsonSerializer.Deserialize<List<OverrideRowDto>>(body, JsonOpts) ?? new())
                    result[row.PermissionKey] = row.AccessLevel;
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Access rights: ListOverridesAsync failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Stores a person's role through the set_staff_access_position RPC. Errors propagate to
        /// the caller.
        /// </summary>
        public async Task SavePositionAsync(System.Guid staffId, string positionKey)
        {
            var json = JsonSerializer.Serialize(new { p_staff_id = staffId, p_position_key = positionKey }, JsonOpts);
            await PostRpcAsync("set_staff_access_position", json);
        }

        /// <summary>
        /// Stores one per-person override through the set_staff_access_override RPC. Errors
        /// propagate to the caller.
        /// </summary>
        public async Task SaveOverrideAsync(System.Guid staffId, string permissionKey, string accessLevel)
        {
            var json = JsonSerializer.Serialize(new
            {
                p_staff_id = staffId,
                p_permission_key = permissionKey,
                p_access_level = accessLevel,
            }, JsonOpts);
            await PostRpcAsync("set_staff_access_override", json);
        }

        /// <summary>
        /// Shared POST to a named RPC endpoint with a UTF-8 JSON body. A non-success status becomes
        /// an InvalidOperationException whose message carries the RPC name, numeric status and
        /// response body. Transport exceptions from SendAsync are not caught here.
        /// </summary>
        private async Task PostRpcAsync(string rpcName, string jsonBody)
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"/rest/v1/rpc/{rpcName}")
            { Content = new StringContent(jsonBody, Encoding.UTF8, "application/json") };
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync();
                throw new System.InvalidOperationException(
                    $"{rpcName} failed ({(int)resp.StatusCode}): {errBody}");
            }
        }

        // ---------------- private DTOs ----------------

        private sealed class StaffAccessDto
        {
            public System.Guid Id { get; set; }
            public string Name { get; set; } = "";
            public string? Email { get; set; }
            public string? Department { get; set; }
            public string? JobTitle { get; set; }
            public bool Active { get; set; }
            /// <summary>
            /// Null when the staff member has no linked profile. This drives
            /// PermissionPerson.UserId and HasLogin.
            /// </summary>
            public System.Guid? ProfileId { get; set; }
        }

        private sealed class PositionRowDto
        {
            public System.Guid StaffId { get; set; }
            /// <summary>
            /// Fields missing from the JSON keep these defaults, so a row without position_key
            /// counts as staff.
            /// </summary>
            public string PositionKey { get; set; } = "staff";
        }

        private sealed class RoleRowDto
        {
            public string RoleKey { get; set; } = "staff";
            public string RoleName { get; set; } = "Staff";
            public bool IsSystem { get; set; }
            /// <summary>
            /// Missing sort order defaults to 100, the same default PositionDefinition uses, so
            /// such roles sort after all built-in ones.
            /// </summary>
            public int SortOrder { get; set; } = 100;
        }

        private sealed class OverrideRowDto
        {
            public string PermissionKey { get; set; } = "";
            /// <summary>
            /// A missing level reads as "inherit", which EffectiveLevel resolves to the role
            /// default.
            /// </summary>
            public string AccessLevel { get; set; } = "inherit";
        }

        private sealed class DefaultRowDto
        {
            public string PermissionKey { get; set; } = "";
            /// <summary>
            /// A missing level in a role-default row reads as "off" and replaces the code default
            /// for that key.
            /// </summary>
            public string AccessLevel { get; set; } = "off";
        }
    }

    /// <summary>
    /// Immutable description of one permission. Key is the identifier used in defaults, overrides
    /// and RPC payloads, and Group, Name and Description are display text.
    /// </summary>
    public sealed class PermissionDefinition
    {
        public PermissionDefinition(string key, string group, string name, string description, bool actionOnly)
        {
            Key = key; Group = group; Name = name; Description = description; ActionOnly = actionOnly;
        }
        public string Key { get; }
        public string Group { get; }
        public string Name { get; }
        public string Description { get; }
        public bool ActionOnly { get; }
    }

    /// <summary>
    /// Immutable role entry. It is used both for the built-in list and for rows read from the
    /// server.
    /// </summary>
    public sealed class PositionDefinition
    {
        public PositionDefinition(string key, string name, bool isSystem = false, int sortOrder = 100)
        { Key = key; Name = name; IsSystem = isSystem; SortOrder = sortOrder; }
        /// <summary>
        /// The text form is the role's display name.
        /// </summary>
        public override string ToString() => Name;
        public string Key { get; }
        public string Name { get; }
        public bool IsSystem { get; }
        public int SortOrder { get; }
    }

    /// <summary>
    /// Mutable view of one staff member assembled by ListPeopleAsync. Email, department and job
    /// title are never null there, because nulls are replaced with empty strings.
    /// </summary>
    public sealed class PermissionPerson
    {
        public System.Guid StaffId { get; set; }
        public System.Guid? UserId { get; set; }
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Department { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public string PositionKey { get; set; } = "staff";
        public bool Active { get; set; }
        public bool HasLogin { get; set; }
        /// <summary>
        /// Joins title and department when both are present. Example: "Engineer" and "Civil" give
        /// "Engineer - Civil". With a blank title it returns the department, which may itself be
        /// empty.
        /// </summary>
        public string DisplayLine => string.IsNullOrWhiteSpace(JobTitle) ? Department
            : string.IsNullOrWhiteSpace(Department) ? JobTitle : $"{JobTitle} - {Department}";
        public override string ToString() => Name;
    }
}
