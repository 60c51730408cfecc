using Syderio.Modules.Chat.Models;
using Xunit;

namespace Syderio.Tests;

public class ChatTests
{
    [Fact]
    public void AttachmentShowsItsOriginalNameAndKnowsAnImage()
    {
        var file = new ChatAttachment { StoragePath = "tenant/thread/8f2c_site notes_v2.pdf", MimeType = "application/pdf" };
        Assert.Equal("site notes_v2.pdf", file.FileName);
        Assert.False(file.IsImage);

        Assert.Equal("8f2c_", new ChatAttachment { StoragePath = "tenant/thread/8f2c_" }.FileName);
        Assert.True(new ChatAttachment { StoragePath = "t/x/1_photo.heic", MimeType = "IMAGE/heic" }.IsImage);
        Assert.True(new ChatAttachment { StoragePath = "t/x/1_photo", Kind = "image" }.IsImage);
    }
}
