namespace Syderio.Modules.Diary.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Helpers;

/// <summary>
/// One Register email that failed permanently, remembered so it can be shown
/// to the user and, where possible, queued again.
/// </summary>
public sealed record RegisterMailFailure(string TargetId, string Folder, string What, string Reason,
    IReadOnlyList<string> SidecarKeys, IReadOnlyList<string> RowIds)
{
    /// <summary>One-line headline for the failure.</summary>
    public string Summary => $"Email not sent: {What}. {Reason.TrimEnd('.')}.";

    /// <summary>
    /// False when the reason marks the PDF as too large to email: resending the
    /// same document cannot succeed.
    /// </summary>
    public bool CanResend => !RegisterMailFailures.IsTooLarge(Reason);
}

/// <summary>
/// Failures stay until ResendAsync succeeds; the skip entries for their rows use MaxValue, so those
/// rows stay out of queries for as long as the failure is remembered.
/// </summary>
public static class RegisterMailFailures
{
    /// <summary>Remembered failures, keyed by folder and sidecar keys.</summary>
    private static readonly ConcurrentDictionary<string, RegisterMailFailure> Failures =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Row ids to leave out of queries until the given UTC time
    /// (MaxValue while their failure is remembered).
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> SkipUntilUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Failures (by the same key) whose notice has already been raised, so each
    /// one alerts only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Notified =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised when a new failure is recorded or one is queued again.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Shows a notice (title, text); raised once per failure by
    /// <see cref="Record"/> when asked to notify.
    /// </summary>
    public static Action<string, string>? Notify { get; set; }

    /// <summary>Most row ids written into one skip filter.</summary>
    public const int MaxFilterIds = 100;

    /// <summary>How long a row is skipped after its PDF goes missing.</summary>
    public static readonly TimeSpan MissingPdfSkip = TimeSpan.FromMinutes(30);

    /// <summary>The "PDF is too large" note, as one string.</summary>
    public const string TooLargeMarker = "too large to email automatically";

    /// <summary>
    /// Builds the reason for a PDF that is too large to email, telling the user
    /// to send it from Outlook.
    /// </summary>
    public static string TooLargeReason(string document, long bytes, IReadOnlyList<string> recipients)
    {
        // Binary megabytes with one decimal, invariant culture so the separator is always a dot:
        // 5,347,737 bytes gives "5.1".
        string mb = (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        // Blank recipients are dropped and repeats ignoring case are merged, so "a@x" and "A@X "
        // count once.
        var to = recipients.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Three recipients read "a, b and c"; with none left the text falls back to "the
        // recipients".
        string who = to.Count switch
        {
            0 => "the recipients",
            1 => to[0],
            _ => string.Join(", ", to.Take(to.Count - 1)) + " and " + to[^1]
        };
        // The reason must contain TooLargeMarker, since IsTooLarge and CanResend find it by that
        // text alone.
        return $"{document}'s PDF is {mb} MB, {TooLargeMarker}. Send it to {who} from Outlook.";
    }

    /// <summary>True when the reason marks the PDF as too big to send.</summary>
    public static bool IsTooLarge(string? reason) =>
        reason?.Contains(TooLargeMarker, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Keys are sorted ordinally so the same set of sidecar keys in any order maps to one entry;
    /// the folder prefix separates equal keys in different folders.
    /// </summary>
    private static string KeyOf(RegisterMailFailure failure) =>
        failure.Folder + "|" + string.Join(",",
            failure.SidecarKeys.OrderBy(k => k, StringComparer.Ordinal));

    /// <summary>
    /// Remembers the failure, keeps its rows skipped and, when
    /// <paramref name="notifyUser"/> is set, raises the notice once.
    /// </summary>
    public static void Record(RegisterMailFailure failure, bool notifyUser = false)
    {
        // A failure with no sidecar keys has nothing ResendAsync could clear, so it is not
        // remembered at all.
        if (failure.SidecarKeys.Count == 0) return;
        // Checked before the write so Changed fires only for a new key; recording the same failure
        // again replaces it silently.
        bool isNew = !Failures.ContainsKey(KeyOf(failure));
        Failures[KeyOf(failure)] = failure;
        // MaxValue outranks any SkipFor time, so these rows stay skipped until ResendAsync removes
        // them.
        foreach (string pdfId in failure.RowIds) SkipUntilUtc[pdfId] = DateTime.MaxValue;
        if (isNew) Changed?.Invoke();
        // TryAdd makes the notice fire once per key, even across repeated or concurrent calls;
        // Notified is not cleared by ResendAsync, so a failure that returns after a resend does
        // not alert again.
        if (notifyUser && Notified.TryAdd(KeyOf(failure), 0))
        {
            // A failing notice handler is logged and swallowed so recording still completes.
            try { Notify?.Invoke("Email not sent: " + failure.What, failure.Reason); }
            catch (Exception ex) { Logger.Warn("RegisterMailFailures: tray notice failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Skips the given rows until <paramref name="nowUtc"/> plus
    /// <paramref name="duration"/>, never shortening an existing skip.
    /// </summary>
    public static void SkipFor(IEnumerable<string> rowIds, TimeSpan duration, DateTime nowUtc)
    {
        // Either argument may be DateTime.MaxValue, in which case the addition overflows and
        // throws.
        DateTime until = nowUtc + duration;
        // Keeps the later time, so a 30-minute skip never cuts short a MaxValue skip from Record.
        foreach (string pdfId in rowIds) SkipUntilUtc.AddOrUpdate(pdfId, until, (_, existing) => existing > until ? existing : until);
    }

    /// <summary>The failures recorded for one target, ordered by what failed.</summary>
    public static IReadOnlyList<RegisterMailFailure> ForTarget(string targetId) =>
        Failures.Values
            .Where(f => string.Equals(f.TargetId, targetId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.What, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// Builds the filter that leaves skipped row ids out (at most
    /// <see cref="MaxFilterIds"/> of them) and drops expired skips.
    /// </summary>
    public static string BuildSkipFilter(DateTime nowUtc)
    {
        // Only ids that parse as GUIDs go into the filter, lower-cased; the rest still count as
        // skipped but are never sent. Beyond MaxFilterIds, the ids that are left out depend on
        // dictionary order.
        var ids = SkipUntilUtc.Where(pair => pair.Value > nowUtc && Guid.TryParse(pair.Key, out _))
            .Select(pair => pair.Key.ToLowerInvariant()).Distinct().Take(MaxFilterIds).ToList();
        // Expired entries are removed after the live ids have been chosen; the list copy allows
        // removal during the loop.
        foreach (string expired in SkipUntilUtc.Where(pair => pair.Value <= nowUtc).Select(pair => pair.Key).ToList())
        {
            SkipUntilUtc.TryRemove(expired, out _);
        }

        // Returns a PostgREST fragment that is appended to a query string, e.g.
        // "&id=not.in.(a,b)", or nothing when no rows are skipped.
        return ids.Count == 0 ? "" : "&id=not.in.(" + string.Join(",", ids) + ")";
    }

    /// <summary>
    /// Removes the failure's permanently failed sidecar entries so they are sent
    /// again, then forgets the failure. A failure that cannot be resent
    /// (<see cref="RegisterMailFailure.CanResend"/>) is left alone.
    /// </summary>
    public static async Task<bool> ResendAsync(RegisterMailFailure failure)
    {
        // Too-large failures stay recorded and their rows stay skipped.
        if (!failure.CanResend) return false;
        Dictionary<string, EmailedSidecar.Entry> sidecar;
        bool changed = false;
        try
        {
            sidecar = await EmailedSidecar.ReadAsync(failure.Folder);
            foreach (string key in failure.SidecarKeys)
            {
                // Only entries still marked as permanent failures are removed; missing keys or
                // entries in any other state are left as they are.
                if (!sidecar.TryGetValue(key, out var entry) || !EmailedSidecar.IsFailedPermanent(entry)) continue;
                sidecar.Remove(key);
                changed = true;
            }

            // The sidecar is written back only when something was removed.
            if (changed) await EmailedSidecar.WriteAsync(failure.Folder, sidecar);
        }
        catch (Exception ex)
        {
            // On a read or write error, the failure and its skips are kept so the user can try
            // again.
            Logger.Warn("RegisterMailFailures: resend of " + failure.What + " could not update the sidecar: " + ex.Message);
            return false;
        }

        // Clearing the skips lets the rows show up in queries again; Changed fires even when no
        // sidecar entry was removed.
        Failures.TryRemove(KeyOf(failure), out _);
        foreach (string pdfId in failure.RowIds) SkipUntilUtc.TryRemove(pdfId, out _);
        Logger.Info("RegisterMailFailures: " + failure.What + " queued again for sending.");
        Changed?.Invoke();
        return true;
    }

    /// <summary>Clears all state between tests.</summary>
    internal static void ResetForTests()
    {
        Failures.Clear();
        SkipUntilUtc.Clear();
        Notified.Clear();
        Notify = null;
    }
}
