/*
 * Picks a badge brush for an invoice row in the same order as DaysUnpaidConverter: cancelled, then
 * paid, then by age. Non-row values get gray.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Syderio.Modules.Invoice.Converters;

public sealed class StatusBadgeBrushConverter : IValueConverter
{
    private static readonly Brush CancelledBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0x1D, 0x1D));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Views.Tabs.InvoiceRow row)
        {
            if (row.IsCancelled) return CancelledBrush;
            if (row.Source.DatePaid.HasValue) return Brushes.SeaGreen;
            var days = (DateTime.Today - row.Source.DateInvoiced).Days;
            // Age counts whole truncated days, so 29 days stays goldenrod while 30 and above turn
            // red.
            return days < 30 ? Brushes.Goldenrod : Brushes.IndianRed;
        }
        return Brushes.Gray;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
