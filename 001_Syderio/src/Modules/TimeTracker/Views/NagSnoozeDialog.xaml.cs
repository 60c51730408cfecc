/*
 * Shows a reminder message with snooze and OK buttons and, when given a non-empty day list, one
 * button per NagDayItem. The caller inspects Snoozed and SelectedDate after the dialog closes.
 */
using System.Collections.Generic;
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views;

public partial class NagSnoozeDialog : Window
{
    public bool Snoozed { get; private set; }
    public DateTime? SelectedDate { get; private set; }

    public NagSnoozeDialog(string message, string title)
        : this(message, title, null) { }

    public NagSnoozeDialog(string message, string title, IReadOnlyList<NagDayItem>? days)
    {
        InitializeComponent();
        Title = title;
        TxtMessage.Text = message;

        // A null or empty list leaves the days panel at its XAML default visibility.
        if (days is { Count: > 0 })
        {
            DaysList.ItemsSource = days;
            DaysPanel.Visibility = Visibility.Visible;
        }
    }

    private void Day_Click(object sender, RoutedEventArgs e)
    {
        // Day buttons must carry a DateTime in Tag; any other click is ignored and the dialog
        // stays open.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is DateTime dt)
        {
            SelectedDate = dt;
            DialogResult = true;
            Close();
        }
    }

    private void BtnSnooze_Click(object sender, RoutedEventArgs e)
    {
        Snoozed = true;
        // Snooze and OK both return true, so only Snoozed tells them apart.
        DialogResult = true;
        Close();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Snoozed = false;
        DialogResult = true;
        Close();
    }
}

public sealed class NagDayItem
{
    public required DateTime Date { get; init; }
    public string Label { get; init; } = "";
}
