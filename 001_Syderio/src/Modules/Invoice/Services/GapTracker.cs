using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Invoice-number gap logic, kept free of the Supabase client so it is unit-testable.
///
/// A gap is a cancelled invoice number that no accepted invoice consumed.
/// `ComputeStuck` finds consumed gaps whose consuming invoice no longer holds the number.
/// </summary>
public static class GapTracker
{
    /// <summary>
    /// The unconsumed gap numbers: cancelled numbers minus consumed,
    /// deduplicated and ascending.
    /// </summary>
    public static int[] ComputeUnconsumed(
        IEnumerable<int> cancelled,
        IEnumerable<int> consumed)
    {
        // Empty input gives an empty set, so every cancelled number is unconsumed.
        var consumedSet = new HashSet<int>(consumed);
        // A number cancelled twice appears once; consumed numbers that were never cancelled have
        // no effect.
        return cancelled
            .Where(n => !consumedSet.Contains(n))
            .Distinct()
            .OrderBy(n => n)
            .ToArray();
    }

    /// <summary>
    /// Consumed gap numbers whose consuming invoice's stored
    /// <c>invoice_number</c> is another number (or which has no stored number).
    /// </summary>
    /// <param name="consumedGaps">Pairs of gap number and the invoice that consumed it.</param>
    /// <param name="invoiceNumbersById">Current stored invoice number per invoice Id.</param>
    /// <param name="liveNumbers">
    /// Invoice numbers currently in use, used to drop gaps whose number is still live.
    /// </param>
    public static StuckGap[] ComputeStuck(
        IEnumerable<(int GapNumber, Guid ConsumingInvoiceId)> consumedGaps,
        IReadOnlyDictionary<Guid, int> invoiceNumbersById,
        IReadOnlySet<int> liveNumbers)
    {
        var result = new List<StuckGap>();
        foreach (var (gap, consumingId) in consumedGaps)
        {
            // A gap number still live anywhere is never reported as stuck, even if a different
            // invoice holds it.
            if (liveNumbers.Contains(gap)) continue;
            // An id missing from the map counts as not holding the number, so deleted consuming
            // invoices are reported.
            if (invoiceNumbersById.TryGetValue(consumingId, out var current) && current == gap)
                continue;
            result.Add(new StuckGap(gap, consumingId));
        }
        // Sorted by gap only; duplicates are kept, so one number consumed by two invoices can
        // appear twice.
        return result.OrderBy(g => g.GapNumber).ToArray();
    }
}

/// <summary>
/// A consumed gap whose consuming invoice no longer holds the number (or no longer exists).
/// </summary>
public sealed record StuckGap(int GapNumber, Guid ConsumingInvoiceId);
