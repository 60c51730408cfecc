/*
 * Shows one instruction record in a modal window and offers only the state changes its type and
 * status allow. The constructor fills the fixed text fields once, then Render sets the status line
 * and reveals the permitted action buttons. Each action disables the buttons through SetBusy,
 * awaits one DiaryWriteService call, and on success sets DialogResult to true, which closes the
 * dialog. On failure it logs the message, shows it inline and re-enables the buttons so the user
 * can retry or cancel. Instruction exposes the record to the caller: the confirm actions replace
 * it with the row the service returns, while escalation leaves it unchanged.
 */
using System;
using System.Windows;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Read-focused detail dialog for any die_instructions row. Actions are
/// gated by type + status:
///   verbal/* -> [Escalate to SI], plus [Mark confirmed-in-writing] unless
///               already confirmed_in_writing
///   si/recorded|provisional -> [Mark confirmed] (writes status='confirmed';
///                              formalisation runs on the server)
///   si/confirmed|formalised -> (record, no further actions)
///   agreement/* -> (record, no further actions)
/// </summary>
public partial class InstructionDetailDialog : Window
{
    private readonly DiaryWriteService _write;
    /// <summary>
    /// Not readonly because RunAsync overwrites it with the updated row the service returns.
    /// </summary>
    private DiaryInstruction _instruction;

    public DiaryInstruction Instruction => _instruction;

    public InstructionDetailDialog(DiaryWriteService write, DiaryInstruction instruction)
    {
        InitializeComponent();
        _write = write;
        _instruction = instruction;

        // A non-blank FormalRef wins; for example, a blank FormalRef with LocalRef "L-7" shows
        // "L-7".
        TxtRef.Text = string.IsNullOrWhiteSpace(instruction.FormalRef)
            ? instruction.LocalRef
            : instruction.FormalRef;
        TxtSubject.Text = instruction.Subject;
        TxtBody.Text = string.IsNullOrWhiteSpace(instruction.Body) ? "(no body)" : instruction.Body;
        TxtRecipients.Text = BuildRecipients(instruction);
        // Render runs only here, because every successful action closes the window rather than
        // redrawing it.
        Render();
    }

    private void Render()
    {
        // Unknown type or status codes pass through PrettyType and PrettyStatus unchanged, so new
        // server values still display.
        TxtStatus.Text = PrettyType(_instruction.Type)
            + " · "
            + PrettyStatus(_instruction.Status);

        // Reset button visibility before showing per-row actions.
        BtnEscalate.Visibility = Visibility.Collapsed;
        BtnConfirmWriting.Visibility = Visibility.Collapsed;
        BtnConfirm.Visibility = Visibility.Collapsed;

        // Matching is exact and case-sensitive, so "agreement" and any unrecognised type both fall
        // to the default branch.
        switch (_instruction.Type)
        {
            case "verbal":
                TxtActionLabel.Text = "A verbal instruction should be confirmed in writing, then escalated to a formal SI if needed.";
                BtnEscalate.Visibility = Visibility.Visible;
                // Escalate stays available even after a written confirmation; only the
                // confirm-in-writing button is hidden.
                if (_instruction.Status != "confirmed_in_writing")
                {
                    BtnConfirmWriting.Visibility = Visibility.Visible;
                }
                break;

            case "si":
                // Any other SI status, including recorded, provisional or an unrecognised value,
                // offers the Confirm button.
                if (_instruction.Status is "confirmed" or "formalised")
                {
                    TxtActionLabel.Text = "This SI is confirmed — formalisation (PDF + email) is handled by the server workflow.";
                }
                else
                {
                    TxtActionLabel.Text = "Mark this SI confirmed once the PM has signed it off.";
                    BtnConfirm.Visibility = Visibility.Visible;
                }
                break;

            default:
                TxtActionLabel.Text = "Agreement record — no further transitions.";
                // No action buttons show here, so Cancel is relabelled; its handler still returns
                // DialogResult false.
                BtnCancel.Content = "Close";
                break;
        }
    }

    private async void BtnEscalate_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // Escalation yields a separate SI row; _instruction is left as the original verbal
            // row, and only the new SI's reference is reported.
            var si = await _write.EscalateVerbalToSiAsync(_instruction);
            MessageBox.Show(this,
                $"Escalated to a new Site Instruction: {(string.IsNullOrWhiteSpace(si.FormalRef) ? si.LocalRef : si.FormalRef)}.",
                "Escalated to SI", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"InstructionDetailDialog escalate failed: {ex.Message}");
            ShowError(ex.Message);
            // Re-enabling happens only on failure; on success the window closes with the buttons
            // still disabled.
            SetBusy(false);
        }
    }

    private async void BtnConfirmWriting_Click(object sender, RoutedEventArgs e)
    {
        // Only the Id is sent; RunAsync replaces _instruction with whatever row comes back.
        await RunAsync(() => _write.MarkVerbalConfirmedInWritingAsync(_instruction.Id));
    }

    private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _write.MarkSiConfirmedAsync(_instruction.Id));
    }

    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task<DiaryInstruction>> action)
    {
        SetBusy(true);
        try
        {
            // Assigned before DialogResult so a caller reading Instruction after the dialog closes
            // sees the updated row.
            _instruction = await action();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"InstructionDetailDialog action failed: {ex.Message}");
            ShowError(ex.Message);
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Cancel is disabled too, so the dialog cannot be dismissed through it while a write is in
        // flight; hidden buttons are toggled as well, without visible effect.
        BtnConfirm.IsEnabled = BtnCancel.IsEnabled = !busy;
        BtnConfirmWriting.IsEnabled = BtnEscalate.IsEnabled = !busy;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string msg)
    {
        // The message stays until it is replaced by a later error or the window closes.
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Adds one line per non-blank recipient; a contractor "Acme" alone gives "Contractor: Acme",
    /// and both blank give "(none recorded)".
    /// </summary>
    private static string BuildRecipients(DiaryInstruction i)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(i.ContractorRecipient))
        {
            parts.Add($"Contractor: {i.ContractorRecipient}");
        }
        if (!string.IsNullOrWhiteSpace(i.ReRecipientEmail))
        {
            parts.Add($"RE: {i.ReRecipientEmail}");
        }
        return parts.Count == 0 ? "(none recorded)" : string.Join("\n", parts);
    }

    private static string PrettyType(string t) => t switch
    {
        "verbal" => "Verbal instruction",
        "si" => "Site Instruction (SI)",
        "agreement" => "Agreement",
        _ => t,
    };

    private static string PrettyStatus(string s) => s switch
    {
        "recorded" => "Recorded",
        "provisional" => "Provisional",
        "confirmed_in_writing" => "Confirmed in writing",
        "confirmed" => "Confirmed",
        "formalised" => "Formalised",
        _ => s,
    };
}
