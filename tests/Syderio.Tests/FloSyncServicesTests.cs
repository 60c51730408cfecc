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
}
