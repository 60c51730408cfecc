/*
 * Gives two disaster-recovery actions for invoice data: a read-only check that compares invoice
 * and payout counts in the local backup folder against Supabase, and a button that opens the
 * separate restore confirmation dialog. The check delegates the counting to InvoiceBackupRestorer
 * and renders its result as a colour-coded heading, a small count table and any notes. The time of
 * the last successful check is stored as a round-trip UTC string in the local settings store under
 * a fixed key. It is shown as local time whenever the window loads or a check finishes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Disaster recovery dialog. Two primary actions:
///   1. Verify backup completeness — read-only count comparison.
///   2. Restore from backup — opens a separate confirmation dialog.
/// </summary>
public partial class DisasterRecoveryDialog : Window
{
    /// <summary>
    /// Setting name shared by ReadLastChecked and WriteLastChecked. Values are written with the "o"
    /// format.
    /// </summary>
    private const string LastCheckedKey = "InvoiceBackupLastChecked";

    private readonly SupabaseClient _supabase;
    private readonly InvoiceBackupRestorer _restorer = new();

    public DisasterRecoveryDialog()
    {
        InitializeComponent();
        // Null when the current application is not App or it has no client. The verify handler
        // checks for this before using it.
        _supabase = (Application.Current as App)?.Supabase;
        Loaded += (_, _) => RefreshLastCheckedLabel();
    }

    /// <summary>
    /// Any failure reading the setting is swallowed and reported as null, which the label shows as
    /// never run.
    /// </summary>
    private static string ReadLastChecked()
    {
        try
        {
            return (Application.Current as App)?.Database?.GetSetting(LastCheckedKey);
        }
        catch { return null; }
    }

    /// <summary>
    /// Write failures are only logged, so a completed check still keeps its rendered result.
    /// </summary>
    private static void WriteLastChecked(DateTime utc)
    {
        try
        {
            (Application.Current as App)?.Database?.SetSetting(LastCheckedKey, utc.ToString("o"));
        }
        catch (Exception ex)
        {
            Logger.Warn("DR last-checked write: " + ex.Message);
        }
    }

    private void RefreshLastCheckedLabel()
    {
        var last = ReadLastChecked();
        if (string.IsNullOrEmpty(last))
        {
            LastCheckedText.Text = "Last consistency check: never run on this machine.";
            return;
        }
        // RoundtripKind keeps the stored UTC kind so ToLocalTime converts correctly. A value that
        // does not parse is shown exactly as stored.
        if (DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            LastCheckedText.Text = $"Last consistency check: {dt.ToLocalTime():yyyy-MM-dd HH:mm:ss} (local)";
        else
            LastCheckedText.Text = "Last consistency check: " + last;
    }

    /// <summary>
    /// Disables the button and shows a placeholder while the check runs. The timestamp is recorded
    /// only when VerifyAsync and rendering finish without throwing, and the finally block restores
    /// the button either way.
    /// </summary>
    private async void BtnVerify_Click(object sender, RoutedEventArgs e)
    {
        // Checked before touching the UI, so a missing or signed-out client gives a message
        // instead of an exception.
        if (_supabase == null || !_supabase.IsSignedIn)
        {
            ShowResultMessage("Not signed in to Supabase. Sign in first, then re-run the check.", true);
            return;
        }
        BtnVerify.IsEnabled = false;
        BtnVerify.Content = "Verifying...";
        ResultPanel.Children.Clear();
        ResultPanel.Children.Add(new TextBlock
        {
            Text = "Running read-only check — walking backup CSV files and querying Supabase counts...",
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        try
        {
            var backupRoot = ResolveBackupRoot();
            var result = await _restorer.VerifyAsync(backupRoot, _supabase);
            RenderVerifyResult(result, backupRoot);
            WriteLastChecked(DateTime.UtcNow);
            RefreshLastCheckedLabel();
        }
        catch (Exception ex)
        {
            ShowResultMessage("Verify failed: " + ex.Message, true);
        }
        finally
        {
            BtnVerify.IsEnabled = true;
            BtnVerify.Content = "Verify backup completeness";
        }
    }

    /// <summary>
    /// The backup folder is a fixed path under the user's profile directory. It is passed to
    /// VerifyAsync and echoed in the results.
    /// </summary>
    private static string ResolveBackupRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Prilebex Consulting", "Sensitive - Documents", "Syderio Sensitive Data", "Invoices-Backup");

    /// <summary>
    /// Replaces the panel contents. The heading text and colour depend only on IsConsistent, and
    /// the notes section appears only when there is at least one note.
    /// </summary>
    private void RenderVerifyResult(InvoiceBackupRestorer.VerifyResult result, string backupRoot)
    {
        ResultPanel.Children.Clear();
        var titleBrush = result.IsConsistent
            ? new SolidColorBrush(Color.FromRgb(0x5E, 0xEA, 0xD4))
            : new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));

        ResultPanel.Children.Add(new TextBlock
        {
            Text = result.IsConsistent ? "✓ Backup is consistent with Supabase." : "⚠ Drift detected.",
            FontSize = 14, FontWeight = FontWeights.Bold, Foreground = titleBrush,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });

        ResultPanel.Children.Add(new TextBlock
        {
            Text = "Backup root: " + backupRoot,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
            FontSize = 11, FontFamily = new FontFamily("Consolas"),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        // Three rows: the header, then one row each for invoices and sub_consultant_payouts, with
        // Supabase and backup counts side by side.
        for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition());
        AddCell(grid, 0, 0, "Table", bold: true, secondary: true);
        AddCell(grid, 0, 1, "Supabase", bold: true, secondary: true);
        AddCell(grid, 0, 2, "Backup", bold: true, secondary: true);
        AddCell(grid, 1, 0, "invoices");
        AddCell(grid, 1, 1, result.SupabaseInvoiceCount.ToString());
        AddCell(grid, 1, 2, result.BackupInvoiceCount.ToString());
        AddCell(grid, 2, 0, "sub_consultant_payouts");
        AddCell(grid, 2, 1, result.SupabasePayoutCount.ToString());
        AddCell(grid, 2, 2, result.BackupPayoutCount.ToString());
        ResultPanel.Children.Add(grid);

        if (result.Notes.Count > 0)
        {
            ResultPanel.Children.Add(new TextBlock
            {
                Text = "Notes:",
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
                Margin = new Thickness(0, 12, 0, 4),
            });
            foreach (var note in result.Notes)
            {
                ResultPanel.Children.Add(new TextBlock
                {
                    Text = "  • " + note,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                });
            }
        }
    }

    /// <summary>
    /// Places one text block in the given grid cell. Bold marks header cells, and secondary selects
    /// the muted colour used for them.
    /// </summary>
    private static void AddCell(Grid grid, int row, int col, string text, bool bold = false, bool secondary = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 2, 8, 2),
            Foreground = new SolidColorBrush(secondary ? Color.FromRgb(0x9C, 0xA3, 0xAF)
                                                       : Color.FromRgb(0xF3, 0xF4, 0xF6)),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        Grid.SetRow(tb, row); Grid.SetColumn(tb, col);
        grid.Children.Add(tb);
    }

    /// <summary>
    /// Replaces whatever the panel held with a single message, using the error colour when isError
    /// is set.
    /// </summary>
    private void ShowResultMessage(string msg, bool isError)
    {
        ResultPanel.Children.Clear();
        ResultPanel.Children.Add(new TextBlock
        {
            Text = msg,
            Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xFC, 0xA5, 0xA5)
                : Color.FromRgb(0xD1, 0xD5, 0xDB)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// The confirmation dialog is modal and owned by this window. Its outcome is not read here, so
    /// the verify result on screen is not refreshed after a restore.
    /// </summary>
    private void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new RestoreConfirmDialog { Owner = this, };
        confirm.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
