/*
 * Builds the WPF element for a time slot split between two project candidates, and the tooltip
 * text for each side. Build lays a three-column grid (star, auto, star), puts one half in each
 * outer column and a one-pixel divider in the middle. It can also overlay the change button from
 * AmberBlockVisual across all columns. Whether each half shows one or two lines comes from
 * SplitBlockPresentation.FitsDetail, and every minute and item label is formatted by
 * SplitBlockPresentation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Views;

// Two equal halves for a split slot, one side per project, divided by
// a thin vertical line, the block looking booked for two projects.
public static class SplitBlockVisual
{
    // At most the first two candidates are drawn.
    // changeButton is the X rect in this control's own coordinates,
    // drawn last so a single X serves both halves.
    public static FrameworkElement Build(
        IReadOnlyList<SplitCandidate> candidates,
        double width,
        double height,
        bool overlapColumn,
        Brush textBrush,
        Brush dividerBrush,
        Rect? changeButton = null)
    {
        // Decides the layout for the whole control. When false, item lines are dropped and the
        // change button is not drawn, even if a rect was passed.
        bool twoLines = SplitBlockPresentation.FitsDetail(
            width, height, overlapColumn);
        // Font size steps at a height of 22: a height of 23 gives 12, while 22 or less gives 9.
        double nameSize = height > 22 ? 12 : 9;

        // With hit testing off, the grid and all its children ignore mouse input.
        var content = new Grid { IsHitTestVisible = false };
        content.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });

        // Fewer than two candidates leaves the right column empty. With none, only the divider is
        // drawn.
        for (int h = 0; h < 2 && h < candidates.Count; h++)
        {
            SplitCandidate c = candidates[h];
            // The 8-unit margin sits on the side facing the divider: the right side of half 0 and
            // the left side of half 1.
            var half = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(h == 0 ? 0 : 8, 0, h == 0 ? 8 : 0, 0)
            };
            if (twoLines)
            {
                // The star column lets a long project name trim with an ellipsis, while the auto
                // column keeps the minutes label at full width.
                var nameRow = new Grid();
                nameRow.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star) });
                nameRow.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = GridLength.Auto });
                var name = new TextBlock
                {
                    Text = c.Project,
                    FontSize = nameSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The leading space keeps the minutes apart from the name when the name fills its
                // column.
                var mins = new TextBlock
                {
                    Text = " " + SplitBlockPresentation.MinutesLabel(c.Minutes),
                    FontSize = nameSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush
                };
                Grid.SetColumn(mins, 1);
                nameRow.Children.Add(name);
                nameRow.Children.Add(mins);
                half.Children.Add(nameRow);

                string items = SplitBlockPresentation.ItemsLabel(c.Items);
                // An empty items label adds no second line, so the half shows only its name row.
                if (items.Length > 0)
                {
                    half.Children.Add(new TextBlock
                    {
                        Text = items,
                        FontSize = 11,
                        Foreground = textBrush,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        // Room on the right for the X so the text
                        // never runs under it.
                        Margin = new Thickness(0, 0,
                            h == 1 && changeButton != null
                            ? changeButton.Value.Width + 6 : 0, 0)
                    });
                }
            }
            else
            {
                // A single row: name and minutes only.
                var onlyRow = new Grid();
                // Same star/auto split as the two-line name row, so long names trim and minutes
                // stay whole.
                onlyRow.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star) });
                onlyRow.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = GridLength.Auto });
                var only = new TextBlock
                {
                    Text = c.Project,
                    FontSize = nameSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var mins = new TextBlock
                {
                    Text = " " + SplitBlockPresentation.MinutesLabel(c.Minutes),
                    FontSize = nameSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush
                };
                Grid.SetColumn(mins, 1);
                onlyRow.Children.Add(only);
                onlyRow.Children.Add(mins);
                half.Children.Add(onlyRow);
            }

            // Maps half 0 to column 0 and half 1 to column 2, leaving column 1 for the divider.
            Grid.SetColumn(half, h * 2);
            content.Children.Add(half);
        }

        // Added regardless of how many candidates were drawn. The 1-unit top and bottom margins
        // keep it just short of the block's edges.
        var divider = new Border
        {
            Width = 1,
            Background = dividerBrush,
            Margin = new Thickness(0, 1, 0, 1)
        };
        Grid.SetColumn(divider, 1);
        content.Children.Add(divider);

        // AmberBlockVisual.MakeButton's X, not a private copy.
        if (changeButton != null && twoLines)
        {
            // Enlarged by 16 and 4 and shifted 10 left and 4 up by its margin. The button rect is
            // placed in this canvas's coordinates, not the grid's.
            var xHost = new Canvas
            {
                Width = width + 16,
                Height = height + 4,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(-10, -4, 0, 0)
            };
            xHost.Children.Add(
                AmberBlockVisual.MakeButton("Change", changeButton.Value, false));
            // Spanning all three columns lets the button overlay both halves and the divider.
            Grid.SetColumnSpan(xHost, 3);
            content.Children.Add(xHost);
        }

        return content;
    }

    // The tooltip on either half: the side's project and minutes, what
    // fed it, the leftover minutes and a prompt to book.
    public static string Tooltip(SlotInsight insight, int half)
    {
        // An index outside the candidate list returns an empty string instead of throwing.
        if (half < 0 || half >= insight.Candidates.Count)
        {
            return "";
        }
        var c = insight.Candidates[half];
        var lines = new List<string>
        {
            c.Project + " " + SplitBlockPresentation.MinutesLabel(c.Minutes)
        };
        // Each contributing item gets its own line, indented two spaces beneath the project line.
        lines.AddRange(c.Items.Select(i => "  " + i.Label + " " +
            SplitBlockPresentation.MinutesLabel(i.Minutes)));
        // These leftover figures belong to the whole slot, so both halves show the same line.
        lines.Add("Not counted "
            + SplitBlockPresentation.MinutesLabel(
                insight.NotCountedMinutes)
            + ", could not place "
            + SplitBlockPresentation.MinutesLabel(
                insight.CouldNotPlaceMinutes));
        lines.Add("Click to book " + c.Project + ".");
        // Lines are joined with a bare newline, so the tooltip shows one entry per line.
        return string.Join("\n", lines);
    }
}
