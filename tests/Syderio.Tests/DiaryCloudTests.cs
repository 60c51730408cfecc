using Syderio.Data;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class DiaryCloudTests
{
    [Fact]
    public async Task EntryAndNcrAreSavedAndReadBackThroughTheCloud()
    {
        var cloud = new CloudFake { Rpc = (name, _) => name == "diary_alloc_formal_ref" ? "NCR-007" : null };
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        Assert.True((await supabase.SignInAsync("site@test", "pw")).success);
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var read = new DiaryReadService(supabase, db, null!, "site@test");
        var write = new DiaryWriteService(supabase, read);
        var site = Guid.NewGuid();
        var day = new DateTime(2026, 3, 5);

        await write.UpsertEntryAsync(site, day, "Slab poured", new() { ["weather_note"] = "Dry" });
        await write.UpsertEntryAsync(site, day, "Slab poured and cured", new() { ["weather_note"] = "Dry" });
        var ncr = await write.CreateNcrAsync(site, day, "Honeycombing", "Column C3 honeycombed", "Grid C3");

        var entry = await read.GetMyEntryAsync(site, day);
        Assert.Equal("Slab poured and cured", entry!.Body);
        Assert.Equal("Dry", entry.Fields["weather_note"]);
        Assert.Single(cloud.Rows("diary_entries"));
        Assert.Null(await read.GetMyEntryAsync(site, day.AddDays(1)));

        var listed = Assert.Single(await read.ListNcrsAsync(site));
        Assert.Equal(ncr.Id, listed.Id);
        Assert.Equal(("Honeycombing", "Column C3 honeycombed", "raised"), (listed.Subject, listed.Description, listed.Status));
        Assert.Equal(("NCR-007", "NCR-007", day), (listed.LocalRef, listed.FormalRef, listed.RaisedAt.ToLocalTime().Date));

        await write.RecordNcrContractorResponseAsync(ncr.Id, "Will break out and recast");
        Assert.Equal("Will break out and recast", Assert.Single(await read.ListOpenNcrsForTargetAsync(site)).ContractorResponse);
        await write.CloseAndVerifyNcrAsync(ncr.Id);
        Assert.Empty(await read.ListOpenNcrsForTargetAsync(site));
        Assert.NotNull(Assert.Single(await read.ListNcrsAsync(site)).ClosedVerifiedAt);
    }

    [Fact]
    public async Task VisitApprovalAndActivityAreReadBackUnderTheColumnsTheyWereWritten()
    {
        var cloud = new CloudFake { Rpc = (name, _) => name == "diary_alloc_formal_ref" ? "APR-003" : null };
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var read = new DiaryReadService(supabase, db, null!, "site@test");
        var write = new DiaryWriteService(supabase, read);
        var site = Guid.NewGuid();

        await write.CheckInAsync(site, 1200.5);
        var open = await read.GetOpenVisitAsync(site);
        Assert.Equal(1200.5, open!.StartKm);
        Assert.NotEqual(default, open.CheckInAt);
        await write.CheckOutAsync(open.Id, 1262);
        Assert.Null(await read.GetOpenVisitAsync(site));
        Assert.Equal(1262, (await supabase.Client.From<DiarySiteVisit>().Get()).Models.Single().EndKm);

        var approval = await write.CreateApprovalAsync(site, new DateTime(2026, 3, 5), "Rebar", "Slab S2 rebar", "S2");
        await write.DecideApprovalAsync(approval.Id, true, "Cover blocks at 1 m");
        var listed = Assert.Single(await read.ListApprovalsAsync(site));
        Assert.Equal((cloud.UserId, "APR-003", "APR-003", "approved", "Cover blocks at 1 m"),
            (listed.AuthorId, listed.LocalRef, listed.FormalRef, listed.Status, listed.Conditions));
        Assert.Equal(new DateTime(2026, 3, 5), listed.RequestedAt.ToLocalTime().Date);

        var entry = Guid.NewGuid();
        await write.UpsertActivityStatusAsync(new DiaryActivityStatus { DiaryEntryId = entry, Status = "done", PracticallyFinished = true });
        Assert.NotNull(Assert.Single(await read.ListActivityStatusForEntryAsync(entry)).FinishedAt);
    }

    [Fact]
    public async Task AFinishedActivitySavedAgainKeepsItsFinishTime()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var read = new DiaryReadService(supabase, db, null!, "site@test");
        var write = new DiaryWriteService(supabase, read);
        var entry = Guid.NewGuid();

        await write.UpsertActivityStatusAsync(new DiaryActivityStatus { DiaryEntryId = entry, Status = "done", PracticallyFinished = true });
        cloud.Rows("diary_activity_status").Single()["finished_at"] = "2026-03-05T10:00:00Z";
        var status = Assert.Single(await read.ListActivityStatusForEntryAsync(entry));
        status.ScopeNote = "Snagging done";
        await write.UpsertActivityStatusAsync(status);

        var saved = Assert.Single(await read.ListActivityStatusForEntryAsync(entry));
        Assert.Equal(("Snagging done", new DateTime(2026, 3, 5, 10, 0, 0)), (saved.ScopeNote, saved.FinishedAt!.Value.ToUniversalTime()));
    }

    [Fact]
    public async Task EscalatedVerbalInstructionComesBackAsAnSiWithItsReference()
    {
        var cloud = new CloudFake { Rpc = (name, _) => name == "diary_alloc_formal_ref" ? "SI-004" : null };
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var read = new DiaryReadService(supabase, db, null!, "site@test");
        var write = new DiaryWriteService(supabase, read);
        var site = Guid.NewGuid();

        await write.CreateInstructionAsync(site, new DateTime(2026, 3, 5), "verbal", "Move door", "Shift D4 300 mm", "Block B", "Builder Co", null);
        var verbal = Assert.Single(await read.ListInstructionsAsync(site));
        var si = await write.EscalateVerbalToSiAsync(verbal);

        Assert.Equal(("si", "SI-004", "SI-004", site, "Builder Co"), (si.Type, si.FormalRef, si.LocalRef, si.TargetId, si.ContractorRecipient));
        Assert.Equal(verbal.Id.ToString(), cloud.Rows("diary_instructions").Single(r => r["type"]!.ToString() == "si")["verbal_origin_id"]!.ToString());
    }

    [Fact]
    public async Task RemovedSiteContactLeavesTheProjectList()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var read = new DiaryReadService(supabase, db, null!, "site@test");
        var write = new DiaryWriteService(supabase, read);
        var project = Guid.NewGuid();

        var gone = await write.UpsertProjectPersonnelAsync(new ProjectPersonnel { ProjectId = project, Name = "Piet", Role = "Foreman" });
        await write.UpsertProjectPersonnelAsync(new ProjectPersonnel { ProjectId = project, Name = "Anna", Role = "Engineer" });
        await write.DeleteProjectPersonnelAsync(gone.Id);

        Assert.Equal("Anna", Assert.Single(await read.ListProjectPersonnelAsync(project)).Name);
    }
}
