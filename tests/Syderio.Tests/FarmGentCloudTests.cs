using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Xunit;

namespace Syderio.Tests;

public class FarmGentCloudTests
{
    [Fact]
    public async Task WeighingTakesTheAnimalsLastWeightAndAStaleCopyIsRefused()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        var farms = new FarmGentService(supabase);
        var farm = new FarmMembership(Guid.NewGuid(), Guid.NewGuid(), "owner", "Klipfontein", "");
        farms.UseMembership(farm);
        FarmRecord Weighing(int day, string weight) => new()
        {
            Id = Guid.NewGuid(), FarmId = farm.FarmId, TenantId = farm.TenantId, AuthorId = cloud.UserId,
            Date = new DateOnly(2026, 3, day), Entity = "weights",
            Values = new JsonObject { ["tag"] = "A12", ["species"] = "Sheep", ["weight"] = weight },
        };

        Assert.Equal("Enter a number", (await farms.CommitEntryAsync(Weighing(2, "heavy"), null, "Ann")).Errors!["weight"]);
        Assert.Equal(FarmCommitStatus.Saved, (await farms.CommitEntryAsync(Weighing(2, "41"), null, "Ann")).Status);
        await farms.CommitEntryAsync(Weighing(9, "43.5"), null, "Ann");

        var read = Assert.Single((await farms.ReadDayAsync(new DateOnly(2026, 3, 9))).Records);
        Assert.Equal(("43.5", "41", "2026-03-02"),
            (read.Values["weight"]!.ToString(), read.Values["previousWeight"]!.ToString(), read.Values["previousDate"]!.ToString()));
        var opened = read.Values.DeepClone().AsObject();
        read.Values["weight"] = "44";
        Assert.Equal(2, (await farms.CommitEntryAsync(read, opened, "Ann")).Record!.Revision);
        read.Values["weight"] = "45";
        await Assert.ThrowsAsync<FarmGentConflictException>(() => farms.CommitEntryAsync(read, opened, "Bob"));
    }
}
