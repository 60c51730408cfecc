using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Invoice.Views.Controls;

namespace Syderio.Modules.Invoice.Views.Dialogs;

using Invoice = Syderio.Modules.Invoice.Models.Invoice;

/// <summary>
/// Create a main invoice. Project is picked via the inline typeahead on the form.
/// Amounts are EXCL VAT; INCL is stored at 15% VAT.
/// Reserves an invoice number immediately; abandoning or failing to save returns it to
/// the pool via the counter service.
/// </summary>
public partial class NewInvoiceDialog : Window
{
    private readonly InvoiceService _invoiceService;
    private readonly InvoiceCounterService _counter;
    private readonly PayoutService _payoutService;
    private int _reservedNumber;
    private bool _committed;   // set after a successful Save so we don't cancel the reservation on close
    private bool _cancellationHandled; // guards against releasing the reservation twice
    private string? _pickedPdfPath;

    // Pending sub-consultant payouts surfaced for the currently-picked project.
    // Reloaded whenever the picker changes selection.
    private List<SubConsultantPayout> _pendingForProject = new();
    private Guid _pendingForProjectId = Guid.Empty;

    public Invoice? CreatedInvoice { get; private set; }

    public NewInvoiceDialog(
        InvoiceService invoiceService,
        InvoiceCounterService counter,
        PayoutService payoutService,
        IEnumerable<string>? knownClients = null)
    {
        InitializeComponent();
        _invoiceService = invoiceService;
        _counter = counter;
        _payoutService = payoutService;
        DatePicker.SelectedDate = DateTime.Today;

        // Populate the editable Client combo with every distinct client name already used
        // across the invoice register, sorted alphabetically. Selecting one fills the box
        // verbatim — typing a fresh value still works because the combo is editable.
        ClientCombo.ItemsSource = (knownClients ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Editable ComboBox's inner TextBox raises TextChanged, which bubbles up to the combo;
        // AddHandler catches it there.
        ClientCombo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ClientCombo_TextChanged));

        // When project selection changes, refresh both pickup banners — the
        // client-autofill AND the pending sub-consultant payouts list.
        ProjectPickerCtl.SelectionChangedEvent += async (_, __) => await OnProjectChangedAsync();

        Loaded += async (_, __) => await OnLoadedAsync();
    }

    private async System.Threading.Tasks.Task OnLoadedAsync()
    {
        try
        {
            // The number is reserved as soon as the window loads. If this fails, the dialog closes
            // with _reservedNumber still 0, so OnClosing has nothing to release.
            _reservedNumber = await _counter.ReserveNumberAsync();
            HeaderNumber.Text = $"Number reserved: #{_reservedNumber}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not reserve invoice number: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            DialogResult = false;
            Close();
        }
    }

    private async System.Threading.Tasks.Task OnProjectChangedAsync()
    {
        // The client autofill runs before the pending lookup is awaited, so it happens even when
        // the lookup later fails.
        FillClientFromProject();
        // Always reset the banner first — the picker might have been cleared.
        PendingBanner.Visibility      = Visibility.Collapsed;
        BtnSaveAndReview.Visibility   = Visibility.Collapsed;
        // The cache and its project id are cleared together before the await. If the lookup
        // throws, the cache stays empty with no owning project, and TrySaveAsync will then query
        // again.
        _pendingForProject            = new List<SubConsultantPayout>();
        _pendingForProjectId          = Guid.Empty;

        if (!ProjectPickerCtl.SelectedProjectId.HasValue) return;
        Guid projectId = ProjectPickerCtl.SelectedProjectId.Value;
        try
        {
            List<SubConsultantPayout> pending = await _payoutService.ListPendingForProjectAsync(projectId);
            _pendingForProject   = pending;
            // The list is tagged with its project so a later save for another project can tell the
            // cache is stale.
            _pendingForProjectId = projectId;
            if (pending.Count > 0)
            {
                PendingBannerText.Text =
                    $"\u26a0 {pending.Count} pending sub-consultant invoice" +
                    (pending.Count == 1 ? "" : "s") +
                    " on this project not yet linked.";
                PendingBanner.Visibility = Visibility.Visible;
                BtnSaveAndReview.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Pending-payout lookup failed: " + ex.Message);
        }
    }

    // Tracks the value we last auto-filled, so the user's manual edits to ClientName
    // are NOT overwritten when they switch projects.
    private string _autoClient = string.Empty;
    private bool   _clientUserEdited;
    private bool   _settingClient; // guard so programmatic SETs don't trip the user-edited detector

    private void FillClientFromProject()
    {
        string derived = ClientNameHelper.FromProjectName(ProjectPickerCtl.SelectedProjectName);
        // The derived client name is applied only when ShouldAutoFill allows it given the current
        // text, the last auto-filled value and the edit flag. _autoClient is updated afterwards
        // either way, so the next comparison uses this project's name.
        if (ClientNameHelper.ShouldAutoFill(ClientCombo.Text, _autoClient, _clientUserEdited))
        {
            // Setting Text raises TextChanged through the handler added in the constructor. The
            // flag stops that programmatic change from being counted as a user edit.
            _settingClient = true;
            try { ClientCombo.Text = derived; }
            finally { _settingClient = false; }
            _clientUserEdited = false;  // the auto-fill is now the user's "intent"
        }
        _autoClient = derived;
    }

    private void ClientCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingClient) return;
        _clientUserEdited = true;
    }

    private void BtnAttachPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title            = "Attach Invoice PDF",
            Filter           = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            CheckFileExists  = true,
            CheckPathExists  = true,
        };

        if (dlg.ShowDialog(this) == true)
        {
            _pickedPdfPath = dlg.FileName;
            PdfPathBox.Text = dlg.FileName;
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        await TrySaveAsync(reviewSubbiesAfterSave: false);
    }

    private async void BtnSaveAndReview_Click(object sender, RoutedEventArgs e)
    {
        await TrySaveAsync(reviewSubbiesAfterSave: true);
    }

    private async System.Threading.Tasks.Task TrySaveAsync(bool reviewSubbiesAfterSave)
    {
        if (!ProjectPickerCtl.SelectedProjectId.HasValue) { MessageBox.Show("Pick a project."); return; }
        Guid projectId = ProjectPickerCtl.SelectedProjectId.Value;

        // The incl. VAT box must parse but its value is never used. The stored incl. amount is
        // always computed from excl. at 15%, so 1000.00 excl. is stored as
        // VatCalculator.ExclToIncl(1000.00, 0.15).
        if (!decimal.TryParse(ExclBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal exclVal)
            || !decimal.TryParse(InclBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal inclVal)
            || Regex.IsMatch(ExclBox.Text, @",(?!\d{3}(?!\d))")
            || exclVal <= 0) { MessageBox.Show("Enter a valid amount."); return; }

        var inv = new Invoice
        {
            ProjectId     = projectId,
            DateInvoiced  = DatePicker.SelectedDate ?? DateTime.Today,
            AmountExclVat = exclVal,
            AmountInclVat = VatCalculator.ExclToIncl(exclVal, 0.15m),
            VatRate       = 0.15m,
            Notes         = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            ClientName    = ClientNameHelper.ToStoredValue(ClientCombo.Text, ProjectPickerCtl.SelectedProjectName),
        };

        try
        {
            CreatedInvoice = await _invoiceService.CreateAsync(inv, _reservedNumber);
            // The flag is set right after the invoice is created, before the upload and the review
            // step. A later failure then does not hand the number back, because
            // it now belongs to a saved invoice.
            _committed = true;

            // If a PDF was attached, upload it (gated on App.Supabase).
            // Best-effort; failure never blocks the save.
            if (!string.IsNullOrWhiteSpace(_pickedPdfPath) && CreatedInvoice != null)
            {
                // The upload swallows and logs its own errors, so a failed upload still reaches
                // DialogResult = true below.
                await TryUploadPdfAsync(CreatedInvoice, _pickedPdfPath, projectId);
            }

            // After a confirmed save, open the link dialog if sub-consultants
            // pushed a pending invoice for this project. If the cached list belongs to
            // another project, do a fresh lookup.
            if (reviewSubbiesAfterSave && CreatedInvoice != null)
            {
                try
                {
                    List<SubConsultantPayout> pending;
                    // The cached list is reused only when it was loaded for this same project.
                    // Otherwise a fresh lookup runs; an exception from it or from the link dialog
                    // is logged and the save still completes.
                    if (_pendingForProjectId == projectId)
                        pending = _pendingForProject;
                    else
                        pending = await _payoutService.ListPendingForProjectAsync(projectId);

                    if (pending.Count > 0)
                    {
                        var linkDlg = new LinkPendingPayoutsDialog(
                            _payoutService,
                            CreatedInvoice.Id,
                            CreatedInvoice.InvoiceNumber,
                            pending)
                        { Owner = this };
                        linkDlg.ShowDialog();
                    }
                }
                catch (Exception reviewEx)
                {
                    Logger.Warn("Pending-payout review (post-save) failed: " + reviewEx.Message);
                }
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Save failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Every close path passes through here, including Cancel, the title-bar close button and
    /// Alt+F4. The two flags and the positive-number check mean the release runs at most once, and
    /// only for a number that was reserved and not used.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // If the dialog closes without a commit, release the reserved number here.
        // This covers the Cancel button as well as the Title X / Alt+F4 / Escape paths.
        if (!_committed && !_cancellationHandled && _reservedNumber > 0)
        {
            _cancellationHandled = true;
            try
            {
                // Best-effort; OnClosing is sync, so wait a bounded time. Any failure is logged.
                System.Threading.Tasks.Task.Run(() => _counter.CancelReservationAsync(_reservedNumber))
                                          .Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Logger.Warn("NewInvoiceDialog cancel-on-close failed: " + ex.Message);
            }
        }
        base.OnClosing(e);
    }

    private async System.Threading.Tasks.Task TryUploadPdfAsync(Invoice created, string sourcePath, Guid projectId)
    {
        try
        {
            var app = (App)App.Current;
            if (app.Supabase == null) return;

            // Resolve project display-name for the upload.
            string projectName;
            try
            {
                var lookup = new Syderio.Modules.Invoice.Services.ProjectNameLookup(app.Supabase);
                await lookup.PreloadAsync();
                projectName = lookup.GetName(projectId);
            }
            catch { projectName = projectId.ToString().Substring(0, 8); }

            var pdfSvc = new PdfUploadService(app.Supabase);
            var (oneDrivePath, thumbPath) = await pdfSvc.UploadInvoicePdfAsync(
                sourcePath,
                invoiceNumber: created.InvoiceNumber,
                dateInvoiced:  created.DateInvoiced,
                projectName:   projectName,
                invoiceId:     created.Id,
                projectId:     projectId);

            // The invoice is updated only when the upload returned at least one path. When both
            // are null, no second write is made.
            if (oneDrivePath != null || thumbPath != null)
            {
                created.PdfOneDrivePath     = oneDrivePath;
                created.ThumbnailStoragePath = thumbPath;
                await _invoiceService.UpdateAsync(created);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Invoice PDF upload (post-save) failed: " + ex.Message);
        }
    }
}
