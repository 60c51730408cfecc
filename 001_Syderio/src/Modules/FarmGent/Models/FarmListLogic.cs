namespace Syderio.Modules.FarmGent.Models;

/// <summary>A done order whose stock effect has not been chosen yet.</summary>
public sealed record StockDeliveryOffer(
    FarmListItem Purchase,
    string StockItem,
    string Quantity,
    string Unit,
    bool AlreadyOnStock);

/// <summary>
/// Amount is a double, so quantities like 2.5 keep their fraction.
/// </summary>
public sealed record ParsedQuantity(double Amount, string Unit);

/// <summary>
/// A null Balance means no balance is known, which is different from a balance of zero.
/// </summary>
public sealed record StockBalanceResult(double? Balance, string AsOf);
