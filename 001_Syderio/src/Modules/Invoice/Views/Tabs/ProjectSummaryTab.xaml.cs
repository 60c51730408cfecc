using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;
using Syderio.Helpers;
using Supabase.Postgrest.Constants;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>
/// Tab B — Per-project summary panel.
/// Three zones: money summary, people table, invoices table.
/// People come from FloSync (hours grouped by employee for the project — all-time).
/// Cost and chargeout rates come from the cloud rate service — suppressed for restricted roles.
/// </summary>
public partial class ProjectSummaryTab : UserControl
{
    private readonly InvoiceService             _invoiceService;
    private readonly PermissionsService         _permissions;
    private readonly ProjectNameLookup          _projectLookup;
    // Created lazily when not supplied by the caller.
    private PersonnelService?   _personnelService;
    private readonly CloudPersonnelRateService? _cloudRates;
    private readonly TimesheetSync                _sync;
    private readonly SupabaseClient     _supabase;
    private readonly ProjectHoursCache  _hoursCache;

    // Scopes every direct Supabase query this tab makes to the current tenant.
    private static Guid TenantFilter => TenantContext.ReadFilter;

    // True while a ReloadAsync is in progress. The IsVisibleChanged handler skips
    // firing while this is set, so it doesn't duplicate a reload that is already running.
    private int _reloadsInFlight;

    // Guards ReloadAsync and PopulatePeopleAsync against a stale await — a slow invoice,
    // meta, hours or rates query from project A could otherwise await and then clobber
    // project B's freshly filled labels and grids if the user switched projects mid-query.
    private int _populateGen;

    // Observable rows
    private readonly ObservableCollection<PersonProjectRow>  _people    = new();
    private readonly ObservableCollection<InvoiceRowSimple>  _invoices  = new();
    private readonly ObservableCollection<PeopleTotalsRow>   _peopleTotals = new();

    private string _currentProjectName = "";

    // Banner math wants the full running total regardless of payment status — captured
    // at ReloadAsync time so margin% can render before PopulatePeopleAsync runs.
    private decimal _currentTotalInvoiced;

    // Needed for the "Edit Appointment" button — needs both id and name.
    private Guid?    _currentProjectId;
    private ProjectMeta? _currentMeta;

    public ProjectSummaryTab(
        InvoiceService invoiceService,
        PermissionsService permissions,
        ProjectNameLookup projectLookup,
        PersonnelService? personnelService,
        TimesheetSync sync,
        SupabaseClient supabase,
        CloudPersonnelRateService? cloudRates = null)
    {
        InitializeComponent();

        _invoiceService  = invoiceService;
        _permissions     = permissions;
        _projectLookup   = projectLookup;
        _personnelService = personnelService;
        _cloudRates      = cloudRates;
        _sync            = sync;
        _supabase        = supabase;
        // The cache key combines the tenant and the signed-in user, so cached hours are not reused
        // after either one changes.
        _hoursCache      = new ProjectHoursCache(
            () => ProjectHoursService.FromApp(_sync).LoadAllTimeAsync(),
            scopeKey: () => $"{TenantContext.ReadFilter}|{_supabase.CurrentUser?.Id}");

        PeopleGrid.ItemsSource         = _people;
        InvoicesOnProjectGrid.ItemsSource = _invoices;
        PeopleTotalsGrid.ItemsSource   = _peopleTotals;

        // Hide chargeout/cost columns for restricted roles
        if (!_permissions.CanShowPerPersonRates)
        {
            ColCostRate.Visibility      = Visibility.Collapsed;
            ColCost.Visibility          = Visibility.Collapsed;
            ColChargeoutRate.Visibility = Visibility.Collapsed;
            ColChargeout.Visibility     = Visibility.Collapsed;
        }

        // Hide totals grid entirely for restricted roles
        PeopleTotalsGrid.Visibility = _permissions.CanShowPerPersonRates
            ? Visibility.Visible : Visibility.Collapsed;

        // Project picker changes — fire only when the user picks from this tab's
        // own picker, since the picker lives here.
        ProjectPickerCtl.SelectionChangedEvent += async (_, _) =>
        {
            if (ProjectPickerCtl.SelectedProjectId is Guid id)
                await ReloadAsync(id);
        };

        // Reload when the tab becomes visible and the shared hours cache has gone stale.
        IsVisibleChanged += (_, e) =>
        {
            // Reloads only when the tab becomes visible, a project has been chosen, no reload is
            // already running, and the shared hours cache reports it is stale.
            if (e.NewValue is true && _currentProjectId is Guid id
                && _reloadsInFlight == 0 && _hoursCache.NeedsReload)
                _ = ReloadAsync(id);
        };
    }

    // ── Loading-overlay animation (spinner start/stop) ─────────────────────
    private Storyboard? _spinSb;

    private void ShowLoading(bool on)
    {
        LoadingPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            // The storyboard is built once and reused, so repeated calls restart the same
            // animation instead of stacking new ones.
            if (_spinSb == null)
            {
                var a = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new System.Windows.Duration(TimeSpan.FromSeconds(0.9)))
                    { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
                System.Windows.Media.Animation.Storyboard.SetTarget(a, SpinRot);
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(a, new PropertyPath(System.Windows.Media.RotateTransform.AngleProperty));
                _spinSb = new System.Windows.Media.Animation.Storyboard();
                _spinSb.Children.Add(a);
            }
            _spinSb.Begin();
        }
        else { _spinSb?.Stop(); }
    }

    // ── Public reload ──────────────────────────────────────────────────────

    private async Task ReloadAsync(Guid projectId, bool refreshHours = false)
    {
        ShowLoading(true);
        // The counter is raised before the first await and lowered in the finally block, so it
        // stays balanced even when the reload throws.
        _reloadsInFlight++;
        // Taken before the first await, the same way PopulatePeopleAsync takes it, so a newer
        // reload makes this one stop after its next await.
        var gen = ++_populateGen;
        try
        {
            // Named refresh (banner snooze / force-confirm / appointment save):
            // drop the cached FloSync read so it re-fetches fresh data. A routine
            // reload keeps the cache.
            if (refreshHours)
                _hoursCache.Invalidate();

            var projectName = _projectLookup.GetName(projectId);
            _currentProjectId = projectId;
            _currentProjectName = projectName;

            // Invoices for this project — load first so the header's
            // Total/Paid/Left-to-invoice reflects any just-saved invoice.
            // Hours/rates load afterward (below).
            var invoices = await _invoiceService.ListAsync(projectId, unpaidOnly: false, includeCancelled: false);
            if (gen != _populateGen) return;  // user switched projects — stale result, bail
            // Cleared and refilled before any further await, so the invoice grid already holds
            // this project's rows even if a later step throws and the reload ends in the catch
            // below.
            _invoices.Clear();
            foreach (var inv in invoices.OrderByDescending(i => i.DateInvoiced))
                _invoices.Add(new InvoiceRowSimple(inv));

            // Money summary — local sum across all loaded invoices.
            var paid     = invoices.Where(i =>  i.DatePaid.HasValue).Sum(i => i.AmountExclVat);
            var unpaid   = invoices.Where(i => !i.DatePaid.HasValue).Sum(i => i.AmountExclVat);
            var totalInvoiced = paid + unpaid;
            // Kept in a field because PopulatePeopleAsync reads it later for the actual margin; it
            // must be set before that call or the margin uses the previous project's total.
            _currentTotalInvoiced = totalInvoiced;

            // Appointment amount — quoted amount from the project_meta table.
            // Missing row is fine (project not yet onboarded).
            decimal? appointment = null;
            // Scoped to the current tenant and this project.
            ProjectMeta? meta = null;
            // A failed meta query is logged and treated like a missing row, so the money labels
            // still fill and the review banner and breakdown card hide.
            try
            {
                var metaResp = await _supabase.Client.From<ProjectMeta>()
                    .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
                    .Filter("project_id", Operator.Equals, projectId.ToString())
                    .Get();
                meta = metaResp.Models.FirstOrDefault();
            }
            catch (Exception mEx)
            {
                Logger.Warn($"project_meta query failed: {mEx.Message}");
            }
            if (gen != _populateGen) return;  // user switched projects — stale result, bail
            _currentMeta = meta;
            appointment = meta?.TotalAppointmentAmount;

            LblAppointment.Text = appointment.HasValue ? $"R {appointment:N2}" : "—";
            LblPaid.Text        = $"R {paid:N2}";
            LblUnpaid.Text      = $"R {unpaid:N2}";
            LblTotalInvoiced.Text = $"R {totalInvoiced:N2}";
            // Can go negative when more has been invoiced than the appointment amount. Example:
            // 100,000 appointment less 120,000 invoiced shows R -20,000.00.
            LblLeftToInvoice.Text = appointment.HasValue ? $"R {(appointment.Value - totalInvoiced):N2}" : "—";

            ApplyReviewBanner(meta);
            ApplyBreakdownCard(meta);
            await ApplyStaleProposalBannerAsync(projectId, projectName);
            if (gen != _populateGen) return;  // user switched projects — stale result, bail
            await PopulatePeopleAsync(projectName);
        }
        catch (Exception ex)
        {
            Logger.Warn($"ProjectSummaryTab reload failed: {ex.Message}");
        }
        finally
        {
            _reloadsInFlight--;
            ShowLoading(false);
        }
    }

    // Drives the review-cadence banner. Hidden when there is no project meta or the
    // evaluator returns no prompt; visible with the prompt's title + body otherwise.
    private void ApplyReviewBanner(ProjectMeta? meta)
    {
        if (meta == null) { ReviewBanner.Visibility = Visibility.Collapsed; return; }
        var prompt = ReviewPromptEvaluator.Evaluate(meta, DateTime.Today);
        if (prompt == null) { ReviewBanner.Visibility = Visibility.Collapsed; return; }
        ReviewBannerTitle.Text = prompt.Title;
        ReviewBannerBody.Text  = prompt.Body;
        ReviewBanner.Visibility = Visibility.Visible;
    }

    // Shows the fee-stages + supervision + disbursements breakdown under the
    // Appointment / Paid / Unpaid / Total row.
    // Hidden when no project meta exists (project not onboarded) OR when there is no
    // per-category amount and no current stage set.
    private void ApplyBreakdownCard(ProjectMeta? meta)
    {
        if (meta == null)
        {
            BreakdownPanel.Visibility = Visibility.Collapsed;
            return;
        }

        decimal s1 = meta.FeesStage1 ?? 0;
        decimal s2 = meta.FeesStage2 ?? 0;
        decimal s3 = meta.FeesStage3 ?? 0;
        decimal s4 = meta.FeesStage4 ?? 0;
        decimal s5 = meta.FeesStage5 ?? 0;
        decimal s6 = meta.FeesStage6 ?? 0;
        decimal fees = s1 + s2 + s3 + s4 + s5 + s6;
        decimal sup  = meta.SupervisionAmount ?? 0;
        decimal dis  = meta.DisbursementsAmount ?? 0;

        // A current stage on its own is enough to show the card, even when every amount is zero.
        bool anyData = fees > 0 || sup > 0 || dis > 0 || meta.CurrentStage != null;
        if (!anyData)
        {
            BreakdownPanel.Visibility = Visibility.Collapsed;
            return;
        }

        BreakdownPanel.Visibility = Visibility.Visible;
        LblBreakdownFees.Text     = $"R {fees:N2}";

        var nonZeroStages = new List<string>();
        if (s1 > 0) nonZeroStages.Add($"Stage 1: R {s1:N2}");
        if (s2 > 0) nonZeroStages.Add($"Stage 2: R {s2:N2}");
        if (s3 > 0) nonZeroStages.Add($"Stage 3: R {s3:N2}");
        if (s4 > 0) nonZeroStages.Add($"Stage 4: R {s4:N2}");
        if (s5 > 0) nonZeroStages.Add($"Stage 5: R {s5:N2}");
        if (s6 > 0) nonZeroStages.Add($"Stage 6: R {s6:N2}");
        LblBreakdownStages.Text = nonZeroStages.Count == 0
            ? "—"
            : string.Join(", ", nonZeroStages);

        LblBreakdownSupervision.Text = sup > 0 ? $"R {sup:N2}" : "R 0.00";
        LblBreakdownDisbursements.Text = dis > 0 ? $"R {dis:N2}" : "R 0.00";
        LblBreakdownStage.Text = StageLabel(meta.CurrentStage);
    }

    private static string StageLabel(int? stage) => stage switch
    {
        1 => "Stage 1 — Inception",
        2 => "Stage 2 — Concept and viability",
        3 => "Stage 3 — Design development",
        4 => "Stage 4 — Documentation and procurement",
        5 => "Stage 5 — Contract administration and inspection",
        6 => "Stage 6 — Close-out",
        _ => "(not set)",
    };

    /// <summary>
    /// Ambient warning for stale 1-person proposals. Shown when the proposal
    /// is &gt;7 days old AND at most one person has booked time on the project since it
    /// was opened. Populates StaleProposalBanner; hides if not applicable.
    /// </summary>
    private async Task ApplyStaleProposalBannerAsync(Guid projectId, string projectName)
    {
        // Hidden first, so an early return or an exception always leaves the banner collapsed,
        // unless a newer reload has since shown its own.
        StaleProposalBanner.Visibility = Visibility.Collapsed;
        var gen = _populateGen;
        try
        {
            // Only admins see this banner, since only admins can force a pending stage change.
            if (!_permissions.IsAdmin) return;

            var stageService = (Application.Current as App)?.ProjectStageService;
            if (stageService == null) return;

            var state = await stageService.GetStateAsync(projectId);
            if (gen != _populateGen) return;  // user switched projects — stale result, bail
            if (state.ProposedStage == null || state.ProposedAt == null) return;

            var proposedAtUtc = state.ProposedAt.Value.ToUniversalTime();
            var age = DateTime.UtcNow - proposedAtUtc;
            // A proposal younger than seven days shows no banner.
            if (age.TotalDays < 7) return;

            // When there is no sync the count falls back to 0, so the project counts as a
            // single-booker project and the banner is still shown.
            var otherCount = _sync?.CountDistinctEmployeesOnProjectSince(
                projectName, state.ProposedAt.Value.ToLocalTime()) ?? 0;
            // If two or more people have booked time since the proposal, a second confirmer exists
            // and forcing is not offered.
            if (otherCount > 1) return;

            var proposer = state.ProposedByName ?? "the proposer";
            var daysOpen = (int)(DateTime.UtcNow - proposedAtUtc).TotalDays;
            StaleProposalText.Text =
                $"⚠ Stage proposal pending {daysOpen} days with no second confirmer " +
                $"({proposer} → {CyvenixStages.ShortName(state.ProposedStage.Value)}). " +
                "Force-confirm available since this is a solo-booker project.";
            StaleProposalBanner.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Logger.Warn($"ApplyStaleProposalBanner failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Admin escape hatch: promote the pending stage proposal without needing a
    /// second employee's confirmation. Used when one person is the sole booker on a project.
    /// </summary>
    private async void BtnForceConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProjectId == null) return;
        try
        {
            var stageService = (Application.Current as App)?.ProjectStageService;
            if (stageService == null)
            {
                MessageBox.Show("Stage service unavailable.", "Force confirm",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = await stageService.ForceConfirmAsync(_currentProjectId.Value);
            if (result == StageActionResult.Confirmed)
            {
                MessageBox.Show("Stage advanced. Tasks sent to PMs and Finance.",
                    "Force confirm", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("No proposal to confirm.", "Force confirm",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Repaint banner + breakdown so the UI reflects the new current_stage.
            await ReloadAsync(_currentProjectId.Value, refreshHours: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Force confirm failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task<Dictionary<string, double>> GetHoursByEmployeeAsync(string projectName)
    {
        // Delegate to the shared FloSync-backed service. Pulls all-time hours grouped
        // by employee for the project.
        try
        {
            var hours = await _hoursCache.GetAsync();   // shared cache — no duplicate FloSync call

            // Surface any overlap exclusions (time that overlapped and was not added
            // to the hours) as a band.
            ShowOverlap(hours, projectName);

            return hours.ForProject(projectName);
        }
        catch (Exception ex)
        {
            Logger.Warn($"GetHoursByEmployee failed: {ex.Message}");
            // On failure an empty dictionary is returned, which PopulatePeopleAsync treats the
            // same as a project with no hours.
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // Renders the overlap-exclusions band for this project from the full hours result.
    private void ShowOverlap(ProjectHoursResult hours, string projectName)
    {
        // Overlap entries are matched by project name without regard to case, the same rule the
        // returned hours dictionary uses.
        var mine = hours.OverlapHours
            .Where(kv => string.Equals(kv.Key.Project, projectName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(kv => kv.Value)
            .ToList();
        if (mine.Count == 0) { OverlapBanner.Visibility = Visibility.Collapsed; return; }

        OverlapText.Text = "Overlapping time in the cloud, not added to the hours: " +
            string.Join("; ", mine.Select(kv => $"{kv.Key.Employee} {kv.Value:0.##} h")) + ".";
        OverlapBanner.Visibility = Visibility.Visible;
    }

    private async Task PopulatePeopleAsync(string projectName)
    {
        // Each call takes a new generation number; after every await the method checks it and
        // returns if a newer call has started, so only the latest project writes the grids.
        var gen = ++_populateGen;
        // The visibility of the totals is reset on every call, so switching between roles or
        // projects always gives a consistent state.
        if (!_permissions.CanShowAggregateCost)
        {
            // Aggregate cost/chargeout rows are finance-only — restricted roles don't
            // see them.
            LblTotalCostLabel.Visibility      = Visibility.Collapsed;
            LblTotalCost.Visibility           = Visibility.Collapsed;
            LblTotalChargeoutLabel.Visibility = Visibility.Collapsed;
            LblTotalChargeout.Visibility      = Visibility.Collapsed;
            MarginPanel.Visibility            = Visibility.Collapsed;
            MissingRatesBanner.Visibility     = Visibility.Collapsed;
        }
        else
        {
            LblTotalCostLabel.Visibility      = Visibility.Visible;
            LblTotalCost.Visibility           = Visibility.Visible;
            LblTotalChargeoutLabel.Visibility = Visibility.Visible;
            LblTotalChargeout.Visibility      = Visibility.Visible;
            LblTotalCost.Text       = "—";
            LblTotalChargeout.Text  = "—";
        }

        // Without a timesheet sync there are no hours, so both grids are emptied and the margin
        // and missing-rates banners hidden.
        if (_sync == null)
        {
            _people.Clear();
            _peopleTotals.Clear();
            MarginPanel.Visibility = MissingRatesBanner.Visibility = Visibility.Collapsed;
            return;
        }

        EnsurePersonnelServiceFresh();

        // Try to pull people from FloSync.
        var hoursByEmployee = new Dictionary<string, double>();
        try { hoursByEmployee = await GetHoursByEmployeeAsync(projectName); }
        catch (Exception hoursEx)
        {
            Logger.Warn($"hours aggregation failed: {hoursEx.Message}");
            hoursByEmployee = new Dictionary<string, double>();
        }
        // Checked straight after the hours await and again after the rates loop, because both can
        // take long enough for the user to pick another project.
        if (gen != _populateGen) return;  // user switched projects — stale result, bail

        // No hours for this project means no people rows; the banners are hidden so values from a
        // previous project do not linger.
        if (hoursByEmployee.Count == 0)
        {
            _people.Clear();
            _peopleTotals.Clear();
            MarginPanel.Visibility = MissingRatesBanner.Visibility = Visibility.Collapsed;
            return;
        }

        decimal totalCost       = 0;
        decimal totalChargeout  = 0;
        int missingCostCount    = 0;
        int missingChargeoutCount = 0;
        var missingCostNames    = new List<string>();
        double totalHours = 0;
        var asOf = DateTime.Today;

        var rows = new List<PersonProjectRow>();
        // Rows are ordered by hours, most first. Cost and chargeout are rate times hours; example:
        // 12.5 h at a cost rate of 400 adds 5,000 to totalCost.
        foreach (var (name, hours) in hoursByEmployee.OrderByDescending(kv => kv.Value))
        {
            totalHours += hours;

            // Look up cost/chargeout rates from the cloud rate service
            decimal? costRate = null;
            decimal? chargeoutRate = null;
            // Rates are only fetched for roles that can see aggregate cost; for other roles every
            // rate stays null and the cost and chargeout cells show "—".
            if (_cloudRates != null && _permissions.CanShowAggregateCost)
            {
                (costRate, chargeoutRate) =
                    await _hoursCache.GetRatesAsync(name, asOf, _cloudRates.GetRatesAtAsync);
                if (costRate == null && chargeoutRate == null)
                    Logger.Warn($"[Invoice] ProjectSummary: no cloud rate rows for '{name}' on/before {asOf:yyyy-MM-dd}");
            }

            // A person with zero hours and no rate is not counted as missing, since they add
            // nothing to either total.
            if (costRate != null)             totalCost      += costRate.Value * (decimal)hours;
            else if (hours > 0) { missingCostCount++;       missingCostNames.Add(name); }

            if (chargeoutRate != null)        totalChargeout += chargeoutRate.Value * (decimal)hours;
            else if (hours > 0) missingChargeoutCount++;

            rows.Add(new PersonProjectRow
            {
                Name             = name,
                Hours            = hours,
                CostRateText     = costRate != null && _permissions.CanShowPerPersonRates
                                     ? $"R {costRate:N0}" : "—",
                CostText         = costRate != null && _permissions.CanShowPerPersonRates
                                     ? $"R {(costRate.Value * (decimal)hours):N2}" : "—",
                ChargeoutRateText = chargeoutRate != null && _permissions.CanShowPerPersonRates
                                     ? $"R {chargeoutRate:N0}" : "—",
                ChargeoutText    = chargeoutRate != null && _permissions.CanShowPerPersonRates
                                     ? $"R {(chargeoutRate.Value * (decimal)hours):N2}" : "—",
            });
        }

        // The rate lookups inside the loop are awaited too, so the generation is checked again
        // before anything touches the grids.
        if (gen != _populateGen) return;  // user switched projects — stale result, bail

        _people.Clear();
        foreach (var r in rows) _people.Add(r);

        // Totals row
        _peopleTotals.Clear();
        if (_permissions.CanShowAggregateCost)
        {
            LblTotalCost.Text      = totalCost > 0      ? $"R {totalCost:N2}"      : "—";
            LblTotalChargeout.Text = totalChargeout > 0 ? $"R {totalChargeout:N2}" : "—";

            // Margin banners — only useful when we have the full cost basis.
            bool fullCost = totalCost > 0 && missingCostCount == 0;
            bool haveActual = fullCost && _currentTotalInvoiced > 0;
            bool haveTheory = fullCost && totalChargeout > 0;

            if (haveActual || haveTheory)
            {
                MarginPanel.Visibility = Visibility.Visible;
                if (haveActual)
                {
                    // Margin is measured against cost. Example: 15,000 invoiced on 10,000 cost
                    // gives +50.0%; 8,000 invoiced gives -20.0%.
                    var pct = (_currentTotalInvoiced - totalCost) / totalCost * 100m;
                    // The three-part format puts an explicit + on positive values, - on negative
                    // ones, and no sign on zero.
                    LblMarginActual.Text = $"{pct:+0.0;-0.0;0.0}%";
                    MarginActualRow.Visibility = Visibility.Visible;
                }
                else MarginActualRow.Visibility = Visibility.Collapsed;

                if (haveTheory)
                {
                    var pct = (totalChargeout - totalCost) / totalCost * 100m;
                    LblMarginTheoretical.Text = $"{pct:+0.0;-0.0;0.0}%";
                    MarginTheoreticalRow.Visibility = Visibility.Visible;
                }
                else MarginTheoreticalRow.Visibility = Visibility.Collapsed;
            }
            else
            {
                MarginPanel.Visibility = Visibility.Collapsed;
                MarginActualRow.Visibility = MarginTheoreticalRow.Visibility = Visibility.Collapsed;
            }

            // Missing-rates banner.
            if (missingCostCount > 0 || missingChargeoutCount > 0)
            {
                MissingRatesBanner.Visibility = Visibility.Visible;
                var parts = new List<string>();
                if (missingCostCount > 0)
                {
                    // At most five names are listed, with "…" added when there are more; the count
                    // in front still covers everyone.
                    var nm = string.Join(", ", missingCostNames.Take(5));
                    var more = missingCostNames.Count > 5 ? "…" : "";
                    parts.Add($"{missingCostCount} people missing cost rates: {nm}{more}");
                }
                if (missingChargeoutCount > 0)
                    parts.Add($"{missingChargeoutCount} people missing chargeout rates");
                MissingRatesText.Text = string.Join(" · ", parts)
                    + ".  Open Permissions tab → Rates editor to populate.";
            }
            else
            {
                MissingRatesBanner.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            MarginPanel.Visibility = Visibility.Collapsed;
            MissingRatesBanner.Visibility = Visibility.Collapsed;
        }

        // The totals row is added only for roles that see per-person rates; for everyone else the
        // totals grid stays empty and collapsed.
        if (_permissions.CanShowPerPersonRates)
            _peopleTotals.Add(new PeopleTotalsRow
            {
                HoursText     = $"{totalHours:N2}",
                CostText      = totalCost > 0      ? $"R {totalCost:N2}"      : "—",
                ChargeoutText = totalChargeout > 0 ? $"R {totalChargeout:N2}" : "—",
            });
    }

    // ── PersonnelService lazy refresh ───────────────────────────────────────

    private void EnsurePersonnelServiceFresh()
    {
        // Built only once; if the personnel database is not reachable it stays null and the method
        // tries again on the next populate.
        if (_personnelService != null) return;
        try
        {
            if (!Data.PersonnelDatabase.IsAccessibleAtDefaultPath()) return;
            var pd = new Data.PersonnelDatabase(Data.PersonnelDatabase.ResolveDefaultPath());
            _personnelService = new PersonnelService(pd);
        }
        catch (Exception ex)
        {
            Logger.Warn($"ProjectSummary lazy PersonnelService init failed: {ex.Message}");
        }
    }

    // ── Event handlers ─────────────────────────────────────────────────────

    private void BtnEditAppointment_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProjectId is not Guid pid) return;

        var dlg = new Syderio.Modules.Invoice.Views.Dialogs.AppointmentBreakdownDialog(
            _supabase, pid, _currentProjectName)
        {
            Owner = Window.GetWindow(this),
        };
        // True = a fresh save: re-fetch so the banner/breakdown/hours-cache reflect it.
        if (dlg.ShowDialog() == true)
            _ = ReloadAsync(pid, refreshHours: true);
    }

    /// <summary>
    /// "Already finished — dismiss this" button on the review-cadence banner. Stamps
    /// project_meta.review_dismissed_until = now + 30 days via a direct PATCH filtered
    /// on tenant_id and project_id, then re-fetches and re-evaluates so the banner hides.
    /// </summary>
    private async void BtnSnooze_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProjectId is not Guid pid) return;
        try
        {
            // Both timestamps are UTC in round-trip "o" format. The dismissal runs 30 days from
            // now.
            var until = DateTime.UtcNow.AddDays(30).ToString("o");
            var now   = DateTime.UtcNow.ToString("o");
            var body  = new Dictionary<string, object?>
            {
                ["review_dismissed_until"] = until,
                ["updated_at"]             = now,
            };

            using var http = _supabase.CreateAuthenticatedHttp();
            var content = new System.Net.Http.StringContent(
                System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            // The PATCH is filtered on both tenant and project, so it only changes this project's
            // row for the current tenant.
            var url = $"/rest/v1/project_meta?tenant_id=eq.{TenantContext.Require()}&project_id=eq.{pid}";
            var resp = await http.PatchAsync(url, content);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                MessageBox.Show($"Snooze failed: {(int)resp.StatusCode} {err}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The banner is evaluated again from freshly fetched meta, so it hides once the
            // dismissal date is in the future.
            await ReloadAsync(pid, refreshHours: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Snooze failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
