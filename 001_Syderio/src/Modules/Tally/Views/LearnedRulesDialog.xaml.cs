/*
 * Shows the rules held by an AllocationMemory as a list of cards, and lets the user search, renew,
 * forget and add them. Each change ends in Refresh. Refresh clears RulesPanel and rebuilds every
 * card from a fresh AllWithAge call, so the cards reflect the memory after each click. Typing in
 * the search box filters that same list. The add panel writes a chat-project rule through
 * LearnChatProject and then triggers the same rebuild. Escape closes the dialog with a false
 * result, and Close returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Services;

namespace Syderio.Modules.Tally.Views;

public partial class LearnedRulesDialog : Window
{
    /// <summary>
    /// May be null. Every use checks for null first, and a null memory shows as an empty list.
    /// </summary>
    private readonly AllocationMemory _mem;

    public LearnedRulesDialog(AllocationMemory mem)
    {
        InitializeComponent();
        _mem = mem;
        // Setting DialogResult closes a window opened with ShowDialog, so Escape acts as cancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        Refresh();
    }

    /// <summary>
    /// Parses the colour string into a new brush on every call.
    /// </summary>
    private static SolidColorBrush B(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private void Refresh()
    {
        RulesPanel.Children.Clear();

        // A null memory gives an empty list. The query is trimmed, so blank or all-space input
        // shows every rule.
        var all = _mem?.AllWithAge() ?? new List<LearnedRuleRow>();
        var q = TxtSearch?.Text?.Trim() ?? "";
        // Tag, signal and project are joined with spaces and matched case-insensitively as one
        // string, so a query containing a space can span the end of one field and the start of the
        // next.
        var rows = string.IsNullOrEmpty(q) ? all
            : all.Where(r => $"{r.Tag} {r.Signal} {r.Project}".IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        // The message separates an empty memory from a search that matches nothing.
        if (rows.Count == 0)
        {
            RulesPanel.Children.Add(new TextBlock
            {
                Text = all.Count == 0
                    ? "No learned rules yet. When you tick “always remember” while allocating an app entry, it appears here."
                    : $"No rules match “{q}”.",
                Foreground = B("#9CA3AF"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0)
            });
            return;
        }

        foreach (var row in rows)
        {
            var tag = row.Tag;
            var signal = row.Signal;
            var project = row.Project;
            // The tag match ignores case. Chat rules get a split signal line and a fixed note
            // instead of an age.
            var isChatRule = string.Equals(tag, "ChatProject", StringComparison.OrdinalIgnoreCase);

            // Lapsed rows use their own palette on the card and on all three text lines.
            var card = new Border
            {
                Background = B(row.IsLapsed ? "#232333" : "#2A2A3E"),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(12, 8, 8, 8)
            };

            var grid = new Grid();
            // The text takes the remaining width. The optional Renew button (column 1) and the
            // forget button (column 2) size to their content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = project,
                Foreground = B(row.IsLapsed ? "#7C7C93" : "#C4B5FD"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            // A chat rule's signal is split at its first '|', so 'A|B' reads 'A chat project · B'.
            // With no '|', IndexOf gives -1, so both halves show the whole signal.
            text.Children.Add(new TextBlock
            {
                Text = isChatRule ? $"{signal.Split('|')[0]} chat project · {signal[(signal.IndexOf('|') + 1)..]}" : $"{tag} · {signal}",
                Foreground = B(row.IsLapsed ? "#6B7280" : "#9CA3AF"),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 420
            });
            text.Children.Add(new TextBlock
            {
                Text = isChatRule ? "Set by you, never lapses." : AgeText(row),
                Foreground = B(row.IsLapsed ? "#F59E0B" : "#6B7280"),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(text, 0);

            grid.Children.Add(text);

            // Tag and signal together are the key that Confirm and Forget receive.
            var capTag = tag;
            var capSignal = signal;
            // Only lapsed rows offer Renew. It confirms the rule again and rebuilds the list.
            if (row.IsLapsed)
            {
                var renew = new Button
                {
                    Content = "Renew",
                    Height = 30,
                    Padding = new Thickness(10, 0, 10, 0),
                    Cursor = Cursors.Hand,
                    Background = B("#3A3A5E"),
                    Foreground = B("#E5E7EB"),
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Start using this rule again for another 14 days",
                    VerticalAlignment = VerticalAlignment.Center
                };
                renew.Click += (_, _) => { _mem?.Confirm(capTag, capSignal); Refresh(); };
                Grid.SetColumn(renew, 1);
                grid.Children.Add(renew);
            }
            var btn = new Button
            {
                Content = "✕",
                Width = 30,
                Height = 30,
                Cursor = Cursors.Hand,
                Background = B("#3A2A3E"),
                Foreground = B("#FCA5A5"),
                BorderThickness = new Thickness(0),
                ToolTip = "Forget this rule",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The card disappears only because Refresh re-reads the memory after Forget.
            btn.Click += (_, _) => { _mem?.Forget(capTag, capSignal); Refresh(); };
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);

            card.Child = grid;
            RulesPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// A null LastConfirmedUtc gives a fixed message. Otherwise whole days are counted, and a
    /// future timestamp is clamped to 0. For example, 36 hours ago gives TotalDays 1.5, truncated
    /// to 1, so the text is 'Confirmed 1 day ago'. The lapse tail uses the row's own
    /// DaysUntilLapse.
    /// </summary>
    internal static string AgeText(LearnedRuleRow row)
    {
        if (row.LastConfirmedUtc is not DateTime confirmed) return "Never confirmed — it lapses once it goes unused.";
        int days = Math.Max(0, (int)(DateTime.UtcNow - confirmed).TotalDays);
        string when = days == 0 ? "Confirmed today" : $"Confirmed {days} day{(days == 1 ? "" : "s")} ago";
        return row.IsLapsed
            ? $"{when} — lapsed, so it is not being used. Renew to start it again."
            : $"{when} — lapses in {row.DaysUntilLapse} day{(row.DaysUntilLapse == 1 ? "" : "s")}.";
    }

    private void AddChatRule_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the panel. The project list is reloaded and the error cleared only
        // when the panel opens.
        bool show = AddRulePanel.Visibility != Visibility.Visible;
        AddRulePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        // Known projects are trimmed and blanks are dropped. Case-insensitive duplicates keep the
        // first one seen, and the result is sorted. A null list gives an empty box.
        CmbRuleProject.ItemsSource = (ProjectResolver.KnownProjects ?? System.Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        TxtRuleError.Text = "";
        TxtChatProject.Focus();
    }

    private void SaveChatRule_Click(object sender, RoutedEventArgs e)
    {
        var chatTitle = (TxtChatProject.Text ?? "").Trim();
        var project = CmbRuleProject.SelectedItem as string;
        // Nothing is written unless there is a non-blank title and a selected project.
        if (chatTitle.Length == 0 || string.IsNullOrWhiteSpace(project))
        {
            TxtRuleError.Text = "Type the chat project and pick a project.";
            return;
        }
        // "Claude" identifies the assistant that produced the chat.
        if (_mem == null || !_mem.LearnChatProject("Claude", chatTitle, project))
        {
            // A null memory and a false result from LearnChatProject show the same message. The
            // panel stays open with the typed title.
            TxtRuleError.Text = "That name cannot hold a rule.";
            return;
        }
        // On success only the title is cleared; the combo selection is left as it was.
        TxtChatProject.Text = "";
        AddRulePanel.Visibility = Visibility.Collapsed;
        Refresh();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still connecting
        // the named elements, before the hint and panel are assigned.
        if (RulesPanel == null) return;
        if (SearchHint != null)
            SearchHint.Visibility = string.IsNullOrEmpty(TxtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
