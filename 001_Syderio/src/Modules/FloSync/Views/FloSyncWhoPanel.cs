/*
 * Builds a device picker around a WhoGetsChoice model. It shows an optional red warning,
 * quick-action buttons, checkbox rows grouped by device kind, a summary line and an amber copies
 * warning. The panel holds no chosen state of its own. It only remembers the tick boxes and hint
 * labels it created, and Refresh repaints them from _who and the two text callbacks. Every user
 * action runs through Changed, which notifies the host before repainting. Any host work done in
 * that callback is therefore reflected in the hints and warning drawn right after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// Which devices a folder goes to - purple checkboxes in three groups, under quick
/// buttons that act on them. The PC the files come from and the server (which holds
/// every company folder) are always included.
/// </summary>
internal sealed class FloSyncWhoPanel : StackPanel
{
    /// <summary>
    /// Freezing makes each brush immutable, so the static brushes can be shared by every panel
    /// instance; ConvertFromString throws if the text is not a colour it can parse.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush PurpleDim = Frozen("#5B4A99");
    private static readonly Brush PurpleSoft = Frozen("#3B2F6B");
    private static readonly Brush Amber = Frozen("#FBBF24");
    private static readonly Brush AmberSoft = Frozen("#3A3220");
    private static readonly Brush RedSoft = Frozen("#3F1F24");
    private static readonly Brush Red = Frozen("#F87171");
    private static readonly Brush Line = Frozen("#3A3A5E");
    private static readonly Brush White = Frozen("#FFFFFF");
    private static readonly Brush Body = Frozen("#2A2A3E");
    private static readonly Brush BoxEmpty = Frozen("#1E1E2E");
    private static readonly Brush BoxLine = Frozen("#6B7280");
    private static readonly Brush Hover = Frozen("#34344F");

    private readonly WhoGetsChoice _who;
    /// <summary>
    /// Returns the grey text shown beside a target; a null result is shown as an empty label.
    /// </summary>
    private readonly Func<BringInTarget, string?> _hint;
    /// <summary>
    /// A null result hides the amber warning box; any non-null string, even an empty one, shows it.
    /// </summary>
    private readonly Func<string?> _copiesWarning;
    private readonly Action _changed;

    /// <summary>
    /// Filled by TargetRow in row-creation order and walked by Refresh to repaint each tick box
    /// from _who.
    /// </summary>
    private readonly List<(string Id, Border Box, TextBlock Tick)> _boxes = new();
    private readonly List<(BringInTarget Target, TextBlock Hint)> _hints = new();
    private readonly TextBlock _summary = new()
    {
        FontSize = 12.5, Foreground = Ink, FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Tag = "who-summary",
    };
    private readonly Border _warning;
    /// <summary>
    /// Only created when a sensitive warning text is passed in; otherwise SensitiveText reports an
    /// empty string.
    /// </summary>
    private readonly Border? _sensitive;

    public FloSyncWhoPanel(WhoGetsChoice who, Func<BringInTarget, string?> hint, string? sensitiveWarning, Func<string?> copiesWarning, Action changed)
    {
        _who = who;
        _hint = hint;
        _copiesWarning = copiesWarning;
        _changed = changed;

        if (sensitiveWarning != null)
        {
            _sensitive = new Border
            {
                Background = RedSoft, BorderBrush = Red, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10), Tag = "who-sensitive-warning",
                Child = new TextBlock { Text = sensitiveWarning, Foreground = Red, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
            };
            Children.Add(_sensitive);
        }

        StackPanel quick = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        quick.Children.Add(QuickButton("Everyone", "who-everyone", Everyone, first: true));
        quick.Children.Add(QuickButton("Nobody", "who-nobody", Nobody, first: false));
        // The "Same as" button is added only when at least one other folder can be copied from.
        if (who.SameAsOptions.Count > 0)
        {
            // Its own click action does nothing, because the menu is opened by the Click handler
            // attached further down.
            Button same = QuickButton("Same as".Trim() + "... ▾", "who-sameas", () => { });
            ContextMenu menu = new();
            foreach (WhoSameAsOption option in who.SameAsOptions)
            {
                MenuItem item = new() { Header = $"Same as “{option.Name}”", Tag = $"who-sameas:{option.FolderId}" };
                // Each menu item's handler captures its own folder id, so choosing an entry copies
                // that folder's choice.
                string id = option.FolderId;
                item.Click += (_, _) => SameAs(id);
                menu.Items.Add(item);
            }
            same.ContextMenu = menu;
            // A ContextMenu normally opens on right-click, so this opens it directly below the
            // button on a left click.
            same.Click += (_, _) => { menu.PlacementTarget = same; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };
            quick.Children.Add(same);
        }
        Children.Add(quick);

        StackPanel devices = new();
        // Groups appear in this fixed order. A group with no matching targets gets neither a
        // header nor rows.
        foreach ((AccessTargetKind kind, string label) in new[] { (AccessTargetKind.Pc, "Computers"), (AccessTargetKind.Server, "Server"), (AccessTargetKind.Cloud, "Clouds") })
        {
            List<BringInTarget> group = who.Targets.Where(t => t.Kind == kind).ToList();
            if (group.Count == 0) continue;
            devices.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(), Foreground = Grey, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 8, 0, 3),
            });
            foreach (BringInTarget target in group) devices.Children.Add(TargetRow(target));
        }
        // The device list scrolls once it grows taller than 280 pixels, so the summary and warning
        // stay in view.
        Children.Add(new Border
        {
            Background = Body, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 8),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 280, Content = devices },
        });

        Children.Add(_summary);

        _warning = new Border
        {
            Background = AmberSoft, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0),
            Tag = "wizard-copies-warning",
            Child = new TextBlock { FontSize = 12, Foreground = Amber, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
        };
        Children.Add(_warning);

        // This must run last, because Refresh reads _warning and the boxes and hints built above
        // to paint the initial state.
        Refresh();
    }

    private static Button QuickButton(string text, string tag, Action click, bool first = false)
    {
        Button button = FloSyncView.DarkButton(text, primary: false, height: 26);
        // Only the first button sits flush left; each later one gets a 6-pixel gap. The "Same as"
        // button takes the default and is always spaced.
        button.Margin = new Thickness(first ? 0 : 6, 0, 0, 0);
        button.Tag = tag;
        button.Click += (_, _) => click();
        return button;
    }

    private UIElement TargetRow(BringInTarget target)
    {
        // Pinned status is read once here. It decides the cursor, hover and tooltip for the life
        // of the row, while Refresh re-reads it each time for colours.
        bool fixedOn = _who.IsFixed(target.Id);

        Grid row = new()
        {
            MinHeight = 30, Background = Brushes.Transparent,
            Cursor = fixedOn ? null : Cursors.Hand, Tag = $"wizard-target:{target.Id}",
        };
        // The columns are tick box, icon, stretching name and auto-sized hint. The box is never
        // given a column, so it lands in column 0.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock tick = new()
        {
            Text = "✓", Foreground = White, FontSize = 12, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0),
        };
        Border box = new()
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Child = tick,
        };
        row.Children.Add(box);

        // A cloud target gets its provider's icon only when ProviderOf resolves one. Clouds
        // without a provider, and every non-server kind, fall back to the PC icon.
        FrameworkElement icon = target.Kind switch
        {
            AccessTargetKind.Server => FloSyncView.Icon("device-server-48.png", 22, PurpleSoft, 5),
            AccessTargetKind.Cloud when AccessTargets.ProviderOf(target.Id) is { } provider =>
                FloSyncStorageIcons.Create(provider, 22, 18),
            _ => FloSyncView.Icon("device-pc-48.png", 22, PurpleSoft, 5),
        };
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(icon, 1);
        row.Children.Add(icon);

        TextBlock name = new()
        {
            Text = target.IsThisPc ? $"{target.Name} (this PC)" : target.Name, Foreground = Ink, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 2);
        row.Children.Add(name);

        // The hint block is also recorded in _hints, so Refresh can recompute its text after each
        // change.
        string hintText = _hint(target) ?? "";
        TextBlock hintBlock = new()
        {
            Text = hintText, Foreground = Grey, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0),
        };
        Grid.SetColumn(hintBlock, 3);
        row.Children.Add(hintBlock);
        _hints.Add((target, hintBlock));

        if (fixedOn)
        {
            // Any pinned target that is not the server is described as the source PC.
            row.ToolTip = target.Kind == AccessTargetKind.Server
                ? "The server always gets every company folder."
                : "The files come from this PC, so it always gets the folder.";
        }
        else
        {
            row.MouseEnter += (_, _) => row.Background = Hover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        string id = target.Id;
        // The click handler is attached to pinned rows too; whether a pinned target can change is
        // left to _who.SetChosen. Marking the event handled stops it from bubbling to the
        // enclosing panels.
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(id); };

        _boxes.Add((id, box, tick));
        return row;
    }

    public void Toggle(string id)
    {
        // This flips the current state. For example, a chosen target becomes SetChosen(id, false),
        // and Changed then repaints its box empty.
        _who.SetChosen(id, !_who.IsChosen(id));
        Changed();
    }

    public void Everyone() { _who.Everyone(); Changed(); }
    public void Nobody() { _who.Nobody(); Changed(); }
    public void SameAs(string folderId) { _who.SameAs(folderId); Changed(); }

    /// <summary>
    /// The host callback runs before Refresh, so hints and warnings computed from host state are
    /// read after the host has reacted.
    /// </summary>
    private void Changed()
    {
        _changed();
        Refresh();
    }

    public void Refresh()
    {
        foreach ((string id, Border box, TextBlock tick) in _boxes)
        {
            bool chosen = _who.IsChosen(id);
            bool pinned = _who.IsFixed(id);
            // A chosen pinned target draws dim purple, a chosen free target bright purple, and an
            // unchosen one a dark fill with a grey border.
            box.Background = chosen ? (pinned ? PurpleDim : Purple) : BoxEmpty;
            box.BorderBrush = chosen ? (pinned ? PurpleDim : Purple) : BoxLine;
            // Hidden rather than Collapsed keeps the tick's space, so the box does not change size
            // when toggled.
            tick.Visibility = chosen ? Visibility.Visible : Visibility.Hidden;
        }
        foreach ((BringInTarget target, TextBlock hint) in _hints)
            hint.Text = _hint(target) ?? "";

        _summary.Text = _who.SummaryLine();
        string? warning = _copiesWarning();
        ((TextBlock)_warning.Child).Text = warning ?? "";
        _warning.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public string SummaryText => _summary.Text;
    /// <summary>
    /// Reports nothing while the warning is hidden, even if old text remains in the label.
    /// </summary>
    public string CopiesWarningText => _warning.Visibility == Visibility.Visible ? ((TextBlock)_warning.Child).Text : "";
    public string SensitiveText => _sensitive == null ? "" : ((TextBlock)_sensitive.Child).Text;
}
