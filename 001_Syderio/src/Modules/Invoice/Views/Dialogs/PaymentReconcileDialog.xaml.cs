/*
 * Reconciles one payment amount against a client's outstanding invoices and marks the matching
 * ones paid. On load, invoices that are unpaid, not cancelled and not deleted are grouped by
 * resolved client name into _byClient, and choosing a client fills the grid rows from that group.
 * Find parses the typed amount, converts it and every invoice total to whole cents, and asks
 * PaymentMatcher for exact or closest combinations. A single exact match, or one the user picks
 * from the list, sets _chosenIds and enables Apply. Apply asks for confirmation, saves each chosen
 * invoice separately, collects any failures and closes the dialog, while ResetResult clears the
 * chosen set whenever the client or the search changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs
{
    /// <summary>
    /// Mark a client's payment: type/paste the Gmail "you received R X from {client}"
    /// amount, and the app finds which outstanding invoice(s) it corresponds to.
    ///
    /// <para><b>Combination matching</b> (not a simple sum): combinations of this
    /// client's unpaid invoices are compared, using exact integer cents totals,
    /// against the amount paid. This covers one invoice exactly, or several
    /// invoices that together equal the payment. If more than one combination
    /// ties, the user picks the right one from a short list. If nothing is exact,
    /// nothing is changed and we show the closest combination with the gap.</para>
    ///
    /// <para>Applying marks each matched invoice paid: DatePaid = chosen date,
    /// PaidAmount = its own full amount. Strict updates — one failure doesn't
    /// stop the others.</para>
    /// </summary>
    public partial class PaymentReconcileDialog : Window
    {
        private readonly InvoiceService _invoiceService;
        private readonly ProjectNameLookup _projectLookup;
        /// <summary>
        /// Outstanding invoices keyed by resolved client name; the key comparison ignores case, so
        /// names differing only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, List<Models.Invoice>> _byClient =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bound to the grid in the constructor and refilled on each client change; the highlight
        /// and combination-label helpers read it.
        /// </summary>
        private readonly ObservableCollection<OutstandingRow> _rows = new();
        /// <summary>
        /// Holds the tied exact combinations in the same order as the strings shown in
        /// CombinationsList, so a list index maps straight to an entry here.
        /// </summary>
        private List<PaymentCombination> _ambiguous = new();
        /// <summary>
        /// The invoice ids Apply will mark paid; null means there is nothing to apply.
        /// </summary>
        private IReadOnlyList<Guid>? _chosenIds;

        public PaymentReconcileDialog(InvoiceService invoiceService,
                                      ProjectNameLookup projectLookup)
        {
            InitializeComponent();
            _invoiceService = invoiceService;
            _projectLookup = projectLookup;
            OutstandingGrid.ItemsSource = _rows;
            PaymentDate.SelectedDate = DateTime.Today;
            // Loading is deferred until the window is shown; LoadAsync catches its own exceptions,
            // so the async lambda does not leak them.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var all = await _invoiceService.ListAsync(null, true, false);
                // Clearing first makes a reload rebuild the groups instead of appending duplicate
                // invoices.
                _byClient.Clear();
                foreach (var inv in all)
                {
                    // "Outstanding" = unpaid, not cancelled, not deleted.
                    if (inv.DatePaid != null || inv.CancelledAt != null ||
                        inv.DeletedAt != null) continue;
                    // The grouping key is the name ClientNameHelper resolves from the invoice's
                    // client name and its project's name, not the raw ClientName field.
                    var name = ClientNameHelper.Resolve(inv.ClientName,
                        _projectLookup.GetName(inv.ProjectId));
                    if (!_byClient.TryGetValue(name, out var list))
                        _byClient[name] = list = new List<Models.Invoice>();
                    list.Add(inv);
                }

                // Setting ItemsSource and then SelectedIndex = 0 raises SelectionChanged, which
                // fills the grid for the first client.
                ClientCombo.ItemsSource = _byClient.Keys
                    .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                if (ClientCombo.Items.Count == 0)
                {
                    OutstandingHeader.Text = "No outstanding invoices to reconcile.";
                    BtnFind.IsEnabled = false;
                }
                else
                {
                    ClientCombo.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load outstanding invoices: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClientCombo_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the previous result here stops a chosen set from one client being applied
            // after switching to another.
            ResetResult();
            _rows.Clear();
            var client = ClientCombo.SelectedItem as string;
            if (client == null || !_byClient.TryGetValue(client, out var list)) return;
            foreach (var inv in list.OrderBy(i => i.DateInvoiced))
                _rows.Add(new OutstandingRow(inv, _projectLookup.GetName(inv.ProjectId)));
            // Sums the full incl-VAT amounts of all outstanding invoices, not just the ones later
            // matched.
            var total = list.Sum(i => i.AmountInclVat);
            OutstandingHeader.Text =
                $"{list.Count} outstanding invoice{(list.Count == 1 ? "" : "s")} for {client} " +
                $"— total R {total.ToString("N2", CultureInfo.InvariantCulture)} (incl VAT)";
        }

        private void AmountBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter in the amount box runs the same search as the Find button; marking it
                // handled keeps the key from going further.
                BtnFind_Click(sender, e);
                e.Handled = true;
            }
        }

        private void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            // Each search starts from a clean state, so a failed parse or a no-match leaves Apply
            // disabled.
            ResetResult();
            var client = ClientCombo.SelectedItem as string;
            if (client == null || !_byClient.TryGetValue(client, out var list) || list.Count == 0)
            {
                ShowResult("Pick a client with outstanding invoices first.", warn: true);
                return;
            }

            // Amount: try the invariant format first, then the current culture's.
            if ((!decimal.TryParse(AmountBox.Text, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var amount) ||
                 Regex.IsMatch(AmountBox.Text, @",(?!\d{3}(?!\d))")) &&
                !decimal.TryParse(AmountBox.Text, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out amount))
            {
                ShowResult("Enter a valid amount paid (e.g. 12345.67).", warn: true);
                return;
            }
            // Zero and negative amounts are refused before any matching.
            if (amount <= 0m)
            {
                ShowResult("Amount paid must be greater than zero.", warn: true);
                return;
            }

            // Both the payment and every invoice are reduced to integer cents, so the comparisons
            // below are exact.
            var paidCents = PaymentMatcher.ToCents(amount);
            // Convert invoice amounts to cents; the solver never sees a decimal.
            var candidates = list
                .Select(i => new PaymentCandidate(i.Id, PaymentMatcher.ToCents(i.AmountInclVat)))
                .ToList();

            var result = PaymentMatcher.Match(candidates, paidCents);
            // The figure 20 in this message is a literal in the text; it is not read from the
            // matcher.
            if (result.TooManyInvoices)
            {
                ShowResult(
                    $"{client} has more than {20} outstanding invoices — " +
                    "too many to match all at once. Please mark the obvious ones paid individually first, " +
                    "or narrow it down, then try again.", warn: true);
                return;
            }

            // One exact combination is selected straight away: its ids become the apply set and
            // its rows are ticked.
            if (result.ExactMatches.Count == 1)
            {
                var combo = result.ExactMatches[0];
                _chosenIds = combo.InvoiceIds;
                HighlightRows(combo.InvoiceIds);
                ShowResult(
                    $"Found a match: {combo.InvoiceIds.Count} invoice{(combo.InvoiceIds.Count == 1 ? "" : "s")} " +
                    $"add up to exactly R {CentsToRand(combo.TotalCents)}.\n" +
                    "The matching invoices are ticked above. Click \"Mark these paid\" to apply.");
                BtnApply.IsEnabled = true;
                return;
            }

            // Ties are not applied automatically; _chosenIds stays null until a list entry is
            // selected.
            if (result.ExactMatches.Count > 1)
            {
                _ambiguous = result.ExactMatches.ToList();
                ShowResult(
                    $"More than one set of {client}'s invoices adds up to exactly " +
                    $"R {CentsToRand(paidCents)}. Please pick the right one below, " +
                    "then click \"Mark these paid\".");
                PopulateCombinationsList(_ambiguous);
                return;
            }

            // No exact match — show the closest combination, with the gap.
            if (result.Closest.Count == 0)
            {
                ShowResult(
                    $"No combination of {client}'s outstanding invoices comes close to " +
                    $"R {CentsToRand(paidCents)}. Is this the right client?", warn: true);
                return;
            }

            // A positive difference is reported as an overpayment and a negative one as a
            // shortfall, negated for display. Example: paid 1000.00 against a closest total of
            // 950.00 gives a difference of 5000 cents, shown as "OVER by R 50.00".
            var diffCents = result.ClosestDiffCents;
            var direction = diffCents > 0
                ? $"the payment is OVER by R {CentsToRand(diffCents)} (possibly covers an invoice not yet captured)"
                : $"the payment is SHORT by R {CentsToRand(-diffCents)} (possibly a partial payment, or a missing invoice)";
            // Only the first of the equally close combinations is described and ticked; the others
            // are only counted.
            var combo2 = result.Closest[0];
            var numbers = string.Join(", ", combo2.InvoiceIds.Select(id => "#" + InvNumberFor(list, id)));
            var text =
                $"No exact match. The closest is {combo2.InvoiceIds.Count} invoice{(combo2.InvoiceIds.Count == 1 ? "" : "s")} " +
                $"({numbers}) summing to R {CentsToRand(combo2.TotalCents)} — {direction}.";
            if (result.Closest.Count > 1)
                text += $"\n({result.Closest.Count - 1} other combination{(result.Closest.Count - 1 == 1 ? "" : "s")} are the same distance away.)";
            text += "\n\nNothing has been changed. Mark invoices paid individually if this was a partial payment.";
            ShowResult(text, warn: true);
            // The closest rows are ticked for reference only, because _chosenIds is not set and
            // Apply stays disabled.
            HighlightRows(combo2.InvoiceIds);
        }

        private void CombinationsList_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A negative index, such as after the list is cleared, or an index past _ambiguous
            // disables Apply.
            var idx = CombinationsList.SelectedIndex;
            if (idx < 0 || idx >= _ambiguous.Count)
            {
                _chosenIds = null;
                BtnApply.IsEnabled = false;
                return;
            }
            var combo = _ambiguous[idx];
            _chosenIds = combo.InvoiceIds;
            HighlightRows(combo.InvoiceIds);
            BtnApply.IsEnabled = true;
        }

        private async void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (_chosenIds == null || _chosenIds.Count == 0) return;
            var client = ClientCombo.SelectedItem as string;
            // The ids are looked up in the currently selected client's group, so ids not found
            // there are ignored.
            if (client == null || !_byClient.TryGetValue(client, out var list)) return;

            var datePaid = PaymentDate.SelectedDate ?? DateTime.Today;
            // Contains here is the LINQ extension over the read-only list.
            var toPay = list.Where(i => _chosenIds.Contains(i.Id)).ToList();
            if (toPay.Count == 0) return;
            var total = toPay.Sum(i => i.AmountInclVat);

            var confirm = MessageBox.Show(
                $"Mark {toPay.Count} invoice{(toPay.Count == 1 ? "" : "s")} for {client} as paid " +
                $"on {datePaid:dd/MM/yyyy}?\n\n" +
                string.Join("\n", toPay.OrderBy(i => i.InvoiceNumber)
                    .Select(i => $"  #{i.InvoiceNumber}  R {i.AmountInclVat.ToString("N2", CultureInfo.InvariantCulture)}")) +
                $"\n\nTotal: R {total.ToString("N2", CultureInfo.InvariantCulture)}",
                "Confirm payment", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything other than Yes, including closing the box, leaves every invoice untouched.
            if (confirm != MessageBoxResult.Yes) return;

            // Both buttons are disabled during the saves so a second click cannot start another
            // run; only Find is re-enabled in finally.
            BtnApply.IsEnabled = false;
            BtnFind.IsEnabled = false;
            var failures = new List<string>();
            try
            {
                foreach (var inv in toPay)
                {
                    try
                    {
                        // The fields are set on the cached invoice objects before each save, and
                        // each invoice is paid its own full amount with the difference note
                        // cleared.
                        inv.DatePaid = datePaid;
                        inv.PaidAmount = inv.AmountInclVat;
                        inv.PaidAmountDifferenceNote = null;
                        // Each update sits in its own try, so one failed save is recorded and the
                        // loop goes on to the next invoice.
                        await _invoiceService.UpdateAsync(inv);
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"#{inv.InvoiceNumber}: {ex.Message}");
                    }
                }
            }
            finally
            {
                BtnFind.IsEnabled = true;
            }

            if (failures.Count == 0)
            {
                MessageBox.Show($"Marked {toPay.Count} invoice{(toPay.Count == 1 ? "" : "s")} paid.",
                    "Done", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(
                    $"Marked {toPay.Count - failures.Count} of {toPay.Count} paid. These failed:\n\n" +
                    string.Join("\n", failures) +
                    "\n\nThe list will refresh — open the dialog again to retry the failures.",
                    "Partly done", MessageBoxButton.OK, MessageBoxImage.Warning);
                // A partial run still returns true, as the full success branch does.
                DialogResult = true;
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ---------- helpers ----------

        private void HighlightRows(IReadOnlyList<Guid> ids)
        {
            // A set gives constant-time lookups while every row is checked.
            var set = new HashSet<Guid>(ids);
            foreach (var row in _rows)
                row.IsMatched = set.Contains(row.Source.Id);
            // OutstandingRow raises no change notifications, so the grid must be refreshed to show
            // the new IsMatched values.
            OutstandingGrid.Items.Refresh();
        }

        private void PopulateCombinationsList(List<PaymentCombination> combos)
        {
            var texts = new List<string>();
            foreach (var c in combos)
            {
                // An id with no row in the grid is shown as "#0"; numbers are sorted so each
                // combination reads in ascending order.
                var nums = c.InvoiceIds
                    .Select(id => _rows.FirstOrDefault(r => r.Source.Id == id)?.InvoiceNumber ?? 0)
                    .OrderBy(n => n)
                    .Select(n => "#" + n);
                texts.Add(string.Join(" + ", nums) + "  =  R " + CentsToRand(c.TotalCents));
            }
            // The strings are built in the same order as combos, which keeps list indexes aligned
            // with _ambiguous.
            CombinationsList.ItemsSource = texts;
            CombinationsList.Visibility = Visibility.Visible;
        }

        private void ShowResult(string text, bool warn = false)
        {
            ResultText.Text = text;
            ResultPanel.Background = new SolidColorBrush(
                warn ? Color.FromRgb(75, 46, 16)     // amber
                    : Color.FromRgb(27, 58, 46));    // green
            ResultPanel.Visibility = Visibility.Visible;
        }

        private void ResetResult()
        {
            _chosenIds = null;
            // A new empty list, not null, keeps the index check in the list's selection handler
            // working.
            _ambiguous = new List<PaymentCombination>();
            BtnApply.IsEnabled = false;
            ResultPanel.Visibility = Visibility.Collapsed;
            CombinationsList.Visibility = Visibility.Collapsed;
            CombinationsList.ItemsSource = null;
            // Unticks every row so a previous highlight is not mistaken for a new match.
            foreach (var row in _rows) row.IsMatched = false;
            OutstandingGrid.Items.Refresh();
        }

        /// <summary>
        /// Divides by 100m to get rands with two decimals and group separators. Example: 123456
        /// cents gives "1,234.56".
        /// </summary>
        private static string CentsToRand(long cents) =>
            (cents / 100m).ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns 0 when the id is not among the client's invoices.
        /// </summary>
        private static int InvNumberFor(List<Models.Invoice> list, Guid id) =>
            list.FirstOrDefault(i => i.Id == id)?.InvoiceNumber ?? 0;

        /// <summary>One unpaid invoice for the selected client.</summary>
        public sealed class OutstandingRow
        {
            public Models.Invoice Source { get; }
            public string ProjectName { get; }
            /// <summary>
            /// Set by HighlightRows and ResetResult to mark rows belonging to the current match.
            /// </summary>
            public bool IsMatched { get; set; }

            public OutstandingRow(Models.Invoice src, string projectName)
            {
                Source = src;
                ProjectName = projectName;
            }

            /// <summary>
            /// These pass-throughs expose the invoice's fields directly on the row.
            /// </summary>
            public int InvoiceNumber => Source.InvoiceNumber;
            public DateTime DateInvoiced => Source.DateInvoiced;
            public decimal AmountInclVat => Source.AmountInclVat;
        }
    }
}
