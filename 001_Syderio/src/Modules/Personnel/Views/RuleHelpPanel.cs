/*
 * Builds a WPF help box for one payroll rule: a row of level radio buttons, the help text, a
 * source line and an optional standard-setting button. The constructor wires the buttons and then
 * calls Refresh. Refresh takes text from the rulebook for the chosen level, then from the
 * per-level built-in texts, then from the single Fallback string. The chosen level sits in a
 * static field, so panels created later start on it, but existing panels are not redrawn when it
 * changes. Refresh must be called again after Rulebook or TaxYear is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// One help panel: three levels (Layman / Accountant / Expert), the chosen level's text
/// with its rulebook refs, and an optional "Use the standard setting" button that raises
/// <see cref="StandardRequested"/>.
/// </summary>
public sealed class RuleHelpPanel : Border
{
    private readonly TextBlock _text;
    private readonly TextBlock _source;
    private readonly Button _standard;
    private readonly RadioButton[] _levels;
    // The level is shared across all panels, so the user picks once.
    private static PayrollHelpLevel _sharedLevel;

    public string RuleId { get; }
    public string Fallback { get; }
    public PayrollRulebook Rulebook { get; set; }
    public int TaxYear { get; set; }

    /// <summary>Built-in help texts per level, used when the rulebook has no text for the
    /// field yet.</summary>
    public IReadOnlyDictionary<PayrollHelpLevel, string> Fallbacks { get; init; }

    public event EventHandler StandardRequested;

    public RuleHelpPanel(string ruleId, string fallback, PayrollRulebook rulebook, int taxYear,
        bool offerStandard = true, IReadOnlyDictionary<PayrollHelpLevel, string> fallbacks = null)
    {
        RuleId = ruleId;
        Fallback = fallback;
        Rulebook = rulebook;
        TaxYear = taxYear;
        Fallbacks = fallbacks;

        Background = Brush("#24243A");
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(10, 8, 10, 8);
        Margin = new Thickness(0, 6, 0, 0);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Help:", Foreground = Brush("#9CA3AF"), FontSize = 11, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        // A new group name per panel keeps each panel's radio buttons exclusive among themselves,
        // so picking a level here does not uncheck buttons in other panels of the same window.
        var group = "help-" + Guid.NewGuid().ToString("N");
        _levels = new[] { PayrollHelpLevel.Layman, PayrollHelpLevel.Accountant, PayrollHelpLevel.Expert }.Select(l =>
        {
            var rb = new RadioButton
            {
                Content = l.ToString(),
                GroupName = group,
                Foreground = Brushes.White,
                FontSize = 11,
                Margin = new Thickness(0, 0, 12, 0),
                Tag = l,
                IsChecked = l == _sharedLevel,
            };
            // Attached after IsChecked is set, so the initial check does not call Refresh before
            // _text exists; later checks store the level for new panels and redraw this panel.
            rb.Checked += (_, _) => { _sharedLevel = l; Refresh(); };
            row.Children.Add(rb);
            return rb;
        }).ToArray();

        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D1D5DB"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
        _source = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#6B7280"), FontSize = 10, Margin = new Thickness(0, 4, 0, 0) };
        _standard = new Button
        {
            Content = "Use the standard setting",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush("#7C3AED"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12,
        };

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(_text);
        stack.Children.Add(_source);
        if (offerStandard)
        {
            // When offerStandard is false, the button is never added to the tree and gets no click
            // handler, though Refresh still updates its content and visibility.
            _standard.Click += (_, _) => StandardRequested?.Invoke(this, EventArgs.Empty);
            stack.Children.Add(_standard);
        }
        Child = stack;
        Refresh();
    }

    /// <summary>
    /// Reads the Tag of the checked button; Layman is used only when that Tag is not a
    /// PayrollHelpLevel.
    /// </summary>
    public PayrollHelpLevel Level =>
        _levels.First(r => r.IsChecked == true).Tag is PayrollHelpLevel l ? l : PayrollHelpLevel.Layman;

    public void Refresh()
    {
        var level = Level;
        // With no rulebook, help is null, fails the pattern below and drops through to the
        // built-in texts.
        var help = Rulebook?.GetHelp(RuleId, TaxYear, level);
        if (help is { Missing: false })
        {
            // For example, Checks ["A", "B"] appends a blank line and "Check: A B" to the text.
            var checks = help.Checks.Count > 0 ? "\n\nCheck: " + string.Join(" ", help.Checks) : "";
            _text.Text = help.Text + checks;
            // For example, refs ["r1", "r2"] give "Rulebook " + RuleId + " · r1, r2"; with no
            // refs, only the rule id is shown.
            _source.Text = "Rulebook " + RuleId + (help.Refs.Count > 0 ? " · " + string.Join(", ", help.Refs) : "");
        }
        else if (Fallbacks != null && Fallbacks.TryGetValue(level, out var built))
        {
            _text.Text = built;
            _source.Text = "Built-in help (this field has no rule in the payroll rulebook).";
        }
        else
        {
            _text.Text = Fallback;
            // Tells the user whether the rulebook is absent or only lacks this level's text, with
            // the level lowercased, as in "accountant".
            _source.Text = Rulebook == null
                ? "Built-in help: the payroll rulebook is not installed yet."
                : $"Built-in help: the rulebook has no {level.ToString().ToLowerInvariant()} text for {RuleId} yet.";
        }
        // The standard-settings shortcut is only offered on the Layman level.
        var std = Rulebook?.GetHelp(RuleId, TaxYear, PayrollHelpLevel.Layman);
        _standard.Content = string.IsNullOrWhiteSpace(std?.StandardLabel)
            ? "Use the standard setting"
            : "Use the standard setting (" + std.StandardLabel + ")";
        _standard.Visibility = level == PayrollHelpLevel.Layman ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Parses colour strings such as "#24243A" with a new converter on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
}
