namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// A combination of unpaid invoices whose amounts add up to a payment amount.
/// Amounts are exact cents (long) — never decimal/double arithmetic on money.
/// </summary>
/// <param name="InvoiceIds">The invoices in the combination.</param>
/// <param name="TotalCents">The combination's total in cents.</param>
public sealed record PaymentCombination(IReadOnlyList<Guid> InvoiceIds, long TotalCents);

/// <param name="Id">Unpaid-invoice id.</param>
/// <param name="AmountCents">amount_incl_vat in integer cents (rounded from the decimal
/// column).</param>
public sealed record PaymentCandidate(Guid Id, long AmountCents);
