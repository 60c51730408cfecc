using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The company's shared recorder reservations (table meeting_recorder_claims): one computer per
/// call family records the call. A claim is taken or renewed through the claim_meeting_recorder
/// RPC, so two computers answering Yes at once cannot both win, and ends at its expiry or on
/// release. Rows are scoped to the caller's tenant on the server.
/// </summary>
public sealed class MeetingRecorderClaimService
{
    private const string Table = "meeting_recorder_claims";

    /// <summary>
    /// One reservation: who holds it, on which computer, and until when. Won is true only on the
    /// result of a claim this computer just took.
    /// </summary>
    public sealed record RecorderClaim
    {
        [JsonPropertyName("family")]
        public string Family { get; init; } = "";

        [JsonPropertyName("won")]
        public bool Won { get; init; }

        [JsonPropertyName("claimant_name")]
        public string ClaimantName { get; init; } = "";

        [JsonPropertyName("claimant_machine")]
        public string ClaimantMachine { get; init; } = "";

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAt { get; init; }
    }

    private static SupabaseClient Supabase =>
        (Application.Current as App)?.Supabase is { IsSignedIn: true } supabase
            ? supabase
            : throw new InvalidOperationException("Sign in to share meeting recording with your company.");

    /// <summary>
    /// The unexpired reservation for this call family, or null when no computer holds one.
    /// </summary>
    public async Task<RecorderClaim?> GetActiveAsync(string family, CancellationToken cancellationToken)
    {
        var supabase = Supabase;
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        string now = Uri.EscapeDataString(DateTimeOffset.UtcNow.ToString("O"));
        string url = $"/rest/v1/{Table}?family=eq.{Uri.EscapeDataString(family)}&expires_at=gt.{now}" +
                     "&select=family,claimant_name,claimant_machine,expires_at&order=expires_at.desc&limit=1";
        using HttpResponseMessage response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Recorder reservations HTTP {(int)response.StatusCode}: {body}");
        var rows = JsonSerializer.Deserialize<List<RecorderClaim>>(body) ?? new List<RecorderClaim>();
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Reserves this computer as the recorder for the call family. When another computer already
    /// holds an unexpired reservation, the result names it with Won false.
    /// </summary>
    public async Task<RecorderClaim> ClaimAsync(string family, string claimantName, CancellationToken cancellationToken)
    {
        var rows = await CallRpcAsync("claim_meeting_recorder", new
        {
            p_family = family,
            p_claimant_name = claimantName,
            p_claimant_machine = Environment.MachineName,
        }, cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault()
            ?? throw new InvalidOperationException("The recorder reservation returned no result.");
    }

    /// <summary>
    /// Ends this computer's reservation for the call family; another computer's is left alone.
    /// </summary>
    public async Task ReleaseAsync(string family, CancellationToken cancellationToken)
    {
        await CallRpcAsync("release_meeting_recorder", new
        {
            p_family = family,
            p_claimant_machine = Environment.MachineName,
        }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<List<RecorderClaim>> CallRpcAsync(string rpc, object payload, CancellationToken cancellationToken)
    {
        var supabase = Supabase;
        await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using HttpClient http = supabase.CreateAuthenticatedHttp();
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.PostAsync($"/rest/v1/rpc/{rpc}", content, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{rpc} HTTP {(int)response.StatusCode}: {body}");
        if (string.IsNullOrWhiteSpace(body))
            return new List<RecorderClaim>();
        // A set-returning RPC answers with an array, a single-row one with an object.
        return body.TrimStart().StartsWith('[')
            ? JsonSerializer.Deserialize<List<RecorderClaim>>(body) ?? new List<RecorderClaim>()
            : new List<RecorderClaim> { JsonSerializer.Deserialize<RecorderClaim>(body)! };
    }
}
