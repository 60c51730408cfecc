using System;
using System.Windows;

namespace Syderio.Modules.FloSync.Views;

/// <summary>Places a popup beside the element it belongs to: to its right, else to its left, else below it, kept inside the area.</summary>
internal static class AccessPopupPlacement
{
    public const string Right = "right";
    public const string Left = "left";
    public const string Below = "below";

    /// <summary>Returns the popup's top-left position and the side it was placed on.</summary>
    public static (double X, double Y, string Side) Place(Rect anchor, Size popup, Size area, double gap = 10, double margin = 8)
    {
        double width = popup.Width;
        double height = popup.Height;
        // If the popup is taller than the area, maxTop falls back to margin so Clamp never gets
        // min above max.
        double maxTop = Math.Max(margin, area.Height - height - margin);
        // Vertically centres on the anchor, clamped so the popup keeps the margin top and bottom.
        // With anchor top 100, height 40, popup height 200: 100 + 20 - 100 = 20.
        double top = Math.Clamp(anchor.Top + anchor.Height / 2 - height / 2, margin, maxTop);

        double right = anchor.Right + gap;
        if (right + width <= area.Width - margin) return (right, top, Right);

        double left = anchor.Left - gap - width;
        if (left >= margin) return (left, top, Left);

        // The last resort centres it horizontally under the anchor; the top is not clamped, so it
        // may run past the area's bottom.
        double x = Math.Clamp(anchor.Left + anchor.Width / 2 - width / 2, margin, Math.Max(margin, area.Width - width - margin));
        return (x, anchor.Bottom + gap, Below);
    }
}
