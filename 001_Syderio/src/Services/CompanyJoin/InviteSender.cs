using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// What one press of "Send invites" came to. <see cref="Error"/> is set only when nothing was
    /// sent; <see cref="Lines"/> holds one line per address the server answered for;
    /// <see cref="MailFailed"/> says the invitations were saved but the email did not go out.
    /// </summary>
    public sealed record InviteSendResult(bool Ok, string? Error, IReadOnlyList<string> Lines, bool MailFailed);

    /// <summary>
    /// Sends the invitations typed into a box, one address per line (commas and semicolons work
    /// too): the server saves them, then the notifier emails them. Shared by the first setup and
    /// the People page so both send the same way.
    /// </summary>
    public sealed class InviteSender
    {
        private readonly ICompanyJoinClient _client;
        private readonly IJoinNotifier _notifier;

        public InviteSender(ICompanyJoinClient client, IJoinNotifier notifier)
        {
            _client = client;
            _notifier = notifier;
        }

        /// <summary>The distinct addresses in the typed text, in the order typed.</summary>
        public static IReadOnlyList<string> ParseEmails(string? text) =>
            (text ?? "")
                .Split(new[] { '\n', '\r', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Where(e => e.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        public async Task<InviteSendResult> SendAsync(string text)
        {
            var emails = ParseEmails(text);
            if (emails.Count == 0)
                return new InviteSendResult(false, "Type at least one email address.", Array.Empty<string>(), false);
            // The same plain test as the create-account box: an @ and a dot.
            string? bad = emails.FirstOrDefault(e => e.Length < 5 || !e.Contains('@') || !e.Contains('.'));
            if (bad != null)
                return new InviteSendResult(false, $"\"{bad}\" does not look like an email address.", Array.Empty<string>(), false);

            var created = await _client.CreateInvitesAsync(emails).ConfigureAwait(false);
            if (!created.Ok)
                return new InviteSendResult(false, JoinMessages.Describe(created.Reason, JoinContext.Invite), Array.Empty<string>(), false);

            var lines = created.Results.Select(r => $"{r.Email}: {OutcomeLabel(r.Result)}").ToList();
            var ids = created.Results.Where(r => r.InviteId.HasValue).Select(r => r.InviteId!.Value).ToList();
            bool mailFailed = false;
            if (ids.Count > 0)
            {
                try { mailFailed = !await _notifier.NotifyInvitesAsync(ids).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    Logger.Info("[CompanyJoin] Invite emails failed (" + ex.GetType().Name + ").");
                    mailFailed = true;
                }
            }
            return new InviteSendResult(true, null, lines, mailFailed);
        }

        /// <summary>The server's word for one address, as the owner reads it.</summary>
        public static string OutcomeLabel(string result) => result switch
        {
            "invited" => "invited",
            "already_invited" => "already invited",
            "already_member" => "already in the company",
            _ => (result ?? "").Replace('_', ' '),
        };
    }
}
