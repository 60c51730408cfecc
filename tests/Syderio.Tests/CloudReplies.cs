using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using Syderio.Data;
using Syderio.Services;

namespace Syderio.Tests;

/// <summary>
/// Answers each cloud request with the reply for its path (sign-in included) and keeps each
/// request's address and body, for services whose queries go beyond CloudFake's filters.
/// </summary>
internal sealed class CloudReplies(Func<string, string> reply) : HttpMessageHandler
{
    public readonly ConcurrentQueue<(Uri Uri, string Body)> Seen = new();

    /// <summary>A signed-in SupabaseClient whose requests come here.</summary>
    public async Task<SupabaseClient> SignedIn(SyderioDatabase db, Guid user)
    {
        var client = new SupabaseClient(db);
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, this);
        _user = user;
        await client.InitializeAsync();
        await client.SignInAsync("anna@test", "pw");
        return client;
    }

    private Guid _user;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        Seen.Enqueue((request.RequestUri, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        var body = path == "/auth/v1/token"
            ? $"{{\"access_token\":\"t\",\"refresh_token\":\"r\",\"user\":{{\"id\":\"{_user}\",\"email\":\"anna@test\"}}}}"
            : reply(path);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
    }
}
