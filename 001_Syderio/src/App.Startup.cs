using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Views;

namespace Syderio;

public partial class App : Application
{
    // Brings the shell forward once it has loaded. The timer is handed in so the first tick
    // stops it; Topmost is set and cleared around Activate so the window does not stay on top.
    private void OnStartupTimerTick(DispatcherTimer timer)
    {
        timer.Stop();
        if (_shellWindow is null)
        {
            return;
        }
        _shellWindow.WindowState = WindowState.Normal;
        _shellWindow.Topmost = true;
        _shellWindow.Activate();
        _shellWindow.Topmost = false;
    }

    // The central project catalogue check. Missing projects are reported, never created.
    private static async Task SyncProjectsToCloudAsync(SupabaseClient supabase, TimesheetSync sync)
    {
        try
        {
            var (added, matched, missing) = await new ProjectSync(supabase, sync).RunAsync();
            Logger.Info($"Project catalogue check: {matched} matched centrally, {missing} need attention; no background projects created.");
        }
        catch (Exception ex)
        {
            Logger.Warn("ProjectSync startup failed: " + ex.Message);
        }
    }

    // The roster push to the cloud staff master, after the project check has finished.
    private static async Task PushRosterToCloudAsync(SupabaseClient supabase, TimesheetSync sync, Task before)
    {
        try
        {
            await before;
            await new StaffService(supabase).PushRosterAsync(sync.GetAllEmployees());
        }
        catch (Exception ex)
        {
            Logger.Warn("Staff master sync failed: " + ex.Message);
        }
    }

    // The owner's project membership reconcile, once projects and staff have been pushed, so
    // both are already in the cloud. Add-only: it never removes a membership.
    private static async Task PushMembershipToCloudAsync(SupabaseClient supabase, TimesheetSync sync, Guid tenant, Task before)
    {
        try
        {
            await before;
            ProjectMembershipSyncResult result = await new ProjectMembershipSync(supabase, tenant)
                .EnsureAllAssignmentsAsync(sync.GetAllAssignments(), sync.GetAllProjectsIncludingInactive(), CancellationToken.None);
            Logger.Info($"Project membership reconcile complete - {result.Added} added, {result.AlreadyPresent} current, {result.Unmapped} unmapped.");
        }
        catch (Exception ex)
        {
            Logger.Warn("Project membership reconcile failed: " + ex.Message);
        }
    }

    // Only the company's owner chooses the drive letter; the owner flag is read from the cloud
    // again, since a member must never see the window.
    private async Task<bool> ConfirmCompanyDriveOwnerAsync()
    {
        await LoadOwnerFlagAsync();
        return IsTenantOwner;
    }

    // Saves the owner's letter on the company's cloud row, for the tenant the step began with.
    private async Task<(bool Ok, string Error)> ApplyCompanyDriveLetterAsync(Guid? tenant, char letter)
    {
        var (saved, error) = await CompanyFileSyncEngine.SaveLetterAsync(_supabase, tenant, letter);
        return (saved, error);
    }
}
