/*
 * SetCount turns a row count into badge text and colour, then raises change notifications so
 * bindings on the nav entry refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    /// <summary>A section-nav entry; SetCount gives the nav its row-count badge.</summary>
    private sealed partial class SectionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every entry shares these two brushes.
        /// </summary>
        private static readonly Brush Filled = new SolidColorBrush(Color.FromRgb(124, 58, 237));
        private static readonly Brush Empty = new SolidColorBrush(Color.FromRgb(58, 58, 94));

        public void SetCount(int count)
        {
            // Invariant culture keeps the digits independent of the user's locale.
            Count = count.ToString(CultureInfo.InvariantCulture);
            // Only positive counts get Filled; 0 or a negative value gets Empty.
            CountBackground = count > 0 ? Filled : Empty;
            // Raised only after both values are set, so a handler sees the new count and colour
            // together.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountBackground)));
        }
    }

    /// <summary>A Journal row plus its formatted display lines.</summary>
    private sealed record EntryItem(FarmRecord Record, string Line, string Meta, bool IsReceipt = false);
}
