using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

/// <summary>Wires a <see cref="MissingDetailsPanel"/> to the pages that have one — the IRP5 (IT3a)
/// page and the monthly pay module.
/// <para>Opening a missing detail reuses the Sensitive Details window, so most of these are a click
/// and a save away rather than a trip to the staff profile.</para></summary>
public static class MissingDetailsHost
{
    /// <param name="open">Where "Open the form" should go instead. When null this host opens the
    /// Sensitive Details window, which <em>saves</em> a new value; the staff page passes its own opener
    /// so that clicking an unable-to-pay person actually takes you to them.</param>
    public static void Wire(MissingDetailsPanel panel, Window owner, SupabaseClient supabase, Func<Task> reload,
        Action<MissingDetail>? open = null)
    {
        var people = new SensitivePersonnelService(supabase);
        var submissions = new StaffDetailSubmissionService(supabase);

        // async void because it is an event handler; anything thrown after the await cannot be
        // caught by the panel that raised the event.
        async void OpenFix(object? _, MissingDetail item)
        {
            // A caller-supplied opener replaces the dialog completely, and in that case no reload
            // happens here.
            if (open is not null) { open(item); return; }

            // With no signed-in user an empty email is passed rather than null.
            string email = supabase.CurrentUser?.Email ?? "";
            var win = new SensitiveWindow(supabase, email, item.Name, item.Field) { Owner = owner };
            win.ShowDialog();
            // Reloads however the window was closed, since it may already have saved.
            await reload();
        }

        async void ApproveOne(object? _, PendingDetail pending) => await ApproveAsync(pending);

        async Task ApproveAsync(PendingDetail pending)
        {
            // The panel only looks the name up for the dialog; if the item is gone by now, a
            // generic phrase is used instead.
            string name = panel.Items.FirstOrDefault(i => i.Pending?.Id == pending.Id)?.Name ?? "this person";

            // Show what is already held for the right at the point of approval, not guessed from memory.
            string? current = null;
            // The read is allowed to fail; the dialog then opens with no current value and only
            // the exception type is logged.
            try { current = await StaffDetailSubmissionService.CurrentValueAsync(people, pending.StaffId, pending.Change); }
            catch (Exception ex) { Helpers.Logger.Warn($"Personnel: current value read failed — {ex.GetType().Name}"); }

            var dialog = new DetailApprovalDialog(name, pending, current) { Owner = owner };
            // Closing or cancelling the dialog ends here with no save and no reload.
            if (dialog.ShowDialog() != true) return;

            // A null result means success; anything else is a message for the user. The list
            // reloads either way so it matches the backend.
            string? error = await submissions.ApproveAsync(pending, people);
            if (error is not null)
                MessageBox.Show(owner, error, "Not approved", MessageBoxButton.OK, MessageBoxImage.Warning);
            await reload();
        }

        async void RejectOne(object? _, PendingDetail pending)
        {
            var confirm = MessageBox.Show(owner,
                $"Reject this requested {pending.Label.ToLowerInvariant()}? The person can send a new one from My Profile.",
                "Reject submitted detail", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            string? error = await submissions.RejectAsync(pending);
            if (error is not null)
                MessageBox.Show(owner, error, "Not rejected", MessageBoxButton.OK, MessageBoxImage.Warning);
            await reload();
        }

        // Handlers are added every time Wire is called, so wiring the same panel twice would open
        // each dialog twice.
        panel.OpenRequested += OpenFix;
        panel.ApproveRequested += ApproveOne;
        panel.RejectRequested += RejectOne;
    }
}
