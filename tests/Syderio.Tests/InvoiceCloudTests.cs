using Syderio.Data;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class InvoiceCloudTests
{
    [Fact]
    public async Task InvoiceTotalAndItsPayoutsFallDueWhenTheInvoiceIsPaid()
    {
        var cloud = new CloudFake { Rpc = (name, _) => name == "reserve_invoice_number" ? 41 : null };
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var counter = new InvoiceCounterService(supabase);
        var invoices = new InvoiceService(supabase, counter);
        var payouts = new PayoutService(supabase);
        var project = Guid.NewGuid();

        var number = await counter.ReserveNumberAsync();
        var invoice = await invoices.CreateAsync(new Invoice
        {
            ProjectId = project, DateInvoiced = new DateTime(2026, 3, 2),
            AmountExclVat = 20000m, AmountInclVat = VatCalculator.ExclToIncl(20000m),
        }, number);
        foreach (var (vendor, excl) in new[] { ("Geotech", 3000m), ("Survey", 1500m) })
        {
            var payout = await payouts.CreateAsync(new SubConsultantPayout
            {
                ProjectId = project, VendorName = vendor, DateReceived = new DateTime(2026, 3, 1),
                AmountExclVat = excl, AmountInclVat = VatCalculator.ExclToIncl(excl),
            });
            await payouts.LinkToInvoiceAsync(payout.Id, invoice.Id);
        }

        var stored = Assert.Single(await invoices.ListAsync(project));
        Assert.Equal((41, 23000.00m), (stored.InvoiceNumber, stored.AmountInclVat));
        var linked = await payouts.ListForInvoiceAsync(invoice.Id);
        Assert.Equal(5175.00m, linked.Sum(p => p.AmountInclVat));
        Assert.Empty(await payouts.ListForToPayTabAsync(PayoutFilter.DueNow));
        Assert.Equal(2, (await payouts.ListForToPayTabAsync(PayoutFilter.ComingUp)).Count);

        stored.DatePaid = new DateTime(2026, 4, 1);
        stored.PaidAmount = stored.AmountInclVat;
        await invoices.UpdateAsync(stored);
        Assert.Equal(new[] { "Geotech", "Survey" },
            (await payouts.ListForToPayTabAsync(PayoutFilter.DueNow)).Select(p => p.VendorName).OrderBy(v => v));
    }
}
