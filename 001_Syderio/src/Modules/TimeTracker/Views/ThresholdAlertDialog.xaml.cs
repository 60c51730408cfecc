/*
 * Shows the projects whose additional time has passed a percentage threshold and lets the user
 * silence the alert for all of them at once. The constructor builds the message and binds the
 * list. Each dismiss button passes an expiry (one week, one month or three months from now) or a
 * permanent flag to DismissAll, which records one dismissal per project and then closes.
 */
using System.Windows;
using Syderio.Data;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class ThresholdAlertDialog : Window
    {
        private readonly SyderioDatabase _db;
        private readonly System.Collections.Generic.List<ProjectThresholdInfo> _projects;

        public ThresholdAlertDialog(SyderioDatabase db,
            System.Collections.Generic.List<ProjectThresholdInfo> exceededProjects,
            double threshold)
        {
            InitializeComponent();
            _db = db;
            _projects = exceededProjects;

            // Enter closes the dialog without recording any dismissal.
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Close(); };

            // F0 shows the threshold with no decimals, so 24.7 appears as "25%".
            TxtMessage.Text = $"The following project(s) have exceeded the {threshold:F0}% additional time threshold.\n" +
                              $"This means more additional work is being done than expected and may need attention.";
            ProjectList.ItemsSource = _projects;
        }

        /// <summary>
        /// Dismissals are written by project name, one call per list entry, so a name listed twice
        /// is written twice. The dialog closes only after every write has returned.
        /// </summary>
        private void DismissAll(System.DateTime? until, bool permanent)
        {
            foreach (var proj in _projects)
            {
                _db.DismissThreshold(proj.ProjectName, until, permanent);
            }
            Close();
        }

        private void BtnDismiss1Week_Click(object sender, RoutedEventArgs e) => DismissAll(System.DateTime.Now.AddDays(7), false);
        private void BtnDismiss1Month_Click(object sender, RoutedEventArgs e) => DismissAll(System.DateTime.Now.AddMonths(1), false);
        private void BtnDismiss3Months_Click(object sender, RoutedEventArgs e) => DismissAll(System.DateTime.Now.AddMonths(3), false);
        /// <summary>
        /// A permanent dismissal passes no expiry date.
        /// </summary>
        private void BtnDismissPermanent_Click(object sender, RoutedEventArgs e) => DismissAll(null, true);
    }

    public class ProjectThresholdInfo
    {
        public string ProjectName { get; set; } = "";
        public double TotalHours { get; set; }
        public double AdditionalHours { get; set; }
        public double AdditionalPct { get; set; }
        /// <summary>
        /// For example, AdditionalHours 3.24, AdditionalPct 12.5 and TotalHours 26 give "3.2h
        /// additional (12.5% of 26.0h total)".
        /// </summary>
        public string DisplayText => $"{AdditionalHours:F1}h additional ({AdditionalPct:F1}% of {TotalHours:F1}h total)";
    }
}
