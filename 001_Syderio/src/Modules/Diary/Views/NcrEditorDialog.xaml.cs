using System;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Modal editor for raising a new (<c>raised</c>) NCR.
/// Only the raising action lives here — recording the contractor's response, corrective
/// action, and closing are handled by <see cref="NcrDetailDialog"/> once the NCR exists.
/// On save, <see cref="SavedNcr"/> holds the created row so the caller can refresh.
/// </summary>
public partial class NcrEditorDialog : Window
{
    private readonly DiaryWriteService _write;
    private readonly Guid _targetId;
    private readonly DateTime _issuedOnDate;

    /// <summary>The newly raised NCR row after a successful save; null if cancelled.</summary>
    public DiaryNcr? SavedNcr { get; private set; }

    public NcrEditorDialog(DiaryWriteService write, Guid targetId, string siteName, DateTime issuedOnDate)
    {
        InitializeComponent();
        _write = write;
        _targetId = targetId;
        // Only the date part is kept, so a time of day in the caller's value never reaches
        // CreateNcrAsync.
        _issuedOnDate = issuedOnDate.Date;

        TxtSubtitle.Text = $"{siteName} · raised on {issuedOnDate:dddd, d MMMM yyyy}";
        // Focus is deferred to Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => TxtSubject.Focus();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Subject and description are trimmed first, so whitespace-only input counts as empty and
        // is rejected below.
        var subject = TxtSubject.Text?.Trim() ?? "";
        var description = TxtDescription.Text?.Trim() ?? "";
        // A blank location is sent as null rather than an empty string.
        string? location = string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim();

        if (subject.Length == 0)
        {
            ShowError("Subject is required.");
            return;
        }
        if (description.Length == 0)
        {
            ShowError("Description is required.");
            return;
        }

        // Disabled during the await to prevent a double submit creating two NCRs.
        BtnSave.IsEnabled = false;
        BtnCancel.IsEnabled = false;

        try
        {
            SavedNcr = await _write.CreateNcrAsync(_targetId, _issuedOnDate, subject, description, location);
            // SavedNcr is assigned before DialogResult, so a caller reading it after ShowDialog
            // returns true always sees the created row.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"NcrEditorDialog.BtnSave_Click failed: {ex.Message}");
            ShowError(ex.Message);
            BtnSave.IsEnabled = true;
            BtnCancel.IsEnabled = true;
        }
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }
}
