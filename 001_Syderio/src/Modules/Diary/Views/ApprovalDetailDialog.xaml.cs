/*
 * Shows one diary approval and lets the user move it one step along its status chain by calling
 * the write service for the step that the current status allows. The constructor fills the fixed
 * fields and calls Render, which hides every action and then shows only the ones for the status:
 * inspect for "requested", approve or reject with notes for "inspected", and nothing for any other
 * status. Each button goes through RunAsync, which disables the buttons, awaits the service,
 * stores the returned approval and closes with DialogResult true; on failure it logs, shows the
 * message and re-enables the buttons.
 */
using System;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

public partial class ApprovalDetailDialog : Window
{
    // This dialog only drives which transition the user requested.
    //
    //   requested → inspected → approved | rejected

    private readonly DiaryWriteService _write;
    /// <summary>
    /// Replaced by the record the service returns after a successful action, so callers read the
    /// updated state through Approval once the dialog closes.
    /// </summary>
    private DiaryApproval _approval;

    public DiaryApproval Approval => _approval;

    public ApprovalDetailDialog(DiaryWriteService write, DiaryApproval approval)
    {
        InitializeComponent();
        _write = write;
        _approval = approval;

        // Falls back to LocalRef when FormalRef is null, empty or whitespace only.
        TxtRef.Text = string.IsNullOrWhiteSpace(approval.FormalRef) ? approval.LocalRef : approval.FormalRef;
        TxtSubject.Text = approval.Subject;
        TxtDescription.Text = string.IsNullOrWhiteSpace(approval.Description) ? "(no description)" : approval.Description;

        Render();
    }

    private void Render()
    {
        TxtStatus.Text = "Status: " + Pretty(_approval.Status);
        TxtHistory.Text = BuildHistory(_approval);

        // Default: hide every action.
        BtnInspect.Visibility = Visibility.Collapsed;
        BtnApprove.Visibility = Visibility.Collapsed;
        BtnReject.Visibility = Visibility.Collapsed;
        TxtConditions.Visibility = Visibility.Collapsed;

        // Any status other than the two handled ones, for example "approved", lands in default,
        // where every action stays hidden and Cancel is relabelled Close.
        switch (_approval.Status)
        {
            case "requested":
                TxtActionLabel.Text = "Confirm you've inspected the work on site.";
                BtnInspect.Visibility = Visibility.Visible;
                break;

            case "inspected":
                TxtActionLabel.Text = "Decide the outcome. Conditions/notes are optional:";
                TxtConditions.Visibility = Visibility.Visible;
                BtnApprove.Visibility = Visibility.Visible;
                BtnReject.Visibility = Visibility.Visible;
                break;

            default:
                // For example, status "rejected" gives "This approval is rejected — no further
                // action."
                TxtActionLabel.Text = "This approval is " + Pretty(_approval.Status).ToLowerInvariant() + " — no further action.";
                BtnCancel.Content = "Close";
                break;
        }
    }

    private async void BtnInspect_Click(object sender, RoutedEventArgs e)
        => await RunAsync(() => _write.MarkApprovalInspectedAsync(_approval.Id));

    private async void BtnApprove_Click(object sender, RoutedEventArgs e)
        => await RunAsync(() => _write.DecideApprovalAsync(_approval.Id, approved: true, conditions: Conditions()));

    private async void BtnReject_Click(object sender, RoutedEventArgs e)
        => await RunAsync(() => _write.DecideApprovalAsync(_approval.Id, approved: false, conditions: Conditions()));

    /// <summary>
    /// Returns the trimmed notes, or null when the box is blank or whitespace only, so the service
    /// receives no empty condition text.
    /// </summary>
    private string Conditions()
    {
        if (!string.IsNullOrWhiteSpace(TxtConditions.Text)) return TxtConditions.Text.Trim();
        return null!;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window, so the success path leaves the buttons
    /// disabled; only the failure path re-enables them so the user can retry.
    /// </summary>
    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task<DiaryApproval>> action)
    {
        SetBusy(true);
        try
        {
            _approval = await action();
            DialogResult = true;
        }
        catch (Exception folderEx)
        {
            Logger.Warn("ApprovalDetailDialog action failed: " + folderEx.Message);
            ShowError(folderEx.Message);
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Cancel is disabled as well, so the window can't be dismissed while a service call is
        // pending.
        BtnInspect.IsEnabled = BtnApprove.IsEnabled = BtnReject.IsEnabled = BtnCancel.IsEnabled = !busy;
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

    /// <summary>
    /// InspectedAt and DecidedAt are nullable and each adds a line only when set, so the history
    /// grows with the stages reached; times are shown in local time, short format, and the final
    /// Trim drops the trailing newline.
    /// </summary>
    private static string BuildHistory(DiaryApproval a)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Requested: {a.RequestedAt.ToLocalTime():g}");
        if (a.InspectedAt is DateTime insp) sb.AppendLine($"Inspected: {insp.ToLocalTime():g}");
        if (a.DecidedAt is DateTime dec) sb.AppendLine($"Decided ({Pretty(a.Status).ToLowerInvariant()}): {dec.ToLocalTime():g}");
        if (!string.IsNullOrWhiteSpace(a.Conditions)) sb.AppendLine($"\nConditions/notes:\n{a.Conditions}");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Unknown statuses pass through unchanged rather than throwing.
    /// </summary>
    private static string Pretty(string status) => status switch
    {
        "requested" => "Requested",
        "inspected" => "Inspected",
        "approved" => "Approved",
        "rejected" => "Rejected",
        _ => status,
    };
}
