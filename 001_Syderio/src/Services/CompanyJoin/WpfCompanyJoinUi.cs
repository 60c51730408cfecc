using System;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Services.OwnerSetup;
using Syderio.Views;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// The <see cref="ICompanyJoinUi"/> the main window uses. It shows the join
    /// dialogs and the waiting window, and hands the owner setup to
    /// <see cref="OwnerSetupHost"/>.
    /// </summary>
    internal sealed class WpfCompanyJoinUi : ICompanyJoinUi
    {
        private readonly App _app;
        private readonly SupabaseClient _supabase;
        private readonly ICompanyJoinClient _client;
        private readonly IJoinNotifier _notifier;

        public WpfCompanyJoinUi(App app, SupabaseClient supabase,
                                ICompanyJoinClient client,
                                IJoinNotifier notifier)
        {
            _app = app;
            _supabase = supabase;
            _client = client;
            _notifier = notifier;
        }

        /// <summary>The app's dispatcher.</summary>
        private System.Windows.Threading.Dispatcher UiThread => _app.Dispatcher;

        private Task<T> OnUi<T>(Func<T> work)
            => UiThread.CheckAccess() ? Task.FromResult(work()) : UiThread.InvokeAsync(work).Task;

        /// <summary>The visible main window, or null when it is out of sight.</summary>
        private Window? VisibleOwner()
        {
            Window? owner = _app.MainWindow;
            return owner is { IsVisible: true } ? owner : null;
        }

        /// <summary>Shows a dialog, owned by the visible main window when there is one.</summary>
        private void Show(Window dialog)
        {
            Window? owner = VisibleOwner();
            // A window cannot own itself, and a hidden owner would leave the dialog out of sight,
            // so both are skipped.
            if (owner is not null && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
            dialog.ShowDialog();
        }

        public Task<NoCompanyAnswer> ShowNoCompanyAsync(NoCompanyScreen screen)
            => OnUi(() =>
            {
                var window = new NoCompanyWindow(screen);
                Show(window);
                return window.Answer;
            });

        public Task<WaitingAnswer> ShowWaitingAsync(WaitingScreen screen, Func<Task<WaitingEvaluation>> check)
            => OnUi(() =>
            {
                var window = new JoinWaitingWindow(screen, check);
                Show(window);
                return window.Answer;
            });

        public Task<NewCompanyAnswer> AskNewCompanyAsync(NewCompanyScreen screen)
            => OnUi(() =>
            {
                var window = new CreateCompanyDialog(screen);
                Show(window);
                return window.Answer;
            });

        public Task ShowNoticeAsync(string title, string message)
            => OnUi(() =>
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            });

        public async Task<bool> SignOutAsync()
        {
            // The outer await reaches the UI thread, the inner one waits for the sign-out task
            // that started there.
            await await UiThread.InvokeAsync(() => _app.SignOutAndRestartAsync());
            // Success is judged by the session actually being gone, not by the call returning.
            return !_supabase.IsSignedIn;
        }

        /// <summary>Runs the owner setup from its start.</summary>
        public Task RunOwnerFirstSetupAsync(OwnerSetupRequest request)
            => RunOwnerSetupAsync(request, null, null);

        /// <summary>
        /// Runs the owner setup. <paramref name="continueFrom"/> resumes at a given step
        /// rather than the beginning, <paramref name="owner"/> overrides the main window
        /// the dialogs sit over.
        /// </summary>
        internal async Task RunOwnerSetupAsync(OwnerSetupRequest request,
                                               OwnerSetupStep? continueFrom, Window? owner = null)
        {
            try
            {
                // The company is read first when it is not known yet.
                if (!TenantContext.IsKnown)
                {
                    // The reload is started on the UI thread and awaited outside it.
                    await (await UiThread.InvokeAsync(() => CompanyJoinStartup.ReloadCompanyAsync()))
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A failed read still lets the setup open; it is only logged.
                Syderio.Helpers.Logger.Info("[CompanyJoin] The company reads before the first setup failed (" + ex.GetType().Name + ").");
            }

            await OnUi(() =>
            {
                OwnerSetupHost.Show(_app, _supabase, _client, _notifier, request,
                                    continueFrom, owner ?? VisibleOwner());
                return true;
            }).ConfigureAwait(false);
        }
    }
}
