using Syderio.Data;
using Syderio.Modules.Chat.Services;
using Xunit;

namespace Syderio.Tests;

public class ChatCloudTests
{
    [Fact]
    public async Task MessageKeepsWhoToNotifyAndAttachmentKeepsItsTypeSizeAndUploader()
    {
        var cloud = new CloudFake();
        var db = new SyderioDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.db"));
        var supabase = cloud.Client(db);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("site@test", "pw");
        using var _ = CloudFake.Tenant(Guid.NewGuid());
        var chat = new ChatService(supabase);
        var thread = Guid.NewGuid();
        var bob = Guid.NewGuid();

        await chat.SendMessageAsync(thread, "@Bob pour at 7", new[] { bob, bob });
        Assert.Equal(new[] { bob }, Assert.Single(await chat.ListMessagesAsync(thread)).NotifyTo);

        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
        File.WriteAllText(file, "{}");
        await chat.UploadAttachmentAsync(thread, file);
        var attachment = Assert.Single(await chat.ListAttachmentsAsync(thread));
        Assert.Equal(("text/plain", 2L, cloud.UserId, "notes.txt"),
            (attachment.MimeType, attachment.Bytes, attachment.CreatedBy, attachment.FileName));
    }
}
