/*
 * Shows the signed-in user's own personnel record in a tabbed window: a header, salary history,
 * masked bank details, finalised payslips, tax certificates and a hosted personal-details editor.
 * The constructor builds the services and hosts the details panel, and the Loaded event starts
 * LoadProfileAsync. That method fetches the staff record into _me, fills the header, then runs the
 * section loaders concurrently. Each loader reads _me and handles its own failures. The view
 * buttons render a certificate or payslip to a temporary PDF and open it, and those payslip temp
 * files are cleaned up when the window closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// "My Profile" — self-service view for a staff member.
/// Shows the logged-in user's own personnel record.
/// </summary>
public partial class MyProfileWindow : Window
{
    /// <summary>A certificate tile in the grid: display text + the certificate object.</summary>
    public sealed record CertificateItem(Services.Irp5Pdf.StoredCertificate Certificate)
    {
        /// <summary>
        /// Builds the tile text from the tax year, which is shown as the span ending in that year.
        /// For example, TaxYear 2025 gives "tax year 2024/25", and the :00 format keeps the
        /// two-digit suffix padded, so 2009 gives "2008/09". A PeriodMonth of 8 appends "
        /// (interim)".
        /// </summary>
        public string Display =>
            $"{Certificate.Type} · tax year {Certificate.TaxYear - 1}/{Certificate.TaxYear % 100:00}" +
            (Certificate.PeriodMonth == 8 ? " (interim)" : "") + $" · {Certificate.EmployerName}";
    }

    /// <summary>
    /// Badge colours are parsed once per process and shared by every window instance;
    /// LoadProfileAsync picks the active or inactive pair from StaffMember.Active.
    /// </summary>
    private static readonly SolidColorBrush BrushActiveBg   = Brush("#0D3D2B");
    private static readonly SolidColorBrush BrushActiveText  = Brush("#10B981");
    private static readonly SolidColorBrush BrushInactiveBg  = Brush("#2A2A3E");
    private static readonly SolidColorBrush BrushGrey        = Brush("#9CA3AF");

    private readonly SupabaseClient                 _supabase;
    private readonly SensitivePersonnelService      _service;
    private readonly PayslipService                 _payslips;
    private readonly string                         _companyName;
    /// <summary>
    /// Null until GetMyStaffRecordAsync succeeds; every section loader and the payslip button
    /// return early while it is still null.
    /// </summary>
    private          StaffMember?                   _me;

    /// <summary>
    /// Personal details are edited in their own Personnel-style window (MyDetailsPanel).
    /// </summary>
    private readonly MyDetailsPanel _myDetails;

    /// <summary>
    /// The null-forgiving cast relies on every hex literal passed here being a valid colour string.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    public MyProfileWindow(SupabaseClient supabase, bool openPayslips = false)
    {
        InitializeComponent();

        _supabase    = supabase;
        _service     = new SensitivePersonnelService(supabase);
        _payslips    = new PayslipService(supabase);
        // Falls back to an empty company name when the running application is not App; the name is
        // only passed on to the payslip PDF renderer.
        _companyName = (System.Windows.Application.Current as App)?.CompanyName ?? "";

        // The entire personal-details editor (accordions, Save, Reset Password, 2FA)
        // is one Personnel-style panel, hosted in the "My Details" tab.
        _myDetails = new MyDetailsPanel(supabase);
        HostMyDetails.Content = _myDetails;

        // Selecting the tab here lets callers open straight onto payslips; the data for that tab
        // still arrives later through the Loaded handler.
        if (openPayslips)
            Tabs.SelectedItem = TabPayslips;

        // LoadProfileAsync catches its own exceptions, so the async lambda does not raise into the
        // dispatcher.
        Loaded += async (_, _) => await LoadProfileAsync();
        Closed += (_, _) => PayslipTempFiles.Cleanup();
    }

    // ──────────────────────────────────────────────────────────────
    // Load full profile + load salary history
    // ──────────────────────────────────────────────────────────────

    private async Task LoadProfileAsync()
    {
        ShowLoading(true);
        SetStatus("Loading your profile…");

        try
        {
            // A null result means the account has no linked staff record; the window then shows
            // the not-linked panel and skips every section load.
            _me = await _service.GetMyStaffRecordAsync();

            if (_me == null)
            {
                ShowLoading(false);
                PnlNotLinked.Visibility = Visibility.Visible;
                PnlMain.Visibility      = Visibility.Collapsed;
                SetStatus("No staff record linked to your account.");
                return;
            }

            // Populate header
            TxtTitle.Text    = "👤  My Profile";
            TxtName.Text     = _me.Name;
            TxtJobTitle.Text = _me.JobTitle ?? "";
            // The dot separator is only added when a job title precedes it. For example,
            // Department "Finance" with JobTitle "Clerk" gives "· Finance"; with no job title it
            // gives "Finance"; with no department it gives "".
            TxtDept.Text     = !string.IsNullOrEmpty(_me.Department) && !string.IsNullOrEmpty(_me.JobTitle)
                               ? $"· {_me.Department}" : _me.Department ?? "";
            TxtEmail.Text    = _me.Email ?? "";

            if (_me.Active)
            {
                ActiveBadge.Background   = BrushActiveBg;
                TxtActiveBadge.Text       = "active";
                TxtActiveBadge.Foreground = BrushActiveText;
            }
            else
            {
                ActiveBadge.Background    = BrushInactiveBg;
                TxtActiveBadge.Text        = "inactive";
                TxtActiveBadge.Foreground  = BrushGrey;
            }

            // Each section filters independently, so one failure never
            // leaves the rest of the profile stuck on "Loading…".
            await Task.WhenAll(LoadSalaryAsync(), LoadBankingAsync(), LoadPayslipsAsync(),
                               LoadMyDetailsAsync(_me));

            // PnlMain is only revealed after all section loads have settled, which also hides a
            // not-linked panel left over from an earlier refresh.
            PnlNotLinked.Visibility = Visibility.Collapsed;
            PnlMain.Visibility      = Visibility.Visible;
            ShowLoading(false);
            SetStatus($"Profile loaded for {_me.Name}.");
        }
        catch (Exception ex)
        {
            ShowLoading(false);
            SetStatus($"Error loading profile: {ex.Message}");
            Helpers.Logger.Warn($"MyProfileWindow: load failed — {ex.Message}");
        }
    }

    private async Task LoadSalaryAsync()
    {
        if (_me == null) return;
        try
        {
            var rows = await _service.ListSalaryAsync(_me.Id);

            // Dispatcher.Invoke marshals the grid updates onto the UI thread, whichever thread the
            // continuation runs on.
            Dispatcher.Invoke(() =>
            {
                // An empty list clears ItemsSource, so a refresh that returns no rows does not
                // leave earlier rows on screen.
                if (rows.Count > 0)
                {
                    GridSalary.ItemsSource      = rows;
                    TxtSalaryEmpty.Visibility   = Visibility.Collapsed;
                }
                else
                {
                    GridSalary.ItemsSource      = null;
                    TxtSalaryEmpty.Visibility   = Visibility.Visible;
                }
            });
        }
        catch
        {
            // Any failure shows the empty-salary text instead of propagating, so Task.WhenAll in
            // LoadProfileAsync keeps waiting on the other sections.
            Dispatcher.Invoke(() => TxtSalaryEmpty.Visibility = Visibility.Visible);
        }
    }

    /// <summary>Read-only display of the staff member's own bank details.</summary>
    private async Task LoadBankingAsync()
    {
        if (_me == null) return;
        try
        {
            var banking = await _service.GetBankingAsync(_me.Id);

            Dispatcher.Invoke(() =>
            {
                // A null banking record, or a failed fetch, hides the field grid and shows the
                // empty message instead; each missing field displays "—".
                if (banking != null)
                {
                    TxtBank.Text          = banking.BankName       ?? "—";
                    TxtAccountHolder.Text = banking.AccountHolder  ?? "—";
                    TxtAccountType.Text   = banking.AccountType    ?? "—";
                    TxtAccountNumber.Text = MaskAccountNumber(banking.AccountNumber);
                    TxtBranchCode.Text    = banking.BranchCode     ?? "—";
                    GridBankingFields.Visibility = Visibility.Visible;
                    TxtBankingEmpty.Visibility   = Visibility.Collapsed;
                }
                else
                {
                    GridBankingFields.Visibility = Visibility.Collapsed;
                    TxtBankingEmpty.Visibility   = Visibility.Visible;
                }
            });
        }
        catch
        {
            Dispatcher.Invoke(() =>
            {
                GridBankingFields.Visibility = Visibility.Collapsed;
                TxtBankingEmpty.Visibility   = Visibility.Visible;
            });
        }
    }

    /// <summary>Hides all but the last four digits (staff privacy note).</summary>
    private static string MaskAccountNumber(string? accountNumber)
    {
        // Null or empty gives "—". Numbers of four characters or fewer are returned unmasked;
        // longer ones keep their last four. For example, "123456789" becomes "*****6789".
        if (string.IsNullOrEmpty(accountNumber)) return "—";
        if (accountNumber.Length <= 4) return accountNumber;
        return new string('*', accountNumber.Length - 4)
               + accountNumber[^4..];
    }

    /// <summary>Loads the staff member's own payslips (from finalised payment runs).</summary>
    private async Task LoadPayslipsAsync()
    {
        if (_me == null) return;
        try
        {
            var all = await _payslips.ListForStaffAsync(_me.Id);
            // Show only finalised payments — drafts aren't payslips yet.
            var ready = all.Where(r => r.IsFinalised).ToList();
            PayslipsList.ItemsSource = ready;
            TxtPayslipsEmpty.Visibility = ready.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"MyProfileWindow: payslips load failed — {ex.Message}");
            TxtPayslipsEmpty.Visibility = Visibility.Visible;
        }

        // Certificates load in a separate try, so a payslip failure still lets them load and a
        // certificate failure does not undo the payslip list.
        try
        {
            await LoadCertificatesAsync();
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"MyProfileWindow: certificates load failed — {ex.Message}");
            TxtCertificatesEmpty.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Loads the details panel; a failure there leaves the other sections usable.</summary>
    private async Task LoadMyDetailsAsync(StaffMember me)
    {
        try
        {
            await _myDetails.LoadAsync(me);
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn($"MyProfileWindow: details load failed — {ex.Message}");
        }
    }

    /// <summary>Loads the member's own tax certificates from the company project.</summary>
    private async Task LoadCertificatesAsync()
    {
        if (_me == null) return;
        var certs = await new TaxCertificateService(_supabase).ListMineAsync(_me.Id);
        // A null result from ListMineAsync leaves ItemsSource null; a list is wrapped into
        // CertificateItem tiles for display.
        CertificatesList.ItemsSource = certs?.Select(c => new CertificateItem(c)).ToList();
        // Null and empty are told apart: null gets the "not available" message, while an empty
        // list gets the "none yet" message.
        TxtCertificatesEmpty.Text = certs == null
            ? "Tax certificates are not available in Syderio yet."
            : "No tax certificates yet. They appear here once the company finalises the tax year.";
        TxtCertificatesEmpty.Visibility =
            certs != null && certs.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void BtnViewCertificate_Click(object sender, RoutedEventArgs e)
    {
        // Each tile's button carries its CertificateItem in Tag; any other sender or tag is
        // ignored.
        if (sender is not Button b || b.Tag is not CertificateItem item) return;
        SetStatus("Opening tax certificate…");
        // A null path from RenderToTempAsync is treated as a render failure and reported with a
        // warning box.
        var path = await Services.Irp5Pdf.RenderToTempAsync(item.Certificate);
        SetStatus("");
        if (path == null)
        {
            System.Windows.MessageBox.Show("Could not open the tax certificate.", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // UseShellExecute hands the PDF path to the shell, which opens it in the user's default
        // viewer for that file type.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private async void BtnViewPayslip_Click(object sender, RoutedEventArgs e)
    {
        // Rendering needs the staff member as well as the row, so the click is ignored until _me
        // has loaded.
        if (sender is not Button b || b.Tag is not PayslipRow row || _me == null) return;

        SetStatus("Opening payslip…");
        try
        {
            // Staff may view a payslip the moment it is finalised — draft
            // figures are provisional until payment is processed.
            var path = await PayslipPdf.RenderToTempAsync(_companyName, _me, row);
            // Each exit path, whether success, null path or exception, clears the "Opening
            // payslip…" status.
            if (path == null)
            {
                SetStatus("");
                System.Windows.MessageBox.Show("Could not open the payslip.", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            SetStatus("");
        }
        catch (Exception ex)
        {
            SetStatus("");
            System.Windows.MessageBox.Show($"Could not open the payslip: {ex.Message}",
                "Error", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Re-runs the whole load, including the staff-record lookup and every section.
    /// </summary>
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        => await LoadProfileAsync();

    /// <summary>
    /// Only the overlay visibility changes; callers must pair ShowLoading(true) with a later
    /// ShowLoading(false) on each exit path, as LoadProfileAsync does.
    /// </summary>
    private void ShowLoading(bool show)
        => PnlLoading.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    private void SetStatus(string msg)
        => TxtStatus.Text = msg;
}
