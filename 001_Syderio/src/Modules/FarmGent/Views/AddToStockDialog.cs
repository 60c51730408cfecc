using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.FarmGent.Models;

namespace Syderio.Modules.FarmGent.Views;

/// <summary>
/// Asked when a bought purchase is delivered and its title matches a stock item: add the
/// delivery to stock (with the amount and unit, which can be corrected), or only mark it
/// delivered. Closing the dialog is Cancel and changes nothing.
/// </summary>
public sealed class AddToStockDialog : Window
{
    private readonly TextBox _quantity;
    private readonly TextBox _unit;
    private readonly TextBlock _error = new() { Foreground = System.Windows.Media.Brushes.IndianRed, Margin = new Thickness(0, 6, 0, 0) };

    public AddToStockChoice Choice { get; private set; } = AddToStockChoice.Cancel;
    public string Quantity => _quantity.Text.Trim();
    public string Unit => _unit.Text.Trim();

    public AddToStockDialog(StockDeliveryOffer offer)
    {
        Title = "Delivered to the farm";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _quantity = new TextBox { Text = offer.Quantity, Margin = new Thickness(0, 2, 0, 8) };
        _unit = new TextBox { Text = offer.Unit, Margin = new Thickness(0, 2, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = $"\"{offer.Purchase.Title}\" has arrived. Add it to the stock of {offer.StockItem}?",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(new TextBlock { Text = "Quantity received" });
        panel.Children.Add(_quantity);
        panel.Children.Add(new TextBlock { Text = "Unit" });
        panel.Children.Add(_unit);
        panel.Children.Add(_error);

        var add = new Button { Content = "Add to stock", IsDefault = true, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        var deliver = new Button { Content = "Only mark delivered", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(10, 4, 10, 4) };
        add.Click += (_, _) =>
        {
            if (Quantity.Length == 0 || Unit.Length == 0)
            {
                _error.Text = "Enter the quantity and the unit.";
                return;
            }
            Choice = AddToStockChoice.AddToStock;
            Close();
        };
        deliver.Click += (_, _) => { Choice = AddToStockChoice.JustDeliver; Close(); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(add);
        buttons.Children.Add(deliver);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
    }
}
