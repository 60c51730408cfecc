/*
 * Dialog that creates a new subconsultant payout or edits one passed in, checking the form before
 * saving it through PayoutService. In edit mode the fields are filled once the window has loaded,
 * because the project picker is set asynchronously. A save either creates a record with a fixed
 * 0.15 VAT rate or writes the form back onto the passed-in object and updates it. A PDF picked
 * with the attach button is uploaded only after a successful save, and its storage paths are saved
 * by a second update. Upload problems are logged and do not undo the save.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Helpers;
using Microsoft.Win32;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Create / edit a subconsultant payout.
/// Optionally takes an invoice PDF which is uploaded after the save.
/// </summary>
public partial class AddPayoutDialog : Window
{
    private readonly PayoutService _service;
    private readonly SubConsultantPayout? _existing;
    /// <summary>
    /// Set only when the user picks a file in this session; a stored PDF path shown in edit mode is
    /// never uploaded again.
    /// </summary>
    private string? _pickedPdfPath;

    /// <summary>
    /// The record returned by the last create or update, replaced again if PDF paths are saved; the
    /// caller reads it after DialogResult is true.
    /// </summary>
    public SubConsultantPayout? SavedPayout { get; private set; }

    public AddPayoutDialog(PayoutService service, SubConsultantPayout? existing = null)
    {
        InitializeComponent();
        _service = service;
        _existing = existing;

        if (_existing != null)
        {
            Title = "Edit Subby Invoice";
            HeaderTitle.Text = "Edit Subby Invoice";
            // Deferred to Loaded because SetSelectedAsync has to be awaited and the constructor
            // cannot await.
            Loaded += async (_, _) => await LoadFieldsAsync();
        }
        else
        {
            DatePicker.SelectedDate = DateTime.Today;
        }
    }

    private async Task LoadFieldsAsync()
    {
        if (_existing == null) return;
        await ProjectPickerCtl.SetSelectedAsync(_existing.ProjectId);
        VendorBox.Text = _existing.VendorName;
        DatePicker.SelectedDate = _existing.DateReceived;
        // Invariant culture with two decimals so the text parses back the same way in
        // BtnSave_Click; for example, 1234.5 shows as 1234.50.
        ExclBox.Text = _existing.AmountExclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        InclBox.Text = _existing.AmountInclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        NotesBox.Text = _existing.Notes ?? string.Empty;
        // Shown for display only; _pickedPdfPath stays null, so saving without a new pick leaves
        // the stored PDF alone.
        if (!string.IsNullOrWhiteSpace(_existing.PdfOneDrivePath))
            PdfPathBox.Text = _existing.PdfOneDrivePath;
    }

    private void BtnAttachPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Attach Subby Invoice PDF",
            Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
        };
        if (dlg.ShowDialog(this) == true)
        {
            _pickedPdfPath = dlg.FileName;
            PdfPathBox.Text = dlg.FileName;
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var projectId = ProjectPickerCtl.SelectedProjectId;
        if (projectId == null)
        {
            MessageBox.Show("Pick a project.");
            return;
        }
        if (string.IsNullOrWhiteSpace(VendorBox.Text))
        {
            MessageBox.Show("Enter the vendor name.");
            return;
        }
        // Invariant culture treats a comma as a thousands separator, so "1,5" would parse as 15.
        // The regex rejects any comma not followed by exactly three digits, so "1,500" passes
        // while "1,5" and "1,5000" fail. Only the VAT-exclusive amount must be above zero.
        if (!decimal.TryParse(ExclBox.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var excl) ||
            !decimal.TryParse(InclBox.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var incl) ||
            Regex.IsMatch(ExclBox.Text, @",(?!\d{3}(?!\d))") || Regex.IsMatch(InclBox.Text, @",(?!\d{3}(?!\d))") ||
            excl <= 0)
        {
            MessageBox.Show("Enter a valid amount.");
            return;
        }

        try
        {
            if (_existing == null)
            {
                // New payouts start with no linked invoice and VAT at 0.15, and the date falls
                // back to today if the picker is cleared.
                var p = new SubConsultantPayout
                {
                    ProjectId = projectId.Value,
                    InvoiceId = null,
                    VendorName = VendorBox.Text.Trim(),
                    DateReceived = DatePicker.SelectedDate ?? DateTime.Today,
                    AmountExclVat = excl,
                    AmountInclVat = incl,
                    VatRate = 0.15m,
                    Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                };
                SavedPayout = await _service.CreateAsync(p);
            }
            else
            {
                // Edits are written onto the caller's own instance before UpdateAsync. VatRate and
                // InvoiceId keep their values, and a cleared date keeps the stored one.
                _existing.ProjectId = projectId.Value;
                _existing.VendorName = VendorBox.Text.Trim();
                _existing.DateReceived = DatePicker.SelectedDate ?? _existing.DateReceived;
                _existing.AmountExclVat = excl;
                _existing.AmountInclVat = incl;
                _existing.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
                SavedPayout = await _service.UpdateAsync(_existing);
            }

            // Best-effort PDF upload — never blocks the save.
            if (!string.IsNullOrWhiteSpace(_pickedPdfPath) && SavedPayout != null)
                await TryUploadPdfAsync(SavedPayout, _pickedPdfPath, projectId!.Value);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Create or update failures land here and keep the dialog open for another try; upload
            // failures never arrive here because TryUploadPdfAsync catches its own.
            MessageBox.Show($"Save failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task TryUploadPdfAsync(SubConsultantPayout saved, string sourcePath, Guid projectId)
    {
        try
        {
            var app = (App)Application.Current;
            // Without a Supabase client the upload is skipped, and the saved record keeps its
            // previous PDF fields.
            if (app.Supabase == null) return;

            var upload = new PdfUploadService(app.Supabase);
            var (onedrivePath, thumbPath) = await upload.UploadPayoutPdfAsync(
                sourceFile: sourcePath,
                vendorName: saved.VendorName,
                dateReceived: saved.DateReceived,
                payoutId: saved.Id,
                projectId: projectId);

            // The second UpdateAsync runs only if at least one path came back; the other may still
            // be null and is written as null.
            if (onedrivePath != null || thumbPath != null)
            {
                saved.PdfOneDrivePath = onedrivePath;
                saved.ThumbnailStoragePath = thumbPath;
                SavedPayout = await _service.UpdateAsync(saved);
            }
        }
        catch (Exception ex)
        {
            // Swallowed so the already-saved payout still closes the dialog with DialogResult
            // true.
            Logger.Warn("Payout PDF upload (post-save) failed: " + ex.Message);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
