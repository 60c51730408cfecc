using Syderio.Modules.FloSync.Services;
using Xunit;

namespace Syderio.Tests;

public class FloSyncServicesTests
{
    [Fact]
    public void AShareLinkIsMadeOnlyForAPlainPublicHostAndAWellFormedToken()
    {
        var token = ShareToken.New();
        Assert.Equal(43, token.Length);
        Assert.Equal("https://files.example.com/s/" + token, ShareToken.LinkFor(" https://Files.Example.com/ ", token));
        Assert.Null(ShareToken.LinkFor("localhost", token));
        Assert.Null(ShareToken.LinkFor("files.example.com:8443", token));
        Assert.Null(ShareToken.LinkFor("files.example.com", token[..42]));
        Assert.Null(ShareToken.LinkFor("files.example.com", token[..42] + "+"));
    }

    [Fact]
    public void ALinkPasswordIsCheckedAndOnlyItsSaltedHashMatches()
    {
        Assert.Equal("A password needs at least 6 characters.", SharePassword.Problem("abc12"));
        Assert.Equal("A password cannot start or end with a space.", SharePassword.Problem(" abc123"));
        Assert.Null(SharePassword.Problem("abc 123"));

        var stored = SharePassword.Hash("abc 123");
        Assert.StartsWith("pbkdf2$", stored);
        Assert.NotEqual(stored, SharePassword.Hash("abc 123"));
        Assert.True(SharePassword.Verify("abc 123", stored));
        Assert.False(SharePassword.Verify("abc 124", stored));
        Assert.False(SharePassword.Verify("abc 123", "sha1" + stored[6..]));
    }

    [Fact]
    public void ATakeOverImportsResilioIgnoreRulesInTheSyncEnginesForm()
    {
        var text = "\uFEFF# comment\r\n*.tmp\r\n\\Build\\\r\n*\r\n..\\secret\r\nfoo[1]\r\n*.TMP\r\n!keep\r\na|b\r\n";
        Assert.Equal(new[] { "*.tmp", "/Build", "foo|[1|]", "|!keep" }, ResilioIgnoreImport.Convert(text));
        // The list FloSync itself left in the share is never taken for the user's rules.
        Assert.Empty(ResilioIgnoreImport.Convert(ResilioLetGo.LetGoText));
    }

    [Fact]
    public void AnAccessListIsKeptMinimalAndChangedOnlyByTheOwner()
    {
        var dir = Directory.CreateTempSubdirectory("flosync-access").FullName;
        try
        {
            var pc = DeviceIdCheck.Build("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567ABCDEFGHIJKLMNOPQRST");
            var now = new DateTime(2026, 5, 4, 9, 0, 0, DateTimeKind.Utc);
            var store = new FileAccessStore(dir, isWriter: true);
            Assert.False(store.Save(pc, new[] { "Projects" }, "anna", now, isOwner: false).Ok);
            var saved = store.Save(pc, new[] { @"Projects\2024", "Projects", "Admin" }, "anna", now, isOwner: true);
            Assert.True(saved.Ok, saved.Message);
            var read = store.Read();
            Assert.Equal(AccessStatus.Ok, read.Status);
            Assert.Equal(new[] { "Admin", "Projects" }, read.List.Roots(pc).OrderBy(r => r));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MyCopyKeepsWhatTheServerHasAndNamesWhatIsOnlyMine()
    {
        var t = new DateTime(2026, 1, 5, 8, 0, 0, DateTimeKind.Utc);
        var plan = MyCopyPlanner.Plan(new MyCopyPlanInput
        {
            Old = new[] { new MyCopyOldEntry("a.txt", false, 5, t), new MyCopyOldEntry("b.txt", false, 3, t), new MyCopyOldEntry("c.txt", false, 4, t) },
            Server = new[] { new MyCopyServerEntry("a.txt", false, 5, t), new MyCopyServerEntry("c.txt", false, 4, t) },
            Compare = (mine, server) => mine == "c.txt" ? MyCopyContent.Different : MyCopyContent.Same,
            UserName = "anna",
        });
        Assert.Equal(MyCopyKind.Same, plan.Items.Single(i => i.Rel == "a.txt").Kind);
        Assert.Equal(MyCopyKind.OnlyMineNamed, plan.Items.Single(i => i.Rel == "b.txt").Kind);
        // The list the person reads names every file that got their name, as its record counts them.
        var named = plan.Items.Single(i => i.Rel == "c.txt");
        Assert.Equal(MyCopyKind.Named, named.Kind);
        var dir = Directory.CreateTempSubdirectory("flosync-mycopy").FullName;
        try
        {
            var list = MyCopyList.Write(dir, "Projects", "anna", plan, new MyCopyJournal(dir, "j1"), dir, @"C:\Old", @"Q:\Projects",
                MyCopyMode.CopyAndLeave, Array.Empty<string>(), Array.Empty<string>(), "done", t);
            Assert.Contains("Got your name (2)", File.ReadAllText(list!));
            Assert.Equal(2, MyCopyList.ReadSummary(dir, "Projects")!.GotYourName);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ADeleteCountsAsRecordedOnlyWhereSyncthingMarksItDeleted()
    {
        var deleted = System.Text.Json.Nodes.JsonNode.Parse(
            "{\"local\":{\"deleted\":true,\"localFlags\":0},\"global\":{\"deleted\":true,\"localFlags\":0}}")!.AsObject();
        Assert.True(FloSyncService.IsRecordedDelete(deleted));
        // A file changed in a receive-only folder carries local flag 8 and is still there.
        var receiveOnly = System.Text.Json.Nodes.JsonNode.Parse(
            "{\"local\":{\"deleted\":false,\"localFlags\":8},\"global\":{\"deleted\":false,\"localFlags\":8}}")!.AsObject();
        Assert.False(FloSyncService.IsRecordedDelete(receiveOnly));
    }

    [Fact]
    public void AChangeOfManyFoldersIsStillReadBackFromTheHistory()
    {
        var by = new FloSyncActor("Anna", "anna", "", "anna", "PC1", "", false);
        var paths = Enumerable.Range(1, 500)
            .Select(i => $"Kunden\\M\u00fcller Stra\u00dfenbau GmbH\\Auftr\u00e4ge f\u00fcr Bauvorhaben im Gro\u00dfraum M\u00fcnchen\\Projekt {i:000} B\u00fcrogeb\u00e4ude S\u00fcd").ToList();
        var entry = FloSyncHistory.ForStop(by, new DateTime(2026, 5, 4, 9, 0, 0, DateTimeKind.Utc),
            FloSyncHistory.EveryoneTarget, "Everyone", paths, again: false);
        var back = FloSyncHistory.Parse(FloSyncHistory.Serialize(entry));
        Assert.NotNull(back);
        Assert.Equal(paths[0], back.Removed[0]);
    }

    [Fact]
    public void ALinkLabelPutsThisComputersUploadFirst()
    {
        var link = new PcLink("AAA", "BBB", true, 100_000, 30_000);
        Assert.Equal(LinkLabelText.Full(100_000, 30_000, default), FloSyncRingModel.LabelOf(link, "aaa"));
        Assert.Equal(LinkLabelText.Full(30_000, 100_000, default), FloSyncRingModel.LabelOf(link, "bbb"));
    }
}
