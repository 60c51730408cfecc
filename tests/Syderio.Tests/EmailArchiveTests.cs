using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class EmailArchiveTests
{
    private static readonly ArchivedEmail Email = new()
    {
        Subject = "Re: Site visit: level 2?",
        From = "ann@client.example",
        To = "me@firm.example",
        ReceivedDate = new DateTime(2026, 3, 5, 14, 30, 0),
        Body = "See you there.",
        MessageId = " <abc@client.example>",
        OutlookFolderPath = @"\\me@firm.example\Inbox\Job 12",
    };

    [Fact]
    public void SavedEmailIsNamedByItsMessageIdAndFoundAgainOnTheNextPass()
    {
        var name = EmailFormatter.GenerateFilename(Email);
        Assert.Equal("2026-03-05 1430 ann@client.example - Re Site visit level 2 [1AF94761B99DDB5E].txt", name);

        var folder = Directory.CreateTempSubdirectory("emailarchive-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, name), EmailFormatter.FormatAsText(Email));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an archived email");
            var hashes = EmailFormatter.LoadExistingHashes(folder);
            Assert.Equal(["1AF94761B99DDB5E"], hashes);
            Assert.Contains(EmailFormatter.GetMessageIdHash("<abc@client.example>"), hashes);
        }
        finally { Directory.Delete(folder, true); }
        Assert.Empty(EmailFormatter.LoadExistingHashes(folder));
    }

    [Fact]
    public void TextHasTheHeaderBlockThenTheBody()
    {
        var lines = EmailFormatter.FormatAsText(Email).Split(Environment.NewLine);
        Assert.StartsWith("====", lines[0]);
        Assert.Equal(
            ["Subject: Re: Site visit: level 2?", "From: ann@client.example", "To: me@firm.example",
             "Date: 2026-03-05 14:30", @"Folder: \\me@firm.example\Inbox\Job 12", "Message-ID:  <abc@client.example>"],
            lines[1..7]);
        Assert.Equal(lines[0], lines[7]);
        Assert.Equal(["", "See you there."], lines[8..]);
    }

    [Fact]
    public async Task AFailedReadOfTheProjectsFilingOverrideLeavesItUnwritten()
    {
        var dir = Directory.CreateTempSubdirectory("emailmigration").FullName;
        var db = new SyderioDatabase(Path.Combine(dir, "syderio.db"));
        try
        {
            Guid user = Guid.NewGuid(), tenant = Guid.NewGuid(), acme = Guid.NewGuid();
            var metaReads = 0;
            var cloud = new CloudReplies(path => path switch
            {
                "/rest/v1/projects" => $"[{{\"id\":\"{acme}\",\"name\":\"Acme\"}}]",
                "/rest/v1/project_meta" when metaReads++ == 0 => throw new HttpRequestException("network down"),
                _ => "[]",
            });
            using var supabase = await cloud.SignedIn(db, user);
            using var _ = CloudFake.Tenant(tenant);
            var projects = new ProjectNameLookup(supabase);
            await projects.PreloadAsync();
            db.SaveFolderMapping(new FolderMapping
            {
                OutlookPath = @"\\me@firm.example\Inbox\Projects\Acme", OutlookName = "Acme", DiskPath = Path.Combine(dir, "Acme mail"),
            });

            var migrate = typeof(EmailFormatter).Assembly
                .GetType("Syderio.Modules.EmailArchive.Services.EmailArchiveCacheRebuilder")!.GetMethod("RunMigrationIfNeededAsync")!;
            await (Task)migrate.Invoke(null, new object[] { db, supabase, new FolderTemplateService(supabase, db, tenant), projects, tenant, true })!;

            Assert.DoesNotContain(cloud.Seen, s => s.Uri.AbsolutePath == "/rest/v1/project_meta" && s.Body.Length > 0);
            Assert.False(Assert.Single(db.GetAllFolderMappings()).Migrated);
        }
        finally
        {
            db.Dispose();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
