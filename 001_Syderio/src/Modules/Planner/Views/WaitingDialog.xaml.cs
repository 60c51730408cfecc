using System;
using System.Windows;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;

namespace Syderio.Modules.Planner.Views;

/// <summary>"Set as Waiting On" — capture why, then either a days countdown or an exact date.
/// Typed dates count calendar days; countdown waits are whole days.</summary>
public partial class WaitingDialog : Window
{
    /// <summary>
    /// Stays 1 when the dialog is cancelled; OK always sets it to at least 1.
    /// </summary>
    public int WaitDays { get; private set; } = 1;
    public bool RemindViaToast { get; private set; }
    public string? Reason { get; private set; }

    public WaitingDialog()
    {
        InitializeComponent();
        DpDate.SelectedDate = DateTime.Today.AddDays(1);
        Loaded += (_, _) => TxtReason.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (RbDays.IsChecked == true)
        {
            // Blank, non-numeric, zero or negative input falls back to one day rather than
            // blocking OK.
            if (!int.TryParse(TxtDays.Text, out int n) || n < 1) n = 1;
            WaitDays = n;
        }
        else
        {
            // With no date picked, tomorrow is used, the same default the picker starts on.
            var d = DpDate.SelectedDate ?? DateTime.Today.AddDays(1);
            WaitDays = Math.Max(1, (d.Date - DateTime.Today).Days);   // a calendar day, not elapsed hours
        }
        RemindViaToast = ChkToast.IsChecked == true;
        var r = TxtReason.Text?.Trim();
        Reason = string.IsNullOrWhiteSpace(r) ? null : r;
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
