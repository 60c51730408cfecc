/*
 * Turns a ComputerHealth snapshot into a WPF element tree. The tree has a bold version line, an
 * optional grey detail line and one line per activity entry. Only when issues exist does it add a
 * rounded, red-tinted box listing them. Same compares the fields that feed the rendered text, so a
 * caller can tell when a new snapshot would draw identically. Build returns a new StackPanel on
 * every call, and the built elements share only the frozen static brushes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Syderio.Modules.FloSync.Services;
namespace Syderio.Modules.FloSync.Views
{
    internal static class FloSyncHealthBlock
    {
        /// <summary>
        /// The brushes are created once and frozen, which makes them immutable and usable from any
        /// thread, so every element built here can share the same instances.
        /// </summary>
        private static readonly Brush Ink = Frozen("#FFFFFF"), Grey = Frozen("#9CA3AF"), Red = Frozen("#F87171");
        private static readonly Brush ErrorBack = Frozen("#3A2433"), ErrorLine = Frozen("#7F3A4A"), Amber = Frozen("#FBBF24");
        private static Brush Frozen(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        /// <summary>
        /// True only when the version text, the detail and the issue lines all match, and the
        /// activity lines match in the same order; the Issues objects themselves are not compared,
        /// only IssueLines.
        /// </summary>
        public static bool Same(ComputerHealth a, ComputerHealth b) =>
            a.VersionLine == b.VersionLine && a.VersionDetail == b.VersionDetail
            && a.IssueLines.SequenceEqual(b.IssueLines) && a.Activity.SequenceEqual(b.Activity);

        /// <summary>
        /// compact lowers the two font sizes from 13 and 11.5 to 12 and 11; maxIssues caps how many
        /// issue rows are listed before a summary line is added.
        /// </summary>
        public static FrameworkElement Build(ComputerHealth h, bool compact, int maxIssues)
        {
            var line = compact ? 12.0 : 13.0;
            var small = compact ? 11.0 : 11.5;
            var stack = new StackPanel { Tag = "health-block" };

            stack.Children.Add(new TextBlock
            {
                Text = h.VersionLine, Foreground = Ink, FontSize = line,
                FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                Tag = "health-version"
            });
            // The detail line is added only when VersionDetail is non-null; an empty string still
            // adds an empty line.
            if (h.VersionDetail is { } detail)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = detail, Foreground = Grey, FontSize = small,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            }
            foreach (var activity in h.Activity)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = activity, Foreground = Ink, FontSize = small,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Tag = "health-activity"
                });
            }

            // With no issues the block ends after the activity lines, and no error box is built.
            if (!h.HasIssues) return stack;

            var errors = new StackPanel();
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
            header.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Red, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The header reads "Error" for exactly one issue and "Errors (3)" for three.
            header.Children.Add(new TextBlock
            {
                Text = h.Issues.Count == 1 ? "Error" : $"Errors ({h.Issues.Count})",
                Foreground = Red, FontSize = small, FontWeight = FontWeights.SemiBold
            });
            errors.Children.Add(header);
            // At least one issue row is listed even when maxIssues is zero or negative.
            foreach (var issue in h.Issues.Take(Math.Max(1, maxIssues)))
            {
                var tb = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, FontSize = small,
                    Margin = new Thickness(15, 1, 0, 2), Tag = "health-issue"
                };
                // Issues of Error severity use the main ink colour, and every other severity is
                // shown in amber.
                tb.Inlines.Add(new Run(issue.Text) { Foreground = issue.Severity == HealthSeverity.Error ? Ink : Amber });
                // The formatted time is appended only if the issue text does not already contain
                // that exact string, compared ordinally, so the time does not appear twice.
                if (issue.SinceUtc is { } since && !issue.Text.Contains(FloSyncText.When(since), StringComparison.Ordinal))
                    tb.Inlines.Add(new Run("   " + FloSyncText.When(since)) { Foreground = Grey });
                errors.Children.Add(tb);
            }
            // With 5 issues and maxIssues 3, three rows are listed and then "and 2 more".
            if (h.Issues.Count > maxIssues)
            {
                errors.Children.Add(new TextBlock
                {
                    Text = "and " + (h.Issues.Count - maxIssues) + " more",
                    Foreground = Grey, FontSize = small, Margin = new Thickness(15, 1, 0, 0)
                });
            }
            stack.Children.Add(new Border
            {
                Background = ErrorBack, BorderBrush = ErrorLine, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 6, 0, 0), Child = errors, Tag = "health-errors"
            });
            return stack;
        }
    }
}
