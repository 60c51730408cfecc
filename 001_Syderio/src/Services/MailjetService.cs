/*
 * Sends one email through SyderioApiClient and turns every outcome into a SendResult whose
 * disposition tells callers whether and when to retry. SendDetailedAsync builds the JSON request
 * and drops duplicate recipients. It checks count and size limits before any network call, then
 * posts the body and reads the per-message statuses in the reply. Each failure goes through Fail,
 * which also stores LastError and LastDisposition. Callers of the bool overloads therefore read
 * those two properties to learn why a send failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services;

public sealed class MailjetService : IDisposable
{
    public const string SenderEmail = "app@sender.example";
    public const string SenderName = "Syderio";

    public const int MaxRecipients = 20;
    public const int MaxAttachments = 10;
    public const long MaxAttachmentBytes = 3L * 1024 * 1024;
    /// <summary>
    /// Counts the UTF-8 request bytes, not decoded attachment bytes. Base64 turns 3,145,728
    /// attachment bytes into 4,194,304 characters, which still fits with room for the rest of the
    /// JSON.
    /// </summary>
    public const long MaxRequestBytes = 4_400_000L;
    public const int MaxDisplayNameLength = 100;

    public const string TooManyRecipientsMessage = "Too many recipients (max 20)";
    public const string TooManyAttachmentsMessage = "Too many attachments (max 10)";
    public const string TooBigMessage = "Email too big to send (max 3 MB)";

    private static readonly JsonSerializerOptions RequestJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly SyderioApiClient _api;

    public MailjetService() : this(new SyderioApiClient()) { }

    internal MailjetService(SyderioApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public string? LastError { get; private set; }

    public MailSendDisposition LastDisposition { get; private set; }

    /// <summary>
    /// Returns only Ok. The reason for a failure is left in LastError and LastDisposition.
    /// </summary>
    public async Task<bool> SendAsync(string toEmail, string toName, string subject,
        string? htmlBody = null, string? textBody = null)
    {
        var result = await SendDetailedAsync(
            new[] { (toEmail, toName) }, subject, htmlBody, textBody);
        return result.Ok;
    }

    public async Task<bool> SendAsync(IEnumerable<(string Email, string Name)> recipients, string subject,
        string? htmlBody = null, string? textBody = null)
    {
        var result = await SendDetailedAsync(recipients, subject, htmlBody, textBody);
        return result.Ok;
    }

    public async Task<SendResult> SendDetailedAsync(
        IEnumerable<(string Email, string Name)> recipients,
        string subject,
        string? htmlBody = null,
        string? textBody = null,
        IReadOnlyList<Attachment>? attachments = null,
        IEnumerable<(string Email, string Name)>? cc = null,
        string? replyTo = null)
    {
        // Resets both properties so a success does not show the previous call's error.
        LastError = null;
        LastDisposition = MailSendDisposition.Sent;

        try
        {
            var body = BuildRequestJson(recipients, cc, subject, htmlBody, textBody,
                replyTo, attachments, out var recipientCount);
            // A null Bytes array counts as zero here.
            var attachmentBytes = attachments?.Sum(a => (long)(a.Bytes?.Length ?? 0)) ?? 0L;

            // Limits are checked against the recipient count after duplicates are removed, so
            // listing the same address in to and cc counts once.
            var tooMany = CheckLimits(recipientCount, attachments?.Count ?? 0,
                attachmentBytes, Encoding.UTF8.GetByteCount(body));
            if (tooMany is not null)
            {
                Logger.Warn($"[MailjetService] Not sent \"{subject}\": {tooMany}.");
                // TooLargeBytes holds the attachment total whenever TooBigMessage is returned.
                // That includes the case where only the whole request was too large.
                return Fail(tooMany, MailSendDisposition.FailedPermanent, null,
                    tooLargeBytes: tooMany == TooBigMessage ? attachmentBytes : null);
            }

            string reply;
            try
            {
                reply = await _api.SendMailAsync(body);
            }
            catch (SyderioApiException ex)
            {
                var disposition = Classify(ex);
                // The email service's own error text is used only when the failure did not come
                // from Syderio and the body contains a "Messages" key. In every other case the
                // exception message is used.
                var reason = (ex.IsFromSyderio
                              || !(ex.ResponseBody?.Contains("\"Messages\"", StringComparison.Ordinal) ?? false)
                                 ? null
                                 : ReadMailjetReply(ex.ResponseBody).Error)
                             ?? ex.Message;
                Logger.Warn($"[MailjetService] Send failed ({ex.Kind}, {(ex.StatusCode is { } code ? (int)code : 0)}, {disposition}) for \"{subject}\".");
                return Fail(reason, disposition,
                    ex.RetryAfterSeconds,
                    tooLargeBytes: ex.Kind == SyderioApiErrorKind.TooLarge ? attachmentBytes : null);
            }

            // A reply the server answered without throwing can still reject the message. Every
            // such rejection is treated as permanent.
            var (accepted, messageId, error) = ReadMailjetReply(reply);
            if (!accepted)
            {
                var why = error ?? "The email service did not accept the email";
                Logger.Warn($"[MailjetService] Not accepted \"{subject}\": {why}.");
                return Fail(why, MailSendDisposition.FailedPermanent, null);
            }

            return new SendResult(true, messageId);
        }
        catch (Exception ex)
        {
            // Catches anything else, including errors while building the request, and marks it as
            // worth retrying soon.
            Logger.Warn("[MailjetService] Exception: " + ex.Message);
            return Fail("The email could not be sent: " + ex.Message,
                MailSendDisposition.RetrySoon, null);
        }
    }

    internal static string BuildRequestJson(
        IEnumerable<(string Email, string Name)> recipients,
        IEnumerable<(string Email, string Name)>? cc,
        string subject,
        string? htmlBody,
        string? textBody,
        string? replyTo,
        IReadOnlyList<Attachment>? attachments,
        out int recipientCount)
    {
        // One set is shared by to and cc, with case-insensitive matching. An address already in to
        // is dropped from cc, and the first spelling of an address is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var to = Distinct(recipients, seen);
        var cced = Distinct(cc ?? Array.Empty<(string Email, string Name)>(), seen);
        recipientCount = to.Count + cced.Count;

        var message = new Dictionary<string, object?>
        {
            ["to"] = to,
            ["subject"] = subject
        };
        if (cced.Count > 0) message["cc"] = cced;
        if (!string.IsNullOrEmpty(textBody)) message["text"] = textBody;
        if (!string.IsNullOrEmpty(htmlBody)) message["html"] = htmlBody;
        if (!string.IsNullOrWhiteSpace(replyTo)) message["replyTo"] = replyTo.Trim();
        if (attachments is { Count: > 0 })
        {
            message["attachments"] = attachments.Select(a => new
            {
                filename = a.Filename,
                contentType = a.ContentType,
                base64 = Convert.ToBase64String(a.Bytes)
            }).ToArray();
        }

        return JsonSerializer.Serialize(message, RequestJsonOptions);
    }

    private static List<Dictionary<string, string>> Distinct(
        IEnumerable<(string Email, string Name)> people, HashSet<string> seen)
    {
        var list = new List<Dictionary<string, string>>();
        foreach (var (rawEmail, rawName) in people)
        {
            var email = (rawEmail ?? "").Trim();
            // Blank addresses and repeats are skipped without an error.
            if (email.Length == 0 || !seen.Add(email)) continue;

            var entry = new Dictionary<string, string> { ["email"] = email };
            var name = (rawName ?? "").Trim();
            // A name that is too long or has line breaks is left out, but the address is still
            // sent.
            if (name.Length > 0 && name.Length <= MaxDisplayNameLength
                && name.IndexOfAny(new[] { '\r', '\n' }) < 0)
            {
                entry["name"] = name;
            }
            list.Add(entry);
        }
        return list;
    }

    /// <summary>
    /// Checks run in a fixed order and the first one broken decides the message. For example, 21
    /// recipients and 11 attachments give TooManyRecipientsMessage.
    /// </summary>
    internal static string? CheckLimits(int distinctRecipients, int attachmentCount,
        long decodedAttachmentBytes, long requestBytes)
    {
        if (distinctRecipients > MaxRecipients) return TooManyRecipientsMessage;
        if (attachmentCount > MaxAttachments) return TooManyAttachmentsMessage;
        if (decodedAttachmentBytes > MaxAttachmentBytes) return TooBigMessage;
        if (requestBytes > MaxRequestBytes) return TooBigMessage;
        return null;
    }

    internal static MailSendDisposition Classify(SyderioApiException ex)
    {
        var status = (int?)ex.StatusCode;
        // BadRequest is permanent only with status 400. With any other status, and for every
        // unlisted kind, the send counts as RetrySoon.
        return ex.Kind switch
        {
            SyderioApiErrorKind.NotSignedIn => MailSendDisposition.RetryWhenSignedIn,
            SyderioApiErrorKind.NotAllowed => MailSendDisposition.RetryWhenSignedIn,
            SyderioApiErrorKind.LimitReached => MailSendDisposition.RetryNextDay,
            SyderioApiErrorKind.TooLarge => MailSendDisposition.FailedPermanent,
            SyderioApiErrorKind.BadRequest when status == 400 => MailSendDisposition.FailedPermanent,
            _ => MailSendDisposition.RetrySoon
        };
    }

    /// <summary>
    /// Accepted only if every entry in Messages has Status "success", in any letter case. The
    /// message ID comes from the first To entry that has one in the first successful message.
    /// </summary>
    internal static (bool Accepted, string? MessageId, string? Error) ReadMailjetReply(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return (false, null, "The email service gave no reply");

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Messages", out var messages)
                || messages.ValueKind != JsonValueKind.Array
                || messages.GetArrayLength() == 0)
            {
                return (false, null, "The email service reply could not be read");
            }

            var allSuccess = true;
            string? messageId = null;
            var problems = new List<string>();

            foreach (var message in messages.EnumerateArray())
            {
                var status = message.TryGetProperty("Status", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString() ?? ""
                    : "";

                if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
                {
                    allSuccess = false;
                    if (message.TryGetProperty("Errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var err in errors.EnumerateArray())
                        {
                            var msg = err.TryGetProperty("ErrorMessage", out var em) && em.ValueKind == JsonValueKind.String
                                ? em.GetString() ?? ""
                                : "";
                            var rel = "";
                            if (err.TryGetProperty("ErrorRelatedTo", out var er) && er.ValueKind == JsonValueKind.Array)
                            {
                                // ErrorRelatedTo ["a","b"] with message "m" gives "m (a, b)".
                                rel = string.Join(", ", er.EnumerateArray()
                                    .Where(r => r.ValueKind == JsonValueKind.String)
                                    .Select(r => r.GetString()));
                            }
                            if (msg.Length > 0) problems.Add(rel.Length > 0 ? $"{msg} ({rel})" : msg);
                        }
                    }
                    // The problem list is shared by all messages. So a failing message with no
                    // error text gets its "answered" line only if no earlier message added a
                    // problem.
                    if (problems.Count == 0)
                        problems.Add($"The email service answered \"{(status.Length == 0 ? "no status" : status)}\"");
                    continue;
                }

                if (messageId is null && message.TryGetProperty("To", out var toList)
                    && toList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var to in toList.EnumerateArray())
                    {
                        if (to.TryGetProperty("MessageID", out var idProp))
                        {
                            // A numeric ID is kept as its raw digits so large values are not
                            // rounded.
                            messageId = idProp.ValueKind == JsonValueKind.Number
                                ? idProp.GetRawText()
                                : idProp.GetString();
                            break;
                        }
                    }
                }
            }

            // Duplicate problem texts are joined once each with "; ".
            return allSuccess
                ? (true, messageId, null)
                : (false, null, string.Join("; ", problems.Distinct()));
        }
        catch (JsonException)
        {
            return (false, null, "The email service reply could not be read");
        }
    }

    /// <summary>
    /// Every failure path goes through here, so LastError and LastDisposition always match the
    /// SendResult that is returned.
    /// </summary>
    private SendResult Fail(string reason, MailSendDisposition disposition,
        int? retryAfterSeconds, long? tooLargeBytes = null)
    {
        LastError = reason;
        LastDisposition = disposition;
        return new SendResult(false, null, reason, disposition, retryAfterSeconds, tooLargeBytes);
    }

    public void Dispose()
    {
    }

    public sealed record Attachment(string Filename, string ContentType, byte[] Bytes);

    public sealed record SendResult(
        bool Ok,
        string? MailjetMessageId,
        string? Error = null,
        MailSendDisposition Disposition = MailSendDisposition.Sent,
        int? RetryAfterSeconds = null,
        long? TooLargeBytes = null)
    {
        /// <summary>
        /// True whenever TooLargeBytes was set, which also happens for the TooLarge error kind
        /// coming from the API.
        /// </summary>
        public bool IsTooLarge => TooLargeBytes is not null;
    }
}
