using System.Windows;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// Asks the approver to confirm one submitted detail: what is held now beside what the person
/// asked for. Approve closes with true; the caller then saves it.
/// </summary>
public partial class DetailApprovalDialog : Window
{
    public DetailApprovalDialog(string name, PendingDetail pending, string? current)
    {
        InitializeComponent();
        TxtHeading.Text = $"{name} asked to change their {pending.Label.ToLowerInvariant()}.";
        TxtCurrent.Text = string.IsNullOrWhiteSpace(current) ? "(nothing held)" : current;
        TxtRequested.Text = pending.Value;
        TxtSubmitted.Text = "Submitted " + pending.SubmittedAtUtc.ToLocalTime().ToString("d MMM yyyy HH:mm");
    }

    private void BtnApprove_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
