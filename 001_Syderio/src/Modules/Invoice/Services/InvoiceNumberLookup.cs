using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;
using Supabase.Postgrest.Constants;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Syderio.Modules.Invoice.Services
{
    /// <summary>
    /// In-memory cache of Invoice.Id → InvoiceNumber for display in the payout grid.
    /// </summary>
    public sealed class InvoiceNumberLookup
    {
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Concurrent because preload or refresh can fill it while the UI thread reads it for
        /// display.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _cache = new();

        /// <summary>Tenant scoping for the loader below.</summary>
        private static Guid TenantFilter => Syderio.Services.TenantContext.ReadFilter;

        public InvoiceNumberLookup(SupabaseClient supabase) { _supabase = supabase; }

        public async Task PreloadAsync()
        {
            try
            {
                // Loads every invoice for the current tenant in one query; a failure leaves the
                // existing cache as it is, so later lookups fall back to "(linked)".
                var resp = await _supabase.Client.From<Syderio.Modules.Invoice.Models.Invoice>()
                    .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
                    .Get();
                foreach (var inv in resp.Models)
                    _cache[inv.Id] = inv.InvoiceNumber;
            }
            catch (Exception ex) { Logger.Warn($"InvoiceNumberLookup preload failed: {ex.Message}"); }
        }

        /// <summary>
        /// Refresh reloads everything and overwrites entries by Id; it never clears, so entries for
        /// deleted invoices remain.
        /// </summary>
        public Task RefreshAsync() => PreloadAsync();

        /// <summary>Display string for an invoice link — "#12" if known, "(unlinked)" if null,
        /// "(linked)" if not in cache yet (transient).</summary>
        public string GetDisplay(Guid? invoiceId)
        {
            if (!invoiceId.HasValue) return "(unlinked)";
            // A linked Id missing from the cache shows as "(linked)" rather than failing; it
            // becomes "#n" once a preload has fetched that invoice.
            return _cache.TryGetValue(invoiceId.Value, out var n) ? $"#{n}" : "(linked)";
        }
    }
}
