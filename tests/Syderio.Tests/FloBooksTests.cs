using System.Net.Sockets;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class FloBooksTests
{
    [Fact]
    public async Task OpeningProbesTheServerAndLaunchesOnlyWhenItAnswers()
    {
        var launched = new List<string>();
        var tries = 0;
        // The server answers on the second try, as after a slow Tailscale wake-up.
        Task Connect(string host, int port, CancellationToken ct) =>
            ++tries == 1 ? throw new SocketException((int)SocketError.ConnectionRefused) : Task.CompletedTask;

        var message = await FloBooksLink.OpenAsync("http://books.test:8080",
            async url => (await FloBooksLink.ProbeAsync(url, TimeSpan.FromSeconds(1), Connect)).Reachable,
            launched.Add);

        Assert.Null(message);
        Assert.Equal(new[] { "http://books.test:8080" }, launched);
        Assert.Equal(2, tries);

        var refused = await FloBooksLink.OpenAsync(null,
            async url => (await FloBooksLink.ProbeAsync(url, TimeSpan.FromSeconds(1),
                (_, _, _) => throw new SocketException((int)SocketError.HostUnreachable))).Reachable,
            launched.Add);
        Assert.Equal(FloBooksLink.UnreachableMessage, refused);
        Assert.Single(launched);
    }

    [Fact]
    public async Task ProbeGivesUpAfterItsAttemptsAndNamesEachFailure()
    {
        var tries = 0;
        var probe = await FloBooksLink.ProbeAsync("https://books.test", TimeSpan.FromMilliseconds(50),
            async (_, port, ct) => { tries++; Assert.Equal(443, port); await Task.Delay(5000, ct); });

        Assert.False(probe.Reachable);
        Assert.Equal(FloBooksLink.ProbeAttempts, tries);
        Assert.Equal("try 1 no answer within 50 ms; try 2 no answer within 50 ms", probe.Detail);

        var notWeb = await FloBooksLink.ProbeAsync("ftp://books.test", TimeSpan.FromSeconds(1),
            (_, _, _) => throw new InvalidOperationException("must not connect"));
        Assert.Equal("not a web address", notWeb.Detail);
    }

    [Fact]
    public void AddressSettingAndNavigationRules()
    {
        Assert.Equal(FloBooksLink.DefaultUrl, FloBooksLink.ResolveUrl("  "));
        Assert.Equal(FloBooksLink.DefaultUrl, FloBooksLink.ResolveUrl("file:///c:/books"));
        Assert.Equal("http://books.office:5180", FloBooksLink.ResolveUrl(" http://books.office:5180 "));

        const string home = "https://books.test:5180/app";
        Assert.True(FloBooksLink.StaysInside(home, "https://BOOKS.test:5180/report?id=1"));
        Assert.False(FloBooksLink.StaysInside(home, "https://books.test:5181/"));
        Assert.False(FloBooksLink.StaysInside(home, "http://books.test:5180/"));
        Assert.True(FloBooksLink.StaysInside(home, "about:blank"));

        Assert.True(FloBooksLink.AllowCertificateFor(home, "https://books.test:5180/api"));
        Assert.False(FloBooksLink.AllowCertificateFor(home, "https://elsewhere.test:5180/api"));
    }
}
