using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// <para>
    /// Follows one share from start to finish for the share card: read the rules, decide what the
    /// card at this place should show, make the link, change it, and stop it.
    /// </para>
    /// <para>
    /// The session answers every question but draws nothing. The card pushes the answers onto its
    /// controls and asks the session to act. That keeps the whole flow testable without a window.
    /// </para>
    /// </summary>
    public sealed class ShareSession
    {
        /// <summary>The day choices the card offers for "link ends after", shortest first.</summary>
        public static readonly IReadOnlyList<int> DayChoices = new[] { 1, 7, 30, 90 };

        /// <summary>
        /// Every cloud call, the clock, the actor and the token store come through this one
        /// context, so a test can swap them all at once.
        /// </summary>
        private readonly IShareContext _ctx;

        public ShareSession(IShareContext ctx, string fullPath)
        {
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            // A null path becomes empty so that DisplayName and LastPart never see null.
            FullPath = fullPath ?? "";
        }

        // -------- what the card is showing --------

        /// <summary>The path the owner right-clicked.</summary>
        public string FullPath { get; }

        /// <summary>
        /// Starts at the enum's default value until Start runs; Start sets Working at once and then
        /// one of Ready, Refused, NotSetUp or Failed.
        /// </summary>
        public ShareCardState State { get; private set; }

        /// <summary>Why the share was refused or failed; empty when the link is ready.</summary>
        public string Message { get; private set; } = "";

        /// <summary>
        /// null until the settings read succeeds; DisplayName and IsFolder fall back to the path
        /// while it is null.
        /// </summary>
        public ShareCheck Check { get; private set; }

        /// <summary>
        /// The settings the start-up read gave. A failed read leaves the defaults in place so the
        /// card can still say the right thing on screen.
        /// </summary>
        public ShareSettings Settings { get; private set; } = ShareSettings.Defaults;

        /// <summary>The link this card is showing, when there is one.</summary>
        public ShareLink Link { get; private set; }

        /// <summary>The link to copy.</summary>
        public string LinkUrl { get; private set; }

        /// <summary>The password to show, kept only while the card knows it.</summary>
        public string ShownPassword { get; private set; }

        /// <summary>When the link ends, as the card last set it.</summary>
        public ShareExpiryChoice Expiry { get; private set; }

        // -------- names --------

        /// <summary>
        /// The name as the server spells it in a sentence. The server's own name when the check passed,
        /// otherwise the last part of the path.
        /// </summary>
        public string DisplayName => Check?.Ok == true ? Check.DisplayName : LastPart(FullPath);

        /// <summary>
        /// False while Check is null, so a card that was refused before the check never offers
        /// folder-only choices.
        /// </summary>
        public bool IsFolder => Check?.Kind == "folder";

        /// <summary>True when the company's settings offer links with no end date.</summary>
        public bool CanOfferNoEndDate => Settings.OffersNoEndDate;

        /// <summary>The company's longest link, as an end time from now. null when the company sets no limit.</summary>
        public DateTime? LatestEndUtc(DateTime nowUtc)
        {
            var days = Settings.MaxExpiryDays;
            // Zero, a negative number and null all mean no limit. For example, 30 days from 1
            // March 00:00 UTC ends on 31 March 00:00 UTC.
            return days is > 0 ? nowUtc.AddDays(days.Value) : (DateTime?)null;
        }

        /// <summary>The day choices that fit inside the company's limit.</summary>
        public IReadOnlyList<int> AllowedDayChoices() =>
            DayChoices.Where(d => Settings.MaxExpiryDays is not (> 0) || d <= Settings.MaxExpiryDays.Value).ToList();

        // -------- start: read the rules, then make the link --------

        /// <summary>
        /// Checks everything and, when sharing is allowed here, makes the link first so the card can
        /// show it straight away. Blocks on the cloud calls. Never throws: a cloud or network failure
        /// ends with a plain message.
        /// </summary>
        public void Start()
        {
            try
            {
                // The whole flow sits inside the catch below, so the card always ends in a known
                // state with a sentence to show.
                StartCore();
            }
            catch (Exception ex)
            {
                State = ShareCardState.Failed;
                Message = "The link could not be made because the cloud could not be reached. Check the internet connection and try again.";
                // Only the exception's type name is logged, never its message, which may carry a
                // path or a server reply.
                _ctx.Log("[Share] the link could not be made: " + ex.GetType().Name);
            }
        }

        private void StartCore()
        {
            State = ShareCardState.Working;
            // The actor is read once and the same one is used for the check and for CreatedBy, so
            // the two cannot disagree.
            var actor = _ctx.Actor();

            if (!actor.SignedIn)
            {
                Refuse("Sign in to Syderio first, then try again.");
                return;
            }
            if (!actor.CompanyKnown)
            {
                Refuse("Syderio does not know your company yet. Wait a minute and try again.");
                return;
            }

            // Settings are read before the rules run, because the check needs the company's limits
            // and never-share list.
            var read = _ctx.Cloud.ReadSettings();
            if (!read.Ok)
            {
                // missing and "cannot reach" must not look the same (house rule).
                if (read.Missing)
                {
                    Refuse("Sharing outside the company is not available for your company yet.");
                    return;
                }
                State = ShareCardState.Failed;
                Message = "The sharing settings could not be read. Check the internet connection and try again.";
                return;
            }
            // A successful read with an empty value falls back to the defaults instead of leaving
            // Settings null.
            Settings = read.Value ?? ShareSettings.Defaults;

            Check = ShareRules.Check(new ShareCheckInput
            {
                FullPath = FullPath,
                DriveLetter = _ctx.DriveLetter,
                Settings = Settings,
                Actor = actor,
                CompanyFoldersHere = _ctx.CompanyFoldersHere(),
                PersonalStorage = _ctx.PersonalStorageHere(),
                Disk = _ctx.Probe,
            });

            // A failed check is a refusal with the server's reason, not a failure, so the card
            // does not offer a retry.
            if (!Check.Ok)
            {
                Refuse(Check.Reason);
                return;
            }

            // the rules pass but there is no address to send: the plain No, no blame
            if (ShareHost.Clean(Settings.PublicHost) == null)
            {
                State = ShareCardState.NotSetUp;
                Message = "Your main PC / server is not set up for sharing yet";
                return;
            }

            var now = _ctx.UtcNow;
            // The first end date comes from the company's new-link rule, so a fresh link always
            // fits the limit.
            var expiry = ShareExpiryChoice.InDays(Settings.NewLinkDays());
            // A password is suggested only when the company requires one; otherwise the link
            // starts with no password.
            var password = Settings.PasswordRequired ? SharePassword.Suggest() : null;
            // the Settings tab flag only shapes the create: after that the owner's own choice on the
            // card is the one switch
            var allowUpload = Check.Kind == "folder" && Settings.UploadsDefault;

            // a fresh token per attempt: a unique index catches the freak case of two machines
            // asking at once, and the second one simply tries again with a new token
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // The plain token lives only in memory and on this PC; the draft below carries
                // only its hash.
                var token = ShareToken.New();
                var draft = new ShareLinkDraft(
                    Kind: Check.Kind,
                    Path: Check.RelativePath,
                    DisplayName: Check.DisplayName,
                    TokenHash: ShareToken.HashOf(token),
                    PasswordHash: password != null ? SharePassword.Hash(password) : null,
                    AllowUpload: allowUpload,
                    ExpiresUtc: expiry.EndUtc(now),
                    CreatedByName: actor.Name ?? "",
                    CreatedOnPc: PcName());

                var created = _ctx.Cloud.CreateLink(draft);
                // A reply marked Ok but with no row counts as a failure and falls through to the
                // error handling below.
                if (created.Ok && created.Value != null)
                {
                    Link = created.Value;
                    // LinkFor returns null for a badly formed token; here the host was already
                    // checked and New always gives a well-formed token.
                    LinkUrl = ShareToken.LinkFor(Settings.PublicHost, token);
                    Expiry = expiry;
                    ShownPassword = password;
                    // the server holds only a hash and can never give the token back, so this PC keeps it
                    try { _ctx.Tokens.Save(created.Value.Id, token); }
                    catch (Exception tex) { _ctx.Log("[Share] the link was made but could not be kept on this PC for Copy link: " + tex.GetType().Name); }
                    // Ready is set only after the token save has been tried; a failed save is
                    // logged and the link is still shown.
                    State = ShareCardState.Ready;
                    Message = "";
                    _ctx.Log("[Share] link made for " + Check.RelativePath + " (" + Check.Kind + ")");
                    return;
                }

                // 23505 = unique_violation: rare, and the retry is the whole fix
                if (!created.Error.Contains("23505", StringComparison.Ordinal) || attempt > 0)
                {
                    // This message order is the one the card relies on: denied is checked first,
                    // then missing, then unreachable.
                    State = ShareCardState.Failed;
                    Message = created.Denied
                        ? "The cloud did not allow this link. Only the people your company allows can share outside, and your sign-in may have run out."
                        : created.Missing
                            ? "Sharing outside the company is not available for your company yet."
                            : "The link could not be made because the cloud could not be reached. Check the internet connection and try again.";
                    _ctx.Log("[Share] the link could not be made for " + Check.RelativePath + ": " + created.Error);
                    return;
                }
            }
        }

        private string PcName()
        {
            try
            {
                var name = (_ctx.ThisPcName() ?? "").Trim();
                // An empty name from the context, or a failing call, falls back to the machine
                // name, so CreatedOnPc is never empty.
                return name.Length > 0 ? name : Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }

        private void Refuse(string reason)
        {
            State = ShareCardState.Refused;
            Message = reason;
        }

        // -------- change the link --------

        /// <summary>
        /// Checks a chosen end time against now and the company's limit, for the card's date row.
        /// Returns the plain reason to show, or null when the choice is fine.
        /// </summary>
        public string ExpiryProblem(ShareExpiryChoice choice)
        {
            var now = _ctx.UtcNow;
            // This is checked first because a choice with no end has no end time to compare below.
            if (choice.NoEnd && !CanOfferNoEndDate)
                return "Your company does not allow links without an end date.";
            var end = choice.EndUtc(now);
            // An end at or before the current time is refused, so an end exactly at now counts as
            // already over.
            if (end is DateTime at && at <= now)
                return "Choose a day after today.";
            // With no limit LatestEndUtc is null and this check is skipped.
            if (end is DateTime at2 && LatestEndUtc(now) is DateTime limit && at2 > limit)
                return "In your company a link can last at most " + Settings.MaxExpiryDays + " days.";
            return null;
        }

        /// <summary>null when the end time was saved; otherwise the plain reason to show.</summary>
        public string SetExpiry(ShareExpiryChoice choice)
        {
            // A stopped, refused or failed card has no link to change, even if Link is still set.
            if (State != ShareCardState.Ready || Link == null) return "There is no link to change.";
            var problem = ExpiryProblem(choice);
            if (problem != null) return problem;

            var end = choice.EndUtc(_ctx.UtcNow);
            var result = _ctx.Cloud.UpdateLink(Link.Id, ShareLinkChange.Expiry(end));
            if (!result.Ok) return WriteProblem(result);
            // Local state changes only after the cloud accepted the write, so the card never shows
            // an unsaved value.
            Link = Link with { ExpiresUtc = end };
            Expiry = choice;
            return null;
        }

        /// <summary>null when the password was set or changed; otherwise the plain reason to show.</summary>
        public string SetPassword(string password)
        {
            if (State != ShareCardState.Ready || Link == null) return "There is no link to change.";
            var problem = SharePassword.Problem(password);
            if (problem != null) return problem;

            // Problem already refused null, so the null-forgiving operator is sound here; a fresh
            // salt is used for every change.
            var result = _ctx.Cloud.UpdateLink(Link.Id, ShareLinkChange.Password(SharePassword.Hash(password!)));
            if (!result.Ok) return WriteProblem(result);
            Link = Link with { HasPassword = true };
            ShownPassword = password;
            return null;
        }

        /// <summary>null when the password was removed; otherwise the plain reason to show.</summary>
        public string RemovePassword()
        {
            if (State != ShareCardState.Ready || Link == null) return "There is no link to change.";
            // Checked before any cloud call, so a company rule never costs a round trip.
            if (Settings.PasswordRequired) return "Your company asks for a password on every link.";

            var result = _ctx.Cloud.UpdateLink(Link.Id, ShareLinkChange.Password(null));
            if (!result.Ok) return WriteProblem(result);
            Link = Link with { HasPassword = false };
            ShownPassword = null;
            return null;
        }

        /// <summary>Turns "Allow uploads" on for a shared folder, or back off. null when saved.</summary>
        public string SetUploads(bool on)
        {
            if (State != ShareCardState.Ready || Link == null) return "There is no link to change.";
            // Checked against the link the server returned, not the card's Check.
            if (!Link.IsFolder) return "Only a shared folder can take files from outside.";

            var result = _ctx.Cloud.UpdateLink(Link.Id, ShareLinkChange.Uploads(on));
            if (!result.Ok) return WriteProblem(result);
            Link = Link with { AllowUpload = on };
            return null;
        }

        /// <summary>
        /// Stops the link for good. null when stopped; otherwise the plain reason to show.
        /// </summary>
        public string Stop()
        {
            if (State != ShareCardState.Ready || Link == null) return "There is no link to stop.";

            var now = _ctx.UtcNow;
            // The stop records both the time and the user, and this card then moves to Stopped,
            // after which every change is refused.
            var result = _ctx.Cloud.UpdateLink(Link.Id, ShareLinkChange.StopNow(now, _ctx.Actor().UserId));
            if (!result.Ok) return WriteProblem(result);
            Link = Link with { StoppedUtc = now };
            State = ShareCardState.Stopped;
            // The password is dropped once the link stops, so the card cannot show it again.
            ShownPassword = null;
            _ctx.Log("[Share] link stopped for " + Link.Path);
            return null;
        }

        /// <summary>What the card asks before it stops a link: plain words, the name the server gave.</summary>
        public string StopQuestion() =>
            "Stop sharing \"" + DisplayName + "\"? The link stops working for everyone who has it, " +
            "at once. A stopped link cannot be started again (you can always share it again, which makes " +
            "a new link). Your files are not touched.";

        private static string WriteProblem(ShareWrite w)
        {
            // Unreachable is checked before denied, so a network failure is never reported as a
            // refusal.
            if (w.Unreachable) return "The change could not be saved because the cloud could not be reached. Try again.";
            if (w.Denied) return "The cloud did not allow this change.";
            return "The change could not be saved. Try again.";
        }

        private static string LastPart(string path)
        {
            // Trailing slashes are trimmed first, so "C:\\Docs\\" gives "Docs", not an empty name.
            var trimmed = (path ?? "").TrimEnd('\\', '/');
            var cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return cut < 0 ? trimmed : trimmed.Substring(cut + 1);
        }
    }
}
