using System.Globalization;

namespace Syderio.Modules.FloSync;

/// <summary>
/// One cloud's speed limit: upload and download in kilobytes a second
/// (<c>0</c> for none), and an optional time-of-day window that may be
/// restricted to weekdays.
///
/// A window whose start is later than its end wraps across midnight.
/// </summary>
public sealed record CloudBandwidthLimit(int UpKBps, int DownKBps,
    string? From = null, string? To = null, bool WeekdaysOnly = false)
{
    /// <summary>No speed limit.</summary>
    public static CloudBandwidthLimit None { get; } = new(0, 0);

    /// <summary>
    /// The largest speed a limit is clamped to.
    /// </summary>
    public const int MaxKBps = 1_250_000;

    /// <summary>
    /// How many kilobytes a second one Mbit/s is.
    /// </summary>
    public const double KBpsPerMbit = 125;

    private static readonly string[] Days = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    public bool IsLimited => UpKBps > 0 || DownKBps > 0;

    /// <summary>
    /// Megabits a second, the unit the dialog lets someone type, as kilobytes
    /// a second, <c>0</c> when that one is <c>0</c> or less. A reading that is
    /// not there, or is not a number, is <c>0</c> as well.
    /// </summary>
    public static int FromMbit(double? mbit) =>
        mbit is not (double m and > 0) || double.IsNaN(m)
            ? 0
            : (int)Math.Clamp(Math.Round(m * KBpsPerMbit, MidpointRounding.AwayFromZero), 1, MaxKBps);

    /// <summary>The value back into the units the dialog shows, as a fraction so the dialog decides how to write it</summary>
    public static double ToMbit(int kbps) => kbps / KBpsPerMbit;

    /// <summary>
    /// A time of day as <c>HH:mm</c>, <c>null</c> if the text is not a time of
    /// day. "9", "9:30", "9.30" and "0930" are accepted; the last three are
    /// all 09:30.
    /// </summary>
    public static string? NormalizeTime(string? text)
    {
        // Dots are turned into colons so "9.30" takes the same path as "9:30".
        var trimmed = (text ?? "").Trim().Replace('.', ':');
        if (trimmed.Length == 0) return null;

        int h, m = 0;
        if (trimmed.Contains(':'))
        {
            var parts = trimmed.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)) return null;
            // An empty minutes part is allowed, so "9:" gives 09:00. NumberStyles.None rejects
            // signs, spaces and separators in either part.
            if (parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)) return null;
        }
        else if (trimmed.Length is 3 or 4)
        {
            // "930" and "0930" are half past nine: the last two digits are the minutes.
            if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var hhmm)) return null;
            (h, m) = (hhmm / 100, hhmm % 100);
        }
        else if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out h)) return null;

        // Out-of-range values such as "2460" (hour 24) or "975" (minute 75) return null instead of
        // wrapping.
        if (h is < 0 or > 23 || m is < 0 or > 59) return null;
        return $"{h:00}:{m:00}";
    }

    /// <summary>The window in the configured clock (<c>HH:mm</c>), or <c>null</c> for "all day"</summary>
    public (string From, string To)? Window
    {
        get
        {
            var from = NormalizeTime(From);
            var to = NormalizeTime(To);
            // Equal start and end times give no window, so the limit applies all day.
            return from is not null && to is not null && from != to ? (from, to) : null;
        }
    }

    /// <summary>
    /// In rclone's up:down form, "off" means that direction is unlimited.
    /// </summary>
    private static string Part(int v) => v <= 0 ? "off" : v.ToString(CultureInfo.InvariantCulture) + "k";

    /// <summary>
    /// The value for rclone's <c>--bwlimit</c>: a constant <c>up:down</c> rate
    /// when there is no window and no weekday restriction, otherwise a
    /// timetable that switches the rate on at the start of each window and
    /// <c>off</c> at its end. <c>null</c> for no limit at all.
    /// </summary>
    public string? RcloneValue()
    {
        if (!IsLimited) return null;
        var budget = Part(UpKBps) + ":" + Part(DownKBps);
        if (Window is not { } w && !WeekdaysOnly) return budget;

        // A start and an end for every day, sorted by day and then by time.
        var slots = new List<(int Day, string At, string Rule)>();
        if (Window is not { } time)
        {
            // Weekdays without a window switch the limit on Monday at 00:00 and off Saturday at
            // 00:00, e.g. "Mon-00:00,100k:off Sat-00:00,off".
            slots.Add((1, "00:00", budget));
            slots.Add((6, "00:00", "off"));
        }
        else
        {
            var (from, to) = time;
            // Ordinal comparison is valid because NormalizeTime always zero-pads to HH:mm.
            var overnight = string.CompareOrdinal(from, to) > 0;
            foreach (var day in WeekdaysOnly ? Enumerable.Range(1, 5) : (IEnumerable<int>)Enumerable.Range(0, 7))
            {
                slots.Add((day, from, budget));
                // An overnight window ends on the next day. Saturday (6) wraps to 7 % 7 = 0,
                // Sunday.
                slots.Add(((overnight ? day + 1 : day) % 7, to, "off"));
            }
        }
        // The entries are sorted by day and time so the timetable is in week order, wherever the
        // wrapped overnight ends land.
        return string.Join(" ", slots.OrderBy(s => s.Day).ThenBy(s => s.At, StringComparer.Ordinal)
            .Select(s => $"{Days[s.Day]}-{s.At},{s.Rule}"));
    }

    /// <summary>
    /// The limit written out in plain English. <c>null</c> when nothing is
    /// limited.
    /// </summary>
    public string? Text()
    {
        if (!IsLimited) return null;

        var speed = UpKBps > 0 && DownKBps > 0
            ? "Upload limited to " + Mb(UpKBps) + ", download limited to " + Mb(DownKBps)
            : UpKBps > 0 ? "Upload limited to " + Mb(UpKBps) : "Download limited to " + Mb(DownKBps);

        var w = Window;
        string when = w is not null
            ? $", {w.Value.From}-{w.Value.To}" + (WeekdaysOnly ? " on weekdays" : "")
            : WeekdaysOnly ? ", on weekdays" : "";
        return speed + when;
    }

    internal static string Mb(int kbps) => ToMbit(kbps).ToString("0.##", CultureInfo.InvariantCulture) + " Mbit/s";

    /// <summary>
    /// A shorter form of <see cref="Text"/> for listing next to each cloud.
    /// </summary>
    public string ShortText()
    {
        if (!IsLimited) return "no speed limit";
        var parts = new List<string>();
        if (UpKBps > 0) parts.Add("upload max " + Mb(UpKBps));
        if (DownKBps > 0) parts.Add("download max " + Mb(DownKBps));
        if (Window is not null) parts.Add(Window.Value.From + "-" + Window.Value.To + (WeekdaysOnly ? " weekdays" : " every day"));
        else if (WeekdaysOnly) parts.Add("weekdays");
        return string.Join(", ", parts);
    }
}
