using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;
using Supabase.Postgrest.Constants;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Role-based permissions service.
/// Loads role_assignments for the current user and caches the
/// result. Roles can change live (admin updates assignments), so callers
/// should call LoadCurrentUserAsync() periodically or on invoice operations.
/// </summary>
public sealed class PermissionsService
{
    private readonly SupabaseClient _supabase;

    /// <summary>The tenant read paths filter by.</summary>
    private static Guid TenantFilter => TenantContext.ReadFilter;

    // ── Cached state ─────────────────────────────────────────────────

    public bool IsAdmin { get; private set; }
    public bool IsFinance { get; private set; }
    public bool IsStaff { get; private set; }
    public bool HasPersonnelAccess { get; private set; }
    public HashSet<Guid> PMOfProjects { get; private set; } = new();

    public PermissionsService(SupabaseClient supabase) => _supabase = supabase;

    /// <summary>Load or refresh role assignments from Supabase.</summary>
    public async Task LoadCurrentUserAsync()
    {
        // Roles are cleared before any early return, so a signed-out refresh never keeps roles
        // from an earlier session.
        IsAdmin = IsFinance = IsStaff = false;
        PMOfProjects = new HashSet<Guid>();

        if (!_supabase.IsSignedIn)
        {
            // When signed out no roles load, but personnel access still depends only on this
            // machine.
            HasPersonnelAccess = PersonnelDatabase.IsAccessibleAtDefaultPath();
            return;
        }

        var result = await _supabase.Client
            .From<RoleAssignment>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("revoked_at", Operator.Is, "null")
            .Get();

        foreach (var a in result.Models)
        {
            switch (a.Role)
            {
                case AppRole.Admin: IsAdmin = true; break;
                case AppRole.Finance: IsFinance = true; break;
                case AppRole.Staff: IsStaff = true; break;
                case AppRole.Pm:
                    // A PM assignment without a project grants nothing.
                    if (a.ProjectId.HasValue)
                        PMOfProjects.Add(a.ProjectId.Value);
                    break;
            }
        }

        // Personnel access is determined by access to personnel.db on this machine.
        HasPersonnelAccess = PersonnelDatabase.IsAccessibleAtDefaultPath();
    }

    /// <summary>True if user can view any invoice (read access).</summary>
    public bool CanViewAnyInvoice => IsAdmin || IsFinance || PMOfProjects.Count > 0;

    /// <summary>True if user can create/update invoices on a specific project.</summary>
    public bool CanCreateOnProject(Guid project) =>
        IsAdmin || IsFinance || PMOfProjects.Contains(project);

    /// <summary>True if user can mark an invoice paid on a specific project.</summary>
    public bool CanMarkPaid(Guid project) => CanCreateOnProject(project);

    /// <summary>True if user can view resource-hours cost data (Admin, or Finance with personnel access).</summary>
    public bool CanViewCostSummary => IsAdmin || (IsFinance && HasPersonnelAccess);

    /// <summary>True if per-person hourly cost rates can be shown (same gate as the cost summary).</summary>
    public bool CanShowPerPersonRates => CanViewCostSummary;

    /// <summary>True if user may see a project's aggregate labour cost.</summary>
    public bool CanShowAggregateCost => CanViewCostSummary || PMOfProjects.Count > 0;

    /// <summary>True if user can manage other users' role assignments (Admin only).</summary>
    public bool CanManagePermissions => IsAdmin;

    /// <summary>Reset all cached state (called on sign-out).</summary>
    public void Reset()
    {
        IsAdmin = IsFinance = IsStaff = false;
        PMOfProjects = new HashSet<Guid>();
        HasPersonnelAccess = false;
    }
}
