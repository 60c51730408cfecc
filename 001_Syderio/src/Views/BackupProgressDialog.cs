using System;
using System.Windows;
using System.Windows.Controls;
using Syderio.Services;

namespace Syderio.Views;

/// <summary>
/// Runs one backup and shows its steps as they happen, then where it went and what went wrong.
/// The window can only be closed once the backup has finished.
/// </summary>
internal sealed class BackupProgressDialog : Window
{
    private readonly BackupService _backup;
    private readonly TextBox _log = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button _close = new() { Content = "Close", Width = 90, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
    private bool _finished;

    public BackupProgressDialog(BackupService backup)
    {
        _backup = backup;
        Title = "Backup";
        Width = 520;
        Height = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(_close, Dock.Bottom);
        panel.Children.Add(_close);
        panel.Children.Add(_log);
        Content = panel;
        _close.Click += (_, _) => Close();
        Closing += (_, e) => e.Cancel = !_finished;
        Loaded += async (_, _) => await RunAsync();
    }

    private async System.Threading.Tasks.Task RunAsync()
    {
        try
        {
            var result = await _backup.CreateBackupAsync(new Progress<string>(Append));
            Append($"Backup written to {result.BackupFolder}: {result.FilesCopied} files, {result.BytesCopied / 1024} KB.");
            foreach (var warning in result.Warnings) Append("Warning: " + warning);
            foreach (var error in result.Errors) Append("Error: " + error);
            Append(result.Errors.Count == 0 ? "Backup finished." : $"Backup finished with {result.Errors.Count} error(s).");
        }
        catch (Exception ex)
        {
            Append("Backup failed: " + ex.Message);
        }
        _finished = true;
        _close.IsEnabled = true;
    }

    private void Append(string line) => _log.AppendText(line + Environment.NewLine);
}
