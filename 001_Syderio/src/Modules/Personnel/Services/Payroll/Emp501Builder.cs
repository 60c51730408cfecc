using System.Globalization;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>The EMP501 view of a year: one row per employer month, the PAYE/SDL/UIF totals SARS expects,
/// and every difference that has to be explained before the reconciliation is filed.</summary>
/// <remarks>A month can carry more than one payslip, and each payslip amount is rounded to the cent before it is
/// summed, so the monthly and annual figures here are sums of rounded amounts.</remarks>
public sealed record Emp501Summary
{
    public string Company { get; init; } = "";
    public int TaxYear { get; init; }
    public int PeriodMonth { get; init; }
    public IReadOnlyList<Emp501Month> Months { get; init; } = Array.Empty<Emp501Month>();

    public decimal Paye => Months.Sum(m => m.Paye);
    public decimal Sdl => Months.Sum(m => m.Sdl);
    public decimal Uif => Months.Sum(m => m.Uif);
    public decimal Emp201Total => Months.Sum(m => m.Emp201Total);
    /// <summary>
    /// Months with no payment entered count as zero here, so the annual paid total can fall short
    /// of the EMP201 total without any month being skipped.
    /// </summary>
    public decimal Paid => Months.Sum(m => m.PaidToSars ?? 0m);

    /// <summary>Tax the certificates say was withheld — it has to agree with the EMP201 total tax line, and the
    /// two are computed independently, so a difference is a finding on the year end.</summary>
    public decimal CertificatePaye { get; init; }
    public decimal CertificateUif { get; init; }
    public decimal CertificateSdl { get; init; }
    public int Certificates { get; init; }

    public List<string> Flags { get; init; } = new();
    /// <summary>
    /// Reconciled only when no month and no certificate comparison raised a flag; an empty year
    /// with nothing due is reconciled.
    /// </summary>
    public bool Reconciled => Flags.Count == 0;
}

/// <summary>Builds the EMP501 view of one employer year by assembling its payslips month by month
/// against the payments to SARS and the certificates.</summary>
public static class Emp501Builder
{
    private static string M(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <param name="paid">Total paid to SARS per month, keyed by period, from the payments register.
    /// A missing entry is a month with no payment entered.</param>
    public static Emp501Summary Build(string company, int taxYear, int periodMonth,
        IEnumerable<PayslipMonth> payslips, IReadOnlyDictionary<string, decimal> paid,
        IReadOnlyList<TaxCertificate> certificates)
    {
        // Each payslip amount is rounded to the cent before it is summed into its month.

        var byMonth = payslips.GroupBy(p => p.Period).ToDictionary(g => g.Key, g => g.ToList());
        // Every month of the year gets a row, even one with no payslips, so a payment against an
        // empty month still shows up as a difference.
        var months = TaxCertificateBuilder.Months(taxYear, periodMonth)
            .Select(period =>
            {
                // A month without payslips sums to zero on every line.
                var run = byMonth.GetValueOrDefault(period) ?? new List<PayslipMonth>();
                return new Emp501Month(period,
                    Paye: run.Sum(p => Round(p.Paye)),
                    Sdl: run.Sum(p => Round(p.Sdl)),
                    Uif: run.Sum(p => Round(p.UifEmployee) + Round(p.UifEmployer)),
                    PaidToSars: paid.TryGetValue(period, out var withPeriod) ? withPeriod : null);
            })
            .ToList();

        var certificatePaye = certificates.Sum(c => c.Amount(4102));
        var certificateUif = certificates.Sum(c => c.Amount(4141));
        var certificateSdl = certificates.Sum(c => c.Amount(4142));

        var summary = new Emp501Summary
        {
            Company = company,
            TaxYear = taxYear,
            PeriodMonth = periodMonth,
            Months = months,
            CertificatePaye = certificatePaye,
            CertificateUif = certificateUif,
            CertificateSdl = certificateSdl,
            Certificates = certificates.Count
        };

        var flags = new List<string>();
        foreach (var month in months)
        {
            // A month with nothing due and no payment raises no flag.
            if (month.PaidToSars is null && month.Emp201Total > 0)
                flags.Add($"{month.Period}: no payment to SARS entered (EMP201 R{M(month.Emp201Total)}).");
            else if (month.Difference is decimal diff && diff != 0)
                flags.Add($"{month.Period}: paid R{M(month.PaidToSars.GetValueOrDefault())} against EMP201 R{M(month.Emp201Total)} (" +
                          $"{(diff > 0 ? "over" : "under")} by R{M(Math.Abs(diff))}).");
        }

        // The certificates and the EMP201 totals are computed separately; a difference of a cent or more
        // is a finding.
        void WhenDifferent(string what, decimal emp201, decimal certs)
        {
            // Certificate totals are not rounded here, so only a difference of at least one cent
            // counts.
            if (Math.Abs(emp201 - certs) >= 0.01m)
                flags.Add($"{what}: EMP201 total R{M(emp201)} but certificates R{M(certs)} (difference R{M(emp201 - certs)}).");
        }

        WhenDifferent("PAYE", summary.Paye, certificatePaye);
        WhenDifferent("UIF", summary.Uif, certificateUif);
        WhenDifferent("SDL", summary.Sdl, certificateSdl);

        // Flags are attached last, after every month and every certificate total has been
        // compared.
        return summary with { Flags = flags };
    }

    /// <summary>
    /// Half a cent rounds away from zero, so 12.345 becomes 12.35 and -12.345 becomes -12.35.
    /// </summary>
    internal static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
