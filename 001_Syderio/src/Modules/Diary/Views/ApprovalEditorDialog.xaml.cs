/*
 * Collects a subject, a description and an optional location for a new approval request on one
 * target and date, then creates it through the write service. Save validates the two required
 * fields, disables both buttons during the call, stores the result in SavedApproval and closes
 * with DialogResult true; on failure it logs, shows the message and re-enables the buttons.
 */
using System;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

public partial class ApprovalEditorDialog : Window
{
    // Create a new approval request via DiaryWriteService.CreateApprovalAsync.

    private readonly DiaryWriteService _write;
    private readonly Guid _targetId;
    private readonly DateTime _issuedOnDate;

    public DiaryApproval SavedApproval { get; private set; }

    public ApprovalEditorDialog(DiaryWriteService write, Guid targetId, string siteName, DateTime issuedOnDate)
    {
        InitializeComponent();
        _write = write;
        _targetId = targetId;
        // The time part is dropped, so only the calendar date is sent to CreateApprovalAsync.
        _issuedOnDate = issuedOnDate.Date;

        TxtSubtitle.Text = $"{siteName} · requested on {issuedOnDate:dddd, d MMMM yyyy}";
        // Focus is set on Loaded so that the subject box has keyboard focus once the window
        // appears.
        Loaded += (_, _) => TxtSubject.Focus();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var subject = TxtSubject.Text?.Trim() ?? "";
        var description = TxtDescription.Text?.Trim() ?? "";
        // Location is optional: a blank box becomes null rather than an empty string.
        var location = string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim();

        // Validation runs before the buttons are disabled, so a failed check leaves the form
        // editable.
        if (subject.Length == 0) { ShowError("Subject is required."); return; }
        if (description.Length == 0) { ShowError("Description is required."); return; }

        BtnSave.IsEnabled = false;
        BtnCancel.IsEnabled = false;
        try
        {
            SavedApproval = await _write.CreateApprovalAsync(_targetId, _issuedOnDate, subject, description, location);
            DialogResult = true;
        }
        catch (Exception folderEx)
        {
            Logger.Warn("ApprovalEditorDialog.BtnSave_Click failed: " + folderEx.Message);
            ShowError(folderEx.Message);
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
