/*
 * Form that creates a staff member through SensitivePersonnelService and, in sensitive mode, also
 * records banking details and a starting salary for the new record. The constructor picks the mode
 * by showing or hiding the extra fields and setting defaults. Leaving the name box suggests an
 * employee code. Save first inserts the staff row, then uses its Id for the banking and salary
 * upserts. Failures in those later steps are gathered as warnings instead of stopping the save, so
 * the dialog still closes with Created set. Validation and insert errors appear inline in TxtError
 * and keep the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using WpfControls = System.Windows.Controls;

using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;

namespace Syderio.Modules.Personnel.Views.Dialogs
{
    public partial class AddPersonnelDialog : Window
    {
        /// <summary>
        /// Shared by the code suggestion, the staff insert and the banking and salary upserts.
        /// </summary>
        private readonly SensitivePersonnelService _service;
        private readonly bool _sensitiveMode;
        /// <summary>
        /// Passed only to UpsertSalaryAsync; nothing else in this class reads it.
        /// </summary>
        private readonly string? _currentUserForAudit;

        /// <summary>Populated when the save succeeded.</summary>
        public StaffMember? Created { get; private set; }

        public AddPersonnelDialog(
            SensitivePersonnelService service,
            bool sensitiveMode,
            string? currentUserForAudit)
        {
            InitializeComponent();
            _service = service;
            _sensitiveMode = sensitiveMode;
            _currentUserForAudit = currentUserForAudit;

            // Outside sensitive mode the sensitive section and company picker keep their default
            // visibility, and Save ignores them.
            if (sensitiveMode)
            {
                TxtTitle.Text = "Add Personnel (with sensitive details)";
                TxtSubtitle.Text = "Add a new staff member and capture banking and starting salary at the same time. Sensitive fields are owner-only.";
                ExpSensitive.Visibility = Visibility.Visible;
                LblCompanyEntity.Visibility = Visibility.Visible;
                CboCompanyEntity.Visibility = Visibility.Visible;
                // Save compares the selected item's Content with "(none)" and sends a null company
                // entity when they match.
                CboCompanyEntity.SelectedIndex = 0; // (none)

                // Default account type = Cheque.
                CboAccountType.SelectedIndex = 0;

                // Default effective-from = today.
                TxtStartDate.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                TxtTitle.Text = "Add Personnel";
                TxtSubtitle.Text = "Add a new staff member to the cloud roster.";
            }

            // Starting in the name box means leaving it fires TxtName_LostFocus, which may fill in
            // the employee code.
            TxtName.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// On name blur, suggest the next free employee code if
        /// the code box is still empty. The user can overwrite before save.
        /// </summary>
        private async void TxtName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtEmployeeCode.Text)) return; // user typed something already
            var name = TxtName.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                // The service receives the trimmed name. Whatever it returns replaces the box text
                // as is.
                TxtEmployeeCode.Text = await _service.NextEmployeeCodeAsync(name);
            }
            catch
            {
                // Suggestion is best-effort. Silent failure is fine.
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            BtnSave.IsEnabled = false;   // guard against double-click double-insert

            // The outer try shows any unexpected exception inline, and the finally re-enables Save
            // on every path, including the early returns below.
            try
            {
                var name = TxtName.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(name))
                {
                    ShowError("Full name is required.");
                    return;
                }

                // Optional sensitive fields (only captured when Sensitive mode is on)
                string? companyEntity = null;
                if (_sensitiveMode)
                {
                    // The entity is taken from the item's visible Content, not its Tag.
                    var sel = CboCompanyEntity.SelectedItem as WpfControls.ComboBoxItem;
                    if (sel != null)
                    {
                        var c = sel.Content?.ToString() ?? "";
                        if (!string.Equals(c, "(none)", StringComparison.OrdinalIgnoreCase))
                            companyEntity = c;
                    }
                }

                StaffMember created;
                try
                {
                    // Each optional text field goes through NullIfBlank, so trimmed values are
                    // sent and whitespace-only ones become null.
                    created = await _service.InsertStaffAsync(
                        name,
                        NullIfBlank(TxtEmail.Text),
                        NullIfBlank(TxtDepartment.Text),
                        NullIfBlank(TxtJobTitle.Text),
                        NullIfBlank(TxtPhone.Text),
                        companyEntity,
                        NullIfBlank(TxtEmployeeCode.Text));
                }
                catch (InvalidOperationException invEx)
                {
                    // Surface as a friendly inline error.
                    ShowError(invEx.Message);
                    // Created stays null and the dialog stays open, so the user can fix the input
                    // and save again. Other exception types reach the outer catch, which adds a
                    // "Could not add" prefix.
                    return;
                }

                // Chain banking + salary captures (sensitive path). Failures here
                // do NOT roll back the staff insert — the admin can finish capturing
                // those details from the Sensitive screen afterwards. We surface
                // any failures as a single multi-line message instead.
                var bankSalaryWarnings = new List<string>();

                if (_sensitiveMode)
                {
                    // Banking is attempted only when at least one of the four banking text boxes
                    // has text; an account type selection alone does not trigger it.
                    if (HasAnyBankingField())
                    {
                        try
                        {
                            // Blank fields are stored as empty strings, the holder falls back to
                            // the staff name and the account type falls back to "Cheque".
                            await _service.UpsertBankingAsync(new StaffBankingRow
                            {
                                StaffId      = created.Id,
                                BankName     = NullIfBlank(TxtBankName.Text)     ?? "",
                                BranchCode   = NullIfBlank(TxtBranchCode.Text)   ?? "",
                                AccountNumber = NullIfBlank(TxtAccountNumber.Text) ?? "",
                                AccountType  = (CboAccountType.SelectedItem as WpfControls.ComboBoxItem)?.Content?.ToString() ?? "Cheque",
                                AccountHolder = NullIfBlank(TxtAccountHolder.Text) ?? name,
                            });
                        }
                        catch (Exception ex)
                        {
                            bankSalaryWarnings.Add("Banking not saved: " + ex.Message);
                        }
                    }

                    // Salary is attempted only when a cost is entered. A blank date means today.
                    var costStr      = NullIfBlank(TxtStartCost.Text);
                    var effectiveStr = NullIfBlank(TxtStartDate.Text);
                    if (!string.IsNullOrWhiteSpace(costStr))
                    {
                        // The first parse uses the invariant culture without group separators, so
                        // "350000.50" gives 350000.50. Under a culture that uses comma grouping,
                        // "350,000" fails that parse and the current-culture parse, which allows
                        // separators, gives 350000.
                        if (!decimal.TryParse(costStr, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var annual)
                            && !decimal.TryParse(costStr, NumberStyles.Number, CultureInfo.CurrentCulture, out annual))
                        {
                            bankSalaryWarnings.Add("Starting salary not saved: cost is not a number.");
                        }
                        else
                        {
                            var effectiveFrom = DateTime.Today;
                            // A non-blank date must match yyyy-MM-dd exactly. If it does not, a
                            // warning is added and the salary is skipped rather than falling back
                            // to today.
                            if (!string.IsNullOrWhiteSpace(effectiveStr)
                                && !DateTime.TryParseExact(effectiveStr, "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeLocal, out effectiveFrom))
                            {
                                bankSalaryWarnings.Add("Starting salary not saved: date is not yyyy-MM-dd.");
                            }
                            else
                            {
                                try
                                {
                                    // The hourly rate is the annual cost over a fixed 1800 hours,
                                    // so 360000 gives 200 per hour. The date goes back out as a
                                    // yyyy-MM-dd string.
                                    await _service.UpsertSalaryAsync(new StaffSalaryRow
                                    {
                                        StaffId             = created.Id,
                                        EffectiveFrom       = effectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                        TotalAnnualCost     = annual,
                                        WorkingHoursPerYearUsed = 1800,
                                        CostRatePerHour     = annual / 1800m,
                                        Notes               = "Starting salary captured on add",
                                    },
                                    _currentUserForAudit);
                                }
                                catch (Exception ex)
                                {
                                    bankSalaryWarnings.Add("Starting salary not saved: " + ex.Message);
                                }
                            }
                        }
                    }
                }

                // Set before any warnings are shown, so the caller gets the new member even when
                // banking or salary failed.
                Created = created;

                if (bankSalaryWarnings.Count > 0)
                {
                    // Warnings are joined into one bulleted message shown before the dialog closes
                    // with a true result.
                    MessageBox.Show(
                        "Staff member added, but:\n\n• " + string.Join("\n• ", bankSalaryWarnings) +
                        "\n\nYou can capture the missing details from the Sensitive screen.",
                        "Added with warnings", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Could not add staff member: " + ex.Message);
            }
            finally
            {
                // This also runs after a successful Close.
                BtnSave.IsEnabled = true;
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private bool HasAnyBankingField() =>
            !string.IsNullOrWhiteSpace(TxtBankName.Text) ||
            !string.IsNullOrWhiteSpace(TxtBranchCode.Text) ||
            !string.IsNullOrWhiteSpace(TxtAccountNumber.Text) ||
            !string.IsNullOrWhiteSpace(TxtAccountHolder.Text);

        /// <summary>
        /// The error stays visible until the next Save click collapses it.
        /// </summary>
        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The result is trimmed, so "  Sales " becomes "Sales", and null, empty or whitespace-only
        /// input becomes null.
        /// </summary>
        private static string? NullIfBlank(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
