/*
 * Reads the uses_cloud_sync flag from tenant_settings once and caches the answer in a static field
 * for the rest of the process. Callers go through UsesCloudSyncAsync, which serialises the first
 * fetch behind a one-slot semaphore. Every failure path in the fetch returns true, and that true
 * is cached like a real answer.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Diary.Services
{
    /// <summary>
    /// Cached read of the current tenant's <c>tenant_settings.uses_cloud_sync</c> flag,
    /// kept for the app session. A failed or empty read defaults to <c>true</c>.
    /// </summary>
    internal static class TenantFlags
    {
        /// <summary>
        /// Null means not yet read. No shown code clears the cache once it has been set.
        /// </summary>
        private static bool? _usesCloudSyncCache;
        private static readonly SemaphoreSlim _lock = new(1, 1);

        public static async Task<bool> UsesCloudSyncAsync(SupabaseClient supabase)
        {
            // This fast path skips the lock after the first successful fill.
            if (_usesCloudSyncCache.HasValue) return _usesCloudSyncCache.Value;

            await _lock.WaitAsync();
            try
            {
                // This re-check is needed because another caller may have filled the cache while
                // this one waited. Without it, each waiter would send its own request.
                if (_usesCloudSyncCache.HasValue) return _usesCloudSyncCache.Value;
                _usesCloudSyncCache = await FetchUsesCloudSyncAsync(supabase);
                return _usesCloudSyncCache.Value;
            }
            finally
            {
                _lock.Release();
            }
        }

        private static async Task<bool> FetchUsesCloudSyncAsync(SupabaseClient supabase)
        {
            try
            {
                using var http = supabase.CreateAuthenticatedHttp();
                // limit=1 means only the first returned row counts; the query itself has no tenant
                // filter.
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"/rest/v1/tenant_settings?select=uses_cloud_sync&limit=1");
                req.Headers.Add("Accept", "application/json");

                var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Info(
                        $"TenantFlags.uses_cloud_sync read failed ({(int)resp.StatusCode}); defaulting to true.");
                    return true;
                }

                string json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // A response that is not an array, or an empty array, yields true.
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return true;

                var first = doc.RootElement[0];
                if (!first.TryGetProperty("uses_cloud_sync", out var prop) ||
                    prop.ValueKind == JsonValueKind.Null)
                    return true;

                // Only a JSON true gives true. JSON false, a number or a string such as "true" all
                // give false.
                return prop.ValueKind == JsonValueKind.True;
            }
            catch (Exception ex)
            {
                // Parse errors and network exceptions end here too. Their true result is then
                // cached by the caller.
                Logger.Warn($"TenantFlags.uses_cloud_sync exception: {ex.Message}; defaulting to true.");
                return true;
            }
        }
    }
}
