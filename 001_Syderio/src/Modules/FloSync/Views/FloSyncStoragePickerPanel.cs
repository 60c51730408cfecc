/*
 * A two-step WPF card for adding a storage: the user first picks a row from StoragePicker.Options,
 * then picks Company or Personal for it. Both screens are drawn into the one `_stack`, which
 * ShowList and ShowScope clear and refill, with `Step` and `_selected` tracking which screen is
 * up. Clicks, buttons and direct calls all go through ClickOption, ChooseScope, GoBack and Cancel,
 * so code can drive the card without WPF events. The outcome leaves only through `Completed`: a
 * StorageChoice, or null on cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>The card under Storages asking what to add and, where it has to, where it points.</summary>
internal sealed class FloSyncStoragePickerPanel : UserControl
{
    /// <summary>
    /// Static and frozen, so one instance of each brush serves every panel and cannot be changed
    /// after creation.
    /// </summary>
    private static readonly Brush Ink = Frozen("#111827");
    private static readonly Brush Grey = Frozen("#6B7280");
    private static readonly Brush LightGrey = Frozen("#9CA3AF");
    private static readonly Brush LineBrush = Frozen("#E5E7EB");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush PurpleSoft = Frozen("#EDE9FE");
    private static readonly Brush Card = Frozen("#FFFFFF");
    private static readonly Brush PanelBg = Frozen("#F9FAFB");

    /// <summary>
    /// The card border's only child; each screen empties it and adds its own elements.
    /// </summary>
    private readonly StackPanel _stack;
    /// <summary>
    /// Set only by ShowScope and cleared by ShowList, so it is non-null exactly while the scope
    /// screen is shown.
    /// </summary>
    private StorageOption? _selected;

    /// <summary>The step the card is on: "list" while choosing what to add, "scope" while deciding who it is for.</summary>
    public string Step { get; private set; } = "list";

    /// <summary>The row boxes of the list, keyed by <see cref="StorageKind"/>.</summary>
    private readonly Dictionary<StorageKind, FrameworkElement> _rows = new();

    /// <summary>Builds the card and shows the list of storages.</summary>
    public FloSyncStoragePickerPanel()
    {
        // Must exist before ShowList runs at the end of the constructor, since ShowList clears and
        // fills it.
        _stack = new StackPanel();
        // The card's two theme keys live in the panel's own resources, in its own light palette,
        // so the look-ups below find them before the panel has a parent.
        Resources["Sync.Card"] = Card;
        Resources["Sync.Line"] = LineBrush;
        // FindResource throws when a key is missing, so the two resource assignments above must
        // stay ahead of this.
        var box = new Border
        {
            Background = (Brush)FindResource("Sync.Card"),
            BorderBrush = (Brush)FindResource("Sync.Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            MaxWidth = 560,
            Child = _stack
        };
        Content = box;
        // Starting on the list screen matches Step's initial "list" and leaves `_selected` null.
        ShowList();
    }

    /// <summary>Raised when the user has chosen a storage and a scope, or backs out. The result is null when they cancel.</summary>
    public event System.Action<StorageChoice?>? Completed;

    /// <summary>
    /// Parses a "#RRGGBB" string into a solid brush and freezes it before returning.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // ---- state and actions as plain values, without WPF details ----

    /// <summary>One row for each storage the picker offers, as plain values.</summary>
    internal IReadOnlyList<PickerRowInfo> Rows =>
        StoragePicker.Options.Where(o => _rows.ContainsKey(o.Kind))
            .Select(o => new PickerRowInfo(o.Kind, o.Name, o.Available, o.Note, _rows[o.Kind].Opacity)).ToList();

    /// <summary>The storage that was picked, while the scope screen is shown.</summary>
    internal StorageKind? SelectedKind => _selected?.Kind;

    /// <summary>Picks a storage the same way clicking its row does. A storage not yet available does nothing.</summary>
    internal void ClickOption(StorageKind kind)
    {
        var option = StoragePicker.Get(kind);
        // Unavailable options stop here, matching rows that get no click handler, so the screen
        // stays on the list.
        if (!option.Available) return;
        ShowScope(option);
    }

    /// <summary>Chooses who the storage is for, the way the Company and Personal buttons do.</summary>
    internal void ChooseScope(StorageScope scope)
    {
        // On the list screen `_selected` is null, so a scope chosen there is ignored.
        if (_selected is null) return;
        // The card stays on the scope screen; whatever handles Completed decides what happens
        // next. With no subscriber nothing happens.
        Completed?.Invoke(new StorageChoice(_selected, scope));
    }

    /// <summary>Goes back from the scope screen to the list.</summary>
    internal void GoBack() => ShowList();

    /// <summary>Backs out, as the Cancel button does.</summary>
    internal void Cancel() => Completed?.Invoke(null);

    private void ShowList()
    {
        Step = "list";
        _selected = null;
        // Cleared before the rows are rebuilt, so `_rows` holds only the boxes now on screen.
        _rows.Clear();
        _stack.Children.Clear();

        _stack.Children.Add(new TextBlock { Text = "Add storage", Foreground = Ink, FontSize = 16, FontWeight = FontWeights.Bold });
        _stack.Children.Add(new TextBlock
        {
            Text = "Choose where files should be kept. The storages that are dimmed are coming later.",
            Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10)
        });

        // Every option gets a row, available or not; unavailable ones are drawn dimmed rather than
        // left out.
        foreach (var option in StoragePicker.Options)
            _stack.Children.Add(OptionRow(option));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var cancel = TextButton("Cancel");
        // IsCancel lets the Escape key press this button, which routes to the same Cancel as a
        // click.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Cancel();
        actions.Children.Add(cancel);
        _stack.Children.Add(actions);
    }

    private UIElement OptionRow(StorageOption o)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent };
        // The enum name goes into the tag, e.g. "storage:GoogleDrive".
        grid.Tag = "storage:" + o.Kind;
        // Columns: a fixed 52-pixel icon slot, the name taking the rest, and the chevron or note
        // sized to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement icon = FloSyncStorageIcons.Create(o.Kind, 40, 32);
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(6, 4, 0, 4);
        grid.Children.Add(icon);

        var label = new TextBlock { Text = o.Name, Foreground = Ink, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // Available rows show a "›" at 18 in light grey; unavailable ones show the option's Note
        // in italic 11 grey instead.
        var chevron = new TextBlock
        {
            Text = o.Available ? "›" : o.Note, Foreground = o.Available ? LightGrey : Grey,
            FontSize = o.Available ? 18 : 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 10, 0),
            FontStyle = o.Available ? FontStyles.Normal : FontStyles.Italic
        };
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        // Rows reads this opacity back, so it doubles as the plain-value sign of availability.
        var box = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = LineBrush,
            Opacity = o.Available ? 1 : 0.5,
            Cursor = o.Available ? Cursors.Hand : Cursors.Arrow,
            Background = Card,
            ToolTip = o.Available ? null : $"{o.Name} is not available yet.",
            Child = grid
        };

        // Only available rows react to hover and click; dimmed rows keep the arrow cursor and just
        // show their tooltip.
        if (o.Available)
        {
            box.MouseEnter += (_, _) => box.Background = PanelBg;
            box.MouseLeave += (_, _) => box.Background = Card;
            box.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled stops the mouse-up from bubbling further up the tree.
                e.Handled = true;
                ClickOption(o.Kind);
            };
        }

        // Indexer assignment, so a repeated kind replaces the earlier box instead of throwing.
        _rows[o.Kind] = box;
        return box;
    }

    private void ShowScope(StorageOption o)
    {
        Step = "scope";
        _selected = o;
        // Only the stack is cleared; `_rows` keeps the list rows for Rows.
        _stack.Children.Clear();

        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(FloSyncStorageIcons.Create(o.Kind, 40, 32));
        title.Children.Add(new TextBlock { Text = o.Name, Foreground = Ink, FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        _stack.Children.Add(title);

        _stack.Children.Add(new TextBlock { Text = "Who is this storage for?", Foreground = Grey, FontSize = 12, Margin = new Thickness(0, 6, 0, 10) });

        // Google Drive gets its own texts for both scope buttons; every other kind shares the
        // sign-in wording and names itself in the Personal text.
        bool drive = o.Kind == StorageKind.GoogleDrive;
        _stack.Children.Add(ScopeButton("Company", StorageScope.Company,
            drive
                ? "Everyone in the company shares it. Only the owner or an admin can add it. You enter the address, user name and password once, then choose the computer that stays on and does the syncing."
                : "Everyone in the company shares it. Only the owner or an admin can add it. You sign in once, then choose the computer that stays on and does the syncing."));
        _stack.Children.Add(ScopeButton("Personal", StorageScope.Personal,
            drive
                ? "Coming next."
                : $"Your own account. A folder of this PC is kept in your own {o.Name}. It stays where it is and syncs only from this PC."));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var back = TextButton("Back");
        // Back rebuilds the list from scratch through ShowList, dropping the selection.
        back.Click += (_, _) => GoBack();
        var cancel = TextButton("Cancel");
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Cancel();
        actions.Children.Add(back);
        actions.Children.Add(cancel);
        _stack.Children.Add(actions);
    }

    /// <summary>
    /// Builds one clickable scope card whose click calls ChooseScope with the given scope; its tag
    /// reads like "scope:Company".
    /// </summary>
    private UIElement ScopeButton(string title, StorageScope scope, string text)
    {
        var stack = new StackPanel { Margin = new Thickness(12, 9, 12, 9) };
        stack.Children.Add(new TextBlock { Text = title, Foreground = Ink, FontSize = 14, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = text, Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        var box = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = LineBrush,
            Background = Card, Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand,
            Tag = "scope:" + scope,
            Child = stack
        };
        // Hover swaps background and border together, and leaving restores both to the resting
        // look.
        box.MouseEnter += (_, _) => { box.Background = PurpleSoft; box.BorderBrush = Purple; };
        box.MouseLeave += (_, _) => { box.Background = Card; box.BorderBrush = LineBrush; };
        box.MouseLeftButtonUp += (_, e) =>
        {
            // Handled stops the mouse-up from reaching parent elements after the choice is
            // reported.
            e.Handled = true;
            ChooseScope(scope);
        };
        return box;
    }

    /// <summary>
    /// Each call creates and freezes a new grey brush rather than sharing a static one.
    /// </summary>
    private static System.Windows.Controls.Button TextButton(string text)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink },
            Background = Frozen("#F3F4F6"), BorderThickness = new Thickness(0), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        return b;
    }
}
