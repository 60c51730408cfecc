/*
 * Runs the owner's first setup screen: inviting staff and, where possible, claiming the company's
 * email domain. On load it asks the server for the domain and shows the tick only for a non-public
 * owner domain, starting it on when that domain is already claimed. Changing the tick makes no
 * call. The choice is applied only on leaving, where CompanyJoinPolicy turns the domain, tick,
 * claimed and sent flags into claim, release or nothing, and ApplyDomainChoiceAsync carries that
 * out. Sending invites sets _sent, which feeds both the leave button's caption and the dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Syderio.Services.CompanyJoin;

namespace Syderio.Views
{
    /// <summary>
    /// The owner's first screen after claiming a company.
    /// </summary>
    public partial class FirstSetupWindow : Window
    {
        private readonly ICompanyJoinClient _client;
        private readonly InviteSender _sender;
        private readonly string _company;
        private readonly Action? _openCompanySettings;

        private string? _domain;      // set only when there is a company email domain
        private bool _alreadyClaimed; // the domain is already claimed
        /// <summary>
        /// True only while SetTick writes the checkbox, so Domain_Changed can tell its own change
        /// from the owner's click.
        /// </summary>
        private bool _settingTick;
        /// <summary>
        /// Set after the first successful send and never cleared. It becomes the DialogResult.
        /// </summary>
        private bool _sent;
        /// <summary>
        /// Guards LeaveAsync against a second click while the first is still waiting on the server.
        /// </summary>
        private bool _leaving;

        public FirstSetupWindow(
            ICompanyJoinClient client,
            IJoinNotifier notifier,
            OwnerSetupRequest request,
            Action? openCompanySettings = null)
        {
            InitializeComponent();
            _client = client;
            // The invite sender works through the same client as the domain calls.
            _sender = new InviteSender(client, notifier);
            _company = request.CompanyName;
            _openCompanySettings = openCompanySettings;

            TxtTitle.Text = JoinText.SetupTitle(_company);
            TxtCompany.Text = _company;

            // Only when there is a way to open the company settings.
            BtnChange.Content = "Change";
            BtnChange.Visibility = openCompanySettings == null
                ? Visibility.Collapsed
                : Visibility.Visible;

            TxtDomainNote.Text = "You still accept each person yourself.";
            LblInvite.Text = "Invite your staff. Type one email address per line.";
            BtnSend.Content = "Send invites";
            BtnSkip.Content = "Skip for now";

            // LoadDomainAsync catches its own failures, so this async handler cannot throw out of
            // the Loaded event.
            Loaded += async (_, _) =>
            {
                Activate();
                await LoadDomainAsync();
            };
        }

        /// <summary>Show the tick only when there is a company email domain.</summary>
        internal async Task LoadDomainAsync()
        {
            try
            {
                var info = await _client.GetCompanyDomainAsync();
                // A failed call, a public domain or a blank domain leaves _domain null, and every
                // later domain step then treats the company as having no domain.
                if (!info.Ok || info.IsPublic || string.IsNullOrWhiteSpace(info.OwnerDomain))
                {
                    return;
                }
                _domain = info.OwnerDomain;
                TxtDomainOption.Text = JoinText.DomainOption(_domain, _company);
                DomainPanel.Visibility = Visibility.Visible;

                // The match ignores case, so "Example.com" counts as claimed when "example.com" is
                // in the list.
                _alreadyClaimed = info.ClaimedDomains.Contains(_domain, StringComparer.OrdinalIgnoreCase);
                // The tick starts on only when the domain is already claimed. SetTick hides
                // this from Domain_Changed, so the caption is refreshed by hand next.
                SetTick(_alreadyClaimed);
                UpdateLeaveButton();
            }
            catch (Exception ex)
            {
                Logger.Info("[CompanyJoin] First setup domain step failed (" + ex.GetType().Name + ").");
                // Leave the tick hidden. Nothing is claimed.
            }
        }

        private void SetTick(bool on)
        {
            // The flag is raised around the write so that Domain_Changed returns early for this
            // change.
            _settingTick = true;
            ChkDomain.IsChecked = on;
            _settingTick = false;
        }

        private void UpdateLeaveButton()
        {
            // The caption is worked out again from the current four facts each time, instead of
            // being kept as state.
            var saysDone = CompanyJoinPolicy.LeaveButtonSaysDone(
                _domain != null, ChkDomain.IsChecked == true, _alreadyClaimed, _sent);
            BtnSkip.Content = saysDone ? "Done" : "Skip for now";
        }

        /// <returns>
        /// True when the domain matches what was asked. The caller stays on
        /// the screen on false, so the one claimed-elsewhere line is read
        /// before the window closes.
        /// </returns>
        private async Task<bool> ApplyDomainChoiceAsync(
            CompanyJoinPolicy.DomainAction action)
        {
            // Any old status line is cleared first, so a failure from an earlier try is not left
            // showing after a retry.
            TxtDomainStatus.Visibility = Visibility.Collapsed;

            if (action == CompanyJoinPolicy.DomainAction.Claim)
            {
                var result = await _client.ClaimMyDomainAsync();
                if (result.Ok)
                {
                    _alreadyClaimed = true;
                    return true;
                }
                // Only a genuine refusal unticks the box, because the claim did not happen. A
                // technical failure leaves the owner's tick as it was, so they can try again.
                if (!JoinReason.IsTechnical(result.Reason))
                {
                    SetTick(false);
                }
                // A taken domain gets its own line naming the domain. Every other reason uses the
                // shared domain wording.
                TxtDomainStatus.Text = result.Reason == "domain_taken"
                    ? JoinText.DomainTakenLine(_domain ?? "")
                    : JoinMessages.Describe(result.Reason, JoinContext.Domain);
                TxtDomainStatus.Visibility = Visibility.Visible;
                return false;
            }

            if (action == CompanyJoinPolicy.DomainAction.Release)
            {
                var result = await _client.ReleaseMyDomainAsync();
                if (result.Ok)
                {
                    _alreadyClaimed = false;
                    return true;
                }
                // Only a genuine refusal puts the tick back. A dead
                // connection says nothing about the choice and leaves it
                // where the owner put it.
                if (!JoinReason.IsTechnical(result.Reason))
                {
                    SetTick(true);
                }
                TxtDomainStatus.Text = JoinMessages.Describe(result.Reason, JoinContext.Domain);
                TxtDomainStatus.Visibility = Visibility.Visible;
                return false;
            }

            // Any other action needs no call of its own.
            return true;
        }

        // ---- Events ----------------------------------------------------

        private void Domain_Changed(object sender, RoutedEventArgs e)
        {
            // Skips writes made by SetTick, and any event that fires while no domain is shown.
            if (_settingTick || _domain == null)
            {
                return;
            }
            UpdateLeaveButton();
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            // The button stays disabled while the send is in flight, so a double click cannot send
            // the invites twice.
            BtnSend.IsEnabled = false;
            try
            {
                var result = await _sender.SendAsync(TxtInvites.Text);
                if (!result.Ok)
                {
                    // The sender's own error text is preferred, with the general wording used when
                    // it gives none.
                    TxtError.Text = result.Error ?? JoinMessages.Describe("unexpected",
                        JoinContext.General);
                    TxtError.Visibility = Visibility.Visible;
                    return;
                }

                // The lines are copied so that adding the mail-failed note leaves result.Lines
                // unchanged.
                var lines = new List<string>(result.Lines);
                if (result.MailFailed)
                {
                    lines.Add("Invites saved, but the email could not be sent. "
                        + "Ask them to install SydeRio from syderio.example/download.html.");
                }
                TxtResults.Text = string.Join(Environment.NewLine, lines);
                TxtResults.Visibility = Visibility.Visible;
                // Clearing the box after success means pressing Send again does not invite the
                // same addresses a second time.
                TxtInvites.Clear();
                _sent = true;
                UpdateLeaveButton();
            }
            catch (Exception ex)
            {
                Logger.Info("[CompanyJoin] Send invites failed (" + ex.GetType().Name + ").");
                TxtError.Text = JoinMessages.Describe("unexpected", JoinContext.General);
                TxtError.Visibility = Visibility.Visible;
            }
            finally
            {
                BtnSend.IsEnabled = true;
            }
        }

        /// <summary>
        /// Apply the tick. Returns false when the tick was refused so the
        /// owner is not closed out from under the action.
        /// </summary>
        internal async Task<bool> LeaveAsync()
        {
            if (_leaving)
            {
                // A leave already running reports false, so Skip_Click does not close the window
                // underneath it.
                return false;
            }
            _leaving = true;
            BtnSkip.IsEnabled = false;
            try
            {
                // The policy is asked twice: first whether the button means done, then which
                // domain action follows from that and the three flags.
                var action = CompanyJoinPolicy.DomainActionOnLeave(
                    CompanyJoinPolicy.LeaveButtonSaysDone(
                        _domain != null, ChkDomain.IsChecked == true, _alreadyClaimed, _sent),
                    _domain != null,
                    ChkDomain.IsChecked == true,
                    _alreadyClaimed);
                // On false the window stays open, so the status line set in ApplyDomainChoiceAsync
                // can be read.
                var moved = await ApplyDomainChoiceAsync(action);
                // The claim result or a reset tick may have changed the facts, so the caption is
                // refreshed.
                UpdateLeaveButton();
                return moved;
            }
            catch (Exception ex)
            {
                Logger.Info("[CompanyJoin] Done failed (" + ex.GetType().Name + ").");
                TxtDomainStatus.Text = JoinMessages.Describe("unexpected",
                    JoinContext.Domain);
                TxtDomainStatus.Visibility = Visibility.Visible;
                // An exception also keeps the window open, with the general domain message shown.
                return false;
            }
            finally
            {
                // Always put the button back.
                _leaving = false;
                BtnSkip.IsEnabled = true;
            }
        }

        private async void Skip_Click(object sender, RoutedEventArgs e)
        {
            if (await LeaveAsync())
            {
                // The window closes only after the domain step succeeds. Its result says whether
                // invites were sent, not whether a domain was claimed.
                DialogResult = _sent;
            }
        }

        private void Change_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a callback, and in that case the button is hidden anyway.
            _openCompanySettings?.Invoke();
        }
    }
}
