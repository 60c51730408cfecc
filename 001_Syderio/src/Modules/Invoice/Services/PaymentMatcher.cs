using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// The result of attempting to match a “Payment deposit” notification against a
/// client's open invoices. <see cref="ExactMatches"/> holds every combination whose
/// total equals the notification and is offered to the user for confirmation — the
/// system never assumes the match itself. When there is no exact match,
/// <see cref="Closest"/> holds the best near-matches (lowest total diff) and
/// <see cref="ClosestDiffCents"/> is the signed gap of the best near-match.
/// </summary>
public sealed record PaymentMatchResult(
    IReadOnlyList<PaymentCombination> ExactMatches,
    IReadOnlyList<PaymentCombination> Closest,
    long ClosestDiffCents,
    bool TooManyInvoices);

/// <summary>
/// Finds which combination of a client's open invoices equals a payment
/// notification, so the user can be offered an exact one-click settlement instead
/// of paying each invoice in a separate transaction. Pure logic — no database,
/// email or network dependency — so it is directly unit-testable.
/// </summary>
public static class PaymentMatcher
{
    /// <summary>
    /// Beyond this many open invoices the exhaustive <c>2^N</c> search is skipped
    /// (20 keeps the loop under 1,048,576 iterations) to avoid multi-second main-
    /// thread freezes on a 21+ invoice combination.
    /// </summary>
    public const int MaxCandidates = 20;

    /// <summary>Rands to cents, rounded half-away-from-zero.</summary>
    public static long ToCents(decimal rand) => (long)decimal.Round(rand * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Tests every non-empty combination of <paramref name="candidates"/> with plain
    /// <c>long</c> addition (no floating point), comparing the total to
    /// <paramref name="paidCents"/>.
    /// <para>
    /// Ordering rule: exact matches are returned fewest-invoices-first, ties broken
    /// by larger total first. Near-matches follow the same order and are capped at five.
    /// </para>
    /// </summary>
    public static PaymentMatchResult Match(IReadOnlyList<PaymentCandidate> candidates, long paidCents)
    {
        // Only invoices that actually have something to allocate to are
        // combinatorial candidates — a 0-cent invoice would double every mask
        // without ever changing a sum.
        var usable = candidates.Where(c => c.AmountCents > 0L).ToList();
        // An empty candidate list, or one where every invoice is zero, returns no matches with the
        // whole paid amount reported as the gap, so the caller sees "nothing covers this".
        if (usable.Count == 0)
            return new PaymentMatchResult(Array.Empty<PaymentCombination>(), Array.Empty<PaymentCombination>(), paidCents, false);

        // Too many combinations to enumerate safely — surface it, never freeze.
        if (usable.Count > MaxCandidates)
            return new PaymentMatchResult(Array.Empty<PaymentCombination>(), Array.Empty<PaymentCombination>(), 0L, true);

        // Exact matches are collected in full, while near-matches keep only the set tied at the
        // current smallest absolute gap.
        var exact = new List<PaymentCombination>();
        long bestDiff = long.MaxValue;
        // Stays at paidCents only when no non-exact combination is ever seen, which is the case
        // when every subset matches exactly.
        long bestSignedDiff = paidCents; // signed gap of the best near-match
        var closest = new List<PaymentCombination>();

        int n = usable.Count;
        // Safe because n never exceeds MaxCandidates, so the shift stays far below 63 bits. With 3
        // invoices, full is 8 and masks 1 to 7 cover every non-empty subset.
        long full = 1L << n;
        for (long mask = 1; mask < full; mask++)
        {
            long sum = 0L;
            for (int i = 0; i < n; i++)
                if ((mask & (1L << i)) != 0)
                    sum += usable[i].AmountCents;

            // A positive value means the deposit exceeds the combination (overpaid), and a
            // negative value means it falls short. For paid 1000 and sum 1200, the gap is -200.
            long signedDiff = paidCents - sum;
            long absDiff = Math.Abs(signedDiff);

            if (signedDiff == 0)
            {
                exact.Add(BuildCombination(usable, mask, sum));
            }
            else if (absDiff < bestDiff)
            {
                // A strictly smaller gap discards earlier near-matches, so the list only ever
                // holds combinations tied at the best gap.
                bestDiff = absDiff;
                bestSignedDiff = signedDiff;
                closest.Clear();
                closest.Add(BuildCombination(usable, mask, sum));
            }
            else if (absDiff == bestDiff)
            {
                closest.Add(BuildCombination(usable, mask, sum));
            }
        }

        // An exact match suppresses near-matches entirely, so Closest is empty and the diff is
        // zero whenever ExactMatches has entries.
        if (exact.Count > 0)
        {
            var ordered = exact
                .OrderBy(c => c.InvoiceIds.Count)
                .ThenByDescending(c => c.TotalCents)
                .ToList();
            return new PaymentMatchResult(ordered, Array.Empty<PaymentCombination>(), 0L, false);
        }

        var cappedClosest = closest
            .OrderBy(c => c.InvoiceIds.Count)
            .ThenByDescending(c => c.TotalCents)
            .Take(5)
            .ToList();

        // The signed gap comes from the first combination to reach the best absolute gap. A tie of
        // +d and -d reports whichever mask came first.
        return new PaymentMatchResult(Array.Empty<PaymentCombination>(), cappedClosest, bestSignedDiff, false);
    }

    /// <summary>
    /// Ids are emitted in the candidates' original order, because bit i corresponds to usable[i].
    /// </summary>
    private static PaymentCombination BuildCombination(IReadOnlyList<PaymentCandidate> usable, long mask, long sum)
    {
        var ids = new List<Guid>();
        for (int i = 0; i < usable.Count; i++)
            if ((mask & (1L << i)) != 0)
                ids.Add(usable[i].Id);
        return new PaymentCombination(ids, sum);
    }
}
