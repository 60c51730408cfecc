/*
 * Keeps a running tally of AI calls, token counts and estimated dollar cost in a local SQLite
 * table, with one row per UTC day, tenant, user and model. Record (or RecordFromAnthropic, which
 * reads a response's usage object) prices the tokens and adds them onto the matching row. It then
 * starts a throttled background upload of the last 40 days' totals for the current tenant.
 * MonthToDate and MonthToDateByEngine read the local table. CompanyMonthToDateAsync pushes first,
 * then reads everyone's rows back from the cloud table. Each database entry point calls
 * EnsureTable first, so the table exists before any read or write.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Local Flo usage meter. Accumulates calls + tokens + estimated cost per (day, user, model) from every
/// AI response, feeds the in-app usage view, and syncs to flo_usage so leads can see it company-wide.
///
/// Append-only accumulation (UPSERT sums, no overwrite). Cloud push is deferred until signed in.
/// </summary>
public static class FloUsageMeter
{
    /// <summary>
    /// Set to 1 by the first EnsureTable call and reset to 0 if creation fails, so a later call
    /// tries again.
    /// </summary>
    private static int _ensured;

    private static string DbPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "syderio.db");

    // ── Pricing (USD per million tokens) ──
    // cache read 0.1x input, cache write (5-min) 1.25x input.
    private static (double In, double Out, double CacheRead, double CacheWrite) Price(string model)
    {
        // A null model is treated as empty and falls through to the default prices. Matching is by
        // substring on the lower-cased id, so the order of checks decides which rule wins.
        var m = (model ?? "").ToLowerInvariant();
        if (m.Contains("haiku"))  return (1, 5, 0.1, 1.25);
        if (m.Contains("sonnet")) return (3, 15, 0.3, 3.75);
        if (m.Contains("opus"))   return (5, 25, 0.5, 6.25);
        // OpenAI / GPT-5.6
        if (m.Contains("5.6-luna")) return (1, 6, 0.1, 0);
        if (m.Contains("5.6-terra")) return (2.5, 15, 0.25, 0);
        if (m.Contains("5.6-sol"))   return (5, 30, 0.5, 0);
        if (m.Contains("gpt") || m.Contains("o3") || m.Contains("o4")) return (2.5, 15, 0, 0);
        return (3, 15, 0.3, 3.75); // unknown → assume Sonnet
    }

    /// <summary>Record from an Anthropic response root (reads the `usage` object).</summary>
    public static void RecordFromAnthropic(string? model, JsonElement root)
    {
        try
        {
            // A missing or non-object usage element records nothing. A response without usage
            // therefore adds no call to the tally.
            if (!root.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object) return;
            long inTok = GetLong(u, "input_tokens");
            long outTok = GetLong(u, "output_tokens");
            long cacheRead = GetLong(u, "cache_read_input_tokens");
            long cacheWrite = GetLong(u, "cache_creation_input_tokens");
            Record(model, inTok, outTok, cacheRead, cacheWrite);
        }
        catch { }
    }

    /// <summary>
    /// Cost is the sum of each token count times its per-million price, divided by one million. For
    /// a sonnet id with 10,000 input and 2,000 output tokens: (10,000·3 + 2,000·15) / 1,000,000 =
    /// 0.06 USD. Errors are logged and swallowed, so metering never breaks the AI call that
    /// triggered it.
    /// </summary>
    public static void Record(string? model, long inputTokens, long outputTokens,
                              long cacheRead, long cacheWrite)
    {
        try
        {
            var userName = (System.Windows.Application.Current as App)?.TimesheetSync?.UserName ?? "unknown";
            var tid = TenantContext.ReadFilter; // effective tenant (impersonation-aware)
            // The day is taken in UTC, so calls made late in a local evening can land on the next
            // day's row.
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var p = Price(model ?? "");
            double cost = (inputTokens * p.In + outputTokens * p.Out
                          + cacheRead * p.CacheRead + cacheWrite * p.CacheWrite) / 1_000_000.0;

            EnsureTable();
            using var conn = new SqliteConnection($"Data Source={DbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The first call for a (day, tenant, user, model) key inserts Calls = 1. Later calls
            // add their counts and cost to the existing row and never overwrite it. The same
            // parameters feed both the insert values and the increments.
            cmd.CommandText = @"
                INSERT INTO flo_usage (Day, TenantId, UserName, Model, Calls, InputTokens, OutputTokens, CacheReadTokens, CacheWriteTokens, EstCostUsd)
                VALUES ($d,$t,$u,$m,1,$in,$out,$cr,$cw,$cost)
                ON CONFLICT(Day,TenantId,UserName,Model) DO UPDATE SET
                    Calls            = Calls + 1,
                    InputTokens      = InputTokens + $in,
                    OutputTokens     = OutputTokens + $out,
                    CacheReadTokens  = CacheReadTokens + $cr,
                    CacheWriteTokens = CacheWriteTokens + $cw,
                    EstCostUsd       = EstCostUsd + $cost;";
            cmd.Parameters.AddWithValue("$d", day);
            cmd.Parameters.AddWithValue("$t", tid.ToString());
            cmd.Parameters.AddWithValue("$u", userName);
            cmd.Parameters.AddWithValue("$m", model ?? "");
            cmd.Parameters.AddWithValue("$in", inputTokens);
            cmd.Parameters.AddWithValue("$out", outputTokens);
            cmd.Parameters.AddWithValue("$cr", cacheRead);
            cmd.Parameters.AddWithValue("$cw", cacheWrite);
            cmd.Parameters.AddWithValue("$cost", cost);
            cmd.ExecuteNonQuery();
            // Runs after the local write, so any push it starts includes this call.
            MaybePushAsync(); // append-only accumulation syncs to the cloud (throttled)
        }
        catch (Exception ex)
        {
            Logger.Warn("FloUsageMeter.Record: " + ex.Message);
        }
    }

    /// <summary>
    /// Set when a push starts, not when it ends, so the 60-second throttle counts from the start of
    /// the last upload.
    /// </summary>
    private static DateTime _lastPushUtc = DateTime.MinValue;
    /// <summary>
    /// A single-flight flag: 1 while an upload task is running, 0 otherwise.
    /// </summary>
    private static int _pushing;

    /// <summary>Throttled fire-and-forget push (~1/min, single-flight) so usage reaches the cloud
    /// without an upload on every single Flo call. No-ops when another push is in flight.</summary>
    private static void MaybePushAsync()
    {
        try
        {
            // The cheap time check comes first. The compare-exchange then lets only one caller
            // through when several arrive after the window has passed.
            if ((DateTime.UtcNow - _lastPushUtc).TotalSeconds < 60) return;
            if (Interlocked.CompareExchange(ref _pushing, 1, 0) != 0) return;
            _lastPushUtc = DateTime.UtcNow;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The flag is cleared in finally, so a failed push cannot block all later pushes.
                try { await PushToCloudAsync(); }
                finally { Interlocked.Exchange(ref _pushing, 0); }
            });
        }
        catch { }
    }

    /// <summary>
    /// Upsert recent local usage rows into the cloud flo_usage table (additive counters,
    /// last-write-wins on the (tenant,user,day,model) primary key). Deferred until signed in.
    /// </summary>
    public static async System.Threading.Tasks.Task PushToCloudAsync()
    {
        try
        {
            var app = System.Windows.Application.Current as App;
            var supabase = app?.Supabase;
            // Returns quietly before sign-in. Nothing is lost, because the local rows keep
            // accumulating and the next push sends their full totals.
            if (supabase == null || !supabase.IsSignedIn) return; // pre-login safety

            // Supabase REST upsert (JSON POST + on_conflict merge).
            var tid = TenantContext.Current;
            if (tid == null) { TenantContext.LogDeferredOnce("flo_usage", "Flo usage cloud push"); return; }

            EnsureTable();
            var rows = new List<object>();
            // Only rows from the last 40 UTC days are sent. Day is stored as yyyy-MM-dd text, so
            // string comparison matches date order.
            string cutoff = DateTime.UtcNow.AddDays(-40).ToString("yyyy-MM-dd");
            using (var conn = new SqliteConnection($"Data Source={DbPath}"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT Day,UserName,Model,Calls,InputTokens,OutputTokens,CacheReadTokens,CacheWriteTokens,EstCostUsd
                                      FROM flo_usage WHERE Day >= $from AND TenantId = $t";
                cmd.Parameters.AddWithValue("$from", cutoff);
                cmd.Parameters.AddWithValue("$t", tid.Value.ToString());
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    rows.Add(new
                    {
                        user_name = r.GetString(1), day = r.GetString(0),
                        model = r.GetString(2), calls = r.GetInt64(3),
                        input_tokens = r.GetInt64(4), output_tokens = r.GetInt64(5),
                        cache_read_tokens = r.GetInt64(6), cache_write_tokens = r.GetInt64(7),
                        est_cost_usd = r.GetDouble(8),
                    });
                }
            }
            // With no rows, no request is made.
            if (rows.Count == 0) return;

            using var http = supabase.CreateAuthenticatedHttp();
            var req = new HttpRequestMessage(HttpMethod.Post,
                "/rest/v1/flo_usage?on_conflict=tenant_id,user_name,day,model");
            // Idempotent merge (counts are client-computed; overwriting yields same value on re-resync).
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
            req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(rows),
                Encoding.UTF8, "application/json");
            var resp = await http.SendAsync(req);
            // A non-success status is logged with its response body. No retry happens here; the
            // next throttled push sends the rows again.
            if (!resp.IsSuccessStatusCode)
                Logger.Warn($"FloUsageMeter push: {(int)resp.StatusCode} {await resp.Content.ReadAsStringAsync()}");
        }
        catch (Exception ex)
        {
            Logger.Warn("FloUsageMeter.PushToCloudAsync: " + ex.Message);
        }
    }

    /// <summary>Per-user month-to-date usage + cost across the whole org (leads). Reads the cloud
    /// flo_usage table. Returns rows sorted by est cost descending; empty if not signed in.</summary>
    public sealed record UsageRow(string User, long Calls, long InputTokens, long OutputTokens, double EstCostUsd);

    /// <summary>
    /// Returns an empty list when not signed in or when the request fails. Rows are summed per user
    /// name, ignoring case, across all models and days from the first of the current UTC month.
    /// </summary>
    public static async System.Threading.Tasks.Task<List<UsageRow>> CompanyMonthToDateAsync()
    {
        var list = new List<UsageRow>();
        try
        {
            var supabase = (System.Windows.Application.Current as App)?.Supabase;
            if (supabase == null || !supabase.IsSignedIn) return list;
            // Uploads this device's rows first, so the caller's own latest usage is in the totals
            // read back.
            await PushToCloudAsync(); // ensure this device's latest is up first
            string monthStart = DateTime.UtcNow.ToString("yyyy-MM-01");
            using var http = supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync(
                "/rest/v1/flo_usage?day=gte." + monthStart + "&select=user_name,calls,input_tokens,output_tokens,est_cost_usd");
            if (!resp.IsSuccessStatusCode) return list;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var agg = new Dictionary<string, (long c, long i, long o, double cost)>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string user = el.TryGetProperty("user_name", out var un) ? (un.GetString() ?? "?") : "?";
                long calls = GetLong(el, "calls");
                long inT = GetLong(el, "input_tokens");
                long outT = GetLong(el, "output_tokens");
                // A missing or non-numeric cost counts as 0, the same way GetLong treats missing
                // counts.
                double cost = (el.TryGetProperty("est_cost_usd", out var cc) && cc.ValueKind == JsonValueKind.Number) ? cc.GetDouble() : 0;
                // For an unseen user, TryGetValue leaves prev as the all-zero tuple, so the first
                // row's values become the starting totals.
                agg.TryGetValue(user, out var prev);
                agg[user] = (prev.c + calls, prev.i + inT, prev.o + outT, prev.cost + cost);
            }
            // Sorted by summed cost, highest first.
            foreach (var kv in agg.OrderByDescending(k => k.Value.cost))
                list.Add(new UsageRow(kv.Key, kv.Value.c, kv.Value.i, kv.Value.o, kv.Value.cost));
        }
        catch (Exception ex) { Logger.Warn("FloUsageMeter.CompanyMonthToDate: " + ex.Message); }
        return list;
    }

    /// <summary>This month (UTC) totals for the in-app meter.</summary>
    public static (long Calls, long InputTokens, long OutputTokens, double EstCostUsd) MonthToDate()
    {
        long calls = 0, inT = 0, outT = 0;
        double cost = 0;
        try
        {
            EnsureTable();
            using var conn = new SqliteConnection($"Data Source={DbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COALESCE turns the NULL sums of an empty month into 0. This lets GetInt64 and
            // GetDouble read the single aggregate row without failing. The query applies no tenant
            // filter.
            cmd.CommandText = @"SELECT COALESCE(SUM(Calls),0), COALESCE(SUM(InputTokens),0),
                                       COALESCE(SUM(OutputTokens),0), COALESCE(SUM(EstCostUsd),0)
                                  FROM flo_usage WHERE Day >= $from";
            cmd.Parameters.AddWithValue("$from", DateTime.UtcNow.ToString("yyyy-MM-01"));
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                calls = r.GetInt64(0);
                inT = r.GetInt64(1);
                outT = r.GetInt64(2);
                cost = r.GetDouble(3);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("FloUsageMeter.MonthToDate: " + ex.Message);
        }
        return (calls, inT, outT, cost);
    }

    /// <summary>Human label for which Flo engine a stored model id belongs to.</summary>
    public static string EngineLabel(string? model)
    {
        // The OpenAI checks run first, so an id that matches both lists is labelled OpenAI. A null
        // id is labelled "Other".
        var m = (model ?? "").ToLowerInvariant();
        if (m.Contains("gpt") || m.Contains("whisper") || m.Contains("o3") || m.Contains("o4") || m.Contains("openai")) return "OpenAI (GPT)";
        if (m.Contains("claude") || m.Contains("opus") || m.Contains("sonnet") || m.Contains("haiku")) return "Claude (Anthropic)";
        return "Other";
    }

    public sealed record EngineUsage(string Engine, long Calls, long InputTokens, long OutputTokens, double EstCostUsd);

    /// <summary>Month-to-date usage split by engine (Claude vs OpenAI/GPT), from the model
    /// recorded with every API call.</summary>
    public static List<EngineUsage> MonthToDateByEngine()
    {
        var agg = new Dictionary<string, (long c, long i, long o, double cost)>();
        try
        {
            EnsureTable();
            using var conn = new SqliteConnection($"Data Source={DbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Grouping by Model gives one row per model id, and the loop below folds those rows
            // into engine labels. For example, two Claude model rows with costs 0.04 and 0.02
            // become a single "Claude (Anthropic)" entry costing 0.06.
            cmd.CommandText = @"SELECT Model, COALESCE(SUM(Calls),0), COALESCE(SUM(InputTokens),0),
                                       COALESCE(SUM(OutputTokens),0), COALESCE(SUM(EstCostUsd),0)
                                  FROM flo_usage WHERE Day >= $from GROUP BY Model";
            cmd.Parameters.AddWithValue("$from", DateTime.UtcNow.ToString("yyyy-MM-01"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var engine = EngineLabel(r.GetString(0));
                agg.TryGetValue(engine, out var prev);
                agg[engine] = (prev.c + r.GetInt64(1), prev.i + r.GetInt64(2), prev.o + r.GetInt64(3), prev.cost + r.GetDouble(4));
            }
        }
        catch (Exception ex) { Logger.Warn("FloUsageMeter.MonthToDateByEngine: " + ex.Message); }
        // Returns an empty list when there are no rows this month or the query failed, sorted by
        // cost, highest first.
        return agg.Select(kv => new EngineUsage(kv.Key, kv.Value.c, kv.Value.i, kv.Value.o, kv.Value.cost))
                  .OrderByDescending(e => e.EstCostUsd).ToList();
    }

    /// <summary>
    /// Returns 0 when the property is missing or not a number. GetInt64 throws for a number that
    /// does not fit a long, and the callers' catch blocks handle that.
    /// </summary>
    private static long GetLong(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private static void EnsureTable()
    {
        // Only the first caller runs the CREATE. Later callers return at once.
        if (Interlocked.CompareExchange(ref _ensured, 1, 0) != 0) return;
        try
        {
            using var conn = new SqliteConnection($"Data Source={DbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS flo_usage (
                    Day              TEXT NOT NULL,
                    TenantId         TEXT NOT NULL,
                    UserName         TEXT NOT NULL,
                    Model            TEXT NOT NULL,
                    Calls            INTEGER NOT NULL DEFAULT 0,
                    InputTokens      INTEGER NOT NULL DEFAULT 0,
                    OutputTokens     INTEGER NOT NULL DEFAULT 0,
                    CacheReadTokens  INTEGER NOT NULL DEFAULT 0,
                    CacheWriteTokens INTEGER NOT NULL DEFAULT 0,
                    EstCostUsd       REAL NOT NULL DEFAULT 0,
                    PRIMARY KEY (Day, TenantId, UserName, Model)
                );";
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the next database call try to create the table again.
            Interlocked.Exchange(ref _ensured, 0);
            Logger.Warn("FloUsageMeter.EnsureTable: " + ex.Message);
        }
    }
}
