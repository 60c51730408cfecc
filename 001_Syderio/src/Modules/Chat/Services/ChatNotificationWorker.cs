/*
 * Polls the cloud chat store every 15 seconds on the UI dispatcher and shows one tray balloon per
 * new message. The server does the filtering: the user id must be in notify_to, the author must
 * not be the user, from_flo must be false, and created_at must be newer than a moving cursor.
 * Author names come from a staff lookup that is loaded lazily on the first tick and then cached.
 * Each tick advances the cursor to the newest created_at it received, so a later tick never shows
 * a message twice. Failures are logged and retried on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Chat.Services
{
    /// <summary>
    /// Watches the cloud Chat for new messages addressed to this user
    /// (<c>notify_to</c> contains my id) and pops a Windows balloon
    /// tip on each one so staff notice without opening the Chat module.
    /// Polls every 15 s once started; the first poll only looks forward
    /// from startup. No-op when there is no tray icon or user id.
    /// </summary>
    public sealed class ChatNotificationWorker : IDisposable
    {
        /// <summary>
        /// Shared by both deserializations in this class.
        /// </summary>
        private static readonly JsonSerializerOptions Json =
            new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// One message row, with its thread's title and kind embedded through the chat_threads
        /// select.
        /// </summary>
        private sealed class PingRow
        {
            [JsonPropertyName("id")] public Guid Id { get; set; }
            [JsonPropertyName("author_id")] public Guid AuthorId { get; set; }
            [JsonPropertyName("body")] public string? Body { get; set; }
            [JsonPropertyName("from_flo")] public bool FromFlo { get; set; }
            [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
            [JsonPropertyName("chat_threads")] public ThreadLite? Thread { get; set; }
        }

        private sealed class ThreadLite
        {
            [JsonPropertyName("title")] public string? Title { get; set; }
            [JsonPropertyName("kind")] public string? Kind { get; set; }
        }

        private sealed class NameRow
        {
            [JsonPropertyName("profile_id")] public Guid ProfileId { get; set; }
            [JsonPropertyName("name")] public string? Name { get; set; }
        }

        private readonly SupabaseClient _supabase;
        private readonly Guid _me;
        private readonly NotifyIcon? _tray;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Maps profile id to display name for balloon titles; filled once by LoadNamesAsync.
        /// </summary>
        private readonly Dictionary<Guid, string> _names = new();
        /// <summary>
        /// Set after the staff request completes, even with a non-success status; only an exception
        /// leaves it false so the load is retried next tick.
        /// </summary>
        private bool _namesLoaded;
        /// <summary>
        /// Exclusive lower bound on created_at, so messages from before construction are never
        /// shown.
        /// </summary>
        private DateTime _sinceUtc = DateTime.UtcNow;   // first run: forward only

        public ChatNotificationWorker(SupabaseClient supabase, Guid me, NotifyIcon? tray)
        {
            _supabase = supabase;
            _me = me;
            _tray = tray;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // TickAsync catches its own exceptions, so this async handler does not throw into the
            // dispatcher.
            _timer.Tick += async (_, _) => await TickAsync();
        }

        public void Start() => _timer.Start();
        public void Dispose() => _timer.Stop();

        private async Task TickAsync()
        {
            // With no tray or no user id, every tick returns here while the timer keeps firing.
            if (_tray == null || _me == Guid.Empty) return;
            try
            {
                if (!_namesLoaded) await LoadNamesAsync();

                await _supabase.EnsureFreshTokenAsync();
                using var http = _supabase.CreateAuthenticatedHttp();

                // Round-trip ISO 8601 text, escaped so it survives as a literal query value.
                string since = _sinceUtc.ToString("o");
                // cs.{id} means the notify_to array contains my id; rows come oldest first, at
                // most 20 per tick. With 25 new messages, 20 show now and the other 5 show 15 s
                // later, because the cursor stops at the 20th.
                string url =
                    $"/rest/v1/chat_messages?select=id,author_id,body,from_flo,created_at,chat_threads(title,kind)" +
                    $"&notify_to=cs.{{{_me}}}&author_id=neq.{_me}&from_flo=eq.false" +
                    $"&created_at=gt.{Uri.EscapeDataString(since)}&order=created_at.asc&limit=20";

                var resp = await http.GetAsync(url);
                // The cursor is not moved, so the same window is asked for again next tick.
                if (!resp.IsSuccessStatusCode) return;
                var rows = JsonSerializer.Deserialize<List<PingRow>>(await resp.Content.ReadAsStringAsync(), Json)
                           ?? new List<PingRow>();

                foreach (var r in rows)
                {
                    // The cursor only moves forward; rows with no created_at leave it unchanged.
                    if (r.CreatedAt.HasValue && r.CreatedAt.Value.UtcDateTime > _sinceUtc)
                        _sinceUtc = r.CreatedAt.Value.UtcDateTime;

                    string who = _names.TryGetValue(r.AuthorId, out var n) ? n : "Someone";
                    string where = !string.IsNullOrWhiteSpace(r.Thread?.Title)
                        ? r.Thread!.Title!
                        : "a chat";

                    // Newlines are flattened for the one-line balloon; a 120-character body
                    // becomes its first 90 characters plus an ellipsis.
                    string body = (r.Body ?? "").Replace("\n", " ").Trim();
                    if (body.Length > 90) body = body.Substring(0, 90) + "…";

                    // Timeout of 7000 ms; rows in the same tick each call this in order.
                    _tray.ShowBalloonTip(7000, $"{who} in {where}", body, ToolTipIcon.None);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[ChatNotify] " + ex.Message);
            }
        }

        private async Task LoadNamesAsync()
        {
            try
            {
                await _supabase.EnsureFreshTokenAsync();
                using var http = _supabase.CreateAuthenticatedHttp();
                // Only staff rows linked to a profile are fetched.
                var resp = await http.GetAsync("/rest/v1/staff?select=profile_id,name&profile_id=not.is.null");
                if (resp.IsSuccessStatusCode)
                {
                    var rows = JsonSerializer.Deserialize<List<NameRow>>(await resp.Content.ReadAsStringAsync(), Json)
                               ?? new List<NameRow>();
                    // Rows with an empty id or a blank name are skipped; a repeated profile id
                    // keeps the last name.
                    foreach (var r in rows)
                        if (r.ProfileId != Guid.Empty && !string.IsNullOrWhiteSpace(r.Name))
                            _names[r.ProfileId] = r.Name!;
                }
                _namesLoaded = true;
            }
            catch (Exception ex)
            {
                Logger.Warn("[ChatNotify] names: " + ex.Message);
            }
        }
    }
}
