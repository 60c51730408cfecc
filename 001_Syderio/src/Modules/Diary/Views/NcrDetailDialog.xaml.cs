/*
 * Shows one stored NCR and offers only the single next step its status allows, recording the
 * contractor response, then the corrective action, then closing and verifying. Render reads the
 * status to set the action area, and BtnAction_Click switches on the same status strings to choose
 * the write-service call. When that call succeeds, the returned row replaces _ncr and the dialog
 * closes with DialogResult true, so the caller reads Ncr to refresh. When it fails, the dialog
 * stays open for a retry.
 */
using System;
using System.Text;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Shows an existing <see cref="DiaryNcr"/> and offers the one forward-step action
/// available in its current status (contractor response → corrective action →
/// closed &amp; verified). It always reflects the latest row via the returned
/// <see cref="Ncr"/> so a caller can refresh its list after the dialog closes.
/// </summary>
public partial class NcrDetailDialog : Window
{
    private readonly DiaryWriteService _write;
    /// <summary>
    /// Not readonly because a successful action swaps in the row returned by the write service.
    /// </summary>
    private DiaryNcr _ncr;

    /// <summary>The NCR as stored after any action this dialog performed; the caller's refresh point.</summary>
    public DiaryNcr Ncr => _ncr;

    public NcrDetailDialog(DiaryWriteService write, DiaryNcr ncr)
    {
        InitializeComponent();
        _write = write;
        _ncr = ncr;

        // FormalRef is shown when it has text; a blank or whitespace-only FormalRef falls back to
        // LocalRef.
        TxtRef.Text = string.IsNullOrWhiteSpace(ncr.FormalRef) ? ncr.LocalRef : ncr.FormalRef;
        TxtSubject.Text = ncr.Subject;
        TxtDescription.Text =
            string.IsNullOrWhiteSpace(ncr.Description) ? "(no description)" : ncr.Description;

        // Runs only once, because a successful action closes the dialog rather than re-rendering.
        Render();
    }

    private void Render()
    {
        TxtStatus.Text = $"Status: {Pretty(_ncr.Status)}";
        TxtHistory.Text = BuildHistory(_ncr);

        // These status strings must match the ones in BtnAction_Click. Any other value hides the
        // action button. For example, "corrective_action" collapses the input box because closing
        // needs no text.
        switch (_ncr.Status)
        {
            case "raised":
                TxtActionLabel.Text = "Record the contractor's response:";
                TxtInput.Visibility = Visibility.Visible;
                BtnAction.Content = "Save contractor response";
                BtnAction.Visibility = Visibility.Visible;
                break;
            case "contractor_response":
                TxtActionLabel.Text = "Record the corrective action taken:";
                TxtInput.Visibility = Visibility.Visible;
                BtnAction.Content = "Save corrective action";
                BtnAction.Visibility = Visibility.Visible;
                break;
            case "corrective_action":
                TxtActionLabel.Text = "Verify the corrective action and close this NCR.";
                TxtInput.Visibility = Visibility.Collapsed;
                BtnAction.Content = "Close & verify";
                BtnAction.Visibility = Visibility.Visible;
                break;
            // Cancel is relabelled Close here because it is the only button left.
            default: // closed_verified (or anything unexpected)
                TxtActionLabel.Text = "This NCR is closed and verified — no further action.";
                TxtInput.Visibility = Visibility.Collapsed;
                BtnAction.Visibility = Visibility.Collapsed;
                BtnCancel.Content = "Close";
                break;
        }
    }

    private async void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        var status = _ncr.Status;

        // Only the two text-recording steps need input; close-and-verify ignores TxtInput.
        if ((status == "raised" || status == "contractor_response")
            && string.IsNullOrWhiteSpace(TxtInput.Text))
        {
            ShowError("Please enter some text first.");
            return;
        }

        // Both buttons stay disabled during the await, so a second click can't start another write
        // and the dialog can't be dismissed mid-call.
        BtnAction.IsEnabled = false;
        BtnCancel.IsEnabled = false;

        try
        {
            // An unknown status keeps the current row as it is, with no write.
            DiaryNcr result = status switch
            {
                "raised" =>
                    await _write.RecordNcrContractorResponseAsync(_ncr.Id, TxtInput.Text.Trim()),
                "contractor_response" =>
                    await _write.RecordNcrCorrectiveActionAsync(_ncr.Id, TxtInput.Text.Trim()),
                "corrective_action" =>
                    await _write.CloseAndVerifyNcrAsync(_ncr.Id),
                _ => _ncr,
            };

            _ncr = result;
            // Setting DialogResult closes the modal window; the caller then reads Ncr.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure _ncr keeps the old row, the message is shown, and both buttons come back
            // for a retry.
            Logger.Warn($"NcrDetailDialog action failed: {ex.Message}");
            ShowError(ex.Message);
            BtnAction.IsEnabled = true;
            BtnCancel.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }

    /// <summary>Builds a human-readable chronology from the row's own timestamps (no second query).</summary>
    private static string BuildHistory(DiaryNcr n)
    {
        var sb = new StringBuilder();

        // Times are shown in local time using the "g" short date-and-time format.
        sb.AppendLine($"Raised: {n.RaisedAt.ToLocalTime():g}");

        // Each later stage appears only when its text is non-blank. A null timestamp prints as
        // empty text inside the parentheses.
        if (!string.IsNullOrWhiteSpace(n.ContractorResponse))
            sb.AppendLine($"\nContractor response ({n.ContractorResponseAt?.ToLocalTime():g}):\n{n.ContractorResponse}");

        if (!string.IsNullOrWhiteSpace(n.CorrectiveAction))
            sb.AppendLine($"\nCorrective action ({n.CorrectiveActionAt?.ToLocalTime():g}):\n{n.CorrectiveAction}");

        // Closure is shown from its timestamp, not from the status.
        if (n.ClosedVerifiedAt is { } closedAt)
            sb.AppendLine($"\nClosed & verified: {closedAt.ToLocalTime():g}");

        // Each section begins with "\n", which leaves a blank line between sections; Trim drops
        // the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }

    /// <summary>Human-readable label for a stored status value.</summary>
    private static string Pretty(string status) => status switch
    {
        "raised" => "Raised",
        "contractor_response" => "Contractor response received",
        "corrective_action" => "Corrective action recorded",
        "closed_verified" => "Closed & verified",
        _ => status,
    };
}
