/*
 * Collects the fields for a new verbal or SI instruction, checks them locally, and creates it
 * through DiaryWriteService.CreateInstructionAsync for a target id and issue date fixed by the
 * caller. On success the created row is stored in SavedInstruction and DialogResult true closes
 * the dialog; on a service error the message is shown and both buttons are re-enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Compose a new diary_instruction (verbal / si) for a day in a day-sheet
/// period. The user does not pick a status on create.
/// </summary>
public partial class InstructionEditorDialog : Window
{
    private readonly DiaryWriteService _write;
    private readonly Guid _targetId;
    /// <summary>
    /// The time of day is dropped here, though the subtitle formats the value as passed in.
    /// </summary>
    private readonly DateTime _issuedOnDate;

    /// <summary>
    /// Holds null until a save succeeds, so callers should read it only after a true DialogResult.
    /// </summary>
    public DiaryInstruction SavedInstruction { get; private set; } = null!;

    public InstructionEditorDialog(DiaryWriteService write, Guid targetId,
                                   string siteName, DateTime issuedOnDate)
    {
        InitializeComponent();
        _write = write;
        _targetId = targetId;
        _issuedOnDate = issuedOnDate.Date;
        TxtSubtitle.Text = $"{siteName} · issued on {issuedOnDate:dddd, d MMMM yyyy}";
        Loaded += (_, _) => TxtSubject.Focus();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, or an item whose Tag is not a string, the kind defaults to "verbal".
        var kind = (CmbKind.SelectedItem as ComboBoxItem)?.Tag as string ?? "verbal";
        var subject = TxtSubject.Text?.Trim() ?? "";
        var body = TxtBody.Text?.Trim() ?? "";
        var contractor = TxtContractor.Text?.Trim() ?? "";
        var reEmail = TxtReEmail.Text?.Trim() ?? "";
        // Location is optional and becomes null when blank, whereas the required fields are
        // trimmed to strings.
        var location = string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim();

        // The checks run in order and stop at the first failure; with subject and body both blank,
        // only the subject message shows.
        if (subject.Length == 0) { ShowError("Subject is required."); return; }
        if (body.Length == 0) { ShowError("Body is required."); return; }
        if (contractor.Length == 0) { ShowError("Contractor recipient is required."); return; }
        if (reEmail.Length == 0) { ShowError("RE recipient email is required."); return; }
        // The only format check is the presence of an '@'.
        if (!reEmail.Contains('@')) { ShowError("RE recipient email looks invalid."); return; }

        // Both buttons are disabled during the await so the save cannot be submitted twice or
        // cancelled midway.
        BtnSave.IsEnabled = false;
        BtnCancel.IsEnabled = false;
        try
        {
            var saved = await _write.CreateInstructionAsync(
                targetId: _targetId,
                issuedOnDate: _issuedOnDate,
                kind: kind,
                subject: subject,
                body: body,
                location: location,
                contractorRecipient: contractor,
                reRecipientEmail: reEmail);

            // Set before DialogResult, which closes the window, so the caller can read it
            // afterwards.
            SavedInstruction = saved;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"InstructionEditorDialog.BtnSave_Click failed: {ex.Message}");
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
