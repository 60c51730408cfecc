using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services
{
    // Resolves project names and ids from the tenant's project list, loaded page by page
    // into concurrent stores.
    public sealed class ProjectNameLookup
    {
        internal const int PageSize = 1000;
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Names for ids; a rename replaces the name, and the old name stops mapping to the id in
        /// _nameToId once a preload has read the full listing.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _cache = new();
        private readonly ConcurrentDictionary<string, Guid> _nameToId = new(StringComparer.OrdinalIgnoreCase);

        // Testable clock.
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        private readonly SemaphoreSlim _retryGate = new(1, 1);
        private DateTime _lastRetryUtc = DateTime.MinValue;
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        internal static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        // The process-wide tenant selection decides which tenant's projects are listed.
        private static Guid TenantFilter => TenantContext.ReadFilter;

        public ProjectNameLookup(SupabaseClient supabase)
        {
            _supabase = supabase;
        }

        // Test seam.
        internal void Seed(Guid id, string name)
        {
            _cache[id] = name;
            _nameToId[name] = id;
        }

        public async Task PreloadAsync()
        {
            try
            {
                // Preload never throws into its callers; failures are only logged.
                if (!_supabase.IsSignedIn)
                {
                    Logger.Info("ProjectNameLookup preload skipped: not signed in.");
                    return;
                }
                // The token is refreshed before the HTTP client is built, so the client uses the
                // fresh token.
                await _supabase.EnsureFreshTokenAsync();
                string tenant = Uri.EscapeDataString(TenantFilter.ToString());
                using var http = _supabase.CreateAuthenticatedHttp();
                int offset = 0;
                var seen = new HashSet<Guid>();
                while (true)
                {
                    using var resp = await http.GetAsync(
                        $"/rest/v1/projects?tenant_id=eq.{tenant}&select=id,name&order=id.asc&limit={PageSize}&offset={offset}");
                    string json = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        Logger.Warn($"ProjectNameLookup preload failed: HTTP {(int)resp.StatusCode} {json}");
                        // Pages already stored before a failed page stay in the cache.
                        return;
                    }
                    var rows = ParsePage(json);
                    foreach (var (id, name) in rows)
                    {
                        seen.Add(id);
                        _cache[id] = name;
                        if (!string.IsNullOrWhiteSpace(name))
                            _nameToId[name] = id;   // stale entries are evicted after the last page.
                    }
                    // A full last page costs one more request that returns no rows.
                    if (rows.Count < PageSize) break;   // last page
                    offset += PageSize;
                }
                // The full listing loaded; drop projects and names that are no longer current.
                foreach (var id in _cache.Keys)
                    if (!seen.Contains(id)) _cache.TryRemove(id, out _);
                foreach (var kv in _nameToId)
                    if (!_cache.TryGetValue(kv.Value, out var cur) || !string.Equals(cur, kv.Key, StringComparison.OrdinalIgnoreCase))
                        _nameToId.TryRemove(kv.Key, out _);
            }
            catch (Exception ex)
            {
                Logger.Warn("ProjectNameLookup preload failed: " + ex.Message);
            }
        }

        // Returns an empty list when the payload is not a JSON array; rows without a valid id are skipped.
        internal static List<(Guid Id, string Name)> ParsePage(string json)
        {
            var rows = new List<(Guid, string)>();
            // An empty or blank body is read as an empty array; malformed JSON throws, and
            // PreloadAsync catches it.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                if (!el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
                if (!Guid.TryParse(idEl.GetString(), out var id)) continue;
                string name = el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                rows.Add((id, name));
            }
            return rows;
        }

        public string GetName(Guid projectId) =>
            _cache.TryGetValue(projectId, out var name) ? name : projectId.ToString()[..8];

        public bool TryGetName(Guid projectId, out string? name) =>
            _cache.TryGetValue(projectId, out name);

        public Guid? TryGetIdByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return _nameToId.TryGetValue(name, out var id) ? id : null;
        }

        // An empty store means either "not loaded yet" or "no projects"; callers must tell these
        // apart before trusting TryGetIdByName.
        public bool IsLoaded => !_nameToId.IsEmpty;

        public int Count => _nameToId.Count;

        // Test seam: replaces the real PreloadAsync in the retry and refresh paths.
        internal Func<Task>? PreloadOverride { get; set; }

        public async Task EnsureLoadedAsync()
        {
            if (IsLoaded) return;
            // Serialize AND cap to one retry per interval, so a rapid autosave cannot hammer the preload
            // while a genuinely empty store is still legitimately valid.
            if (!await _retryGate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                // Checked again inside the gate, since another caller may have loaded the store or
                // retried while this one waited.
                if (IsLoaded || UtcNow() - _lastRetryUtc < RetryInterval) return;
                _lastRetryUtc = UtcNow();
                Logger.Info("ProjectNameLookup: project list empty, retrying the preload.");
                await (PreloadOverride?.Invoke() ?? PreloadAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Always logged: a wedged auth path would otherwise leave projects unresolvable with
                // nothing in the log explaining why.
                Logger.Warn("ProjectNameLookup retry failed: " + ex.Message);
            }
            finally
            {
                _retryGate.Release();
            }
        }

        // Keep only names that still resolve to a current project, in their original order.
        public List<string> BookableOnly(IEnumerable<string> names)
        {
            var ordered = names.ToList();
            // Before loading, every name is kept, so nothing is hidden because of a cold cache.
            if (!IsLoaded) return ordered;   // cannot filter what was never loaded
            return ordered.Where(n => TryGetIdByName(n).HasValue).ToList();
        }

        // Fire-and-forget refresh, at most once per interval, so the cache picks up project
        // changes without a process restart.
        public void RequestRefresh()
        {
            // This check is not under a lock, so two callers at the same moment can each start a
            // refresh.
            if (UtcNow() - _lastRefreshUtc < RetryInterval) return;
            _lastRefreshUtc = UtcNow();
            _ = Task.Run(async () =>
            {
                try { await (PreloadOverride?.Invoke() ?? PreloadAsync()).ConfigureAwait(false); }
                catch { }   // never crash on cloud reads
            });
        }

        // Canonical spelling of a project name, or null when the name is unknown OR the cache has not
        // loaded yet. Call EnsureLoadedAsync first when the load matters.
        public string? TryGetCanonicalName(string? name)
        {
            var id = TryGetIdByName(name);
            return id.HasValue && _cache.TryGetValue(id.Value, out var canon) ? canon : null;
        }
    }
}
