/*
 * Adds or edits one person on a project's personnel list, choosing edit mode when an existing row
 * is passed in. On save it builds a fresh row, carrying over Id, TenantId and StaffId when
 * editing, and sends it to the upsert call. The row that call returns goes into Result before the
 * dialog closes with true. Errors keep the dialog open for another try.
 */
using System;
using System.Windows;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Add/edit one person for the project's sign-in/out register. Saving calls
/// DiaryWriteService.UpsertProjectPersonnelAsync (shared project-wide list). Returns the saved
/// row via <see cref="Result"/> when DialogResult is true.
/// </summary>
public partial class PersonnelEditorDialog : Window
{
    private readonly DiaryWriteService _write;
    private readonly Guid _projectId;
    /// <summary>
    /// Null means adding a person; otherwise this row's identifiers are carried into the saved row.
    /// </summary>
    private readonly ProjectPersonnel? _editing;

    /// <summary>Populated on a successful save.</summary>
    public ProjectPersonnel? Result { get; private set; }

    public PersonnelEditorDialog(DiaryWriteService write, Guid projectId, ProjectPersonnel? existing = null)
    {
        InitializeComponent();
        _write = write;
        _projectId = projectId;
        _editing = existing;

        // In add mode the fields keep their XAML defaults.
        if (existing is not null)
        {
            TxtTitle.Text = "Edit person";
            TxtName.Text = existing.Name;
            TxtRole.Text = existing.Role ?? "";
            TxtEmail.Text = existing.Email ?? "";
            TxtPhone.Text = existing.Phone ?? "";
            ChkInternal.IsChecked = existing.IsInternalStaff;
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Clears any message left from a previous failed attempt.
        HideError();
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("Please enter the person's full name.");
            TxtName.Focus();
            return;
        }

        BtnSave.IsEnabled = false;
        BtnCancel.IsEnabled = false;
        BtnSave.Content = "Saving…";

        try
        {
            var row = new ProjectPersonnel
            {
                Id = _editing?.Id ?? Guid.Empty,
                TenantId = _editing?.TenantId ?? Guid.Empty,
                ProjectId = _projectId,
                Name = name,
                Role = NullIfEmpty(TxtRole.Text),
                Email = NullIfEmpty(TxtEmail.Text),
                Phone = NullIfEmpty(TxtPhone.Text),
                IsInternalStaff = ChkInternal.IsChecked == true,
                StaffId = _editing?.StaffId             // preserve any existing link
            };

            // Result takes the row returned by the service, not the one built above.
            Result = await _write.UpsertProjectPersonnelAsync(row);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Restores the button label and enabled state so the user can retry.
            ShowError("Could not save: " + ex.Message);
            BtnSave.IsEnabled = true;
            BtnCancel.IsEnabled = true;
            BtnSave.Content = "Save";
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }

    private void HideError() => TxtError.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Turns whitespace-only input into null. For example, "  " becomes null and " Site lead "
    /// becomes "Site lead".
    /// </summary>
    private static string? NullIfEmpty(string s)
    {
        var t = s.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }
}
