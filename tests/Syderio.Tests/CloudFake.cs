using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Services;

namespace Syderio.Tests;

/// <summary>
/// The cloud's REST surface in memory, for the Supabase stand-in's HttpHandler: tables under
/// /rest/v1/&lt;table&gt; (select with eq, neq, is and in filters; insert; update of the rows a
/// filter matches), password sign-in, and RPCs the test answers.
/// </summary>
internal sealed class CloudFake : HttpMessageHandler
{
    public Dictionary<string, List<JsonObject>> Tables { get; } = new();
    public Func<string, JsonNode?, JsonNode?> Rpc { get; set; } = (_, _) => null;
    public Guid UserId { get; } = Guid.NewGuid();

    /// <summary>A SupabaseClient whose requests come here (its handler seam is internal).</summary>
    public SupabaseClient Client(SyderioDatabase db)
    {
        var client = new SupabaseClient(db);
        typeof(SupabaseClient).GetProperty("HttpHandlerOverride", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(client, this);
        return client;
    }

    /// <summary>TenantContext's test-only tenant for this async flow (internal too).</summary>
    public static IDisposable Tenant(Guid tenant) =>
        (IDisposable)typeof(TenantContext).GetMethod("UseForTests", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object?[] { tenant })!;

    public List<JsonObject> Rows(string table) =>
        Tables.TryGetValue(table, out var rows) ? rows : Tables[table] = new List<JsonObject>();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        if (path == "/auth/v1/token")
        {
            var claims = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"{UserId}\"}}")).TrimEnd('=');
            return Reply(new JsonObject
            {
                ["access_token"] = "h." + claims + ".s", ["refresh_token"] = "r",
                ["user"] = new JsonObject { ["id"] = UserId.ToString(), ["email"] = "site@test" }
            });
        }
        if (path.StartsWith("/rest/v1/rpc/")) return Reply(Rpc(path["/rest/v1/rpc/".Length..], body));

        var rows = Rows(path["/rest/v1/".Length..]);
        var filters = request.RequestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Uri.UnescapeDataString(p).Split('=', 2))
            .Where(p => p[0] is not ("select" or "order" or "limit")).ToList();
        var hit = rows.Where(r => filters.All(f => Matches(r[f[0]]?.ToString(), f[1]))).ToList();

        if (request.Method == HttpMethod.Post)
        {
            var added = (body as JsonArray)?.Select(n => n!.AsObject()).ToList() ?? new List<JsonObject> { body!.AsObject() };
            rows.AddRange(added.Select(r => r.DeepClone().AsObject()));
            return Reply(new JsonArray(added.Select(r => (JsonNode)r.DeepClone()).ToArray()));
        }
        if (request.Method == HttpMethod.Patch)
            foreach (var row in hit)
                foreach (var (key, value) in body!.AsObject())
                    row[key] = value?.DeepClone();
        return Reply(new JsonArray(hit.Select(r => (JsonNode)r.DeepClone()).ToArray()));
    }

    private static bool Matches(string? value, string test)
    {
        var dot = test.IndexOf('.');
        var (op, arg) = (test[..dot], test[(dot + 1)..]);
        return op switch
        {
            "eq" => string.Equals(value, arg, StringComparison.OrdinalIgnoreCase),
            "neq" => !string.Equals(value, arg, StringComparison.OrdinalIgnoreCase),
            "is" => arg == "null" ? value is null : string.Equals(value, arg, StringComparison.OrdinalIgnoreCase),
            "in" => arg.Trim('(', ')').Split(',').Contains(value, StringComparer.OrdinalIgnoreCase),
            _ => throw new NotSupportedException("filter " + op),
        };
    }

    private static HttpResponseMessage Reply(JsonNode? json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json?.ToJsonString() ?? "null", Encoding.UTF8, "application/json") };
}
