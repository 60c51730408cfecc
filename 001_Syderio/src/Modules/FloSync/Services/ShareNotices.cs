using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One tray notice worth showing.</summary>
public sealed record ShareNotice(long EventId, string Title, string Text);

/// <summary>
/// Checks the cloud for files an outside person sent in, and turns the new
/// ones into tray notices. The first check only remembers where the list
/// stands, so older uploads are never announced. Later checks read what came
/// after the saved place, drop repeats, sort by id and move the place on.
/// Each event is shown at most once.
/// </summary>
public sealed class ShareNotices
{
    /// <summary>A page never grows without end.</summary>
    public const int PageSize = 50;

    public const string Title = "FloDrive";

    private readonly IShareCloud _cloud;
    private readonly IShareNoticeMark _mark;
    /// <summary>
    /// Ids are kept for the life of this object only. After a restart, the saved mark alone stops
    /// repeats.
    /// </summary>
    private readonly HashSet<long> _shown = new();
    private readonly object _gate = new();

    public string LastError { get; private set; } = "";

    public ShareNotices(IShareCloud cloud, IShareNoticeMark mark)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _mark = mark ?? throw new ArgumentNullException(nameof(mark));
    }

    public IReadOnlyList<ShareNotice> Tick()
    {
        // The lock lets only one check run at a time, so two ticks cannot announce the same event
        // or save marks out of order.
        lock (_gate)
        {
            try
            {
                return TickCore();
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept, and the tick gives no notices instead of
                // throwing to the timer.
                LastError = ex.GetType().Name;
                return Array.Empty<ShareNotice>();
            }
        }
    }

    private IReadOnlyList<ShareNotice> TickCore()
    {
        var mark = _mark.Load();
        if (!mark.HasValue)
        {
            // First check: start from where the list stands now.
            var latest = _cloud.LatestEventId("upload_filed");
            if (!latest.Ok)
            {
                LastError = latest.Error;
                return Array.Empty<ShareNotice>();
            }
            // If the cloud reports no events, the mark starts at 0, so every later upload counts
            // as new.
            _mark.Save(latest.Value.GetValueOrDefault());
            LastError = "";
            return Array.Empty<ShareNotice>();
        }

        var read = _cloud.ReadEventsAfter("upload_filed", mark.Value, PageSize);
        if (!read.Ok || read.Value == null)
        {
            LastError = read.Error;
            return Array.Empty<ShareNotice>();
        }
        LastError = "";

        // The id and action are checked again here, because the page is not relied on to hold only
        // newer upload_filed events. Duplicate ids keep the first copy.
        var fresh = read.Value
            .Where(e => e.Id > mark.Value && e.Action == "upload_filed" && !_shown.Contains(e.Id))
            .GroupBy(e => e.Id)
            .Select(g => g.First())
            .OrderBy(e => e.Id)
            .ToList();

        if (fresh.Count == 0)
        {
            // Even when nothing is new, the mark still moves past anything that was read, so the
            // same events are not fetched again. It never moves backwards.
            var highest = read.Value.Count > 0 ? read.Value.Max(e => e.Id) : mark.Value;
            if (highest > mark.Value) _mark.Save(highest);
            return Array.Empty<ShareNotice>();
        }

        var names = new Dictionary<Guid, string>();
        var links = _cloud.ReadLinksById(fresh.Select(e => e.ShareId).Distinct().ToList());
        // If the link names cannot be read, the notices still go out, with "a shared folder" in
        // place of the name.
        if (links.Ok && links.Value != null)
        {
            foreach (var link in links.Value)
                names[link.Id] = string.IsNullOrWhiteSpace(link.DisplayName) ? LastPart(link.Path) : link.DisplayName;
        }

        var notices = new List<ShareNotice>();
        foreach (var ev in fresh)
        {
            names.TryGetValue(ev.ShareId, out var folder);
            notices.Add(new ShareNotice(ev.Id, Title, ShareText.ReceivedNotice(ev.FileName, ev.UploaderName, folder)));
            _shown.Add(ev.Id);
        }

        // The mark moves to the highest id on the page, not only the highest fresh one. With a
        // full page of 50, the next tick reads the page after it.
        _mark.Save(Math.Max(mark.Value, read.Value.Max(e => e.Id)));
        return notices;
    }

    private static string LastPart(string path)
    {
        // Only backslashes split the path. For "A\B\", trailing slashes are dropped first, giving
        // "B".
        var trimmed = (path ?? "").TrimEnd('\\');
        var slash = trimmed.LastIndexOf('\\');
        return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
    }
}
