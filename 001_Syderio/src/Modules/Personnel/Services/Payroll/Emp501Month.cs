using UglyToad.PdfPig;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>One row of the EMP201 print-out.</summary>
public sealed record Emp501Month(
    string Period,
    decimal Paye,
    decimal Sdl,
    decimal Uif,
    decimal? PaidToSars)     // null when the amount paid isn't stated
{
    /// <summary>PAYE + SDL + UIF.</summary>
    public decimal Emp201Total => Paye + Sdl + Uif;

    /// <summary>Amount paid minus <see cref="Emp201Total"/>; null when the amount paid isn't stated.</summary>
    public decimal? Difference => PaidToSars is { } p ? p - Emp201Total : null;
}
