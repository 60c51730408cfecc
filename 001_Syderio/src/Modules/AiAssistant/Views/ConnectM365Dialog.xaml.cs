using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// Sign Flo into Microsoft 365 (Teams/calendar) via the device-code flow.
    ///
    /// Why device code and not a normal sign-in: Syderio is a small desktop
    /// app that doesn't (and shouldn't) ship a Microsoft client secret, so a
    /// browser might never be able to redirect back to it. Device-code lets
    /// the person do the sign-in in a browser and Flo just watch — no secret,
    /// no fragile redirect. They'll need an Application (client) ID from an
    /// Azure / Microsoft Entra app registration.
    /// </summary>
    public partial class ConnectM365Dialog : System.Windows.Window
    {
        private readonly GraphMeetingService _graph;
        private CancellationTokenSource? _cts;
        private GraphMeetingService.DeviceCode? _code;

        public ConnectM365Dialog(SyderioDatabase db)
        {
            InitializeComponent();
            _graph = new GraphMeetingService(db);
            TxtClientId.Text = _graph.ClientId;
            if (_graph.IsConnected) ShowConnected();
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The Guid check is what enforces the format; the length test just rejects short input
            // before parsing.
            string id = (TxtClientId.Text ?? "").Trim();
            if (id.Length < 20 || !Guid.TryParse(id, out _))
            {
                System.Windows.MessageBox.Show(this,
                    "Paste the Application (client) ID from your Azure app registration — it looks like a GUID (e.g. 11111111-2222-3333-4444-555555555555).",
                    "Client ID", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The ID is saved before sign-in starts, so it stays stored even if the sign-in fails
            // or is cancelled.
            _graph.SaveClientId(id, null);

            BtnConnect.IsEnabled = false;
            TxtStatus.Text = "Asking Microsoft for a sign-in code…";
            TxtCode.Visibility = Visibility.Collapsed;
            BtnOpenPage.Visibility = Visibility.Collapsed;

            // Either a device code comes back, or null with an optional failure message.
            var (dc, fail) = await _graph.BeginDeviceLoginAsync();
            if (dc == null)
            {
                TxtStatus.Text = "Couldn't start sign-in: " + (fail ?? "unknown error");
                BtnConnect.IsEnabled = true;
                return;
            }
            // Kept so the Open sign-in page button can re-copy the code and reopen the page later.
            _code = dc;

            TxtStatus.Text =
                "Click the button below (it copies the code and opens the Microsoft sign-in page), sign in as yourself, and paste/enter the code. "
                + "Leave this window open — it connects automatically.";
            TxtCode.Text = dc.UserCode;
            TxtCode.Visibility = Visibility.Visible;
            BtnOpenPage.Visibility = Visibility.Visible;
            BtnConnect.Content = "Waiting for sign-in…";

            // Open the sign-in page in their browser and put the code on the
            // clipboard straight away.
            OpenSignInPage();

            // Cancels any earlier wait still running, so two completions can't race to update the
            // status.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            try
            {
                // Waits until the sign-in finishes in the browser, fails, or the token is
                // cancelled by Disconnect, Close or another Connect.
                var (ok, err) = await _graph.CompleteDeviceLoginAsync(dc, _cts.Token);
                if (ok) ShowConnected();
                else
                {
                    TxtStatus.Text = "Sign-in didn't complete: " + (err ?? "please try again.");
                    BtnConnect.IsEnabled = true;
                    BtnConnect.Content = "Connect";
                }
            }
            catch (OperationCanceledException) { TxtStatus.Text = "Sign-in cancelled."; BtnConnect.IsEnabled = true; BtnConnect.Content = "Connect"; }
        }

        /// <summary>
        /// Called from the constructor when a stored sign-in already exists, and after a successful
        /// device login.
        /// </summary>
        private void ShowConnected()
        {
            TxtStatus.Text = "✓ Connected to Microsoft 365. Flo will now add a real Teams link to the meetings she sets up.";
            TxtStatus.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(167, 243, 208));   // #A7F3D0
            TxtCode.Visibility = Visibility.Collapsed;
            BtnOpenPage.Visibility = Visibility.Collapsed;
            BtnDisconnect.Visibility = Visibility.Visible;
            BtnConnect.IsEnabled = true;                                // let them switch account / reconnect
            BtnConnect.Content = "Reconnect";
        }

        /// <summary>Bring the sign-in page + code back up if they closed it (or
        /// switched away) before it auto-connected — without this, the only way
        /// to get at the code again was to cancel and start over.</summary>
        private void OpenPage_Click(object sender, RoutedEventArgs e) => OpenSignInPage();

        /// <summary>Copies the code and opens Microsoft's device-login page in
        /// the browser. Open the page regardless of clipboard problems — a
        /// clipboard failure (rare) shouldn't stop someone from signing in.</summary>
        private void OpenSignInPage()
        {
            if (_code == null) return;
            // Any clipboard failure is swallowed so the browser still opens.
            try { System.Windows.Clipboard.SetText(_code.UserCode); } catch { /* clipboard contention — harmless, the code is still shown on screen */ }
            try
            {
                // UseShellExecute is needed on .NET so a URL opens in the default browser rather
                // than being run as a file.
                Process.Start(new ProcessStartInfo(_code.VerificationUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // On failure the address is shown so the user can open it by hand.
                TxtStatus.Text = $"Open {_code.VerificationUri} yourself and enter the code above. ({ex.Message})";
            }
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            // Stops any pending sign-in wait first so it can't mark the dialog connected after
            // disconnecting.
            _cts?.Cancel();
            _graph.Disconnect();
            TxtStatus.Foreground = System.Windows.Media.Brushes.White;
            TxtStatus.Text = "Disconnected. Your Client ID is kept — click Connect to sign in again.";
            BtnDisconnect.Visibility = Visibility.Collapsed;
            BtnConnect.Content = "Connect";
            BtnConnect.IsEnabled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            // The owner gets true only if an account is connected when the dialog closes, whatever
            // happened before.
            DialogResult = _graph.IsConnected;
            Close();
        }
    }
}
