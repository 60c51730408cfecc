using System.Text.Json.Nodes;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Xunit;

namespace Syderio.Tests;

public class FarmGentStockTests
{
    private static FarmRow Row(string id, string date, JsonObject values) => new(id, date, date + "T08:00:00.0000000Z", values);

    [Fact]
    public void CountRestatesTheBalanceAndReceiptsAddToIt()
    {
        var rows = new[]
        {
            Row("a", "2026-03-01", new JsonObject { ["kind"] = "count", ["item"] = "Diesel", ["unit"] = "L", ["closing"] = "40" }),
            Row("b", "2026-03-02", new JsonObject { ["kind"] = "receipt", ["item"] = "diesel ", ["unit"] = "l", ["received"] = "10" }),
            Row("c", "2026-03-02", new JsonObject { ["kind"] = "receipt", ["item"] = "Diesel", ["unit"] = "L", ["received"] = "100", ["_deleted"] = true }),
            Row("d", "2026-03-03", new JsonObject { ["kind"] = "count", ["item"] = "Diesel", ["unit"] = "L", ["closing"] = "45" }),
            Row("e", "2026-03-03", new JsonObject { ["kind"] = "receipt", ["item"] = "Diesel", ["unit"] = "kg", ["received"] = "7" }),
        };

        Assert.Equal(new StockBalanceResult(45, "2026-03-03"), FarmGentStock.StockBalance(rows, "Diesel", "L"));
        Assert.Equal(new StockBalanceResult(50, "2026-03-02"), FarmGentStock.StockBalance(rows, "Diesel", "L", upToDate: "2026-03-02"));
        Assert.Equal(new StockBalanceResult(50, "2026-03-02"), FarmGentStock.StockBalance(rows, "Diesel", "L", excludeId: "d"));
        Assert.Equal(new StockBalanceResult(null, null), FarmGentStock.StockBalance(rows, "Petrol", "L"));
    }

    [Fact]
    public void DeliveredPurchaseIsReadAsAStockItemAmountAndUnit()
    {
        Assert.Equal("Diesel", FarmGentStock.MatchStockItem("Diesel 50L drum", ["Petrol", "Diesel"]));
        Assert.Null(FarmGentStock.MatchStockItem("Fence wire", ["Petrol", "Diesel"]));
        Assert.Equal(new ParsedQuantity(1250, "kg"), FarmGentStock.ParseQuantity("1,250 kg"));
        Assert.Equal(new ParsedQuantity(2, ""), FarmGentStock.ParseQuantity("2 x 5"));
    }
}
