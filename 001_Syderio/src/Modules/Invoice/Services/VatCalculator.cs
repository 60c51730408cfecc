using System;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// SA VAT helpers (15%). Centralised so the rate
/// can be updated in one place.
/// </summary>
public static class VatCalculator
{
    /// <summary>
    /// This rate is the default value of both helpers' vatRate parameter.
    /// </summary>
    public const decimal DefaultVatRate = 0.15m;

    /// <summary>From ex-VAT amount, compute VAT-inclusive (x 1.15).</summary>
    public static decimal ExclToIncl(decimal excl, decimal vatRate = DefaultVatRate)
        => Math.Round(excl * (1 + vatRate), 2, MidpointRounding.AwayFromZero);

    /// <summary>From a VAT-inclusive amount, back out the ex-VAT base.</summary>
    public static decimal InclToExcl(decimal incl, decimal vatRate = DefaultVatRate)
        => Math.Round((incl / (1 + vatRate)), 2, MidpointRounding.AwayFromZero);
}
