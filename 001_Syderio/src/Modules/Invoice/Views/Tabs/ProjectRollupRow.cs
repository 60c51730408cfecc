/*
 * Display row for a per-project money rollup, holding raw amounts and exposing rand-formatted text
 * for binding.
 */
namespace Syderio.Modules.Invoice.Views.Tabs;

public sealed class ProjectRollupRow
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public decimal? Appointment { get; set; }
    public decimal Invoiced { get; set; }
    public decimal Paid { get; set; }
    public decimal Unpaid { get; set; }
    public decimal Outstanding { get; set; }
    public decimal? Cost { get; set; }
    public decimal? Chargeout { get; set; }
    public int InvoiceCount { get; set; }

    /// <summary>
    /// Whole rands with N0 rounding and current-culture grouping, for example 12345.6 becomes "R
    /// 12,346". The nullable amounts show a dash when absent.
    /// </summary>
    public string AppointmentText => Appointment.HasValue ? $"R {Appointment.Value:N0}" : "—";
    public string InvoicedText => $"R {Invoiced:N0}";
    public string PaidText => $"R {Paid:N0}";
    public string UnpaidText => $"R {Unpaid:N0}";
    public string OutstandingText => $"R {Outstanding:N0}";
    public string CostText => Cost.HasValue ? $"R {Cost.Value:N0}" : "—";
    public string ChargeoutText => Chargeout.HasValue ? $"R {Chargeout.Value:N0}" : "—";
}
