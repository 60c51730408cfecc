/*
 * Turns an invoice row into a status text, checking cancellation first, then the payment date, and
 * otherwise the days since invoicing. Any other value gives an empty string.
 */
using System.Globalization;
using System.Windows.Data;

namespace Syderio.Modules.Invoice.Converters;

public sealed class DaysUnpaidConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Views.Tabs.InvoiceRow row)
        {
            if (row.IsCancelled) return "[CANCELLED]";
            if (row.Source.DatePaid.HasValue) return $"Paid {row.Source.DatePaid:dd/MM/yy}";
            // TimeSpan.Days truncates, so an invoice dated yesterday at 10:00 is 14 hours before
            // today's midnight and shows "Unpaid 0d".
            var days = (DateTime.Today - row.Source.DateInvoiced).Days;
            return $"Unpaid {days}d";
        }
        return "";
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
