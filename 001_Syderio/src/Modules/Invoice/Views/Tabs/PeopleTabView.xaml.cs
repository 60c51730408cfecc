/*
 * Defines two row shapes for a per-person breakdown: one row per person with hours and
 * preformatted rate and amount text, and a totals row whose label is fixed.
 */
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>Row for per-person project breakdown.</summary>
public sealed class PersonProjectRow
{
    public string   Name            { get; set; } = "";
    public double   Hours           { get; set; }
    /// <summary>
    /// Each text field starts as a dash, so a value that is never set shows a dash rather than a
    /// blank.
    /// </summary>
    public string   CostRateText    { get; set; } = "—";
    public string   CostText        { get; set; } = "—";
    public string   ChargeoutRateText { get; set; } = "—";
    public string   ChargeoutText   { get; set; } = "—";
}

/// <summary>Totals row for the per-person breakdown.</summary>
public sealed class PeopleTotalsRow
{
    /// <summary>
    /// Name and Empty have no setter, so every totals row reads TOTAL and an empty string.
    /// </summary>
    public string Name       => "TOTAL";
    public string Empty      => "";
    public string HoursText  { get; set; } = "—";
    public string CostText   { get; set; } = "—";
    public string ChargeoutText { get; set; } = "—";
}
