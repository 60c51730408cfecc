using Syderio.Models;
using Syderio.Modules.EmailArchive.Services;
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
}
