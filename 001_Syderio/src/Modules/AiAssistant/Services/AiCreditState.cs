using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Remembers, <i>for this run only</i>, that a particular AI provider has run out of credit, so the
    /// erase pipeline can stop hammering it (one apologetic message at most, instead of the same notice
    /// per block) and so the allocate pass can say credit is the problem rather than guess.
    /// <para>
    /// It is deliberately in-memory rather than persisted: the provider may top the balance up during
    /// the day, and a stale "out of credit" flag from yesterday must not survive to the next run. An
    /// expired hold is dropped; a fresh credit error re-arms it with the provider's own reset
    /// time where it gives one (e.g. "regain access on 2026-07-01 at 00:00 UTC").
    /// </para>
    /// </summary>
    public sealed class AiCreditState
    {
        /// <summary>Used when the reset time is unknown: hold off for an hour, then let one probe
        /// through.</summary>
        public static readonly TimeSpan DefaultHold = TimeSpan.FromHours(1);

        /// <summary>
        /// One instance for the whole process. Holds die with it, because nothing here is
        /// persisted.
        /// </summary>
        public static AiCreditState Shared { get; } = new();

        private readonly object _gate = new();
        /// <summary>
        /// Keyed by provider Name, ignoring case, so "GPT" and "gpt" share one hold.
        /// </summary>
        private readonly Dictionary<string, DateTime> _untilUtc = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Injectable clock so the expiry rule is testable without sleeping. UTC.</summary>
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// When (UTC) the provider's credit hold expires, or <c>null</c> if it is not believed to be
        /// out of credit. An expired hold is cleared the moment it is observed expired, so this doubles
        /// as the check and the tidy-up.
        /// </summary>
        public DateTime? OutOfCreditUntil(AiProvider provider)
        {
            lock (_gate)
            {
                // Reading a hold that has run out removes it. A hold equal to the current instant
                // already counts as expired.
                if (!_untilUtc.TryGetValue(provider.Name, out var until)) return null;
                if (until > UtcNow())
                {
                    return until;
                }
                _untilUtc.Remove(provider.Name);
                return null;
            }
        }

        public bool IsOutOfCredit(AiProvider provider) => OutOfCreditUntil(provider).HasValue;

        /// <summary>
        /// Record that the provider refused for credit. A parseable reset time in the answer is used;
        /// otherwise the hold is <see cref="DefaultHold"/>. Returns the instant the hold ends — never in
        /// the past.
        /// </summary>
        public DateTime MarkOutOfCredit(AiProvider provider, string? providerAnswer)
        {
            var now = UtcNow();
            // A reset time parsed from the answer wins over DefaultHold. Example: now 10:00 with
            // no time in the answer gives a hold until 11:00.
            var until = ParseResetUtc(providerAnswer) ?? now + DefaultHold;
            // A parsed reset time already in the past (or exactly now) would clear at once, so it
            // is replaced by the default hour.
            if (until <= now) until = now + DefaultHold;
            lock (_gate)
            {
                // Overwrites any earlier hold for this provider, even a longer one.
                _untilUtc[provider.Name] = until;
            }
            return until;
        }

        /// <summary>Test hook / "credit topped up, try again" path.</summary>
        internal void Clear()
        {
            lock (_gate)
            {
                _untilUtc.Clear();
            }
        }

        /// <summary>"Claude" / "GPT" for a provider — the name people see on their invoice.</summary>
        public static string ShortName(AiProvider provider) => provider.UsesOpenAiChat ? "GPT" : "Claude";

        /// <summary>
        /// True when a failure is the account saying it is out of money, as opposed to a down or
        /// failed <i>request</i>. Deliberately conservative: misreading an ordinary error as "credit"
        /// would sit on real work all day. Errors raised by the Syderio service itself are never credit.
        /// </summary>
        public static bool IsOutOfCredit(SyderioApiException? ex)
        {
            // A null exception or one the Syderio service raised itself is never credit, whatever
            // its body says.
            if (ex is null || ex.IsFromSyderio) return false;

            if (ex.StatusCode == HttpStatusCode.PaymentRequired) return true;

            return LooksLikeOutOfCredit(ex.ResponseBody);
        }

        /// <summary>
        /// Wording both providers use when a key is out of money. Checked against the body Syderio
        /// returns, which carries the provider's own message. Kept as one list so the two sides
        /// cannot drift apart.
        /// </summary>
        public static bool LooksLikeOutOfCredit(string? body)
        {
            // Plain substring matching ignoring case: any body that contains one of these phrases
            // counts, even inside longer text.
            if (string.IsNullOrWhiteSpace(body)) return false;
            return body.Contains("specified API usage limits", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("credit balance is too low", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("exceeded your current quota", StringComparison.OrdinalIgnoreCase)
                   || body.Contains("billing_hard_limit_reached", StringComparison.OrdinalIgnoreCase);
        }

        // Anthropic: "…usage limits. Your limits will regain access on 2026-07-01 at 00:00 UTC."
        // OpenAI gives no time, hence the fallback hold.
        private static readonly Regex ResetPattern = new(
            @"regain access on (\d{4}-\d{2}-\d{2}) at (\d{1,2}:\d{2}) UTC",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The UTC instant a credit error says access returns, or null if it does not say.</summary>
        public static DateTime? ParseResetUtc(string? text)
        {
            // Returns null for blank text, no match, or a date/time that does not parse, such as
            // month 13 or hour 25.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var m = ResetPattern.Match(text);
            if (!m.Success) return null;
            // The two formats accept both "09:30" and "9:30". AssumeUniversal plus
            // AdjustToUniversal keeps the parsed value in UTC rather than shifting it to local
            // time.
            if (!DateTime.TryParseExact(m.Groups[1].Value + " " + m.Groups[2].Value,
                    new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm" },
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var utc))
            {
                return null;
            }
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }
    }
}
