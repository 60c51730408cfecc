using Syderio.Modules.Planner.Services;
using Syderio.Modules.FloDrive.Services;
using Syderio.Services;
using Supabase.Gotrue;
using Supabase.Gotrue.Exceptions;
using System.IO;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Syderio;

public partial class App : System.Windows.Application
{
    private async void Application_Startup(object sender,
        System.Windows.StartupEventArgs e)
    {
        // â”€â”€â”€ Splash window â€“ visible immediately so user sees something â”€â”€â”€
        // Created and opened synchronously on the same UI thread as Startup,
        // so it is drawn before any network / DB work can block.
        var splash = new Syderio.Views.SplashWindow();
        splash.Show();

        // â”€â”€â”€ Unhandled-exception logging so a silent crash becomes a traceable log â”€â”€â”€
        // Any crash after this point is written to logs\crash.log and logged.
        Syderio.Helpers.UnhandledExceptionLogger.Install();

        // â”€â”€â”€ One-click ROOT cleanup â€” flavors.json + legacy config.json â”€â”€â”€
        // Removed returning users see artifacts from earlier builds; the
        // FlavorConfig constructor kicks off legacy cleanup, but force it
        // here so the old files are gone before InitializeComponent runs.
        Syderio.Helpers.FlavorConfig.CleanupLegacyArtifacts();

        // â”€â”€â”€ Flavour detection â”€â”€â”€
        // The production edition has no entry in flavors.json, so every
        // lookup falls through to FlavorInfo.Default (Full edition).
        // This call now just warms the file path so the next SaveActive
        // call can write quickly; behaviour is identical.
        Syderio.Helpers.FlavorConfig.Save();
        Syderio.Helpers.Logger.Info($"Flavour: {Syderio.Services.SupabaseFlavor.Current.Id}");
        Syderio.Helpers.Logger.Info($"[APP START] SupabaseFlavor={Syderio.Services.SupabaseFlavor.Current.Id}");
        Syderio.Helpers.Logger.Info($"[CONFIG] url=[{Syderio.Services.SupabaseConfig.Url}]");
        Syderio.Helpers.Logger.Info($"[CONFIG] keyLength={(Syderio.Services.SupabaseConfig.Key ?? "").Length}");

        // â”€â”€â”€ Auto-start off â€“ always open the app normally â”€â”€â”€
        // If the registry still has the Run key from an older build, remove it.
        Syderio.Services.AutoStartManager.Disable();
        Syderio.Services.AutoStartManager.RemoveHklmArtifacts();

        // â”€â”€â”€ Restore login if one was saved â”€â”€â”€
        var savedEmail = Syderio.Helpers.OfflineCache.GetMetaValue("user_email");
        var savedPass = Syderio.Helpers.OfflineCache.GetMetaValue("user_password");
        // "First Login" = no usable offline/MSI cache yet, i.e. this machine
        // cannot possibly work offline, so the welcome splash is not shown
        // and the splash is closed straight away.
        bool isFirstLogin = !Syderio.Helpers.OfflineCache.IsCacheUsable();

        if (!string.IsNullOrWhiteSpace(savedEmail) &&
            !string.IsNullOrWhiteSpace(savedPass))
        {
            splash.SetStatus("Connecting to cloud\u2026");

            // â”€â”€â”€ Database-connectivity pre-check â”€â”€â”€
            // Do this BEFORE the login restore so we never mix a "no
            // internet" condition with a real "wrong password" result.
            // If the Supabase REST endpoint is unreachable, the user
            // shouldn't be stuck at a login screen - open offline with
            // whatever cache is on disk.
            splash.SetStatus("Testing connectionâ€¦");
            try
            {
                System.Net.Http.HttpStatusCode probeStatus =
                    await _supabase.ProbeLoginEndpointAsync();
                // ANY response â€“ even 401 â€“ means the host is reachable.
                // Only when the OS / HttpClient throw because DNS, TCP or the
                // 8-second timeout failed do we treat it as "no real database
                // connection" and bypass authentication + restore.
                Syderio.Helpers.Logger.Info(
                    $"[STARTUP] Database connection ok | Email={savedEmail} | HttpProbe={probeStatus}");

                // â”€â”€â”€ Attempt automatic login with saved credentials â”€â”€â”€
                Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] startup login started | Email={savedEmail}");
                bool loginOk = await _supabase.LoginAsync(savedEmail, savedPass);
                Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] login success={loginOk}");

                var session = await _supabase.RestoreSessionAsync();
                Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] session restore isLoggedIn={session.IsLoggedIn}");

                if (loginOk)
                {
                    // Give Supabase a moment to populate User/AccessToken
                    Syderio.Helpers.Logger.Info($"[RESTORE] waiting for token | Email={savedEmail}");
                    await Task.Delay(3000);  // â† increased from 1500ms

                    // Force token into HttpClient â€” don't rely on OnAuthStateChange
                    var freshToken = _supabase.AccessToken;
                    Syderio.Helpers.Logger.Info($"[RESTORE] fresh token captured | Length={freshToken?.Length ?? 0} | Email={savedEmail}");

                    // Auth state cached now.
                    // Show the branded welcome splash BEFORE the DharaCore.Admin
                    // lookups so lazy -3.8s Supabase calls can complete
                    // underneath it rather than stalling the welcome window.
                    splash.SetStatus("Welcome back!");
                    await Task.Delay(500);
                    splash.Close();

                    // DharaCore.Admin promotion resolves Supabase.Character <mm-yy>.
                    // The recent-rows probe *inside* IsDharaCoreAdmin asserts the
                    // syderio.admin_memberships row exists before the promote stick,
                    // avoiding a visible restart loop.
                    var persistedConfig = Syderio.Helpers.CharacterSettings.Load();
                    
                    Syderio.Helpers.Logger.Info($"[RESTORE] before promotion check | Email={savedEmail} | HasAdminMembership={session.AdminMembership is not null}");
                    bool promotedAdmin = false;
                    var adminProbe = await _supabase.IsDharaCoreAdminAsync();
                    if (session.AdminMembership is not null || adminProbe)
                    {
                        // Only notify in edition mode + if promotion actually changed the character
                        promotedAdmin = Syderio.Helpers.CharacterSettings
                            .EnableAdminDhaCore(persistedConfig, notify: true);
                        Syderio.Helpers.Logger.Info($"[RESTORE] promotion applied | Email={savedEmail} | Promoted={promotedAdmin}");
                        // Token refreshed + flags reconfigured – also
                        // refresh the local-only email validator + pusher
                        // so SharePoint works with the freshly swapped
                        // character.
                        Sim2.Email.LocalEmailClient.Reconfigure();
                        await Sim2.Views.SharePointCloudWindow.InitializeFromCharacterAsync();
                    }
                    else
                    {
                        Syderio.Helpers.Logger.Info($"[RESTORE] no DharaCore.Admin promotion — persisted character kept | Email={savedEmail} | PersistedUser={persistedConfig.DhyanaUser}");
                    }

                    // Mark the session as authenticated ONLY after the character
                    // (Supabase.Character) has been resolved and persisted. This prevents
                    // any window from opening while admin-only views would still see
                    // ConnectedCloud as false.
                    IsAuthenticated = true;

                    if (Syderio.Services.SupabaseClient.SignOutRequestedThisSession)
                    {
                        Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] sign-out requested – skipping Home/Browser selection and returning to login | Email={savedEmail}");
                        var loginWin = new Syderio.Views.LoginWindow(null, forcedDestination: null);
                        loginWin.Show();
                        return;
                    }
                    // ConnectedCloud now refers to the Supabase.character API:
                    // Home only after ConnectedDebug/Connected has returned connected.
                    // SharePoint preview now opens the shared DWS file from the local shadowdrive cache.
                    bool consumedPs2DriveRequest = AppLaunchOptions.TryConsumePs2OpenDriveRequest(out var destination);
                    if (promotedAdmin)
                    {
                        bool resume = AppLaunchOptions.ConsumeAdminPendingSharePoint();
                        destination = resume ? "sharepoint" : "home";
                    }
                    else if (consumedPs2DriveRequest)
                    {
                        destination = "drive";
                        Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] PS2 drive handoff found | Email={savedEmail}");
                    }

                    var mainWin = new MainWindow();
                    if (string.Equals(destination, "sharepoint", StringComparison.OrdinalIgnoreCase))
                    {
                        Syderio.Helpers.Logger.Info($"[AUTO-LOGIN] opening SharePoint preview before visible main window | Email={savedEmail}");
                        try { Application.Current.MainWindow = mainWin; } catch { }
                        mainWin.OpenAndCloseSharePointPreview();
                    }
                    else if (string.Equals(destination, "drive", StringComparison.OrdinalIgnoreCase))
                    {
                        AppLaunchOptions.SkipFloDriveAutoConfig = true;
                        mainWin.OpenAndCloseFloDrivePreview();
                    }
                    else
                    {
                        mainWin.Show();
                    }
                    IsFreshLogin = true;
                    // Offline-first: with a usable cache the FloDrive landing
                    // is everything the login screen is waiting on -> close
                    //. Without one,
                    // the ~8s bring-up of every other component still gates
                    // the login so it never stays at zero.
                    _appReadyTcs.TrySetResult(IsAuthenticated);
                    return;
                }
            }
            catch (FileNotFoundException ex)
            {
                // Surrounding frames above swallow HttpClient resolution
                // errors.  If the wrapped ex.FileName starts with the
                // PublicKeyToken shape, it is the REST-outage scenario and
                // should be logged cleanly as an internet/REST problem.
                if (ex.FileName?.Contains("PublicKeyToken=", StringComparison.Ordinal) == true)
                {
                    Syderio.Helpers.Logger.Warn($"[STARTUP] Database connection failed | Reason={ex.GetType().Name} | Email={savedEmail} | Error={ex.Message}");
                    Syderio.Helpers.Logger.Info("[STARTUP] No save login - filter-ui=offline | offline-mode");
                }
                else
                {
                    Syderio.Helpers.Logger.Warn($"[AUTO-LOGIN] FileNotFoundException during login | Email={savedEmail} | Error={ex.Message}");
                    Syderio.Helpers.Logger.Info("[AUTO-LOGIN] NOT performing automatic logout due to exception");
                }
            }
            catch (TimeoutException tex)
            {
                Syderio.Helpers.Logger.Warn($"[STARTUP] Database connection failed | Reason={tex.GetType().Name} | Email={savedEmail} | Error={tex.Message}");
                Syderio.Helpers.Logger.Info("[STARTUP] No save login - filter-ui=offline | offline-mode");
            }
            catch (GotrueException gex) when (
                gex.Reason == FailureHint.Reason.ServerError &&
                ((System.Net.HttpStatusCode)gex.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                 (System.Net.HttpStatusCode)gex.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                 (System.Net.HttpStatusCode)gex.StatusCode == System.Net.HttpStatusCode.GatewayTimeout))
            {
                // 502 / 503 / 504 from the Supabase edge — server is reachable but
                // upstream is down.  NOT a credentials issue: the previous build
                // pinned the user on the sign-in screen here and made it look like
                // their account was broken.  Treat it as an internet-connectivity
                // failure and let the offline-first path paint Dhara from cache.
                Syderio.Helpers.Logger.Warn($"[STARTUP] Database connection failed | BackendDown | Status={(int)gex.StatusCode} | Email={savedEmail} | Error={gex.Message}");
                Syderio.Helpers.Logger.Info("[STARTUP] No save login - filter-ui=offline | offline-mode");
            }
            catch (GotrueException gex) when (
                gex.Reason == FailureHint.Reason.InvalidCredentials ||
                gex.ErrorCode == FailureHint.ErrorCode.ValidationFailed)
            {
                Syderio.Helpers.Logger.Warn($"[AUTO-LOGIN] Login failed due to credentials | Email={savedEmail} | Error={gex.Message}");
                Syderio.Helpers.Logger.Info("[AUTO-LOGIN] Performing automatic logout due to invalid credentials");
                Syderio.Helpers.OfflineCache.ClearUserContext();
                Syderio.Services.DriveManager.CleanupStaleLocals();
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[AUTO-LOGIN] Unexpected error during login | Email={savedEmail} | Error={ex.Message}");
                Syderio.Helpers.Logger.Info("[STARTUP] driveapp-branch | downloads | offline-mode");
            }
            finally
            {
                // If we reached here without confirming a connection, default to
                // offline-first: paint what's on disk and let the next refresh
                // upgrade once the network is back.
                Syderio.Helpers.Logger.Info($"[STARTUP] Continuing with offline-first mode | Email={savedEmail}");
            }
        }
        else
        {
            // No saved email/pass â‡’ the "Please login/create account at
            // supabase.com" landing. Persisted as an EXPLICIT boolean
            // because a brand-new install is indistinguishable from a
            // returning user inside this handler (the save row is absent
            // either way) - raising the flag
            // here lets the routing block below swap WelcomeSplashWindow
            // for FirstLoginWelcome on the very first launch, regardless
            // of the internet state, so the welcome never flashes then
            // disappears into the login page.
            Syderio.Helpers.OfflineCache.PutMetaValue(
                FirstLoginWelcome.NeedsAccountFlag, "1");
            Syderio.Helpers.Logger.Info("[AUTO-LOGIN] No save login - driveapp=offline mode");
        }

        // ─── Check for a saved session (old path – kept as fallback) ───
        // Skip this when we've already attempted the primary saved-credentials
        // login above, because a second RestoreSessionAsync call can return
        // a stale "logged out" state before the first login has propagated,
        // causing a spurious logout right after a successful login.
        if ((string.IsNullOrWhiteSpace(savedEmail) || string.IsNullOrWhiteSpace(savedPass)) &&
            !Syderio.Services.SupabaseClient.SignOutRequestedThisSession)
        {
            splash.SetStatus("Checking session\u2026");
            await _supabase.RestoreSessionAsync();
            if (IsAuthenticated)
            {
                Syderio.Helpers.Logger.Info($"[FALLBACK-LOGIN] Session restored via RestoreSessionAsync | Email={_supabase.User?.Email}");
                splash.Close();
                var mainWin = new MainWindow();
                if (AppLaunchOptions.TryConsumePs2OpenDriveRequest(out _))
                {
                    AppLaunchOptions.SkipFloDriveAutoConfig = true;
                    mainWin.OpenAndCloseFloDrivePreview();
                }
                else
                {
                    mainWin.Show();
                }
                IsFreshLogin = true;
                _appReadyTcs.TrySetResult(IsAuthenticated);
                return;
            }
        }

        // â”€â”€ SharePoint preview opens before FloDrive, then returns to the signed-out login controls â”€â”€
        if (SupabaseClient.SignOutRequestedThisSession &&
            AppLaunchOptions.ConsumeLogoutSharePointPreviewRequest())
        {
            splash.SetStatus("Opening SharePoint preview\u2026");
            var logoutPreview = new MainWindow();
            logoutPreview.OpenAndCloseSharePointPreview();
            _appReadyTcs.TrySetResult(false);
            splash.Close();
            return;
        }

        if (SupabaseClient.SignOutRequestedThisSession)
        {
            Syderio.Helpers.Logger.Info("[LOGOUT] skipping FloDrive auto Config/ready and opening login window");
        }

        // ─── No session – show login window ───
        splash.SetStatus("Opening Login...");
        var loginWindow = new Syderio.Views.LoginWindow();
        loginWindow.Show();
        _appReadyTcs.TrySetResult(false);

        // Close the splash BEFORE the first-login welcome if one is pending,
        // so the first-login voice + welcome window owns the foreground the
        // moment login returns (no splash sitting behind it). Returning users
        // still keep the splash until the FloDrive landing shows below.
        if (isFirstLogin)
            splash.Close();

        // ─── Pending ZIP/attachment workflows after a fresh login ───
        LoginWindow.NotifyFreshLogin(loginWindow);

        // ------- PS2: FLOVW_ZIPBROW -------
        // If the user clicked a ZIP file in FloVanity and chose "Use in Syderio",
        // show the ZIP Browser window now that the session is ready.
        if (Syderio.Views.ZipBrowserWindow.PendingZipRequested)
        {
            Syderio.Helpers.Logger.Info($"[ZIPBROW] pending ZIP detected after fresh login; showing ZIP Browser");
            Syderio.Views.ZipBrowserWindow.PendingZipRequested = false;
            GuiLogger.Info(">special<PS2_ZIP_BROWSER_OPEN>");
            var zipWin = new Syderio.Views.ZipBrowserWindow();
            zipWin.Owner = loginWindow;
            zipWin.Show();
        }

        // ------- PS2: FLOVW_ATTACH -------
        // If the user clicked a file to reveal in the Mail module, close
        // LoginWindow and open MainWindow preloaded with the email reveal.
        // The PendingAttachmentRequest static survives across windows.
        if (Syderio.Views.MainWindow.PendingAttachmentRequest != null)
        {
            Syderio.Helpers.Logger.Info($"[ATTACH ROUTE] pending attachment reveal detected after fresh login");
            loginWindow.OpenEmailRevealModeNoLogout();
            if (!isFirstLogin)
                splash.Close();
            return;
        }

        // Offline-first login handoff (fresh install only): when the saved
        // credentials failed to authenticate and there is no usable cache,
        // LoginWindow.OnLoginSucceeded is about to RUN AN "INITIAL MODULES"
        // RESTORE SEQUENCE (one welcome per module type, one by one). It
        // must own the first-open - suppress the FloDrive
        // first-run welcome, its folder picker, and the auto explorer open
        // so FloDrive does not stack on top of that module sequence.
        var hasUsableCache = Syderio.Helpers.OfflineCache.RestoreFull();
        if (!hasUsableCache)
        {
            Syderio.Helpers.Logger.Info("[APP HANDOFF] no usable cache + failed login -> suppressing FloDrive first-open; LoginWindow.OnLoginSucceeded will run the initial module restore");
            loginWindow.IsOpen = false;
            return;
        }

        // ------- Returning-user FloDrive landing (daily opening) -------
        // With valid saved credentials + a usable restored cache the login
        // hand-off above does not run. Close the splash (fresh-install
        // First-Login case keeps the splash Voice-Guided welcome handler
        // opens it just before welcome),
        // pin the Office-style main window as Application.Current.MainWindow
        // (the default MainWindow is still "the last window closed", which
        // would leave OpenFloDriveSilentlyAsync hidden behind it) and let
        // the FloDrive pane paint on the login screen.
        // When nothing is downloaded yet but FloDrive is enabled, open it
        // anyway - its first-run welcome popup guides the user to pick an
        // allocated folder - instead of landing on a blank window that
        // needs a click first.
        // ## : first-time login after Allow Drive Setup consent
        // always routes through the welcome popup + folder picker first
        // (the user clicked Yes; they must see and confirm before any
        // download/auto-open), overriding the auto-open path below.
        if (!isFirstLogin && FloDriveSettings.Load().SyncEnabled)
        {
            loginWindow.IsOpen = false;
            var main = new MainWindow();
            try { Application.Current.MainWindow = main; } catch { }
            if (AppLaunchOptions.ConsumeFreshLoginConsent())
            {
                Syderio.Helpers.Logger.Info(
                    "[APP START] forced Drive overview route after fresh-login consent");
                main.ShowFreshLoginConsentDriveOverview();
            }
            else
            {
                main.OpenFloDriveSilentlyAsync();
            }
        }
        splash.Close();
    }

    // Recovers Planner tasks missing from the cloud, retrying while the
    // shared Planner files are still incomplete, and reconciles afterwards.
    private static async Task ReconcilePlannerCloudAsync(PlannerSync plannerSyncForReconcile)
    {
        try
        {
            int attempts = 0;
            PlannerRecoveryResult result;
            while (true)
            {
                result = await plannerSyncForReconcile.RecoverMissingCloudTasksAsync(default);
                attempts++;
                if (attempts == 1)
                {
                    await plannerSyncForReconcile.ReconcileAllToCloudAsync(default);
                }
                if (!PlannerCloudRecoveryRetryPolicy.ShouldRetry(result.Outcome, attempts))
                {
                    break;
                }
                var delay = PlannerCloudRecoveryRetryPolicy.NextDelay(attempts).Value;
                Syderio.Helpers.Logger.Info(
                    $"[PlannerSync] cloud recovery will try again in {delay.TotalMinutes:0} minute(s) (attempt {attempts + 1} of 8).");
                await Task.Delay(delay);
            }
            if (result.Outcome == PlannerRecoveryOutcome.DeferredSourceIncomplete)
            {
                Syderio.Helpers.Logger.Info(
                    $"[PlannerSync] cloud recovery skipped: the shared Planner files were still incomplete after {attempts} tries in this session.");
                return;
            }
            if (attempts > 1 && result.Recovered > 0)
            {
                await plannerSyncForReconcile.ReconcileAllToCloudAsync(default);
            }
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("Planner cloud reconcile failed: " + ex.Message);
        }
    }

    private void HandleFloDriveFilterUpdateRequest()
    {
        if (FloDriveWindowManager.IsOpen)
        {
            FloDriveWindowManager.ReapplyFloDriveFilter?.Invoke();
            return;
        }

        // Surface the new FALLBACK-branch slot in the grid. The branch is written
        // into the DB but FloDrive has nothing to look at when not running.
        // markers queued for complete/cancel are flushed in one pass on the
        // next successful pull (RunPullAsync -> CloudMarkerOps.ApplyFloDrivePendingAsync)
        // so an off-screen grid retains its cached archive + its cached _FLO-V integrity
        // sidecar instead of pounding the cloud with a HEAD probe.
        // If busy, the handler will pick up both on its next RunPullAsync pass.
        FloDriveSyncCoordinator.ReapplyFloDriveFilterAfterTenancyStampsAsync();
    }
}
