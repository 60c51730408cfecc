using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// One row of the owner's "unclaimed Remote Desktop" section: the captures of one remote session
/// (host, client machine, Windows user) on one day that nobody's timesheet took in.
/// </summary>
public sealed record RemoteSessionUnclaimedLine(
    string Date, string HostMachine, string ClientMachine, string SessionUser,
    int Captures, string FirstSeen, string LastSeen);

/// <summary>
/// Reads the Remote Desktop captures published to the cloud between two dates that are still
/// unclaimed, grouped per day and session, for the Reports window of a tenant owner. RLS keeps the
/// rows to the owner's company.
/// </summary>
public sealed class RemoteSessionUnclaimedReader
{
    private const string Table = "remote_session_captures";
    private readonly Syderio.Services.SupabaseClient _supabase;

    public RemoteSessionUnclaimedReader(Syderio.Services.SupabaseClient supabase)
    {
        _supabase = supabase;
    }

    /// <summary>The unclaimed sessions from the start of <paramref name="from"/> to the end of <paramref name="to"/>.</summary>
    public async Task<IReadOnlyList<RemoteSessionUnclaimedLine>> ReadAsync(DateTime from, DateTime to)
    {
        if (!_supabase.IsSignedIn) return Array.Empty<RemoteSessionUnclaimedLine>();
        await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using var http = _supabase.CreateAuthenticatedHttp();
        string start = Uri.EscapeDataString(new DateTimeOffset(from.Date).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        string end = Uri.EscapeDataString(new DateTimeOffset(to.Date.AddDays(1)).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        string url = $"/rest/v1/{Table}?select=id,host_machine,client_machine,session_user,session_id,captured_at,process_name,window_title,detail,created_at"
                     + $"&captured_at=gte.{start}&captured_at=lt.{end}&claimed_by=is.null&order=captured_at.asc&limit=20000";
        using var response = await http.GetAsync(url).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            Logger.Warn($"[RemoteSession] unclaimed captures GET {(int)response.StatusCode}.");
            return Array.Empty<RemoteSessionUnclaimedLine>();
        }
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<RemoteSessionUnclaimedLine>();
        var rows = doc.RootElement.EnumerateArray().Select(ReadRow).ToList();
        return Group(rows);
    }

    /// <summary>One line per local day, host, client machine and Windows user, earliest first.</summary>
    internal static IReadOnlyList<RemoteSessionUnclaimedLine> Group(IEnumerable<RemoteSessionCloudRow> rows) =>
        rows.GroupBy(r => (Day: r.CapturedAt.ToLocalTime().Date, Host: r.HostMachine.ToUpperInvariant(),
                           Client: r.ClientMachine.ToUpperInvariant(), User: r.SessionUser.ToLowerInvariant()))
            .Select(g => new RemoteSessionUnclaimedLine(
                g.Key.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                g.First().HostMachine, g.First().ClientMachine, g.First().SessionUser, g.Count(),
                g.Min(r => r.CapturedAt).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                g.Max(r => r.CapturedAt).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)))
            .OrderBy(l => l.Date, StringComparer.Ordinal).ThenBy(l => l.FirstSeen, StringComparer.Ordinal)
            .ToList();

    private static RemoteSessionCloudRow ReadRow(JsonElement row)
    {
        string? Text(string name) => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        DateTimeOffset Time(string name) =>
            DateTimeOffset.TryParse(Text(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : default;
        int sessionId = row.TryGetProperty("session_id", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
        return new RemoteSessionCloudRow(Text("id"), Text("host_machine") ?? "", Text("client_machine") ?? "",
            Text("session_user") ?? "", sessionId, Time("captured_at"), Text("process_name"), Text("window_title"),
            Text("detail") ?? "", Time("created_at"));
    }
}
