using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// Thin violet horizontal line that sits above (or below) a tree item during
    /// drag-drop reorder, so the user can see exactly where the item will land
    /// before they let go.
    /// </summary>
    internal sealed class InsertionAdorner : Adorner
    {
        private readonly Pen _pen;
        private readonly Brush _brush;
        private double _y;

        public InsertionAdorner(UIElement adorned) : base(adorned)
        {
            // The line ignores hit testing, so drag-over and drop events still reach the tree
            // items underneath it.
            IsHitTestVisible = false;
            _brush = new SolidColorBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
            // Brush and pen are frozen, which makes them immutable and cheaper to draw on every
            // render.
            _brush.Freeze();
            _pen = new Pen(_brush, 2.0);
            _pen.Freeze();
        }

        public void SetY(double y)
        {
            // SetY is called repeatedly during a drag, so a redraw is skipped when the position
            // hasn't changed.
            if (_y == y) return;
            _y = y;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Anchored at the adorned element's left/right edges so the line
            // visually spans the tree column rather than floating.
            double width = ((FrameworkElement)AdornedElement).ActualWidth;
            // At 8 pixels or less, the 4-pixel insets on each side leave no room for a line.
            if (width <= 8) return;

            // The 4-pixel inset keeps the 3-pixel-radius end dots inside the adorned element's
            // bounds.
            dc.DrawLine(_pen, new Point(4, _y), new Point(width - 4, _y));
            dc.DrawEllipse(_brush, null, new Point(4, _y), 3, 3);
            dc.DrawEllipse(_brush, null, new Point(width - 4, _y), 3, 3);
        }
    }
}
