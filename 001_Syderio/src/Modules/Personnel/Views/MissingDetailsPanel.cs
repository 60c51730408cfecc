/*
 * Builds a collapsible warning panel that lists missing payroll details grouped by staff member,
 * and shows submitted values still waiting for approval in masked form. Callers pass a list to
 * Show, which stores it in Items and calls Render. Render rebuilds every row from scratch each
 * time, including when the Hide/Show toggle flips the shared _expanded flag. The panel does
 * nothing on its own: its buttons only raise OpenRequested, ApproveRequested and RejectRequested,
 * so a handler such as MissingDetailsHost.Wire has to open the windows and reload. Rulebook and
 * TaxYear are read only when a row's help panel is first built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Views;

/// <summary>What's missing for whoever is in view?
/// <para>One honest panel, because the person running payroll needs to see the list <em>before</em> a
/// SARS file or a month of payslips is wrong, not find out afterwards. Hooked into the IRP5 page and
/// the monthly pay module, both of which already have the Sensitive Details window to send people to.</para></summary>
public sealed class MissingDetailsPanel : Border
{
    /// <summary>Let approvals happen in this window. Off where nobody has that right.</summary>
    public bool CanApprove { get; set; } = true;

    private readonly StackPanel _lines = new();
    private readonly TextBlock _title = new() { Foreground = Brush("#FBBF24"), FontWeight = FontWeights.SemiBold, FontSize = 12,
                                                TextWrapping = TextWrapping.Wrap };
    private readonly Button _toggle;
    /// <summary>
    /// Starts true so a new list shows its rows. Show does not reset it, so a panel the user has
    /// collapsed stays collapsed when new items arrive.
    /// </summary>
    private bool _expanded = true;

    public IReadOnlyList<MissingDetail> Items { get; private set; } = System.Array.Empty<MissingDetail>();
    public PayrollRulebook? Rulebook { get; set; }
    public int TaxYear { get; set; }

    public event EventHandler<MissingDetail>? OpenRequested;
    public event EventHandler<PendingDetail>? ApproveRequested;
    public event EventHandler<PendingDetail>? RejectRequested;

    /// <summary>Height at which the list of missing details starts to scroll.</summary>
    private const double MaxHeight = 220;

    public MissingDetailsPanel()
    {
        Background = Brush("#3B3415"); BorderBrush = Brush("#FBBF24"); BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4); Padding = new Thickness(10, 8, 10, 8);
        Margin = new Thickness(20, 4, 20, 4);
        // Stays hidden until Render is given at least one item.
        Visibility = Visibility.Collapsed;

        _toggle = SmallButton("Hide", "#4A4A2E");
        // Re-rendering, rather than just hiding _lines, also updates the button text between Hide
        // and Show.
        _toggle.Click += (_, _) => { _expanded = !_expanded; Render(); };

        var header = new DockPanel();
        DockPanel.SetDock(_toggle, Dock.Right);
        header.Children.Add(_toggle);
        header.Children.Add(_title);

        var stack = new StackPanel();
        stack.Children.Add(header);

        // A long list scrolls, so the panel never takes over the screen.
        var scroll = new ScrollViewer { Content = _lines, MaxHeight = MaxHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(scroll);
        Child = stack;
    }

    public void Show(IReadOnlyList<MissingDetail> items)
    {
        Items = items;
        Render();
    }

    private void Render()
    {
        _lines.Children.Clear();
        // An empty list collapses the whole panel, so the pages using it need no check of their
        // own.
        Visibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (Items.Count == 0) return;

        // Example: 5 items across 2 staff, 2 of them with a Pending value, gives the title "3 for
        // 2 person(s), 2 submitted value(s) waiting for approval". The first count covers only
        // items with nothing pending.
        int people = Items.Select(i => i.StaffId).Distinct().Count();
        int waiting = Items.Count(i => i.Pending is not null);
        _title.Text = $"⚠ Missing details: {Items.Count - waiting} for {people} person(s)"
                    + (waiting > 0 ? $", {waiting} submitted value(s) waiting for approval" : "")
                    + ". This does not stop anything; it is what SARS and the payslips still need.";
        // The title is set before the collapsed return, so the counts stay visible while the rows
        // are hidden.
        _toggle.Content = _expanded ? "Hide" : "Show";
        _lines.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
        if (!_expanded) return;

        // GroupBy keeps the order in which each person first appears, and each heading takes its
        // name from that person's first item.
        foreach (var who in Items.GroupBy(i => i.StaffId))
        {
            _lines.Children.Add(new TextBlock
            {
                Text = who.First().Name, Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2)
            });
            foreach (var item in who) _lines.Children.Add(Line(item));
        }
    }

    private UIElement Line(MissingDetail item)
    {
        var box = new StackPanel { Margin = new Thickness(10, 1, 0, 1) };
        var row = new DockPanel();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);

        var pending = item.Pending;
        // Approve and Reject appear only for a pending item and only when CanApprove is set.
        // Without them, the row still offers Open.
        if (pending is not null && CanApprove)
        {
            var approve = SmallButton("Approve", "#047857");
            approve.ToolTip = "Shows what payroll has now next to what was asked for";
            // Raises the event with the captured pending value rather than the whole item, because
            // the approve and reject handlers work on the submission.
            approve.Click += (_, _) => ApproveRequested?.Invoke(this, pending);
            buttons.Children.Add(approve);

            var reject = SmallButton("Reject", "#7F1D1D");
            reject.Click += (_, _) => RejectRequested?.Invoke(this, pending);
            buttons.Children.Add(reject);
        }

        // A pending item gets "Open" instead of "Fix", because a value has already been submitted
        // for it.
        var fix = SmallButton(item.Pending is null ? "Fix" : "Open", "#7C3AED");
        fix.ToolTip = $"Open {item.FieldLabel.ToLowerInvariant()} for {item.Name}";
        fix.Click += (_, _) => OpenRequested?.Invoke(this, item);
        buttons.Children.Add(fix);

        var help = SmallButton("?", "#3A3A5E");
        help.ToolTip = "What is this? (Layman / Accountant / Expert)";
        // Created on the first click and added under the row inside box. Later clicks only toggle
        // its visibility, so the panel is built once per row.
        RuleHelpPanel? helpPanel = null;
        help.Click += (_, _) =>
        {
            if (helpPanel is null)
            {
                // With no HelpRuleId, the id is made from the field name and no Rulebook is
                // passed. The built-in help text for the field is passed either way.
                helpPanel = new RuleHelpPanel(item.HelpRuleId ?? "flopay.missing." + item.Field, MissingDetails.BuiltInHelp(item.Field)[PayrollHelpLevel.Layman],
                    item.HelpRuleId is null ? null : Rulebook, TaxYear, false, MissingDetails.BuiltInHelp(item.Field));
                box.Children.Add(helpPanel);
            }
            else helpPanel.Visibility = helpPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        };
        buttons.Children.Add(help);
        row.Children.Add(buttons);

        // A submitted value is shown through DetailChanges.Mask, never raw. Bank changes add a
        // warning to phone the person first.
        string line = pending is null
            ? $"• {item.FieldLabel}: {item.Message}"
            : $"• {pending.Label}: {DetailChanges.Mask(pending.Change, pending.Value)} asked for on "
              + $"{pending.SubmittedAtUtc.ToLocalTime():d MMM yyyy}, waiting for approval"
              + (DetailChanges.IsBank(pending.Change) ? ". BANK CHANGE: phone the person before approving." : ".");

        row.Children.Add(new TextBlock { Text = line, Foreground = Brush("#FDE68A"), FontSize = 11,
                                         TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        box.Children.Add(row);
        return box;
    }

    private static Button SmallButton(string text, string bg) => new()
    {
        Content = text, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(4, 0, 0, 0), FontSize = 11,
        Background = Brush(bg), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Parses a hex colour such as "#FBBF24" into a new brush on each call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
}
