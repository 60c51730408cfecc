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
/// The folder card of one place (a computer, the server, a cloud copy or a phone): which folders
/// of the drive it gets, ticked in a tree. Ticking a folder gives the place the folder and
/// everything in it; Save writes the ticks for this place only. Taking folders away asks first,
/// and warns when a folder would then be kept in full in fewer than two places.
/// </summary>
internal sealed class FloSyncAccessView : UserControl
{
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Dim = Frozen("#6B7280");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush ButtonBack = Frozen("#3A3A5E");
    private static readonly Brush ButtonHover = Frozen("#4A4A72");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Red = Frozen("#F87171");
    private static readonly Brush Line = Frozen("#3A3A5E");
    private static readonly Brush FolderFill = Frozen("#F6C85F");
    private static readonly Brush FolderStroke = Frozen("#DDA52C");

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>A closed folder, drawn in a 16 by 13 box.</summary>
    public static Geometry FolderGeometry { get; } = MakeFolderGeometry();

    private static Geometry MakeFolderGeometry()
    {
        var g = Geometry.Parse("M0.5,2 L0.5,12.5 L15.5,12.5 L15.5,3.5 L7,3.5 L5.5,1 L1.5,1 Z");
        g.Freeze();
        return g;
    }

    /// <summary>
    /// A flat rounded button that looks the same in every theme. The accent one is purple; a width
    /// of NaN sizes to the text.
    /// </summary>
    public static Button BuildButton(string text, double fontSize, Thickness margin, double width, double height,
        bool accent = false, Thickness? padding = null)
    {
        var border = new FrameworkElementFactory(typeof(Border), "b");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, padding ?? new Thickness(12, 0, 12, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        template.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);
        return new Button
        {
            Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Foreground = Ink },
            Template = template,
            Background = accent ? Purple : ButtonBack,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Margin = margin,
            Width = width,
            Height = height,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private readonly FloSyncAccessOptions _o;
    private readonly TextBlock _title;
    private readonly StackPanel _machine = new() { Tag = "access-machine" };
    private readonly StackPanel _health = new() { Tag = "access-health" };
    private readonly StackPanel _tree = new() { Tag = "access-tree" };
    private readonly TextBlock _message = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed, Tag = "access-message" };
    private readonly Button _save;
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _saved = new();
    private List<string> _work = new();
    private bool _canSave;

    public FloSyncAccessView(FloSyncAccessOptions options)
    {
        _o = options;
        DeviceId = FloSyncAccess.NormalizeDevice(options.DeviceId);
        var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _title = new TextBlock { Foreground = Ink, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Tag = "access-title" };
        head.Children.Add(_title);
        if (options.CanRename)
        {
            var rename = BuildButton("Rename", 11.5, new Thickness(8, 0, 0, 0), double.NaN, 24);
            rename.Tag = "access-rename";
            rename.Click += (_, _) => RenameRequested?.Invoke();
            Grid.SetColumn(rename, 1);
            head.Children.Add(rename);
        }
        var close = BuildButton("×", 14, new Thickness(8, 0, 0, 0), 28, 24);
        close.Tag = "access-close";
        close.ToolTip = "Close";
        close.Click += (_, _) => CloseRequested?.Invoke();
        Grid.SetColumn(close, 2);
        head.Children.Add(close);
        stack.Children.Add(head);

        foreach (var line in new[] { options.ExtraLine, options.Note })
            if (!string.IsNullOrEmpty(line))
                stack.Children.Add(new TextBlock { Text = line, Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Tag = "access-note" });
        stack.Children.Add(_machine);
        stack.Children.Add(_health);

        stack.Children.Add(new TextBlock
        {
            Text = options.CanEdit ? "Tick the folders of " + options.RootLabel + " this one gets." : "The folders of " + options.RootLabel + " this one gets.",
            Foreground = Grey,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 4),
        });
        stack.Children.Add(new ScrollViewer
        {
            Content = _tree,
            MaxHeight = options.Compact ? 190 : 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        stack.Children.Add(_message);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        _save = BuildButton("Save", 12, new Thickness(6, 0, 0, 0), double.NaN, 28, accent: true);
        _save.Tag = "access-save";
        _save.Click += (_, _) => Save();
        _save.Visibility = options.CanEdit ? Visibility.Visible : Visibility.Collapsed;
        buttons.Children.Add(_save);
        stack.Children.Add(buttons);

        if (options.Actions is { Count: > 0 })
        {
            stack.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10, 0, 6) });
            foreach (var action in options.Actions)
            {
                var button = BuildButton(action.Text, 12, new Thickness(0, 0, 0, 6), double.NaN, 28);
                if (action.Danger) button.Background = Red;
                button.Tag = action.Tag;
                button.ToolTip = action.Tooltip;
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Click += (_, _) => action.Run();
                stack.Children.Add(button);
            }
        }

        var history = SafeHistory();
        if (history.Count > 0)
        {
            stack.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10, 0, 6) });
            var now = DateTime.UtcNow;
            foreach (var entry in history.Take(FloSyncView.PopupHistoryLines))
                stack.Children.Add(new TextBlock
                {
                    Text = FloSyncHistory.Line(entry, withTarget: false, nowUtc: now),
                    Foreground = Dim,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = "access-history",
                });
        }

        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Background = Brushes.Transparent;
        SetTitle(options.ComputerName);
        SetHealth(options.Health);
        Load();
    }

    /// <summary>The place this card is for, in its stored form.</summary>
    public string DeviceId { get; }

    /// <summary>Ticks changed and not saved yet.</summary>
    public bool IsDirty => !SameList(_saved, _work);

    /// <summary>Asked before folders are taken away: the place's name and the folders; false keeps them.</summary>
    public Func<string, IReadOnlyList<string>, bool>? ConfirmRemovals { get; set; }

    /// <summary>Asked when a folder would then be kept in full in too few places.</summary>
    public Func<string, IReadOnlyList<string>, IReadOnlyList<string>, bool>? ConfirmFewCopies { get; set; }

    /// <summary>For a computer: delete the folders there, or only stop syncing them.</summary>
    public Func<string, IReadOnlyList<string>, string?, FloSyncDeleteChoice>? ChooseRemoval { get; set; }

    /// <summary>Why stopping on this computer is refused, or null when it may.</summary>
    public Func<string?>? StopRefusal { get; set; }

    /// <summary>Stops folders on the computer instead of deleting them.</summary>
    public Func<IReadOnlyList<string>, IReadOnlyList<string>, AccessSaveResult>? StopThere { get; set; }

    public event Action? CloseRequested;
    public event Action? RenameRequested;
    public event Action<AccessSaveResult>? Saved;

    public void SetTitle(string name) => _title.Text = name;

    public void SetHealth(ComputerHealth? health)
    {
        _health.Children.Clear();
        if (health is null) return;
        _health.Children.Add(new TextBlock { Text = health.VersionLine, Foreground = Grey, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        foreach (var line in health.IssueLines)
            _health.Children.Add(new TextBlock { Text = line, Foreground = Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, Tag = "access-issue" });
    }

    /// <summary>A computer's drive encryption and load, shown only for a computer or the server.</summary>
    public void SetMachineInfo(bool machine, bool isThisPc, IReadOnlyList<DriveEncryptionEntry>? encryption, MachineLoad? load)
    {
        _machine.Children.Clear();
        if (!machine) return;
        _machine.Children.Add(new TextBlock { Text = DriveEncryptionJson.Line(encryption), Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (load is not null)
            _machine.Children.Add(new TextBlock { Text = FloSyncComputerDetailsView.LoadLine(load), Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap });
    }

    public void ShowMessage(string text, bool problem)
    {
        _message.Text = text ?? "";
        _message.Foreground = problem ? Red : Green;
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Reads the ticks of this place; an unreadable list can be looked at but not saved.</summary>
    private void Load()
    {
        AccessRead read;
        try { read = _o.Store.Read(); }
        catch { read = AccessRead.Unreadable; }
        _saved = read.List.Roots(DeviceId).Select(FloSyncAccess.CanonPath).ToList();
        _work = _saved.ToList();
        _canSave = _o.CanEdit && _o.Store.CanWrite && read.CanAdd;
        if (_o.CanEdit && !read.CanAdd)
            ShowMessage("The list of who gets which folder could not be read, so nothing can be changed right now.", true);
        _save.IsEnabled = _canSave;
        Redraw();
    }

    private IReadOnlyList<string> Roots()
    {
        IReadOnlyList<string> roots;
        try { roots = _o.NoEntryRoots?.Invoke() ?? _o.Tree.Children(""); }
        catch { roots = Array.Empty<string>(); }
        var list = roots.Select(FloSyncAccess.CanonPath).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        if (_o.Scope is { } scope)
            list = list.Where(r => scope.Any(s => FloSyncAccess.Covers(FloSyncAccess.CanonPath(s), r) || FloSyncAccess.Covers(r, FloSyncAccess.CanonPath(s))));
        return list.OrderBy(r => r, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private void Redraw()
    {
        _tree.Children.Clear();
        var roots = Roots();
        if (roots.Count == 0)
        {
            _tree.Children.Add(new TextBlock { Text = "There are no folders on " + _o.RootLabel + " yet.", Foreground = Dim, FontSize = 12, FontStyle = FontStyles.Italic });
            return;
        }
        foreach (var root in roots) AddRow(root, 0);
        _save.IsEnabled = _canSave && IsDirty;
    }

    private void AddRow(string path, int level)
    {
        var coveredByParent = _work.Any(w => FloSyncAccess.StrictlyInside(path, w));
        var ticked = coveredByParent || _work.Contains(path, StringComparer.OrdinalIgnoreCase);
        var partly = !ticked && _work.Any(w => FloSyncAccess.StrictlyInside(w, path));
        IReadOnlyList<string> children;
        try { children = _o.Tree.Children(path); }
        catch { children = Array.Empty<string>(); }

        var row = new Grid { Margin = new Thickness(level * 16, 1, 0, 1), Tag = "access-row:" + path };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (children.Count > 0)
        {
            var open = _open.Contains(path);
            var arrow = new TextBlock { Text = open ? "▾" : "▸", Foreground = Grey, FontSize = 12, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            arrow.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                if (!_open.Remove(path)) _open.Add(path);
                Redraw();
            };
            row.Children.Add(arrow);
        }
        var box = new CheckBox
        {
            IsThreeState = false,
            IsChecked = ticked ? true : partly ? null : false,
            IsEnabled = _canSave && !coveredByParent,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "access-tick:" + path,
        };
        box.Click += (_, _) =>
        {
            if (box.IsChecked == true)
            {
                _work.RemoveAll(w => FloSyncAccess.StrictlyInside(w, path));
                _work.Add(path);
            }
            else
            {
                _work.RemoveAll(w => string.Equals(w, path, StringComparison.OrdinalIgnoreCase) || FloSyncAccess.StrictlyInside(w, path));
            }
            ShowMessage("", false);
            Redraw();
        };
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        name.Children.Add(new System.Windows.Shapes.Path { Data = FolderGeometry, Width = 16, Height = 13, Stretch = Stretch.Uniform, Fill = FolderFill, Stroke = FolderStroke, StrokeThickness = .8, Margin = new Thickness(0, 0, 6, 0) });
        var last = path.Split('\\').Last();
        name.Children.Add(new TextBlock { Text = last, Foreground = ticked ? Ink : Grey, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(name, 2);
        row.Children.Add(name);
        _tree.Children.Add(row);

        if (children.Count > 0 && _open.Contains(path))
            foreach (var child in children.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase))
                AddRow(FloSyncAccess.Join(path, child), level + 1);
    }

    /// <summary>
    /// Saves this place's ticks. Folders taken away are asked about first (for a computer: delete
    /// there, or only stop syncing), and a warning comes when a folder would be kept in full in
    /// fewer than two places.
    /// </summary>
    private void Save()
    {
        if (!_canSave || !IsDirty) return;
        var removals = _saved.Where(s => !_work.Any(w => FloSyncAccess.Covers(w, s))).ToList();
        if (removals.Count > 0)
        {
            if (ChooseRemoval is not null)
            {
                string? refusal = null;
                try { refusal = StopRefusal?.Invoke(); }
                catch { refusal = null; }
                switch (ChooseRemoval(_title.Text, removals, refusal))
                {
                    case FloSyncDeleteChoice.Cancel:
                        return;
                    case FloSyncDeleteChoice.StopSyncing when StopThere is not null:
                        Finish(StopThere(_work, removals));
                        return;
                }
            }
            else if (ConfirmRemovals is not null && !ConfirmRemovals(_title.Text, removals))
            {
                return;
            }

            IReadOnlyList<string> copies = Array.Empty<string>();
            try { copies = _o.CopiesCheck?.Invoke(_saved, _work) ?? Array.Empty<string>(); }
            catch { copies = Array.Empty<string>(); }
            if (copies.Count > 0 && ConfirmFewCopies is not null && !ConfirmFewCopies(_title.Text, copies, removals))
                return;
        }

        AccessSaveResult result;
        try
        {
            var changed = new Dictionary<string, IReadOnlyList<string>> { [DeviceId] = _work.ToList() };
            result = _o.Store.Save(changed, _o.ChangedBy, _o.Now?.Invoke() ?? DateTime.UtcNow, _o.CanEdit);
        }
        catch (Exception ex)
        {
            result = new AccessSaveResult(false, "The ticks could not be saved: " + ex.Message, null, new Dictionary<string, AccessDiff>());
        }
        Finish(result);
    }

    private void Finish(AccessSaveResult result)
    {
        if (!result.Ok)
        {
            ShowMessage(result.Message, true);
            return;
        }
        _saved = _work.ToList();
        ShowMessage(result.Message, false);
        Redraw();
        Saved?.Invoke(result);
    }

    private IReadOnlyList<FloSyncHistoryEntry> SafeHistory()
    {
        try { return _o.History?.Invoke() ?? Array.Empty<FloSyncHistoryEntry>(); }
        catch { return Array.Empty<FloSyncHistoryEntry>(); }
    }

    private static bool SameList(IReadOnlyCollection<string> a, IReadOnlyCollection<string> b)
        => a.Count == b.Count && a.All(x => b.Contains(x, StringComparer.OrdinalIgnoreCase));
}
