/*
 * Keeps a VAT-exclusive and a VAT-inclusive text box in step through attached properties: Pair
 * names the other box, Side says which amount this box holds and Rate gives the conversion
 * fraction. Setting Pair hooks focus and key handlers on the box. On Tab, Enter or focus loss its
 * text is parsed, converted through VatCalculator and written to the pair with two decimals, and
 * the pair is made read-only until a box with handlers gets focus. Only boxes with Pair set react,
 * so each box needs the other as its Pair for edits to flow both ways.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Behaviors;

public static class VatAutoFill
{
    public static readonly DependencyProperty PairProperty =
        DependencyProperty.RegisterAttached("Pair", typeof(TextBox), typeof(VatAutoFill), new PropertyMetadata(null, OnPairChanged));

    /// <summary>
    /// Recalculate treats any Side value other than "Excl", null included, as the inclusive box.
    /// </summary>
    public static readonly DependencyProperty SideProperty =
        DependencyProperty.RegisterAttached("Side", typeof(string), typeof(VatAutoFill), new PropertyMetadata("Excl"));

    /// <summary>
    /// The record's VatRate as a fraction, set on both boxes of the pair; 15% when not set.
    /// </summary>
    public static readonly DependencyProperty RateProperty =
        DependencyProperty.RegisterAttached("Rate", typeof(decimal), typeof(VatAutoFill), new PropertyMetadata(VatCalculator.DefaultVatRate));

    public static void SetPair(DependencyObject d, TextBox p) => d.SetValue(PairProperty, p);
    public static TextBox? GetPair(DependencyObject d) => (TextBox?)d.GetValue(PairProperty);
    public static void SetSide(DependencyObject d, string s) => d.SetValue(SideProperty, s);
    public static string? GetSide(DependencyObject d) => (string?)d.GetValue(SideProperty);
    public static void SetRate(DependencyObject d, decimal r) => d.SetValue(RateProperty, r);
    public static decimal GetRate(DependencyObject d) => (decimal)d.GetValue(RateProperty);

    private static void OnPairChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb) return;
        // Removing each handler before adding it keeps one handler of each kind when Pair is set
        // again on the same box.
        tb.LostKeyboardFocus -= OnLostFocus;
        tb.LostKeyboardFocus += OnLostFocus;
        tb.PreviewKeyDown -= OnKeyDown;
        tb.PreviewKeyDown += OnKeyDown;
        tb.GotKeyboardFocus -= OnGotFocus;
        tb.GotKeyboardFocus += OnGotFocus;
    }

    private static void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.IsReadOnly = false;
            var pair = GetPair(tb);
            if (pair != null) pair.IsReadOnly = false;
        }
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab || e.Key == Key.Enter)
        {
            Recalculate(sender as TextBox);
        }
    }

    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        Recalculate(sender as TextBox);
    }

    private static void Recalculate(TextBox? source)
    {
        if (source == null) return;
        var pair = GetPair(source);
        if (pair == null) return;

        // NumberStyles.Number accepts commas as group separators anywhere, so "1,5" would parse as
        // 15. The regex rejects any comma not followed by exactly three digits and then a
        // non-digit, so "1,500" goes through while "1,5" or "1,5000" leave the pair untouched.
        if (!decimal.TryParse(source.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var val)
            || Regex.IsMatch(source.Text, @",(?!\d{3}(?!\d))")) return;

        var side = GetSide(source);
        // The record's rate from the Rate property, so a record that is not at 15% keeps its own.
        decimal vatRate = GetRate(source);

        if (side == "Excl")
        {
            // User edited Excl, update Incl
            pair.Text = VatCalculator.ExclToIncl(val, vatRate).ToString("F2", CultureInfo.InvariantCulture);
        }
        else
        {
            // User edited Incl, update Excl
            pair.Text = VatCalculator.InclToExcl(val, vatRate).ToString("F2", CultureInfo.InvariantCulture);
        }
        
        pair.IsReadOnly = true;
        // The source stays editable; only the pair is locked.
    }
}
