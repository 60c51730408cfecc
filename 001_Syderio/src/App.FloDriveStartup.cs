using System;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Syderio.Views;

namespace Syderio;

public partial class App : System.Windows.Application
{
    private enum FirstRunBootstrapOutcome
    {
        Resolved,
        ChooseManually,
        Exit
    }

    private enum FirstRunSetupStep
    {
        Resolved,
        ReopenSetup,
        ChooseManually,
        Exit
    }

    /// <summary>
    /// Captures the tenant before the flow awaits, so the letter is applied to the tenant current
    /// when the step began.
    /// </summary>
    private async Task<bool> RunCompanyDriveLetterStepAsync()
    {
        var tenant = CurrentTenantId;
        try
        {
            var (outcome, letter, message) = await CompanyDriveLetterFlow.RunAsync(
                CompanyDriveBootstrap.LetterChosen,
                ConfirmCompanyDriveOwnerAsync,
                () => CompanyDrive.OfferedLetters(CompanyDriveBootstrap.LettersInUse(null)),
                offered => CompanyDriveLetterDialog.Ask(offered),
                chosen => ApplyCompanyDriveLetterAsync(tenant, chosen));

            // Only Ready continues startup; Declined and any other outcome return false, and only
            // the other outcomes show the flow's message.
            switch (outcome)
            {
                case CompanyDriveLetterOutcome.Ready:
                    if (letter.HasValue && tenant.HasValue)
                    {
                        // The owner choice is recorded only when both a letter and a tenant are
                        // known; otherwise an earlier choice is persisted from the current drive.
                        CompanyDriveBootstrap.ApplyOwnerChoice(_db, tenant.Value, letter.Value);
                        // Saving the setting is best effort; a failed write never undoes a letter
                        // that was already applied.
                        try { _db?.SetSetting("FloDrive.DriveLetter", letter.Value.ToString()); }
                        catch { }
                    }
                    else if (CompanyDriveBootstrap.LetterChosen)
                    {
                        try { _db?.SetSetting("FloDrive.DriveLetter", CompanyDrive.Current.Letter.ToString()); }
                        catch { }
                    }
                    return true;
                case CompanyDriveLetterOutcome.Declined:
                    return false;
                default:
                    MessageBox.Show(message, "Your company's drive letter",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[CompanyDrive] the drive letter step failed: " + ex.Message);
            return false;
        }
    }

    private async Task MonitorFloDriveStartupHealthAsync()
    {
        try
        {
            var mountMode = _db?.GetSetting("FloDrive.MountMode") ?? "";
            // A computer configured for subst mode has no virtual disk to watch.
            if (string.Equals(mountMode, "subst", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("FloDrive VHD health monitor skipped: this computer explicitly uses subst mode.");
                return;
            }

            var state = FloDriveMachineState.Load();
            if (state != null && !state.IsVhdMode)
            {
                Logger.Info("FloDrive VHD health monitor skipped: machine state explicitly uses subst mode.");
                return;
            }
            // A subst mapping on the letter wins over saved VHD state, so the saved state is
            // treated as stale.
            if (state != null && FloDriveDriveMapper.IsSubstConfigured(state.Letter))
            {
                Logger.Warn("FloDrive ignored stale VHD machine state because " + state.Letter
                    + ": is configured as subst.");
                return;
            }
            // With no saved machine state but a vhdx mount mode, state is rebuilt from settings so
            // the disk can still be checked.
            if (state == null && string.Equals(mountMode, "vhdx", StringComparison.OrdinalIgnoreCase))
            {
                var vhdPath = _db?.GetSetting("FloDrive.VhdxPath")
                    ?? FloDriveDriveMapper.DefaultFloVhdPath(
                        _db?.GetSetting("FloDrive.LocalBackingPath") ?? @"C:\Prilebex");
                state = new FloDriveMachineState(CompanyDrive.Current.Letter, vhdPath, "vhdx", null);
            }
            if (state == null) return;

            try
            {
                // Cleanup failure is logged and does not stop the health check.
                FloDriveDriveMapper.CleanupLegacyNetworkArtifacts(state.Letter);
            }
            catch (Exception ex)
            {
                Logger.Warn("FloDrive legacy network artifact cleanup failed: " + ex.Message);
            }

            if (FloDriveDriveMapper.InspectVhd(state.Letter, state.VhdPath, state.VolumeSerial).IsFloDrive)
                FloDriveDriveMapper.EnsureFloLabel(state.Letter);

            _floDriveHealth = new FloDriveHealthMonitor(state, _trayIcon);
            DateTimeOffset? unhealthySince = null;
            DateTimeOffset? backingAbsentSince = null;
            DateTimeOffset? lastOffered = null;

            // Loops until the drive is healthy, the user leaves the repair prompt, or the app
            // shuts down.
            while (!_applicationLifetime.IsCancellationRequested)
            {
                await _floDriveHealth.CheckNowAsync();
                var status = FloDriveDriveMapper.InspectVhd(state.Letter, state.VhdPath, state.VolumeSerial);
                if (status.IsFloDrive)
                {
                    Logger.Info("FloDrive startup recovery check completed.");
                    return;
                }

                Logger.Warn("FloDrive startup remains in protected recovery mode; shared-data workers have not started.");
                var now = DateTimeOffset.UtcNow;
                // Keeps the time of the first failed check; later loops do not reset it.
                unhealthySince ??= now;
                _floDriveStartupRecovering = true;
                _floDriveStartupUnhealthySinceUtc = unhealthySince;
                _floDriveLatestMountSummary = await Task.Run(() => FloDriveMountBreadcrumb.ReadLatest(null));

                var backingAbsent = FloDriveEscapeHatchPolicy.BackingLooksConfirmedAbsent(
                    true, status.VhdFileExists, BackingRootExists(state.VhdPath));
                // The absent-backing clock restarts whenever the backing is seen again, so only an
                // unbroken absence counts.
                backingAbsentSince = backingAbsent ? backingAbsentSince ?? now : (DateTimeOffset?)null;

                if (FloDriveEscapeHatchPolicy.ShouldOfferEscapeHatch(now, unhealthySince, backingAbsentSince, lastOffered))
                {
                    // Recording the offer time lets the policy space out repeated prompts.
                    lastOffered = now;
                    // A true result keeps checking at once without the ten second wait; false ends
                    // monitoring while the drive is still unhealthy.
                    if (ShowFloDriveRepairEscapeHatch(backingAbsent)) continue;
                    return;
                }

                // Cancelled on shutdown, which raises OperationCanceledException caught below.
                await Task.Delay(TimeSpan.FromSeconds(10), _applicationLifetime.Token);
            }
        }
        catch (OperationCanceledException) when (_applicationLifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Logger.Warn("FloDrive startup check failed: " + ex.Message);
        }
        finally
        {
            // Always clears the recovery flag and refreshes any open repair window, whether the
            // check succeeded, failed or was cancelled.
            _floDriveStartupRecovering = false;
            try { _floDriveRepairWindow?.RefreshNow(); }
            catch { }
        }
    }
}
