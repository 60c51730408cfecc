/*
 * A WPF window for managing who belongs to a company. It lists pending invitations and join
 * requests, sends new invites, revokes invites, accepts or declines requests, and switches the
 * owner's email domain on or off. ReloadAsync is the central refresh: it fetches both lists, fills
 * the two item lists, then loads the domain state, and each list-changing action calls it after
 * its server call. The fields _company, _domain and _domainOn carry state between the reload and
 * the click handlers. Because ReloadAsync clears the status line first, handlers that report an
 * error write it only after the reload has finished.
 */
using Syderio.Helpers;
using Syderio.Services.CompanyJoin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Syderio.Modules.Personnel.Views
{
    public partial class PeopleWindow : Window
    {
        /// <summary>
        /// Every list, revoke, domain and decision call goes through this client.
        /// </summary>
        private readonly ICompanyJoinClient _client;
        /// <summary>
        /// The invite sender is built over the same client, plus the notifier. SendInvites_Click
        /// hands it the raw text from the invite box.
        /// </summary>
        private readonly InviteSender _sender;
        /// <summary>
        /// The watcher may be null, so DecideAsync checks it before asking it to refresh.
        /// </summary>
        private readonly JoinRequestWatcher _watcher;
        /// <summary>
        /// Only decides whether the domain button is shown. Non-owners still see the domain row and
        /// its text.
        /// </summary>
        private readonly bool _isOwner;

        /// <summary>
        /// Starts as the constructor name or a fallback phrase. A reload replaces it with a
        /// non-blank server name, and the accept question uses it.
        /// </summary>
        private string _company;
        /// <summary>
        /// Stays null until LoadDomainAsync finds a usable non-public owner domain. Domain_Click
        /// does nothing while it is null.
        /// </summary>
        private string _domain;
        /// <summary>
        /// Set from the claimed-domain list on load. After a successful claim or release it is
        /// flipped locally, without a reload.
        /// </summary>
        private bool _domainOn;

        /// <summary>
        /// Opens the office's people window. <paramref name="openOnRequests"/> opens
        /// straight onto the requests tab; otherwise it opens on invitations.
        /// </summary>
        public PeopleWindow(ICompanyJoinClient client, IJoinNotifier notifier,
                            JoinRequestWatcher watcher, string companyName,
                            bool isOwner, bool openOnRequests)
        {
            InitializeComponent();

            _client = client;
            _sender = new InviteSender(client, notifier);
            _watcher = watcher;
            _isOwner = isOwner;
            _company = string.IsNullOrWhiteSpace(companyName) ? "your company" : companyName;

            Title = "People";
            TxtTitle.Text = "People";
            BtnTabInvites.Content = "Invites";
            BtnTabRequests.Content = "Join requests";
            LblInviteMore.Text = "Invite more";
            BtnSendInvites.Content = "Send invites";

            TxtNoInvites.Text = "No invitations yet.";
            TxtNoRequests.Text = "No one is waiting to join.";

            // The tab is chosen before any loading happens, so the window opens on the requested
            // panel even if the load later fails.
            ShowTab(openOnRequests);

            // Each open should refresh.
            Loaded += async (_, _) =>
            {
                // Brings the window to the front before the awaited network calls start.
                Activate();
                await ReloadAsync();
            };
        }

        // Tabs

        private void ShowTab(bool requests)
        {
            InvitesPanel.Visibility = requests ? Visibility.Collapsed : Visibility.Visible;
            RequestsPanel.Visibility = requests ? Visibility.Visible : Visibility.Collapsed;
            // The selected tab keeps the purple.
            BtnTabInvites.Background = requests ? Brush("#3A3A5E") : Brush("#7C3AED");
            BtnTabRequests.Background = requests ? Brush("#7C3AED") : Brush("#3A3A5E");
        }

        /// <summary>
        /// Each call builds a new brush by parsing the hex string. The cast expects the converter
        /// to return a solid colour brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
            (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);

        private void TabInvites_Click(object sender, RoutedEventArgs e) => ShowTab(false);

        private void TabRequests_Click(object sender, RoutedEventArgs e) => ShowTab(true);

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Passing null clears the status line.
        /// </summary>
        private void SetStatus(string? text) => TxtStatus.Text = text ?? "";

        // Load

        private async Task ReloadAsync()
        {
            // Clearing here wipes any earlier error. For that reason, callers that report failures
            // set the status after awaiting this method.
            SetStatus(null);
            try
            {
                // The two calls run one after another. The request list is still fetched when the
                // invite list fails.
                var invites = await _client.ListTenantInvitesAsync();
                var requests = await _client.ListTenantJoinRequestsAsync();

                // Only show the error banner when neither list loaded.
                if (!invites.Ok && !requests.Ok)
                {
                    // The invite failure reason is used first, and the request reason only when
                    // that one is null. Both are described in the invite context. On this path the
                    // domain is not reloaded, so the domain row keeps its previous state.
                    SetStatus(JoinMessages.Describe(invites.Reason ?? requests.Reason,
                                                    JoinContext.Invite));
                    return;
                }

                if (invites.Ok)
                {
                    // A blank server name keeps the current _company.
                    if (!string.IsNullOrWhiteSpace(invites.CompanyName))
                        _company = invites.CompanyName;

                    var invRows = PeopleRows.Invites(invites);
                    InviteList.ItemsSource = invRows;
                    // When the list is empty, the placeholder text shows instead.
                    TxtNoInvites.Visibility = invRows.Count == 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                if (requests.Ok)
                {
                    var reqRows = PeopleRows.Requests(requests);
                    RequestList.ItemsSource = reqRows;
                    TxtNoRequests.Visibility = reqRows.Count == 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }

                // The domain is loaded only when at least one list loaded.
                await LoadDomainAsync();
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                Logger.Info($"[CompanyJoin] People window load failed ({ex.GetType().Name}).");
                SetStatus(JoinMessages.Describe("unexpected", JoinContext.General));
            }
        }

        private async Task LoadDomainAsync()
        {
            var info = await _client.GetCompanyDomainAsync();
            // The row is hidden when the call fails, when the domain is public, or when the owner
            // domain is blank. In those cases _domain keeps its earlier value.
            if (!info.Ok || info.IsPublic || string.IsNullOrWhiteSpace(info.OwnerDomain))
            {
                // A public address has nothing to switch on.
                DomainRow.Visibility = Visibility.Collapsed;
                return;
            }

            _domain = info.OwnerDomain;
            // The match ignores case, so an owner domain of "Example.com" counts as on when
            // "example.com" is in the claimed list.
            _domainOn = info.ClaimedDomains.Contains(_domain, StringComparer.OrdinalIgnoreCase);
            ShowDomain();
        }

        private void ShowDomain()
        {
            DomainRow.Visibility = Visibility.Visible;
            TxtDomain.Text = JoinText.DomainSwitched(_domain ?? "", _domainOn);
            BtnDomain.Content = _domainOn ? "Switch off" : "Switch on";
            BtnDomain.Visibility = _isOwner ? Visibility.Visible : Visibility.Collapsed;
        }

        // Actions

        private async void Revoke_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the clicked element's DataContext. Any other sender or context is
            // ignored.
            if ((sender as FrameworkElement)?.DataContext is not InviteRow row) return;

            if (MessageBox.Show(this, JoinText.RevokeQuestion(row.Email), "People",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The reload runs before the failure is reported, so the reload's status clear does
            // not erase the error.
            var result = await _client.RevokeInviteAsync(row.Id);
            await ReloadAsync();
            if (!result.Ok)
                SetStatus(JoinMessages.Describe(result.Reason, JoinContext.Invite));
        }

        private async void SendInvites_Click(object sender, RoutedEventArgs e)
        {
            TxtInviteResults.Text = "";
            // The button is disabled to block a second send while the first is awaited. The
            // finally block turns it back on on every path.
            BtnSendInvites.IsEnabled = false;
            try
            {
                var result = await _sender.SendAsync(TxtInvites.Text);
                if (!result.Ok)
                {
                    TxtInviteResults.Text = result.Error
                        ?? JoinMessages.Describe("unexpected", JoinContext.General);
                    return;
                }

                // The result lines are copied so the mail note can be appended without changing
                // the result object.
                var lines = new List<string>(result.Lines);
                // A mail failure still counts as Ok, because the invites themselves were saved.
                if (result.MailFailed)
                {
                    // Say what was saved, and how else it gets sent, in one line.
                    lines.Add("Invites saved, but the email could not be sent. " +
                              "Ask them to install SydeRio from downloads.example/download.html.");
                }
                TxtInviteResults.Text = string.Join(Environment.NewLine, lines);
                // The input is cleared only after a successful send. On failure the text stays so
                // it can be corrected.
                TxtInvites.Clear();

                await ReloadAsync();
            }
            catch (Exception ex)
            {
                Logger.Info($"[CompanyJoin] Invite more failed ({ex.GetType().Name}).");
                TxtInviteResults.Text = JoinMessages.Describe("unexpected", JoinContext.General);
            }
            finally
            {
                BtnSendInvites.IsEnabled = true;
            }
        }

        private async void Domain_Click(object sender, RoutedEventArgs e)
        {
            if (_domain == null) return;
            BtnDomain.IsEnabled = false;
            TxtDomainStatus.Text = "";
            try
            {
                // Releases when the domain is currently on and claims when it is off. _domainOn
                // changes only if the call succeeds.
                if (_domainOn)
                {
                    var release = await _client.ReleaseMyDomainAsync();
                    if (release.Ok)
                    {
                        _domainOn = false;
                    }
                    else
                    {
                        TxtDomainStatus.Text =
                            JoinMessages.Describe(release.Reason, JoinContext.Domain);
                    }
                }
                else
                {
                    var claim = await _client.ClaimMyDomainAsync();
                    if (claim.Ok)
                    {
                        _domainOn = true;
                    }
                    else
                    {
                        // A taken domain gets its own line naming the domain. Other reasons go
                        // through the generic domain messages.
                        TxtDomainStatus.Text = claim.Reason == "domain_taken"
                            ? JoinText.DomainTakenLine(_domain)
                            : JoinMessages.Describe(claim.Reason, JoinContext.Domain);
                    }
                }
                // Runs after success or failure to refresh the label and button text from
                // _domainOn. No server reload happens here.
                ShowDomain();
            }
            finally
            {
                BtnDomain.IsEnabled = true;
            }
        }

        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RequestRow row) return;

            if (MessageBox.Show(this, JoinText.AcceptQuestion(row.Name, row.Email, _company),
                    "People", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }
            await DecideAsync(row, accept: true);
        }

        private async void Decline_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RequestRow row) return;

            if (MessageBox.Show(this, JoinText.DeclineQuestion(row.Name, row.Email),
                    "People", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }
            await DecideAsync(row, accept: false);
        }

        /// <summary>
        /// Accept and decline share this path and differ only in the flag sent to the server.
        /// </summary>
        private async Task DecideAsync(RequestRow row, bool accept)
        {
            try
            {
                var result = await _client.DecideJoinRequestAsync(row.Id, accept);
                await ReloadAsync();
                if (!result.Ok)
                    SetStatus(JoinMessages.Describe(result.Reason, JoinContext.Decision));
                // The watcher refresh is started but not awaited, so this method does not wait for
                // it.
                if (_watcher != null) _ = _watcher.RefreshAsync();
            }
            catch (Exception ex)
            {
                Logger.Info($"[CompanyJoin] Decision failed ({ex.GetType().Name}).");
                SetStatus(JoinMessages.Describe("unexpected", JoinContext.General));
            }
        }
    }
}
