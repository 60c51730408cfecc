/*
 * Shows month-to-date AI usage from FloUsageMeter. The user's own totals and a per-engine
 * breakdown load synchronously in the constructor. When showCompany is true, a per-user company
 * table is fetched asynchronously after the window is built. Both lists bind to anonymous rows
 * with Name and Text, and costs are shown as estimates rounded to cents.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class UsageDialog : Window
    {
        public UsageDialog(bool showCompany)
        {
            InitializeComponent();
            var (calls, it, ot, cost) = FloUsageMeter.MonthToDate();
            // Zero calls shows a placeholder line instead of a row of zero counts.
            TxtOwn.Text = calls == 0
                ? "No AI usage recorded yet this month."
                : $"{calls:N0} calls · {it:N0} input + {ot:N0} output tokens · ~${cost:N2} (estimated)";
            var byEngine = FloUsageMeter.MonthToDateByEngine();
            LstEngines.ItemsSource = byEngine
                .Select(e => new
                {
                    Name = e.Engine,
                    Text = $"~${e.EstCostUsd:N2} · {e.Calls:N0} calls · {e.InputTokens + e.OutputTokens:N0} tokens"
                })
                .ToList();

            if (showCompany)
            {
                CompanyCard.Visibility = Visibility.Visible;
                // Fire-and-forget: the constructor returns before the company rows arrive, and
                // LoadCompanyAsync catches its own exceptions and reports them in
                // TxtCompanyStatus.
                _ = LoadCompanyAsync();
            }
        }

        private async Task LoadCompanyAsync()
        {
            try
            {
                var rows = await FloUsageMeter.CompanyMonthToDateAsync();
                // An empty list is shown as status text. The status stays visible here and after
                // an error, and it is collapsed only when rows exist.
                if (rows.Count == 0)
                {
                    TxtCompanyStatus.Text = "No company usage recorded yet (or you're offline).";
                    return;
                }
                TxtCompanyStatus.Visibility = Visibility.Collapsed;
                LstCompany.ItemsSource = rows
                    .Select(r => new
                    {
                        Name = r.User,
                        Text = $"{r.Calls:N0} calls · {r.InputTokens + r.OutputTokens:N0} tokens · ~${r.EstCostUsd:N2}"
                    })
                    .ToList();
                double totalCost = rows.Sum(r => r.EstCostUsd);
                long totalCalls = rows.Sum(r => r.Calls);
                // Example: two rows with 10 and 5 calls costing 0.40 and 0.35 give "Total: 15
                // calls · ~$0.75 estimated across 2 people.", and a single row ends with "person."
                // instead.
                TxtCompanyTotal.Text = $"Total: {totalCalls:N0} calls · ~${totalCost:N2} estimated across {rows.Count} " +
                                       (rows.Count == 1 ? "person." : "people.");
            }
            catch (Exception ex)
            {
                TxtCompanyStatus.Text = "Couldn't load company usage: " + ex.Message;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
