using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.FarmGent.Views;

internal static class FarmGentPanelExtensions
{
    /// <summary>Adds the child to the panel and hands the panel back for chaining, e.g.
    /// <c>new StackPanel { Orientation = ...}.With(checkBox).With(text)</c>.</summary>
    public static StackPanel With(this StackPanel panel, UIElement child)
    {
        // The child is added to the end of the panel's children.
        panel.Children.Add(child);

        return panel;
    }
}
