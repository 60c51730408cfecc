using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>One PM grant on the project, with the name and email the grid shows.</summary>
public sealed class ManagePmRow
{
    public RoleAssignment Source { get; set; } = null!;
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
}

/// <summary>
/// Lists the PMs of one project and revokes a PM grant. The caller reloads its own
/// lists when the dialog closes.
/// </summary>
public partial class ManagePmDialog : Window
{
    private readonly SupabaseClient _supabase;
    private readonly ObservableCollection<ManagePmRow> _rows;

    public ManagePmDialog(SupabaseClient supabase, string projectName, List<ManagePmRow> rows)
    {
        InitializeComponent();
        _supabase = supabase;
        _rows = new ObservableCollection<ManagePmRow>(rows);
        HeaderText.Text = $"PMs on {projectName}";
        PmGrid.ItemsSource = _rows;
    }

    private async void BtnRevoke_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ManagePmRow row) return;
        var confirm = MessageBox.Show($"Revoke PM access for {row.DisplayName}?",
            "Revoke", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Same revoke as the roles grid: stamp revoked_at on the grant and save it.
            row.Source.RevokedAt = DateTime.UtcNow;
            await _supabase.Client.From<RoleAssignment>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, row.Source.Id.ToString())
                .Update(row.Source);
            _rows.Remove(row);
        }
        catch (Exception ex)
        {
            Logger.Warn($"ManagePmDialog revoke failed: {ex.Message}");
            MessageBox.Show("Revoke failed: " + ex.Message);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
