/*
 * Runs a three-step first-run form (account, company, preferences) in one window by showing one of
 * three panels at a time, then signs the user up and creates a company through a Supabase RPC.
 * _step holds the visible step, and Next validates that step before moving on. On step 2, Next or
 * Skip starts CreateAsync, which signs up only when the client has no session, then posts the
 * company settings. On success it sets Completed, NewTenantId and ChosenFolderPath and closes with
 * DialogResult true, so the caller reads those properties after ShowDialog returns.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using Syderio.Services;
using WinForms = System.Windows.Forms;

namespace Syderio.Views;

/// <summary>
/// First-run sign-up: create your work login, name your company, and choose
/// where your data is saved. Three steps.
/// </summary>
public partial class SetupWizard : Window
{
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Index of the visible panel: 0 is account, 1 is company, 2 is preferences. Only ShowStep
    /// writes it.
    /// </summary>
    private int _step;

    public bool Completed { get; private set; }
    /// <summary>
    /// Read from the RPC response. It stays null when the response has no tenant_id string or
    /// cannot be parsed, even though Completed is then true.
    /// </summary>
    public string? NewTenantId { get; private set; }
    /// <summary>Folder chosen for projects/diaries; the caller saves it.</summary>
    public string? ChosenFolderPath { get; private set; }

    public SetupWizard(SupabaseClient supabase)
    {
        InitializeComponent();
        _supabase = supabase;
        ShowStep(0);
    }

    /// <summary>
    /// Shows only the panel for step and sets the header, buttons and Next label to match. Any step
    /// above 1 gets the step-3 header.
    /// </summary>
    private void ShowStep(int step)
    {
        _step = step;
        PanelAccount.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        PanelCompany.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PanelPrefs.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        TxtStep.Text = step switch { 0 => "Step 1 of 3 — Your account", 1 => "Step 2 of 3 — Your company", _ => "Step 3 of 3 — Preferences" };
        BtnBack.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        BtnSkip.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Content = step == 2 ? "Create company" : "Next";
        TxtError.Text = "";
    }

    /// <summary>
    /// Back is hidden on step 0, and this guard also keeps the step from going below 0.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) { if (_step > 0) ShowStep(_step - 1); }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Text = "";
        if (_step == 0)
        {
            if (!ValidateAccount(out var err)) { TxtError.Text = err; return; }
            ShowStep(1);
        }
        else if (_step == 1)
        {
            if (string.IsNullOrWhiteSpace(TxtCompanyName.Text)) { TxtError.Text = "Please enter your company name."; return; }
            ShowStep(2);
        }
        else
        {
            // The task is not awaited. CreateAsync catches its own exceptions and reports them
            // through Fail, and it disables the window while it runs.
            _ = CreateAsync();
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Skip is only visible on step 2. It creates the company with whatever preferences are
        // already filled in, the same as Next does there.
        if (_step == 2) _ = CreateAsync();
    }

    /// <summary>
    /// The checks run in order, and the first failure sets err, so a 5-character password fails the
    /// length check before the match check. The email check only requires an @ character.
    /// </summary>
    private bool ValidateAccount(out string err)
    {
        err = "";
        if (string.IsNullOrWhiteSpace(TxtFirstName.Text) || string.IsNullOrWhiteSpace(TxtLastName.Text))
        { err = "Please enter your first and last name."; return false; }
        if (string.IsNullOrWhiteSpace(TxtEmail.Text) || !TxtEmail.Text.Contains('@'))
        { err = "Please enter a valid work email."; return false; }
        if (TxtPassword.Password.Length < 6)
        { err = "Password must be at least 6 characters."; return false; }
        if (TxtPassword.Password != TxtPassword2.Password)
        { err = "Passwords don't match."; return false; }
        return true;
    }

    private async Task CreateAsync()
    {
        IsEnabled = false;
        TxtError.Foreground = System.Windows.Media.Brushes.LightGray;
        TxtError.Text = "Creating your company…";
        try
        {
            // 1) Authenticate (sign up if not already signed in)
            var email = TxtEmail.Text.Trim();
            // An existing session is reused, and the typed email and password are then not used
            // for authentication.
            if (!_supabase.IsSignedIn)
            {
                var (ok, needsConfirm, error) = await _supabase.SignUpAsync(email, TxtPassword.Password);
                if (!ok) { Fail("Sign-up failed: " + (error ?? "unknown error")); return; }
                // Sign-up can succeed without a session when email confirmation is on. The RPC
                // call below needs an authenticated client, so setup stops here.
                if (needsConfirm || !_supabase.IsSignedIn)
                {
                    Fail("Account created, but this Supabase project requires email confirmation. " +
                         "Disable email confirmation in Supabase Auth settings for self-serve setup, then try again.");
                    return;
                }
            }

            // 2) Onboard the tenant through the existing Postgres RPC
            int.TryParse(TxtInvoiceStart.Text.Trim(), out var invStart);
            // Failed parses leave 0, which falls back below to invoice start 1 and VAT 0.15. VAT
            // is typed as a percent, so "15" becomes 0.15m.
            decimal.TryParse(TxtVat.Text.Trim(), out var vat);
            // Currency falls back to ZAR and R when blank, and the code is upper-cased, so "usd"
            // is sent as USD. The legal name and trading name both take the company name.
            var payload = new
            {
                p_name = TxtCompanyName.Text.Trim(),
                p_trading_name = TxtCompanyName.Text.Trim(),
                p_admin_first_name = TxtFirstName.Text.Trim(),
                p_admin_last_name = TxtLastName.Text.Trim(),
                p_invoice_start = invStart > 0 ? invStart : 1,
                p_vat_rate = vat > 0 ? vat / 100m : 0.15m,
                p_currency_code = string.IsNullOrWhiteSpace(TxtCcyCode.Text) ? "ZAR" : TxtCcyCode.Text.Trim().ToUpperInvariant(),
                p_currency_symbol = string.IsNullOrWhiteSpace(TxtCcySymbol.Text) ? "R" : TxtCcySymbol.Text.Trim(),
                p_locale = "en-ZA"
            };

            using var http = _supabase.CreateAuthenticatedHttp();
            // The payload is wrapped in a single _body property, so the RPC receives it as one
            // argument.
            var content = new StringContent(
                JsonSerializer.Serialize(new { _body = payload }),
                Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("/rest/v1/rpc/onboard_new_tenant", content);
            var body = await resp.Content.ReadAsStringAsync();
            // Shows the status code and raw body, and leaves the form open for another try.
            if (!resp.IsSuccessStatusCode) { Fail($"Company setup failed ({(int)resp.StatusCode}): {body}"); return; }

            try
            {
                // Any parse error is swallowed. The company already exists by now, so setup still
                // completes without a tenant id.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("tenant_id", out var tv))
                    NewTenantId = tv.GetString();
            }
            catch { /* non-fatal */ }

            // A blank folder box gives null.
            ChosenFolderPath = string.IsNullOrWhiteSpace(TxtFolder.Text) ? null : TxtFolder.Text.Trim();
            Completed = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Fail("Setup error: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including success, where setting DialogResult has already
            // started closing the window.
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the message in red. Callers return right after, and CreateAsync's finally block
    /// re-enables the window too.
    /// </summary>
    private void Fail(string msg)
    {
        TxtError.Foreground = System.Windows.Media.Brushes.IndianRed;
        TxtError.Text = msg;
        IsEnabled = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new WinForms.FolderBrowserDialog
        {
            Description = "Choose where Syderio saves projects and diaries",
        };
        // The folder box changes only when the user confirms the dialog.
        if (dlg.ShowDialog() == WinForms.DialogResult.OK) TxtFolder.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Closes with false, and Completed stays false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
