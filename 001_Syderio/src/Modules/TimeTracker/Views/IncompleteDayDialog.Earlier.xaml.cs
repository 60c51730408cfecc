/*
 * Shows a message with three exits: Open and Snooze each set their own flag and return
 * DialogResult true, while Later returns false with both flags left false.
 */
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views;

public partial class IncompleteDayDialog : Window
{
    public bool OpenRequested { get; private set; }
    public bool Snoozed { get; private set; }

    public IncompleteDayDialog(string message)
    {
        InitializeComponent();
        TxtMessage.Text = message;
    }

    private void BtnOpen_Click(object sender, RoutedEventArgs e)
    {
        OpenRequested = true;
        DialogResult = true;
        Close();
    }

    private void BtnSnooze_Click(object sender, RoutedEventArgs e)
    {
        Snoozed = true;
        DialogResult = true;
        Close();
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
