using System;
using Syderio.Data;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Static holder for the user's configured "don't notify me" hours. Persists to
/// the existing <c>app_settings</c> key/value table via <see cref="SyderioDatabase.GetSetting"/>
/// and <see cref="SyderioDatabase.SetSetting"/> - no new schema.
///
/// Quiet hours are fixed-edge only (weekends + a user-defined morning-until
/// and evening-from): a morning-only window, or any other non-time-based edge, is
/// not supported.
/// </summary>
public static class QuietHoursHelper
{
    // ── Setting keys ──
    private const string KeyEnabled      = "QuietHours.Enabled";
    private const string KeyMorningUntil = "QuietHours.MorningUntil";
    private const string KeyEveningFrom  = "QuietHours.EveningFrom";

    // ── Defaults ──
    private static readonly TimeSpan DefaultMorningUntil = TimeSpan.FromHours(8);  // 08:00
    private static readonly TimeSpan DefaultEveningFrom  = TimeSpan.FromHours(17); // 17:00

    // ── State ──
    private static bool     _enabled       = true;
    private static TimeSpan _morningUntil  = DefaultMorningUntil;
    private static TimeSpan _eveningFrom   = DefaultEveningFrom;
    private static readonly object _lock   = new();

    /// <summary>Call once at app startup to load settings from the DB.</summary>
    public static void Initialize(SyderioDatabase db)
    {
        // A failing read is only logged, and the fields keep the defaults set above (on, 08:00 to
        // 17:00), or the values from an earlier load.
        try
        {
            lock (_lock)
            {
                // Only the exact text "false" turns quiet hours off; a missing row, a null value
                // or any other text leaves them on.
                _enabled      = db.GetSetting(KeyEnabled) != "false"; // default on
                // A stored value that does not parse, or that lies outside 00:00 up to but not
                // including 24:00, falls back to the default edge, so one bad row cannot block
                // startup.
                _morningUntil = ParseTime(db.GetSetting(KeyMorningUntil), DefaultMorningUntil);
                _eveningFrom  = ParseTime(db.GetSetting(KeyEveningFrom),  DefaultEveningFrom);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[QuietHours] Initialize: {ex.Message}");
        }
    }

    /// <summary>
    /// True when notifications should be suppressed. Weekend -> true; weekday
    /// -> matches the configured morning/evening edges.
    /// </summary>
    public static bool IsQuietHoursActive()
    {
        // Grab a single consistent snapshot of settings under the lock.
        bool enabled;
        // All three values are read inside one lock, so a Save running at the same moment cannot
        // mix an old edge with a new one.
        TimeSpan morningUntil, eveningFrom;
        lock (_lock)
        {
            enabled      = _enabled;
            morningUntil = _morningUntil;
            eveningFrom  = _eveningFrom;
        }

        if (!enabled) return false;

        var now       = DateTime.Now;
        var nowOfDay  = now.TimeOfDay;

        // Weekend -> always quiet when the toggle is on.
        bool isWeekend = now.DayOfWeek == DayOfWeek.Sunday || now.DayOfWeek == DayOfWeek.Saturday;
        // Saturday and Sunday count as quiet all day whatever the edges are, but only while the
        // toggle is on.
        if (isWeekend) return true;
        // After work ends (e.g. from 17:00) through the next morning.
        if (nowOfDay >= eveningFrom) return true;
        // Before work starts (e.g. until 08:00) on weekdays.
        if (nowOfDay < morningUntil) return true;

        // Example with the defaults: Tuesday 07:59 and 17:00 are quiet, while 08:00 and 16:59 are
        // not. If the morning edge is later than the evening edge, every weekday time is quiet.
        return false;
    }

    /// <summary>The configured quiet-hours settings as a snapshot: (Enabled, WorkStart, WorkEnd), under the shared lock.</summary>
    public static (bool Enabled, TimeSpan WorkStart, TimeSpan WorkEnd) Current
    {
        get { lock (_lock) { return (_enabled, _morningUntil, _eveningFrom); } }
    }

    /// <summary>Configured work start/end edges (the morning-until / evening-from times).</summary>
    public static TimeSpan WorkStart { get { lock (_lock) return _morningUntil; } }
    public static TimeSpan WorkEnd   { get { lock (_lock) return _eveningFrom;  } }

    /// <summary>
    /// True on a weekend, or on a weekday from the evening work end.
    /// </summary>
    public static bool IsAfterWorkEnd()
    {
        // Unlike IsQuietHoursActive, this ignores the enabled toggle and the morning edge, so
        // 06:00 on a weekday returns false.
        DateTime now = DateTime.Now;
        if (now.DayOfWeek == DayOfWeek.Sunday || now.DayOfWeek == DayOfWeek.Saturday)
            return true;
        TimeSpan eveningFrom;
        lock (_lock) { eveningFrom = _eveningFrom; }
        return now.TimeOfDay >= eveningFrom;
    }

    /// <summary>Persist new settings to the DB and update the in-memory cache.</summary>
    public static void Save(
        SyderioDatabase db,
        bool enabled,
        TimeSpan morningUntil,
        TimeSpan eveningFrom)
    {
        try
        {
            // All three rows are written before the cache is updated. If a write throws, the cache
            // keeps its old values, but rows written earlier stay changed in the database.
            db.SetSetting(KeyEnabled,      enabled ? "true" : "false");
            // Stored as "hh:mm", so seconds are dropped. A value of 24 hours or more loses its
            // days in the text, while the cache keeps the full value until the next Initialize.
            db.SetSetting(KeyMorningUntil, morningUntil.ToString("hh\\:mm"));
            db.SetSetting(KeyEveningFrom,  eveningFrom.ToString("hh\\:mm"));

            lock (_lock)
            {
                _enabled      = enabled;
                _morningUntil = morningUntil;
                _eveningFrom  = eveningFrom;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[QuietHours] Save: {ex.Message}");
        }
    }

    // ── Helpers ──

    private static TimeSpan ParseTime(string? s, TimeSpan fallback)
    {
        if (TimeSpan.TryParse(s, out var ts) &&
            ts >= TimeSpan.Zero &&
            ts < TimeSpan.FromHours(24))
            return ts;
        return fallback;
    }
}
