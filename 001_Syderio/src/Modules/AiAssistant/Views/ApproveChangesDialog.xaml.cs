/*
 * Shows a window listing pending change proposals and lets the user approve or reject each one. On
 * load it fetches the pending rows from FloPendingChangesService and wraps each in a ChangeVm for
 * the list. Each button carries its ChangeVm in Tag. Approving first appends a note to the project
 * through the app's FloProjectMemory and only then records the decision. Rejecting only records
 * it. After a successful decision the list is reloaded from the service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class ApproveChangesDialog : Window
    {
        public ApproveChangesDialog()
        {
            InitializeComponent();
            // Loading starts when the window's Loaded event fires, not in the constructor.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            TxtStatus.Text = "Loading…";
            var rows = await FloPendingChangesService.ListPendingAsync();
            if (rows.Count == 0) {
                TxtStatus.Text = "No changes waiting for your approval.";
                LstPending.ItemsSource = null;
                return;
            }
            // For example, one row gives "1 change waiting." and three give "3 changes waiting."
            TxtStatus.Text = $"{rows.Count} change{(rows.Count == 1 ? "" : "s")} waiting.";
            LstPending.ItemsSource = rows.Select(r => new ChangeVm(r)).ToList();
        }

        private async void Approve_Click(object sender, RoutedEventArgs e) => await DecideAsync(sender, approve: true);
        private async void Reject_Click(object sender, RoutedEventArgs e)  => await DecideAsync(sender, approve: false);

        private async Task DecideAsync(object sender, bool approve)
        {
            // Buttons whose Tag is not a ChangeVm are ignored. Disabling the button blocks repeat
            // clicks during the async work, and every failure path below re-enables it.
            if (sender is not Button btn || btn.Tag is not ChangeVm vm) return;
            btn.IsEnabled = false;
            if (approve) {
                // Append the change to the project's instructions FIRST; only mark the row approved if that worked.
                var mem = (Application.Current as App)?.FloProjectMemory;
                if (mem == null) {
                    TxtStatus.Text = "Couldn't apply the change: Flo's project service is not available on this PC.";
                    btn.IsEnabled = true; return;
                }
                // The note ends with a blank line and an HTML comment holding the change Id.
                string note = vm.Row.Field + ": " + vm.Row.NewValue
                            + (string.IsNullOrWhiteSpace(vm.Row.Note) ? "" : " — " + vm.Row.Note)
                            + " (approved; proposed by " + vm.Row.ProposedBy + ")\n\n<!-- syderio-change:" + vm.Row.Id + " -->";
                var res = mem.AppendUserNote(vm.Row.ProjectName, note, "PM approval");
                // Success is judged only by the returned text starting with "Saved to ". Any other
                // text is shown as the error, and the queue is not touched.
                if (!res.StartsWith("Saved to ", StringComparison.Ordinal)) {
                    TxtStatus.Text = "Couldn't apply the change: " + res;
                    btn.IsEnabled = true; return;
                }
            }
            var result = await FloPendingChangesService.DecideAsync(vm.Row.Id, approve);
            if (result != "ok") {
                // When approving, the note has already been appended, but the row stays pending.
                TxtStatus.Text = approve
                    ? "The project note is safe, but the approval queue could not be updated: " + result
                    : "Couldn't save: " + result;
                btn.IsEnabled = true; return;
            }
            // Reloading replaces both the list and the status text.
            await LoadAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private sealed class ChangeVm
        {
            public PendingChange Row { get; }
            public ChangeVm(PendingChange r) { Row = r; }
            public string Project  => Row.ProjectName;
            public string Headline => Row.ProposedBy + " proposed a change to: " + Row.Field;
            /// <summary>
            /// An empty or whitespace old value shows as "(unset)", e.g. "(unset)  →  5".
            /// </summary>
            public string Detail   => (string.IsNullOrWhiteSpace(Row.OldValue) ? "(unset)" : Row.OldValue) + "  →  " + Row.NewValue;
            /// <summary>
            /// A non-empty note is wrapped in curly quotes, and a missing one gives an empty
            /// string.
            /// </summary>
            public string Note     => string.IsNullOrWhiteSpace(Row.Note) ? "" : "“" + Row.Note + "”";
        }
    }
}
