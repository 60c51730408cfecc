using System.Net;
using System.Reflection;
using Syderio.Data;
using Syderio.Modules.Chat.Services;
using Syderio.Modules.Diary.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public sealed class SupabaseStubTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syderio-supabase-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>Answers each request with the reply for its path and keeps what was sent.</summary>
    private sealed class Server(Func<string, string> reply) : HttpMessageHandler
    {
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Seen.Add((request, body));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply(request.RequestUri!.AbsolutePath)) };
        }
    }

    [Fact]
    public async Task SignedInDiarySitesAreSelectedWithTheServicesFiltersAndJoinedFromTheRowsByColumnName()
    {
        Guid user = Guid.NewGuid(), harbour = Guid.NewGuid(), dam = Guid.NewGuid();
        var server = new Server(path => path switch
        {
            "/auth/v1/token" => $"{{\"access_token\":\"token-1\",\"refresh_token\":\"refresh-1\",\"user\":{{\"id\":\"{user}\",\"email\":\"ann@example.com\"}}}}",
            "/rest/v1/diary_user_targets" => $"[{{\"id\":\"{Guid.NewGuid()}\",\"target_id\":\"{harbour}\",\"display_order\":2,\"removed_at\":null}},"
                + $"{{\"id\":\"{Guid.NewGuid()}\",\"target_id\":\"{dam}\",\"display_order\":1,\"last_visited_at\":\"2026-03-01T10:00:00+02:00\"}}]",
            "/rest/v1/diary_targets" => $"[{{\"id\":\"{harbour}\",\"name\":\"Harbour Wall\"}},{{\"id\":\"{dam}\",\"name\":\"Dam\",\"short_name\":\"Dam 2\"}}]",
            "/rest/v1/diary_site_visits" => $"[{{\"id\":\"{Guid.NewGuid()}\",\"target_id\":\"{harbour}\"}}]",
            _ => "[]",
        });
        using var db = new SyderioDatabase(Path.Combine(_folder, "syderio.db"));
        using var supabase = new SupabaseClient(db);
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(supabase, server);
        await supabase.InitializeAsync();

        Assert.Equal((true, (string?)null), await supabase.SignInAsync("ann@example.com", "secret"));
        var sites = await new DiaryReadService(supabase, db, null!, "ann@example.com").ListPinnedSitesAsync();

        var signIn = server.Seen[0];
        Assert.Equal("/auth/v1/token?grant_type=password", signIn.Request.RequestUri!.PathAndQuery);
        Assert.Equal("{\"email\":\"ann@example.com\",\"password\":\"secret\"}", signIn.Body);
        var selects = server.Seen.Skip(1).Select(seen => seen.Request).ToList();
        Assert.Equal(new[]
        {
            $"/rest/v1/diary_user_targets?select=*&user_id=eq.{user}&removed_at=is.null",
            $"/rest/v1/diary_targets?select=*&id=in.({harbour},{dam})&deactivated_at=is.null",
            $"/rest/v1/diary_site_visits?select=*&user_id=eq.{user}&check_out_at=is.null&deleted_at=is.null",
        }, selects.Select(request => request.RequestUri!.PathAndQuery));
        Assert.All(selects, request => Assert.Equal(
            (HttpMethod.Get, "Bearer token-1", SupabaseClient.SupabaseAnonKey),
            (request.Method, request.Headers.Authorization!.ToString(), request.Headers.GetValues("apikey").Single())));
        // The lower display_order comes first; the open visit belongs to the harbour site.
        Assert.Equal(new[] { ("Dam 2", false), ("Harbour Wall", true) }, sites.Select(site => (site.DisplayName, site.IsCheckedIn)));
        Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), sites[0].LastVisitedAt);
    }

    [Fact]
    public async Task AReactionIsInsertedAsTheTenantsRowForTheSignedInUser()
    {
        Guid user = Guid.NewGuid(), tenant = Guid.NewGuid(), thread = Guid.NewGuid(), message = Guid.NewGuid();
        var server = new Server(path => path == "/auth/v1/token"
            ? $"{{\"access_token\":\"token-2\",\"refresh_token\":\"r\",\"user\":{{\"id\":\"{user}\"}}}}"
            : "[]");
        using var db = new SyderioDatabase(Path.Combine(_folder, "syderio.db"));
        using var supabase = new SupabaseClient(db);
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(supabase, server);
        await supabase.InitializeAsync();
        await supabase.SignInAsync("ann@example.com", "secret");

        using (CloudFake.Tenant(tenant))
            await new ChatService(supabase).AddReactionAsync(message, thread, "👍");

        var (insert, body) = server.Seen.Last();
        Assert.Equal((HttpMethod.Post, "/rest/v1/chat_reactions", "Bearer token-2"),
            (insert.Method, insert.RequestUri!.PathAndQuery, insert.Headers.Authorization!.ToString()));
        Assert.Equal($"{{\"tenant_id\":\"{tenant}\",\"thread_id\":\"{thread}\",\"message_id\":\"{message}\",\"user_id\":\"{user}\",\"emoji\":\"\\uD83D\\uDC4D\"}}", body);
    }
}
