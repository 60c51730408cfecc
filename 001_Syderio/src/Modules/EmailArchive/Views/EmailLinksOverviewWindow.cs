using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Modules.EmailArchive.Views;

/// <summary>
/// Email backup on this PC: each project's email link and whether it works here, with the
/// backup run, the force pull and the per-project reminder switch. In reminder mode it lists
/// only the assigned projects whose link needs attention and whose reminders are on, and the
/// reminder is put off for its interval when the window closes.
/// </summary>
public sealed class EmailLinksOverviewWindow : Window
{
    /// <summary>One project line as the grid shows it.</summary>
    public sealed record Row(string ProjectName, string StatusLine, string Reminders, EmailProjectLinkStatus Link);

    private readonly SyderioDatabase _db;
    private readonly bool _reminder;
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column,
    };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _backUp = new() { Content = "Back up now", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
    private IReadOnlyList<EmailProjectLinkStatus> _links = Array.Empty<EmailProjectLinkStatus>();

    public EmailLinksOverviewWindow(SyderioDatabase db) : this(db, reminder: false) { }

    private EmailLinksOverviewWindow(SyderioDatabase db, bool reminder)
    {
        _db = db;
        _reminder = reminder;
        Title = reminder ? "Project email links need attention" : "Email backup";
        Width = 820;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _grid.Columns.Add(new DataGridTextColumn { Header = "Project", Binding = new Binding(nameof(Row.ProjectName)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Email link on this PC", Binding = new Binding(nameof(Row.StatusLine)), Width = new DataGridLength(4, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Reminders", Binding = new Binding(nameof(Row.Reminders)), Width = DataGridLength.Auto });

        var forcePull = new Button { Content = "Force pull…", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        var reminders = new Button { Content = "Reminders on/off", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = "Close", Padding = new Thickness(10, 4, 10, 4) };
        _backUp.Click += BackUp_Click;
        forcePull.Click += ForcePull_Click;
        reminders.Click += Reminders_Click;
        close.Click += (_, _) => Close();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_backUp);
        buttons.Children.Add(forcePull);
        buttons.Children.Add(reminders);
        buttons.Children.Add(close);
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(_status);

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Text = reminder
                ? "These projects have no working email link on this PC, so their emails are not being backed up from here."
                : "Each project's emails are copied from this PC's Outlook into the project folder. A link works only on the PC where it was set up.",
        };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(intro, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(intro);
        root.Children.Add(bar);
        root.Children.Add(_grid);
        Content = root;

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Shows the reminder over the owner; the next reminder is due one interval after it closes.</summary>
    public static void OpenReminderMode(Window owner, SyderioDatabase db)
    {
        new EmailLinksOverviewWindow(db, reminder: true) { Owner = owner }.ShowDialog();
        EmailBackupReminderPreferences.Snooze(db, DateTime.UtcNow);
    }

    private async Task LoadAsync()
    {
        _status.Text = "Checking the email links…";
        try
        {
            _links = await EmailProjectLinkAudit.LoadAsync(_db, assignedProjectsOnly: _reminder);
            ShowRows();
        }
        catch (Exception ex)
        {
            Logger.Warn("[EmailArchive] link overview failed: " + ex.Message);
            _status.Text = "The email links could not be checked: " + ex.Message;
        }
    }

    private void ShowRows()
    {
        var rows = _links
            .Where(l => !_reminder || (l.RequiresAttention && !EmailBackupReminderPreferences.IsDisabled(_db, l.ProjectName)))
            .Select(l => new Row(l.ProjectName, l.StatusLine,
                EmailBackupReminderPreferences.IsDisabled(_db, l.ProjectName) ? "Off" : "On", l))
            .ToList();
        _grid.ItemsSource = rows;
        var attention = rows.Count(r => r.Link.RequiresAttention);
        _status.Text = rows.Count == 0
            ? "No projects to show."
            : $"{rows.Count} project(s), {attention} needing attention on this PC.";
    }

    private async void BackUp_Click(object sender, RoutedEventArgs e)
    {
        _backUp.IsEnabled = false;
        _status.Text = "Backing up project emails…";
        try
        {
            var outcome = await EmailArchiveRunService.RunAsync(_db);
            _status.Text = outcome.Message;
        }
        finally
        {
            _backUp.IsEnabled = true;
        }
    }

    private void ForcePull_Click(object sender, RoutedEventArgs e)
    {
        // Only links that work on this PC can be pulled again.
        var linked = _links.Where(l => l.IsWorking && l.Mapping != null)
            .Select(l => (l.ProjectName, l.Mapping!))
            .ToList();
        new ForcePullDialog(_db, linked) { Owner = this }.ShowDialog();
    }

    private void Reminders_Click(object sender, RoutedEventArgs e)
    {
        if (_grid.SelectedItem is not Row row)
        {
            _status.Text = "Pick a project first.";
            return;
        }
        var off = EmailBackupReminderPreferences.IsDisabled(_db, row.ProjectName);
        EmailBackupReminderPreferences.SetDisabled(_db, row.ProjectName, !off);
        ShowRows();
    }
}
