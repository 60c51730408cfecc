using System;
using System.Collections.Generic;

namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>
    /// Persisted per-(company, tax-year) bookkeeping for the IRP5 + IT3(a)
    /// + EMP501 certificates. One row per company + tax year pair.
    /// </summary>
    public sealed record TaxYearCertificates
    {
        /// <summary>
        /// Together with TaxYear this forms the row key; the empty-string default does not match a
        /// real company code.
        /// </summary>
        public string Company { get; init; } = "";
        public int TaxYear { get; init; }

        /// <summary>
        /// PAYE period month reached for this tax year.
        /// Default 2.
        /// </summary>
        public int PeriodMonth { get; init; } = 2;

        /// <summary>
        /// Amounts paid to SARS, keyed by source code.
        /// </summary>
        public Dictionary<string, decimal> PaidToSars { get; init; } = new();

        /// <summary>
        /// Certificate numbers, keyed by source code.
        /// </summary>
        public Dictionary<string, string> CertificateNumbers { get; init; } = new();

        /// <summary>Whether the tax-year certificates are final.</summary>
        public bool Final { get; init; }

        /// <summary>UTC timestamp the certificates were marked final.</summary>
        public DateTime? FinalisedAtUtc { get; init; }
    }
}
