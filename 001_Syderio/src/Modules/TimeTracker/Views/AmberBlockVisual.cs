/*
 * Builds the display-only WPF element for one timeline block from a layout that
 * AmberButtonLayout.Compute produced for the same width, height and duration text. A three-column
 * row holds the trimmed name, the layout's note in Note mode, and the duration when ShowMinutes is
 * set. In Buttons mode a canvas above the row draws Confirm and Change borders at the layout's
 * rectangles. Nothing here is hit-testable, so clicks have to be resolved against the same layout
 * through AmberButtonLayout's hit-test methods.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Modules.TimeTracker.Views
{
    /// <summary>Timeline block visual.</summary>
    public static class AmberBlockVisual
    {
        /// <summary>
        /// Frozen brushes are immutable, so one instance can be shared by every block built here.
        /// </summary>
        private static readonly SolidColorBrush Amber = Frozen(245, 158, 11);
        private static readonly SolidColorBrush Dark = Frozen(30, 30, 46);

        /// <summary>
        /// Creates a solid brush from RGB bytes and freezes it before returning it.
        /// </summary>
        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public static FrameworkElement Build(string name, string durationText, double blockWidth, double blockHeight, Brush textBrush, AmberButtonLayoutResult layout)
        {
            // Uses the same 22 threshold as Compute's ShowMinutes, so blocks tall enough to show
            // minutes also get the larger name font.
            var fontSize = blockHeight > 22 ? 12 : 9;
            var root = new Grid { IsHitTestVisible = false };
            var row = new Grid();
            // The star column takes the width left after the two auto columns: column 1 for the
            // note and column 2 for the duration.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nameText = new TextBlock
            {
                Text = name,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            if (layout.Mode == AmberButtonMode.Buttons)
            {
                // Caps the name so it ends NameGap before the Confirm button, and the ellipsis
                // trims the rest; in the worked Compute example this is 120.
                nameText.MaxWidth = layout.NameMaxWidth;
            }
            row.Children.Add(nameText);
            if (layout.Mode == AmberButtonMode.Note)
            {
                var noteText = new TextBlock
                {
                    Text = layout.Note,
                    FontSize = fontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = textBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                Grid.SetColumn(noteText, 1);
                row.Children.Add(noteText);
            }
            // The duration uses a fixed size of 11, which matches the FontSize that Compute uses
            // to estimate its width.
            if (layout.ShowMinutes)
            {
                var minutesText = new TextBlock
                {
                    Text = durationText,
                    FontSize = 11,
                    Foreground = textBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                Grid.SetColumn(minutesText, 2);
                row.Children.Add(minutesText);
            }
            root.Children.Add(row);
            // Buttons are added last so they draw above the text; name width is limited by layout.NameMaxWidth.
            if (layout.Mode == AmberButtonMode.Buttons)
            {
                // Because of the negative OriginX/OriginY margin, the canvas starts at the block's
                // top-left when the row sits inset by those amounts, so the block-local button
                // rectangles land in place.
                var canvas = new Canvas
                {
                    Width = blockWidth,
                    Height = blockHeight,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(-AmberButtonLayout.OriginX, -AmberButtonLayout.OriginY, 0, 0),
                };
                canvas.Children.Add(MakeButton("Confirm", layout.Confirm, true));
                canvas.Children.Add(MakeButton("Change", layout.Change, false));
                root.Children.Add(canvas);
            }
            return root;
        }

        public static Border MakeButton(string text, Rect rect, bool primary)
        {
            var border = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                CornerRadius = new CornerRadius(4),
                Background = primary ? Amber : Frozen(30, 30, 46),
                BorderBrush = Amber,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primary ? Dark : Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Places the border at the rectangle's block-local top-left on the parent canvas.
            Canvas.SetLeft(border, rect.Left);
            Canvas.SetTop(border, rect.Top);
            return border;
        }
    }
}
