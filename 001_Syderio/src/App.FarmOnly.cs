using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Views;
using System.Diagnostics;
using Syderio.Modules.FarmGent.Services;
using Syderio.Modules.FloSync.Services;

namespace Syderio;

public partial class App : Application
{
    // Whether this Windows user is the one remembered as the owner of the shared store. Once
    // the settings could be read, the answer is kept for the rest of the run.
    private bool LastKnownOwnerHere()
    {
        if (_lastKnownOwnerHere is { } remembered)
        {
            return remembered;
        }
        try
        {
            string? stored = _db?.GetSetting(LastKnownOwnerSettingKey);
            // An empty stored name never counts as a match, so clearing the setting to "" means
            // nobody is the owner.
            bool here = !string.IsNullOrEmpty(stored)
                && string.Equals(stored, Environment.UserName, StringComparison.OrdinalIgnoreCase);
            // The answer is kept only once the settings store exists, so a call made before the
            // store is opened is worked out again on the next call instead of being fixed at
            // false.
            if (_db != null)
            {
                _lastKnownOwnerHere = here;
            }
            return here;
        }
        catch
        {
            // A settings read that fails counts as not the owner.
            return false;
        }
    }

    // Remembers the owner answer for this run and writes it to the settings on the screen
    // thread.
    private void RememberOwnerAnswer(bool isOwner)
    {
        // The in-memory answer is set first, so reads in this run see it even before the queued
        // write, or if that write never happens.
        _lastKnownOwnerHere = isOwner;
        var db = _db;
        if (db is null)
        {
            return;
        }
        try
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A non-owner is written as "", which the read treats as not the owner.
                try { db.SetSetting(LastKnownOwnerSettingKey, isOwner ? Environment.UserName : ""); }
                catch { }
            });
        }
        catch
        {
            // No screen to be on, or the app is shutting down - only this run then, and that
            // is what matters.
        }
    }

    // The Flo-sync service's view of who is signed in right now: the Windows username and
    // machine name, and the company user from Supabase (read at the time, so someone who
    // signs in after the UI is up shows up here).
    private FloSyncActor FloSyncActorNow()
    {
        var user = _supabase?.CurrentUser;
        return new FloSyncActor(
            PersonName: _sync?.UserName ?? "",
            Login: string.IsNullOrWhiteSpace(user?.Email) ? (_supabase?.CurrentPhone ?? "") : user.Email!,
            UserId: user?.Id ?? "",
            WindowsUser: Environment.UserName,
            Machine: Environment.MachineName,
            DeviceId: "",
            false);
    }

    // Opens farm-only when a previous sign-in was a farm login, before any company services
    // are touched.
    //
    // Flow: a remembered farm login opens the farm-only desktop at once and confirms the login
    // in the background. Otherwise false means this desktop may carry on into the full,
    // company version. On a clean computer the login is checked first; when that cannot be
    // told apart the person may try again or exit.
    private async Task<bool> TryStartFarmOnlyAsync(string? rememberedUserId)
    {
        // A farm login is opened at once and checked in the background after the screen is
        // up. A login that has since become a company one closes that screen again.
        if (!string.IsNullOrWhiteSpace(rememberedUserId))
        {
            Logger.Info("[FarmOnly] remembered farm-only login: opening the farm-only desktop now and checking the login in the background.");
            // True is returned so the caller does not go on into the company start-up while the
            // farm-only screen is open.
            StartFarmOnly(checkInBackground: true);
            return true;
        }
        if (!FarmOnlyPolicy.ShouldCheckBeforeCompanyStartUp(null, CompanySetupOnThisComputer()))
        {
            // A machine with company set-up already (the Q: drive, folders from an earlier
            // run, a timesheet somewhere). The full version runs here as it always has.
            return false;
        }
        Logger.Info("[FarmOnly] clean computer (no company drive or data folder): checking the login first.");
        while (true)
        {
            FarmOnlyStartCheck check;
            try
            {
                check = await CheckLoginOnCleanComputerAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("[FarmOnly] login check failed: " + ex.Message);
                // An exception is turned into the same not-answered result as an unreachable
                // cloud, so the person is offered Try again rather than the start-up failing.
                check = new FarmOnlyStartCheck(false, false, false, FarmOnlyDecision.Unknown);
            }

            // The company screens run before the next step is chosen; the switch below then
            // returns false to go on into the company start-up.
            if (check.Answered
                && !check.FarmOnly
                && CleanPcCompanyStep.NeedsCompanyScreens(check.Decision))
            {
                // A company login on a computer that has never run it: the company screens
                // are shown now.
                await RunCompanyScreensOnCleanPcAsync();
            }

            // Any step other than these two falls through to the Try again question, and the loop
            // asks the cloud again.
            switch (FarmOnlyPolicy.NextStartStep(
                remembered: false,
                answered: check.Answered,
                farmOnly: check.FarmOnly))
            {
                case FarmOnlyStartStep.OpenFarmOnly:
                    StartFarmOnly(checkInBackground: false);
                    return true;
                case FarmOnlyStartStep.ContinueCompanyStartUp:
                    return false;
            }

            // Could not be told apart: say so, and offer to try again, before any shared
            // services have been touched.
            if (!LoginCheckDialog.AskTryAgain(check.SignInClosed))
            {
                break;
            }
            Logger.Info("[FarmOnly] login check: Try again.");
        }
        Logger.Info("[FarmOnly] login check: the person chose Exit.");
        // The store is disposed before Shutdown, and true is returned so the caller starts nothing
        // more while the app closes.
        _db?.Dispose();
        Shutdown();
        return true;
    }

    // True when somebody has used this computer before: the Q: drive is there, the
    // person chose folders, the FloDrive choice was made, or a timesheet has
    // been found.
    private bool CompanySetupOnThisComputer()
    {
        try
        {
            if (Directory.Exists(CompanyDrive.Current.RootWithSlash))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(_db!.GetSetting("DataFolder")))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(_db!.GetSetting("TimesheetsFolder")))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(_db!.GetSetting("FloDrive.MountMode")))
            {
                return true;
            }
            if (FloDriveBelongsToThisMachine())
            {
                return true;
            }
            return TimesheetSync.FindTimesheetsFolder() != null;
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] company set-up check failed, starting as usual: " + ex.Message);
            // A failed check counts as set-up, so an error leads to the usual full start-up rather
            // than a login check.
            return true;
        }
    }

    // The login check on a clean desktop: restores the session, shows the sign-in box when
    // nobody is signed in, and asks the cloud up to three times what kind of login this is.
    private async Task<FarmOnlyStartCheck> CheckLoginOnCleanComputerAsync()
    {
        await EnsureFarmOnlyCloudClientAsync();

        if (!_supabase!.IsSignedIn)
        {
            // The checking box says whether a remembered refresh token is on file while the
            // session is being restored.
            bool tokenOnFile = !string.IsNullOrWhiteSpace(_db!.GetSetting("Supabase.RefreshToken"));
            SupabaseClient.SessionRestoreResult restore;
            using (LoginCheckDialog.ShowChecking(show: tokenOnFile))
            {
                restore = await _supabase.RestoreSessionDetailedAsync();
            }

            // 'Unreachable' is not the same as 'not signed in': the remembered session is left
            // alone and the caller offers to try again.
            if (restore == SupabaseClient.SessionRestoreResult.TransientFailure)
            {
                Logger.Info("[FarmOnly] the cloud cannot be reached for the login check.");
                return new FarmOnlyStartCheck(false, false, false, FarmOnlyDecision.Unknown);
            }

            if (restore is SupabaseClient.SessionRestoreResult.NoToken
                or SupabaseClient.SessionRestoreResult.Invalid)
            {
                _farmCheckSignInAsked = true;
                // Whether this is a first sign-in is read after the failed restore, from the token
                // that is still on file.
                bool first = string.IsNullOrWhiteSpace(_db.GetSetting("Supabase.RefreshToken"));
                if (new SignInDialog(_supabase, first, neutral: true).ShowDialog() != true
                    || !_supabase.IsSignedIn)
                {
                    Logger.Info("[FarmOnly] the sign-in box was closed during the login check.");
                    return new FarmOnlyStartCheck(false, false, true, FarmOnlyDecision.Unknown);
                }
            }
        }

        using (LoginCheckDialog.ShowChecking(show: true))
        {
            int attempt = 1;
            while (true)
            {
                // A clean computer has no remembered farm login, so null is passed.
                var (answered, decision) = await AskCloudIsFarmOnlyAsync(null);
                if (decision != FarmOnlyDecision.Unknown)
                {
                    // The second field is the resolved farm-only value returned by the ask, not
                    // whether the cloud answered; any known decision counts as answered.
                    return new FarmOnlyStartCheck(true, answered ? answered : false, false, decision);
                }
                // Three asks with two-second waits between them: at most two waits, about four
                // seconds, plus the reads themselves.
                if (attempt >= 3)
                {
                    return new FarmOnlyStartCheck(false, false, false, FarmOnlyDecision.Unknown);
                }
                await Task.Delay(TimeSpan.FromSeconds(2));
                attempt++;
            }
        }
    }

    // Creates and initialises the Supabase client once.
    private async Task EnsureFarmOnlyCloudClientAsync()
    {
        if (_supabase != null) return;
        _supabase = new SupabaseClient(_db!);
        try { await _supabase.InitializeAsync(); }
        catch (Exception ex) { Logger.Warn("Supabase init failed: " + ex.Message); }
    }

    // Asks the cloud which kind of desktop this is.
    //
    // The login itself is the question: the tenant id, the farm membership and who the
    // signed-in person is decide it, and the remembered farm login is updated to match.
    private async Task<(bool Answered, FarmOnlyDecision Decision)> AskCloudIsFarmOnlyAsync(string? rememberedUserId)
    {
        _farmGent ??= new FarmGentService(_supabase!);

        // The tenant and membership reads go out together under one timeout.
        using var timeout = new CancellationTokenSource(FarmOnlyPolicy.CloudReadTimeout);
        // Both reads share one timeout and catch their own errors, so WhenAll does not throw and
        // .Result below does not block.
        var tenantTask = ReadTenantForFarmCheckAsync(timeout.Token);
        var membershipTask = ReadMembershipForFarmCheckAsync(timeout.Token);
        await Task.WhenAll(tenantTask, membershipTask);

        var (tenantAnswered, tenant) = tenantTask.Result;
        var (membershipAnswered, membership) = membershipTask.Result;
        // A read that did not answer leaves the earlier tenant or membership in place instead of
        // clearing it.
        if (tenantAnswered) CurrentTenantId = tenant;
        if (membershipAnswered) FarmMembership = membership;

        var decision = FarmOnlyPolicy.Decide(
            membershipAnswered, membership is not null, tenantAnswered, tenant);

        string? currentUserId = _supabase!.CurrentUser?.Id;
        bool farmOnly = FarmOnlyPolicy.Resolve(decision, rememberedUserId, currentUserId);
        string? remembered = FarmOnlyPolicy.RememberAfter(
            decision, farmOnly, currentUserId, rememberedUserId);

        // Null and "" are treated the same, and the setting is written only when the remembered
        // login actually changes.
        if (!string.Equals(remembered ?? "", rememberedUserId ?? "", StringComparison.Ordinal))
        {
            try { _db!.SetSetting("FarmOnly.UserId", remembered ?? ""); }
            catch (Exception ex) { Logger.Warn("[FarmOnly] could not remember the decision: " + ex.Message); }
        }

        Logger.Info($"[FarmOnly] cloud answer: {decision}, farm-only = {farmOnly}.");
        // The first value is the resolved farm-only answer, which the callers read as Answered.
        return (farmOnly, decision);
    }

    // The tenant read of the farm login check: a problem here is reported as not answered
    // and left to the membership read.
    private async Task<(bool Answered, Guid? Tenant)> ReadTenantForFarmCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_supabase == null || !_supabase.IsSignedIn)
            {
                return (false, null);
            }
            // A fresh token makes an answer arrive for any login that still exists.
            await _supabase.EnsureFreshTokenAsync();
            using var http = _supabase.CreateAuthenticatedHttp();
            using var content = new System.Net.Http.StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync("/rest/v1/rpc/get_my_tenant_id", content, cancellationToken);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[FarmOnly] tenant check returned {(int)resp.StatusCode}.");
                return (false, null);
            }
            string body = await resp.Content.ReadAsStringAsync(cancellationToken);
            // A body that cannot be read as a tenant counts as not answered, not as "no tenant".
            return FarmOnlyPolicy.TryReadTenantAnswer(body, out var id) ? (true, id) : (false, null);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] tenant check failed: " + ex.Message);
            return (false, null);
        }
    }

    private async Task<(bool Answered, Syderio.Modules.FarmGent.Models.FarmMembership? Membership)> ReadMembershipForFarmCheckAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            if (_farmGent == null || _supabase == null || !_supabase.IsSignedIn)
            {
                return (false, null);
            }
            // Membership counts as answered only when the farm service says so; a null membership
            // with an answer means no membership.
            return await _farmGent.CheckMembershipAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] membership check failed: " + ex.Message);
            return (false, null);
        }
    }

    private void StartFarmOnly(bool checkInBackground)
    {
        _farmOnly = true;
        // Cleared again by the first connect answer the screen gets.
        _farmOnlyStartCheckPending = checkInBackground;
        Logger.Info("[FarmOnly] starting the farm-only desktop: FarmGent only. Nothing that needs the Q: drive, a timesheet, Outlook, Planner, Flo or the recorder is started.");
        SetupTrayIcon();
        if (_trayIcon != null)
        {
            // The tray icon names the version, so it is clear at a glance which one is running.
            _trayIcon.Text = "Syderio - FarmGent";
        }
        // A farm-only computer starts with Windows from now on.
        FarmOnlyComputer.EnsureStartsWithWindows();

        _shellWindow = new Shell.ShellWindow(_db!, null, null, _supabase, null, null, _farmGent, farmOnly: true);
        MainWindow = _shellWindow;
        _shellWindow.Show();

        if (checkInBackground)
        {
            // The cloud is asked on the UI thread once start-up work has settled.
            Dispatcher.BeginInvoke(
                () => { _ = ConnectFarmOnlyAsync(showSignIn: true); },
                DispatcherPriority.ApplicationIdle);
        }
        else if (_supabase?.IsSignedIn != true || FarmMembership is null)
        {
            // Signed out, or the membership could not be confirmed: keep asking in the
            // background instead of staying locked at whatever the first look saw.
            StartFarmOnlyReconnect();
        }

        // The update source setting: online, internal, or automatic from where this PC
        // installed.
        try { _updateSourceSetting = _db?.GetSetting("Updates.Source"); } catch { }

        // A farm-only computer checks for a new release in the cloud or on the website.
        _cloudUpdater = new CloudReleaseUpdater(
            sources: OnlineReleaseSources(() => (_farmOnly && !_shuttingDown && _supabase?.IsSignedIn == true) ? _supabase : null),
            handOff: HandOffCloudInstallerAsync,
            updatesFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "Updates"),
            runningVersion: typeof(App).Assembly.GetName().Version?.ToString() ?? AppVersion,
            installedByService: from => from.Kind == UpdateSource.Website && SilentUpdateServiceHandles("online check"));
        _cloudUpdater.Start();

        // Bring the window forward once it is loaded.
        var raiseTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        // The timer fires once after 200 ms. Topmost is set and cleared around Activate to bring
        // the window forward without keeping it on top.
        raiseTimer.Tick += (_, _) =>
        {
            raiseTimer.Stop();
            if (_shellWindow is null)
            {
                return;
            }
            _shellWindow.WindowState = WindowState.Normal;
            _shellWindow.Topmost = true;
            _shellWindow.Activate();
            _shellWindow.Topmost = false;
        };
        raiseTimer.Start();
    }

    // Keeps asking the cloud, once a minute after a first wait of twenty seconds, whether this
    // desktop is connected. Each ask runs on the UI thread; the timer stops once the desktop
    // is connected, or at exit.
    private void StartFarmOnlyReconnect()
    {
        // Calling this again while the timer runs, or during shutdown, does nothing, so only one
        // timer is ever running.
        if (_farmOnlyReconnectTimer != null || _shuttingDown)
        {
            return;
        }
        _farmOnlyReconnectTimer = new System.Threading.Timer(_ =>
        {
            if (_shuttingDown)
            {
                return;
            }
            try
            {
                // The tick runs on a pool thread; the connect is sent to the UI thread because it
                // may touch windows and the Dispatcher.
                _ = Dispatcher.InvokeAsync(() => ConnectFarmOnlyAsync(showSignIn: false));
            }
            catch (Exception ex)
            {
                Logger.Warn("[FarmOnly] reconnect could not be scheduled: " + ex.Message);
            }
        }, null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
    }

    private void StopFarmOnlyReconnect()
    {
        _farmOnlyReconnectTimer?.Dispose();
        _farmOnlyReconnectTimer = null;
    }

    // --- Connecting a farm-only desktop -----------------------------------------------
    //
    // Three ways in, all asking the same question (is this a farm login):
    //
    //   * the background check once the farm-only desktop is up;
    //   * the sign-in box, once the person has typed the work login in;
    //   * the reconnect timer.
    //
    // Only one connect runs at a time, and its result is shown on the Dispatcher.
    public async Task<FarmOnlyConnectState> ConnectFarmOnlyAsync(bool showSignIn)
    {
        if (!_farmOnly || _shuttingDown || _db == null)
        {
            // Busy is also the answer when this is not farm-only, the app is closing or there is
            // no store; the screen ignores Busy.
            return FarmOnlyConnectState.Busy;
        }
        // A sign-in waits up to a minute for a connect already running, while a timer tick gives
        // up at once, so ticks never queue behind one another.
        bool entered = showSignIn
            ? await _farmOnlyConnectGate.WaitAsync(TimeSpan.FromSeconds(60))
            : await _farmOnlyConnectGate.WaitAsync(0);
        if (!entered)
        {
            return FarmOnlyConnectState.Busy;
        }
        FarmOnlyConnectState state;
        try
        {
            state = await ConnectFarmOnlyCoreAsync(showSignIn);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] connecting failed: " + ex.Message);
            state = FarmOnlyConnectState.Offline;
        }
        finally
        {
            // The gate is released before the result is shown, so a MessageBox or restart in
            // ApplyFarmOnlyState never holds it.
            _farmOnlyConnectGate.Release();
        }
        try
        {
            await Dispatcher.InvokeAsync(() => ApplyFarmOnlyState(state));
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] could not show the connection state: " + ex.Message);
        }
        return state;
    }

    // Restores the session (showing the sign-in box only when asked to), then asks the cloud
    // which kind of login this is.
    private async Task<FarmOnlyConnectState> ConnectFarmOnlyCoreAsync(bool showSignIn)
    {
        await EnsureFarmOnlyCloudClientAsync();

        if (!_supabase!.IsSignedIn)
        {
            // This restore shows no checking box, unlike the clean-computer check.
            var restore = await _supabase.RestoreSessionDetailedAsync();

            if (restore == SupabaseClient.SessionRestoreResult.TransientFailure)
            {
                return FarmOnlyConnectState.Offline;
            }

            if (restore is SupabaseClient.SessionRestoreResult.NoToken
                or SupabaseClient.SessionRestoreResult.Invalid)
            {
                if (!showSignIn)
                {
                    // The timer never opens a sign-in box; it only reports that one is needed.
                    return FarmOnlyConnectState.NeedsSignIn;
                }

                bool first = string.IsNullOrWhiteSpace(_db!.GetSetting("Supabase.RefreshToken"));
                var dialog = new SignInDialog(_supabase, first, neutral: true);

                // The sign-in box is owned by the shell window when that is showing.
                if (_shellWindow?.IsVisible ?? false)
                {
                    dialog.Owner = _shellWindow;
                }
                if (dialog.ShowDialog() != true || !_supabase.IsSignedIn)
                {
                    return FarmOnlyConnectState.NeedsSignIn;
                }
            }
        }

        string? rememberedUserId = _db!.GetSetting("FarmOnly.UserId");
        var (answered, decision) = await AskCloudIsFarmOnlyAsync(rememberedUserId);

        // Company and NoAccess win outright. Otherwise only a farm-only answer with a membership
        // in hand counts as connected; anything else is Offline and keeps the timer running.
        return decision switch
        {
            FarmOnlyDecision.Company => FarmOnlyConnectState.CompanyLogin,
            FarmOnlyDecision.NoAccess => FarmOnlyConnectState.NoFarmAccess,
            _ => answered && FarmMembership is not null
                ? FarmOnlyConnectState.Ready
                : FarmOnlyConnectState.Offline,
        };
    }

    // Back on the UI thread with an answer from the connect just done.
    private void ApplyFarmOnlyState(FarmOnlyConnectState state)
    {
        if (_shuttingDown || state == FarmOnlyConnectState.Busy)
        {
            // An answer that comes in while the app is closing changes nothing, and a busy
            // connect has nothing for the screen to show.
            return;
        }
        // Any real answer ends the pending background check, whichever of the three ways it came
        // from.
        _farmOnlyStartCheckPending = false;

        if (state == FarmOnlyConnectState.CompanyLogin)
        {
            // A company login gets a fresh start of Syderio rather than falling through into
            // the full version from the farm-only desktop.
            StopFarmOnlyReconnect();
            MessageBox.Show(
                "This login belongs to a company, so Syderio will now restart and open the full Syderio for it.",
                "Syderio",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The next start sees the remembered farm login cleared, so it takes the company path.
            RestartSyderio();
            return;
        }

        if (state == FarmOnlyConnectState.Ready)
        {
            StopFarmOnlyReconnect();
        }
        else
        {
            // Not resolved yet: the timer keeps asking so the screen resolves itself the
            // moment the cloud answers.
            StartFarmOnlyReconnect();
        }
        _shellWindow?.ShowFarmOnlyState(state);
    }

    // Signs out and restarts at the sign-in screen, after the person has said yes.
    public async Task SignOutAndRestartAsync()
    {
        if (MessageBox.Show(
                "Sign out of Syderio? The app will close and reopen at the sign-in screen so you can sign in as a different account.",
                "Sign out",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            if (_supabase != null)
            {
                // The sign-out is awaited before the restart, so the new process does not find the
                // old session.
                await _supabase.SignOutAsync();
            }
        }
        catch
        {
            // Nothing useful to do if the sign-out request fails: the restart still puts the
            // sign-in screen up.
        }

        RestartSyderio();
    }

    // The shell's Sign in button. Signing in on a company desktop is followed by a restart,
    // so the cloud modules can connect.
    public async Task SignInFromShellAsync(Window owner)
    {
        // A farm-only desktop connects in place instead of restarting.
        if (_farmOnly)
        {
            await ConnectFarmOnlyAsync(showSignIn: true);
            return;
        }
        try
        {
            if (_supabase == null)
            {
                _supabase = new SupabaseClient(_db!);
                try { await _supabase.InitializeAsync(); }
                catch (Exception ex) { Logger.Warn("Sign in: Supabase init failed: " + ex.Message); }
            }

            if (_supabase.IsSignedIn)
            {
                // Already signed in: no box and no restart.
                return;
            }

            var dialog = new SignInDialog(_supabase, false);
            if (owner?.IsVisible ?? false)
            {
                dialog.Owner = owner;
            }

            if (dialog.ShowDialog() != true || !_supabase.IsSignedIn)
            {
                Logger.Info("Sign in from the shell was cancelled; Syderio stays signed out.");
                return;
            }

            Logger.Info("Signed in from the shell; restarting to connect the cloud modules.");
            MessageBox.Show(
                "You are signed in. Syderio will now restart to connect Planner, Diary and the cloud.",
                "Signed in",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            RestartSyderio();
        }
        catch (Exception ex)
        {
            Logger.Warn("Sign in from the shell failed: " + ex.Message);
        }
    }

    // Closes Syderio and starts the same binary again. The relaunch waits two seconds so this
    // process has time to exit before the new one starts.
    private void RestartSyderio()
    {
        try
        {
            var self = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(self))
            {
                var info = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c timeout /t 2 /nobreak >nul & start \"\" \"" + self + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };
                Process.Start(info);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[FarmOnly] the restart could not be scheduled: " + ex.Message);
        }
        // Syderio exits even when the relaunch could not be scheduled.
        ExitApplication();
    }

    // The hand from the background check to the installer. While something blocks it, the
    // update is postponed - the next look tries again - and nothing has been touched.
    private async Task<CloudHandOffResult> HandOffCloudInstallerAsync(
        CloudReleaseManifest manifest, string installerPath, ReleaseSource from)
    {
        // The blocking checks read window and recording state, so they are run on the UI thread.
        var blocked = await Dispatcher.InvokeAsync(() => CloudReleasePolicy.HandOffBlock(
            _shuttingDown,
            _farmOnly || _onlineUpdates,
            Modules.AiAssistant.Services.MeetingRecordingCoordinator.Instance.HasActiveRecording,
            _shellWindow?.HasUnsavedFarmGentChanges == true));
        if (blocked != null)
        {
            var postponed = blocked.Value;
            Logger.Info(postponed == CloudHandOffResult.PostponedForUnsavedEntry
                ? "Online update postponed: the FarmGent screen has an unsaved entry."
                : "Online update postponed: Syderio is closing or a recording is active.");
            return postponed;
        }

        if (!_farmOnly)
        {
            // In the full version, a user who cannot elevate is not prompted now; the update is
            // offered at the next launch.
            var firstTime = !_onlineUpdateOffered;
            // The flag is set before the elevation question, so only the first find in a run
            // counts as first time.
            _onlineUpdateOffered = true;
            if (!UpdateElevation.ShouldPromptNow(firstTime, UpdateElevation.CurrentUserCanElevate()))
            {
                Logger.Info("Online update found; this user is not an administrator, so it is offered at the next launch.");
                return CloudHandOffResult.Postponed;
            }
        }

        // Starting the verified installer runs off the UI thread.
        var started = await Task.Run(() => StartVerifiedInstaller(manifest, installerPath, from));
        if (started != CloudHandOffResult.Started)
        {
            return started;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("Online update " + manifest.Version + " handed to the installer: closing Syderio for it.");
            // Exit happens only after the clean-close steps succeed.
            if (!PrepareForUpdateExit())
            {
                // Syderio stays open when a clean close is refused.
                return;
            }
            // Started is returned even when the close was refused and Syderio stays open.
            Environment.Exit(0);
        });
        return CloudHandOffResult.Started;
    }

    // The update source this computer uses, decided again whenever it is asked.
    private UpdateSource UpdateSourceNow()
    {
        // The saved setting, the farm-only flag and the company flag are read on each call, so a
        // change after start-up is used at the next check.
        return UpdateSourcePolicy.Decide(_farmOnly, _cloudCompanyForUpdates, _updateSourceSetting);
    }

    // What the chosen source falls back to.
    private UpdateSource UpdateFallbackNow()
    {
        return UpdateSourcePolicy.FallbackFor(_farmOnly, _cloudCompanyForUpdates);
    }

    // The sources that could provide an update, in the order the policy gives them.
    private IReadOnlyList<ReleaseSource> OnlineReleaseSources(Func<SupabaseClient?> client)
    {
        return UpdateSourcePolicy.OnlineSources(UpdateSourceNow(), UpdateFallbackNow())
            .Select<UpdateSource, ReleaseSource>(kind => kind == UpdateSource.Website
                ? ReleaseSource.Website(null, "https://downloads.example/downloads/")
                : ReleaseSource.Bucket(client))
            .ToList();
    }

    // The start-up decision on where this computer takes its updates from: online or
    // internal (the Q: drive / SharePoint). Only the online checker is started here.
    private void StartOnlineUpdatesIfNeeded()
    {
        try
        {
            string? source = null;
            // A failed settings read leaves the source null, and the policy then decides on its
            // own.
            try { source = _db?.GetSetting("Updates.Source"); } catch { }
            _updateSourceSetting = source;

            UpdateSource chosen = UpdateSourceNow();
            UpdateSource fallback = UpdateFallbackNow();
            Logger.Info("[Update] this computer updates from " + UpdateSourcePolicy.Describe(chosen)
                + (chosen == UpdateSource.Website ? ", or from " + UpdateSourcePolicy.Describe(fallback) + " when the website cannot be read." : "."));

            // Internal updates need nothing here, a farm-only computer has its own checker,
            // and a checker that is already running is not started twice.
            if (chosen == UpdateSource.Folder || _farmOnly || _cloudUpdater != null)
            {
                return;
            }

            // Set before the updater starts, so the hand-off check sees online updates as in use
            // from the first look.
            _onlineUpdates = true;

            _cloudUpdater = new CloudReleaseUpdater(
                sources: OnlineReleaseSources(() => _shuttingDown || _supabase?.IsSignedIn != true ? null : _supabase),
                handOff: HandOffCloudInstallerAsync,
                updatesFolder: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Syderio", "Updates"),
                runningVersion: typeof(App).Assembly.GetName().Version?.ToString() ?? AppVersion,
                installedByService: from => from.Kind == UpdateSource.Website && SilentUpdateServiceHandles("online check"));
            _cloudUpdater.Start();
        }
        catch (Exception ex)
        {
            Logger.Warn("[Update] online updates could not be started: " + ex.Message);
        }
    }
}
