/*
 * Drives a WPF dialog that shows one invoice read-only, lets the user switch it into an edit mode,
 * and saves, renumbers, cancels or marks it paid through InvoiceService. The constructor stores
 * the service and the invoice snapshot, and on Loaded, LoadFieldsAsync resolves the project name,
 * fills the display and edit controls, applies the cancellation state and fetches a thumbnail.
 * EnterEditMode and EnterReadOnlyMode toggle matching pairs of display panels and input controls,
 * and both read from the shared _invoice object, which saving and cancelling update in place.
 * UpdatedInvoice holds the last successful server result and decides the DialogResult on close.
 * Thumbnail loading, PDF opening and the Planner task after payment use services taken from the
 * running App, and they catch and log their exceptions.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

public partial class EditInvoiceDialog : Window
{
    /// <summary>
    /// Used for renumbering, updating and cancelling, and handed on to MarkPaidWizard, so every
    /// server write from this dialog goes through the same service instance.
    /// </summary>
    private readonly InvoiceService _invoiceService;
    /// <summary>
    /// Snapshot object shared with the caller, which save, renumber and cancel write into directly,
    /// so the read-only panels and the caller's grid show the new values without a reload.
    /// </summary>
    private readonly Invoice.Models.Invoice _invoice;
    // Known buyer-client names for the dropdown (distinct, sorted). Passed in
    // by the caller (the invoice tab).
    private readonly List<string> _knownClients;

    // The saved invoice, set after a successful save. Lets the caller refresh
    // its grid without re-querying.
    public Invoice.Models.Invoice? UpdatedInvoice { get; private set; }

    /// <summary>
    /// knownClients may be null or may contain duplicates and blanks, and the filtering below
    /// handles both cases.
    /// </summary>
    public EditInvoiceDialog(
        InvoiceService invoiceService,
        Invoice.Models.Invoice invoice,
        IEnumerable<string>? knownClients = null)
    {
        // Must run first, because the named controls such as ClientCombo are only created by
        // InitializeComponent.
        InitializeComponent();
        _invoiceService = invoiceService;
        _invoice = invoice;

        // Client dropdown — known buyers, blanks dropped, deduped and sorted
        // case-insensitively.
        _knownClients = (knownClients ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Dedup keeps the first spelling met, so the input "alpha", "Alpha", " ", "beta" becomes
        // the list "alpha", "beta".
        ClientCombo.ItemsSource = _knownClients;

        // The data is fetched after the window is shown, so the constructor returns straight away
        // and the fields fill in once the project lookup completes.
        Loaded += async (_, _) => await LoadFieldsAsync();
    }

    /// <summary>
    /// The order matters here: ResolvedClient and the PDF handlers read ProjectNameText.Text, so
    /// the project name has to be set before PopulateDisplayFields and before the client combo is
    /// filled.
    /// </summary>
    private async Task LoadFieldsAsync()
    {
        // Header
        HeaderNumber.Text = $"Invoice #{_invoice.InvoiceNumber}";

        // Resolve project name (read-only display) — needed before resolving
        // the client, which can fall back to the project name.
        ProjectNameText.Text = await ResolveProjectNameAsync(_invoice.ProjectId);

        // Populate both the display .Text values AND the edit boxes/picker.
        PopulateDisplayFields();
        DatePicker.SelectedDate = _invoice.DateInvoiced;
        // The "F2" invariant format has no thousands separator, so 12345.5 becomes "12345.50" and
        // parses back cleanly in BtnSave_Click.
        ExclBox.Text = _invoice.AmountExclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        InclBox.Text = _invoice.AmountInclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        NotesBox.Text = _invoice.Notes ?? string.Empty;
        // The invoice number box is not seeded here; EnterEditMode fills it.
        ClientCombo.Text = ResolvedClient();

        // Cancellation state: badge + reason panel + footer buttons.
        ApplyCancellationState();

        // Open PDF panel visibility — standalone, always reachable.
        OpenPdfPanel.Visibility = (!string.IsNullOrWhiteSpace(_invoice.PdfPath)
            || !string.IsNullOrWhiteSpace(_invoice.PdfOneDrivePath))
            ? Visibility.Visible : Visibility.Collapsed;

        // Awaited last, so a slow or failed thumbnail download does not hold back the text fields.
        await TryLoadThumbnailAsync();
    }

    /// <summary>
    /// The buyer client to show — the stored value, or a value resolved from
    /// the project name when none is stored.
    /// </summary>
    private string ResolvedClient() =>
        ClientNameHelper.Resolve(_invoice.ClientName, ProjectNameText.Text);

    /// <summary>
    /// Populate the read-only display TextBlocks from <see cref="_invoice"/> so
    /// the read-only panel reflects the (possibly just-saved) state. Called on
    /// load and by <see cref="EnterReadOnlyMode"/>.
    /// </summary>
    private void PopulateDisplayFields()
    {
        // An empty or null resolution falls through to the em dash placeholder.
        var resolved = ResolvedClient();
        ClientDisplayText.Text = resolved is { Length: > 0 } ? resolved : "—";
        // In a custom format string "/" is the current culture's date separator, so the printed
        // separator can differ from a slash.
        DateDisplayText.Text = _invoice.DateInvoiced.ToString("dd/MM/yyyy");
        // "N2" adds grouping for display only, so 12345.5 shows as "12,345.50", unlike the "F2"
        // text used in the edit boxes.
        ExclDisplayText.Text = _invoice.AmountExclVat.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        InclDisplayText.Text = _invoice.AmountInclVat.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        NotesDisplayText.Text = string.IsNullOrWhiteSpace(_invoice.Notes) ? "—" : _invoice.Notes;
    }

    /// <summary>
    /// Render grey-vs-normal state based on Cancelled/Paid flags.
    /// Cancelled: badge visible, reason panel shown, Edit/Cancel/Mark Paid hidden.
    /// Paid (no cancel): Mark Paid hides.
    /// </summary>
    private void ApplyCancellationState()
    {
        // Each flag is worked out from a nullable timestamp being set, not from a separate
        // boolean.
        var isCancelled = _invoice.CancelledAt is not null;
        var isPaid = _invoice.DatePaid is not null;

        CancelledBadge.Visibility = isCancelled ? Visibility.Visible : Visibility.Collapsed;

        if (isCancelled)
        {
            CancelledReasonPanel.Visibility = Visibility.Visible;
            // A blank reason shows just "Cancelled", and a reason such as "Duplicate" shows
            // "Cancelled: Duplicate".
            CancelledReasonText.Text = string.IsNullOrWhiteSpace(_invoice.CancellationReason)
                ? "Cancelled"
                : $"Cancelled: {_invoice.CancellationReason}";
            CancelledDescriptionText.Text = _invoice.CancellationDescription ?? "";
            // The timestamp is printed as stored and labelled UTC, with no conversion here.
            CancelledOnText.Text = _invoice.CancelledAt is { } at
                ? $"Cancelled on {at:dd/MM/yyyy HH:mm} UTC"
                : "";
        }
        else
        {
            CancelledReasonPanel.Visibility = Visibility.Collapsed;
        }

        BtnEdit.Visibility = isCancelled ? Visibility.Collapsed : Visibility.Visible;
        BtnCancelInvoice.Visibility = isCancelled ? Visibility.Collapsed : Visibility.Visible;
        // Three outcomes: not paid and not cancelled shows Mark Paid; paid hides it; cancelled
        // hides Edit, Cancel and Mark Paid whatever the paid state.
        BtnMarkPaid.Visibility = (!isPaid && !isCancelled) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Flip the dialog from read-only display state into editable input state.
    /// Re-seeds the edit boxes from <see cref="_invoice"/>.
    /// </summary>
    private void EnterEditMode()
    {
        // Every edit box is reseeded from _invoice on each entry, so text left from an earlier
        // discarded edit is overwritten.
        InvNumberBox.Text = _invoice.InvoiceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DatePicker.SelectedDate = _invoice.DateInvoiced;
        ExclBox.Text = _invoice.AmountExclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        InclBox.Text = _invoice.AmountInclVat.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        NotesBox.Text = _invoice.Notes ?? string.Empty;
        ClientCombo.Text = ResolvedClient();

        HeaderNumber.Visibility = Visibility.Collapsed;
        InvNumberEditPanel.Visibility = Visibility.Visible;
        // This hint pairs with the one set in EnterReadOnlyMode, and the two texts swap on every
        // mode change.
        InvNumberHint.Text = "Pick a new invoice number — must be unique. The old number becomes a reusable gap.";

        ClientDisplayPanel.Visibility = Visibility.Collapsed;
        ClientCombo.Visibility = Visibility.Visible;
        DateDisplayPanel.Visibility = Visibility.Collapsed;
        ExclDisplayPanel.Visibility = Visibility.Collapsed;
        InclDisplayPanel.Visibility = Visibility.Collapsed;
        NotesDisplayPanel.Visibility = Visibility.Collapsed;
        DatePicker.Visibility = Visibility.Visible;
        ExclBox.Visibility = Visibility.Visible;
        InclBox.Visibility = Visibility.Visible;
        NotesBox.Visibility = Visibility.Visible;

        ReadOnlyFooter.Visibility = Visibility.Collapsed;
        EditFooter.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Flip the dialog from edit input state back into read-only display state,
    /// re-populating the display panels from <see cref="_invoice"/> (either
    /// freshly-loaded or just-saved).
    /// </summary>
    private void EnterReadOnlyMode()
    {
        // Refreshing first means that a discard shows the unchanged snapshot values, because the
        // edit boxes are never copied back into _invoice here.
        PopulateDisplayFields();

        HeaderNumber.Visibility = Visibility.Visible;
        InvNumberEditPanel.Visibility = Visibility.Collapsed;
        InvNumberHint.Text = "Invoice number is immutable.";

        ClientDisplayPanel.Visibility = Visibility.Visible;
        ClientCombo.Visibility = Visibility.Collapsed;
        DateDisplayPanel.Visibility = Visibility.Visible;
        ExclDisplayPanel.Visibility = Visibility.Visible;
        InclDisplayPanel.Visibility = Visibility.Visible;
        NotesDisplayPanel.Visibility = Visibility.Visible;
        DatePicker.Visibility = Visibility.Collapsed;
        ExclBox.Visibility = Visibility.Collapsed;
        InclBox.Visibility = Visibility.Collapsed;
        NotesBox.Visibility = Visibility.Collapsed;

        ReadOnlyFooter.Visibility = Visibility.Visible;
        EditFooter.Visibility = Visibility.Collapsed;
    }

    private async Task TryLoadThumbnailAsync()
    {
        // With no stored thumbnail path the panel keeps its XAML visibility and no download is
        // tried.
        if (string.IsNullOrWhiteSpace(_invoice.ThumbnailStoragePath)) return;
        try
        {
            // If there is no running App or no Supabase client, the method returns quietly and
            // shows no thumbnail.
            if (Application.Current is not App app || app.Supabase is null) return;
            var pdfSvc = new Syderio.Modules.Invoice.Services.PdfUploadService(app.Supabase);
            var bytes = await pdfSvc.DownloadThumbnailAsync(_invoice.ThumbnailStoragePath);
            if (bytes is null || bytes.Length == 0) return;

            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new System.IO.MemoryStream(bytes);
            // OnLoad decodes the whole image during EndInit, so the MemoryStream is no longer
            // needed after that.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from any thread after the
            // await.
            bmp.Freeze();
            ThumbnailImage.Source = bmp;
            // The panel is shown only after a successful decode; any exception leaves it as it
            // was.
            ThumbnailPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Edit dialog thumbnail load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Only PdfOneDrivePath is tried here, unlike BtnOpenPdf_Click, which tries the local relative
    /// PdfPath first.
    /// </summary>
    private void ThumbnailImage_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            if (Application.Current is not App app || app.Supabase is null) return;
            var pdfSvc = new Syderio.Modules.Invoice.Services.PdfUploadService(app.Supabase);

            // A null result means the path could not be resolved on this machine, and control
            // falls through to the information message.
            var absolute = pdfSvc.ResolveOneDriveAbsolute(_invoice.PdfOneDrivePath);
            if (absolute is not null)
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(absolute) { UseShellExecute = true });
                return;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Open PDF failed: {ex.Message}");
        }

        // Reached both when the path does not resolve and after a logged exception, so the user
        // always gets some feedback when nothing opened.
        MessageBox.Show(
            "PDF stored in Sensitive folder — request access from Jordan.",
            "Sensitive Document",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void BtnOpenPdf_Click(object sender, RoutedEventArgs e)
    {
        // Collects each candidate path tried, so that the not-found message can list where it
        // looked.
        var searched = new System.Collections.Generic.List<string>();
        try
        {
            // (1) Local PDFs live under the project's template invoices folder,
            // stored as a RELATIVE path — this is why the button is standalone
            // (works even with PdfOneDrivePath null).
            if (Application.Current is App app && !string.IsNullOrWhiteSpace(_invoice.PdfPath))
            {
                if (app.FolderTemplates is not null)
                {
                    var projectName = ProjectNameText.Text;
                    // PdfPath is relative, so it only makes sense combined with the project's
                    // invoices folder; a null folder skips the local attempt.
                    var invoicesFolder = app.FolderTemplates.ResolvePath(projectName, "invoices", _invoice.ProjectId);
                    if (invoicesFolder is not null)
                    {
                        var full = System.IO.Path.Combine(invoicesFolder, _invoice.PdfPath);
                        searched.Add(full);
                        // Only this local branch checks that the file exists before handing the
                        // path to the shell.
                        if (System.IO.File.Exists(full))
                        {
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(full) { UseShellExecute = true });
                            return;
                        }
                    }
                }
            }

            // (2) Sensitive invoices folder (only when PdfOneDrivePath is set).
            if (Application.Current is App app2 && !string.IsNullOrWhiteSpace(_invoice.PdfOneDrivePath))
            {
                if (app2.Supabase is not null)
                {
                    var pdfSvc = new Syderio.Modules.Invoice.Services.PdfUploadService(app2.Supabase);
                    var sensitiveDir = pdfSvc.ResolveSensitiveInvoicesFolder();
                    if (sensitiveDir != null)
                    {
                        // The parent of the sensitive folder is combined with PdfOneDrivePath only
                        // to report a location in the message; the actual open uses
                        // ResolveOneDriveAbsolute below.
                        var invoicesFolder = System.IO.Path.GetDirectoryName(sensitiveDir);
                        if (invoicesFolder != null)
                        {
                            searched.Add(System.IO.Path.Combine(invoicesFolder, _invoice.PdfOneDrivePath));
                        }
                    }

                    var absolute = pdfSvc.ResolveOneDriveAbsolute(_invoice.PdfOneDrivePath);
                    if (absolute is not null)
                    {
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(absolute) { UseShellExecute = true });
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Open PDF failed: {ex.Message}");
        }

        // With two candidates tried the message ends with "Looked in:" followed by two bullet
        // lines, and with none tried no detail is added.
        var detail = searched.Count > 0
            ? "\n\nLooked in:\n" + string.Join("\n", searched.Select(p => "  • " + p))
            : "";
        MessageBox.Show(
            "Invoice PDF not found — moved? Relink it by editing the invoice." + detail,
            "PDF Not Found",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Never throws: a missing App or client, or any exception, gives the full GUID string as the
    /// name.
    /// </summary>
    private static async Task<string> ResolveProjectNameAsync(Guid projectId)
    {
        try
        {
            if (Application.Current is not App app || app.Supabase is null)
                return projectId.ToString();

            var lookup = new ProjectNameLookup(app.Supabase);
            // A fresh lookup is built and preloaded on every call rather than reusing a shared
            // one.
            await lookup.PreloadAsync();
            var name = lookup.GetName(projectId);
            // A name that equals the GUID's first eight characters counts as unresolved and is
            // shown as "(unknown — " followed by the full GUID.
            return name == projectId.ToString()[..8]
                ? $"(unknown — {projectId})"
                : name;
        }
        catch
        {
            return projectId.ToString();
        }
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        EnterEditMode();
    }

    private void BtnDiscard_Click(object sender, RoutedEventArgs e)
    {
        EnterReadOnlyMode();
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes have to parse, but the incl amount that gets saved is worked out from excl
        // and the VAT rate, not taken from InclBox.
        if (!decimal.TryParse(ExclBox.Text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var excl)
            || !decimal.TryParse(InclBox.Text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var incl)
            || System.Text.RegularExpressions.Regex.IsMatch(ExclBox.Text, @",(?!\d{3}(?!\d))")
            || excl <= 0)
        {
            MessageBox.Show("Enter a valid amount.");
            return;
        }

        // Invoice number is editable. Renumbering goes through the service so
        // the old number becomes a reusable gap.
        if (!int.TryParse((InvNumberBox.Text ?? "").Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var newNum) || newNum <= 0)
        {
            MessageBox.Show("Invoice number must be a positive whole number.",
                "Invalid invoice number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The server call runs only when the number actually changed, which keeps an unchanged
        // number from going through renumber validation.
        if (newNum != _invoice.InvoiceNumber)
        {
            try
            {
                // A false result stops the save before any other field is written, and the
                // service's reason text is shown when it gives one.
                var (ok, failReason) = await _invoiceService.RenumberAsync(_invoice.Id, newNum);
                if (!ok)
                {
                    MessageBox.Show(failReason ?? "Renumber failed.",
                        "Could not change invoice number", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Keep the local snapshot in step so the subsequent Update doesn't
                // write the OLD number back over the one just reserved.
                _invoice.InvoiceNumber = newNum;
                HeaderNumber.Text = $"Invoice #{newNum}";
            }
            catch (Exception ex)
            {
                // Any exception here also cancels the whole save, leaving the other fields
                // untouched.
                MessageBox.Show($"Renumber failed: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // A cleared date picker keeps the existing invoice date instead of saving a null.
        _invoice.DateInvoiced = DatePicker.SelectedDate ?? _invoice.DateInvoiced;
        _invoice.AmountExclVat = excl;
        // Example: excl 1000 is stored, and incl is set to whatever VatCalculator returns for the
        // invoice's stored VatRate.
        _invoice.AmountInclVat = VatCalculator.ExclToIncl(excl, _invoice.VatRate);
        _invoice.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
        // The client is stored through ClientNameHelper using the project name, matching how
        // ResolvedClient builds the value that is shown.
        _invoice.ClientName = ClientNameHelper.ToStoredValue(ClientCombo.Text, ProjectNameText.Text);

        try
        {
            // If a renumber succeeded above, it stays in effect even when this update fails, and
            // the snapshot already carries the new number.
            UpdatedInvoice = await _invoiceService.UpdateAsync(_invoice);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Save failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCloseReadOnly_Click(object sender, RoutedEventArgs e)
    {
        // Returns true when a cancellation or a payment result was recorded during this session,
        // so the caller knows it should refresh.
        DialogResult = UpdatedInvoice is not null;
        Close();
    }

    private async void BtnCancelInvoice_Click(object sender, RoutedEventArgs e)
    {
        // Guards against acting twice, because cancelling keeps this dialog open.
        if (_invoice.CancelledAt is not null) return; // already cancelled — guard against re-open

        var dlg = new CancelInvoiceDialog(_invoice.InvoiceNumber) { Owner = this };
        // The cancel dialog collects the reason and description, and closing it any way other than
        // confirming leaves the invoice untouched.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The returned invoice supplies the audit fields copied below, and the dialog stays
            // open with its buttons updated by ApplyCancellationState.
            var cancelled = await _invoiceService.CancelAsync(_invoice.Id, dlg.Reason, dlg.Description);

            // Mirror audit fields onto the local snapshot so the caller's
            // grid refresh sees the right state.
            _invoice.CancelledAt = cancelled.CancelledAt;
            _invoice.CancelledBy = cancelled.CancelledBy;
            _invoice.CancellationReason = cancelled.CancellationReason;
            _invoice.CancellationDescription = cancelled.CancellationDescription;
            // Recording the result makes the read-only Close button report true.
            UpdatedInvoice = cancelled;

            ApplyCancellationState();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Cancellation failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnMarkPaid_Click(object sender, RoutedEventArgs e)
    {
        // Reuse the existing MarkPaidWizard. Pass 'this' as owner so the wizard
        // centres on the dialog.
        var wizard = new MarkPaidWizard(_invoiceService, _invoice,
            paid =>
            {
                UpdatedInvoice = paid;
                // Started without being awaited from inside the wizard's callback, so the wizard
                // and this dialog can close while the payout lookup is still running.
                TryCreatePlannerTask(paid);
            })
        { Owner = this };
        // Only a confirmed wizard closes this dialog with a true result; otherwise the dialog
        // stays open.
        if (wizard.ShowDialog() == true)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Best effort: every failure or skipped case is only logged, and nothing is shown to the user.
    /// </summary>
    private async void TryCreatePlannerTask(Invoice.Models.Invoice paid)
    {
        try
        {
            var app = Application.Current as App;
            var plannerSync = app?.PlannerSync;
            var db = app?.Database;
            var supabase = app?.Supabase;

            // Checks run in a fixed order: planner service, then Supabase client, then linked
            // payouts, and the first one that fails ends the method.
            if (plannerSync is null)
            {
                Logger.Warn($"Planner task creation skipped for invoice #{paid.InvoiceNumber}: PlannerSync unavailable.");
                return;
            }

            // Subby-payout gating: only invoices with linked sub-consultant
            // payouts warrant the Planner task.
            if (supabase is null)
            {
                Logger.Warn($"Subby-payout check skipped (Supabase unavailable) for invoice #{paid.InvoiceNumber}; no Planner task created.");
                return;
            }

            var payoutSvc = new PayoutService(supabase, null);
            var payouts = await payoutSvc.ListForInvoiceAsync(paid.Id);
            if (payouts.Count == 0)
            {
                Logger.Info($"Invoice #{paid.InvoiceNumber} has no linked sub-consultant payouts; no Planner task created.");
                return;
            }

            // A missing setting or a missing database falls back to the built-in default assignee.
            var assignee = db?.GetSetting("DefaultSubbyPaymentAssignee") ?? "Sam Taylor";

            // Resolve project name via the shared lookup. Falling back to the
            // GUID prefix is acceptable as a last resort.
            var projectName = app?.ProjectNameLookup?.GetName(paid.ProjectId)
                              ?? paid.ProjectId.ToString()[..8];

            // Example: payouts of 1000 and 500 incl from vendors "A" and "A" give a total of
            // 1,500.00 and a vendor list of just "A".
            var subtotalIncl = payouts.Sum(p => p.AmountInclVat);
            var vendorList = string.Join(", ",
                payouts.Select(p => p.VendorName).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct());

            var title       = $"Pay subbies for invoice #{paid.InvoiceNumber}";
            var description =
                $"Invoice #{paid.InvoiceNumber} (project {projectName}) marked paid on " +
                $"{paid.DatePaid:dd/MM/yyyy} for R {paid.PaidAmount:N2}. " +
                $"{payouts.Count} linked sub-consultant payout(s) totalling R {subtotalIncl:N2}" +
                (string.IsNullOrWhiteSpace(vendorList) ? "." : $" — {vendorList}.");

            // The due date is the calendar date of DatePaid, and no due date is sent when the
            // invoice carries no paid date.
            DateOnly? dueDate = paid.DatePaid is not null
                ? DateOnly.FromDateTime(paid.DatePaid.Value)
                : (DateOnly?)null;

            plannerSync.CreateTask(title, projectName, assignee, dueDate, description, false);
            Logger.Info($"Created Planner task for invoice #{paid.InvoiceNumber} ({payouts.Count} payout(s), assignee: {assignee}).");
        }
        catch (Exception ex)
        {
            Logger.Warn($"Planner task creation failed (non-fatal): {ex.Message}");
        }
    }
}
