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

    [Fact]
    public async Task AStageProposedForANewProjectIsKeptForASecondPersonToConfirm()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var stages = new ProjectStageService(supabase, db);
        Guid project = Guid.NewGuid(), pm = Guid.NewGuid(), finance = Guid.NewGuid();

        Assert.Equal(StageActionResult.Proposed, await stages.ApplyStageAsync(project, 3, pm));
        Assert.Equal(StageActionResult.Confirmed, await stages.ApplyStageAsync(project, 3, finance));
        Assert.Equal(3, (await stages.GetStateAsync(project)).CurrentStage);
    }

    [Fact]
    public async Task BackupVerifyCountsTheCloudRowsAndMatchesTheBackup()
    {
        var root = Directory.CreateTempSubdirectory("invbackup").FullName;
        var day = Directory.CreateDirectory(Path.Combine(root, "2026-03-02")).FullName;
        File.WriteAllText(Path.Combine(day, "invoices.csv"),
            "invoice_number,id,deleted_at\n41,a,\n40,b,2026-03-01T00:00:00Z\n");
        File.WriteAllText(Path.Combine(day, "sub_consultant_payouts.csv"), "vendor_name,id,deleted_at\nGeotech,c,\n");
        var cloud = new CloudReplies(path => path is "/rest/v1/invoices" or "/rest/v1/sub_consultant_payouts" ? "[{\"id\":\"x\"}]" : "[]");
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        using var supabase = await cloud.SignedIn(db, Guid.NewGuid());

        var result = await new InvoiceBackupRestorer().VerifyAsync(root, supabase);

        Assert.Equal((1, 1, 1, 1), (result.SupabaseInvoiceCount, result.BackupInvoiceCount, result.SupabasePayoutCount, result.BackupPayoutCount));
        Assert.True(result.IsConsistent);
    }
}
