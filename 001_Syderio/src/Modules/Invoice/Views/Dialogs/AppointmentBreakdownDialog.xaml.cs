/*
 * Loads one project's fee breakdown from the project_meta table over the Supabase REST API when
 * the window is shown. The user edits six stage fees plus supervision and disbursement amounts,
 * with a live subtotal and grand total, and the figures are written back on save. Loading and
 * saving share the _loadFailed flag: a failed load blocks saving, so a window that opened blank
 * after an error never sends its zeros. Saving first PATCHes the existing row and, only when that
 * matched no row, POSTs a new one carrying the same payload plus its key columns. One parsing
 * helper serves both the displayed totals and the saved values, so what is shown is what is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Edit Appointment dialog. Captures the per-stage fee breakdown of an
/// appointment. The estimate may be split across stages 1..6, hence the
/// independent fee fields.
/// </summary>
public partial class AppointmentBreakdownDialog : Window
{
    private static Guid TenantFilter => TenantContext.ReadFilter;

    private readonly SupabaseClient _supabase;
    private readonly Guid _projectId;
    private readonly string _projectName;
    /// <summary>
    /// Set when the load request returns a non-success status or throws. A brand-new appointment,
    /// where the request returns an empty result, leaves it false so saving can create the row.
    /// </summary>
    private bool _loadFailed;

    public bool Saved { get; private set; }

    public AppointmentBreakdownDialog(SupabaseClient supabase, Guid projectId, string projectName)
    {
        InitializeComponent();
        _supabase = supabase;
        _projectId = projectId;
        _projectName = projectName;
        HeaderText.Text = $"Edit Appointment — {projectName}";
        // Loading runs once the window's controls exist. The lambda is async void, so
        // OnLoadedAsync must catch all of its own exceptions.
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    private async Task OnLoadedAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var path = $"/rest/v1/project_meta?tenant_id=eq.{TenantFilter}&project_id=eq.{_projectId}";
            var resp = await http.GetAsync(path);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"AppointmentBreakdownDialog load HTTP {(int)resp.StatusCode} — opening blank.");
                _loadFailed = true;
                return;
            }
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;
            // The response is expected to be a JSON array. A non-array root makes GetArrayLength
            // throw, and the catch below turns that into a failed load.
            if (arr.GetArrayLength() == 0) return; // brand-new appointment — leave fields blank
            var row = arr[0];

            FeeStage1Box.Text = ReadNumber(row, "fees_stage_1");
            FeeStage2Box.Text = ReadNumber(row, "fees_stage_2");
            FeeStage3Box.Text = ReadNumber(row, "fees_stage_3");
            FeeStage4Box.Text = ReadNumber(row, "fees_stage_4");
            FeeStage5Box.Text = ReadNumber(row, "fees_stage_5");
            FeeStage6Box.Text = ReadNumber(row, "fees_stage_6");
            SupervisionBox.Text = ReadNumber(row, "supervision_amount");
            DisbursementsBox.Text = ReadNumber(row, "disbursements_amount");

            // A missing or null current_stage becomes 0 and selects index 0. The value is used
            // directly as the combo index, while saving reads the selected item's Tag instead.
            var current = ReadInt(row, "current_stage").GetValueOrDefault();
            if (current is >= 0 and <= 6)
            {
                StageCombo.SelectedIndex = current;
            }

            RecomputeTotals();
        }
        catch (Exception ex)
        {
            Logger.Warn("AppointmentBreakdownDialog load failed: " + ex.Message);
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Numbers and numeric strings are shown with up to two decimals in invariant format, e.g.
    /// 1500.5 gives "1500.5" and 1200.00 gives "1200". Zero, null, absent or unparseable values
    /// give an empty box, so a stored 0 reloads as blank.
    /// </summary>
    private static string ReadNumber(JsonElement row, string key)
    {
        if (!row.TryGetProperty(key, out var v)) return "";
        if (v.ValueKind == JsonValueKind.Null) return "";
        if (v.ValueKind == JsonValueKind.Number)
        {
            var d = v.GetDecimal();
            return d == 0m ? "" : d.ToString("0.##", CultureInfo.InvariantCulture);
        }
        if (v.ValueKind == JsonValueKind.String)
        {
            if (decimal.TryParse(v.GetString() ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d != 0m)
                return d.ToString("0.##", CultureInfo.InvariantCulture);
            return "";
        }
        return "";
    }

    /// <summary>
    /// A non-integral number such as 2.5 makes GetInt32 throw, which fails the whole load rather
    /// than returning null.
    /// </summary>
    private static int? ReadInt(JsonElement row, string key)
    {
        if (!row.TryGetProperty(key, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Null) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var n)) return n;
        return null;
    }

    private void AmountBox_TextChanged(object sender, TextChangedEventArgs e) => RecomputeTotals();

    /// <summary>
    /// Returns early while the total text blocks are still null, which covers TextChanged calls
    /// that arrive before they exist. Boxes that cannot be parsed count as zero.
    /// </summary>
    private void RecomputeTotals()
    {
        if (FeesSubtotalText == null || GrandTotalText == null) return;
        var stages = ParseOrZero(FeeStage1Box) + ParseOrZero(FeeStage2Box) + ParseOrZero(FeeStage3Box) +
                     ParseOrZero(FeeStage4Box) + ParseOrZero(FeeStage5Box) + ParseOrZero(FeeStage6Box);
        var sup = ParseOrZero(SupervisionBox);
        var disb = ParseOrZero(DisbursementsBox);
        var grand = stages + sup + disb;
        FeesSubtotalText.Text = $"R {stages:N2}";
        GrandTotalText.Text = $"R {grand:N2}";
    }

    /// <summary>
    /// Tries the invariant culture first, but rejects that result when the text has a comma not
    /// followed by exactly three digits, because the invariant parse treats commas as thousands
    /// separators. For example, "1,250" gives 1250, while "12,5" would parse invariantly as 125 and
    /// is instead retried with the current culture. Text that neither culture accepts counts as 0.
    /// </summary>
    private static decimal ParseOrZero(TextBox box)
    {
        if (box == null || string.IsNullOrWhiteSpace(box.Text)) return 0m;
        if (decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            && !Regex.IsMatch(box.Text, @",(?!\d{3}(?!\d))")) return v;
        if (decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out v)) return v;
        return 0m;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_loadFailed)
        {
            MessageBox.Show("The appointment could not be loaded, so saving is not possible.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try
        {
            var s1 = ParseOrZero(FeeStage1Box);
            var s2 = ParseOrZero(FeeStage2Box);
            var s3 = ParseOrZero(FeeStage3Box);
            var s4 = ParseOrZero(FeeStage4Box);
            var s5 = ParseOrZero(FeeStage5Box);
            var s6 = ParseOrZero(FeeStage6Box);
            var sup = ParseOrZero(SupervisionBox);
            var disb = ParseOrZero(DisbursementsBox);
            var grand = s1 + s2 + s3 + s4 + s5 + s6 + sup + disb;

            // Only a selected item whose Tag parses to 1..6 is saved. Any other selection,
            // including index 0, writes null to both stage columns.
            int? stageVal = null;
            var selected = StageCombo.SelectedItem as ComboBoxItem;
            if (selected?.Tag is string tagStr && int.TryParse(tagStr, out var stageInt) && stageInt >= 1 && stageInt <= 6)
                stageVal = stageInt;

            // One timestamp serves last_review_at, updated_at and, on insert, created_at, so all
            // of them match.
            var nowIso = DateTime.UtcNow.ToString("o");
            var payload = new Dictionary<string, object?>
            {
                ["fees_stage_1"] = s1,
                ["fees_stage_2"] = s2,
                ["fees_stage_3"] = s3,
                ["fees_stage_4"] = s4,
                ["fees_stage_5"] = s5,
                ["fees_stage_6"] = s6,
                ["supervision_amount"] = sup,
                ["disbursements_amount"] = disb,
                ["total_appointment_amount"] = grand,
                ["current_stage"] = stageVal,
                ["last_review_at"] = nowIso,
                ["last_reviewed_at_stage"] = stageVal,
                ["review_dismissed_until"] = null,
                ["imported_unconfirmed"] = false,
                ["updated_at"] = nowIso,
            };

            using var http = _supabase.CreateAuthenticatedHttp();
            var body = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // return=representation makes the PATCH response list the updated rows, which is how
            // the empty-array check below detects that no row matched.
            http.DefaultRequestHeaders.Add("Prefer", "return=representation");
            var path = $"/rest/v1/project_meta?tenant_id=eq.{TenantContext.Require()}&project_id=eq.{_projectId}";
            var resp = await http.PatchAsync(path, body);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                MessageBox.Show($"Save failed: {(int)resp.StatusCode} {err}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Existing-row check: if PATCH matched 0 rows (no project_meta row exists), insert one.
            var respBody = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(respBody);
            if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() == 0)
            {
                // The insert needs the key columns the PATCH filtered on. The payload dictionary
                // is reused so the new row receives the same figures.
                payload["tenant_id"] = TenantContext.Require();
                payload["project_id"] = _projectId;
                payload["created_at"] = nowIso;
                using var http2 = _supabase.CreateAuthenticatedHttp();
                var insBody = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                http2.DefaultRequestHeaders.Add("Prefer", "return=representation");
                var insResp = await http2.PostAsync("/rest/v1/project_meta", insBody);
                if (!insResp.IsSuccessStatusCode)
                {
                    var err = await insResp.Content.ReadAsStringAsync();
                    MessageBox.Show($"Save failed (insert): {(int)insResp.StatusCode} {err}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Saved and DialogResult are set only after the PATCH, and the insert if needed,
            // succeeded. Every failure path returns with the window still open.
            Saved = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Save failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
