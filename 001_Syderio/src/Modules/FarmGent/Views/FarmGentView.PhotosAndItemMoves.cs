/*
 * Fills a photo panel with thumbnails for one date and moves list items among their siblings, both
 * as parts of FarmGentView. For photos, paths are read and missing thumbnails are decoded on
 * background threads. After each await the method checks _summaryVersion, so a newer request wins,
 * and decoded bitmaps go into the shared _thumbCache. A move asks FarmGentService.PositionBetween
 * for a value between the new neighbours and patches one item; when no value fits, every item of
 * that kind is renumbered. Both list methods set _listBusy, clear the list error and reload the
 * lists in their finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    /// <summary>Shows the photos for the cache's date as a grid of thumbnails. A photo is decoded once and kept
    /// in _thumbCache, keyed by its path. The panel is redrawn only when the signature of the shown photos
    /// changed since last time.</summary>
    async Task ShowPhotosAsync(PhotoCache cache, int version, Func<TextBlock?> emptyNote)
    {
        var date = cache.Date;
        var panel = cache.Panel;
        var heading = cache.Heading;
        var large = cache.Large;

        try
        {
            // The file lookups run on a background thread: a network path can answer slowly.
            var paths = await Task.Run(() => _service.PhotoPathsFor(date));

            // A newer request has changed _summaryVersion, so this stale result must not touch the
            // panel.
            if (version != _summaryVersion)
                return;

            // Only the third value from TileSize is used, as the decode width; it is also passed
            // to ThumbKey.
            var width = TileSize(large).Item3;

            // At most 60 photos are shown, and later paths are dropped.
            var photos = paths
                .Take(60)
                .Select(path => (Path: path, Key: ThumbKey(path, width)))
                .ToList();

            var signature = string.Join("\n", photos.Select(entry => entry.Key));

            // The rebuild is skipped when the keys match the last drawn set and the panel still
            // holds one tile per photo. With zero photos and an unchanged signature, there is
            // nothing to draw.
            if (signature == cache.Signature && (photos.Count == 0 || panel.Children.Count == photos.Count))
            {
                if (photos.Count > 0 && emptyNote() is { } note)
                    note.Visibility = Visibility.Collapsed;

                return;
            }

            cache.Signature = signature;
            // The panel is cleared before the empty check, so an empty result leaves the panel
            // blank with its signature saved.
            panel.Children.Clear();

            if (photos.Count == 0)
                return;

            // Only keys not already cached are decoded. Paths for which LoadThumb returns null get
            // no bitmap and are later drawn as text tiles.
            var missing = photos.Where(entry => !_thumbCache.ContainsKey(entry.Key)).ToList();
            var bitmaps = await Task.Run(() => missing
                .Select(entry => (entry.Key, Source: LoadThumb(entry.Path, width)))
                .Where(entry => entry.Source != null)
                .Select(entry => (entry.Key, Source: (BitmapSource)entry.Source!))
                .ToList());

            TrimThumbCache(bitmaps.Count, photos.Select(entry => entry.Key));

            foreach (var (key, bitmap) in bitmaps)
                _thumbCache[key] = bitmap;

            // This check comes after the decode await. The bitmaps are cached first, so the decode
            // work is kept even when the result is discarded.
            if (version != _summaryVersion)
                return;

            heading.Visibility = Visibility.Visible;

            if (emptyNote() is { } empty)
                empty.Visibility = Visibility.Collapsed;

            // The items follow the same order as the tiles, so index i in the viewer matches tile
            // i.
            var items = photos
                .Select(entry => new FarmPictureItem { Name = Path.GetFileName(entry.Path), Path = entry.Path })
                .ToList();

            for (var i = 0; i < photos.Count; i++)
            {
                var (path, key) = photos[i];
                var bitmap = _thumbCache.TryGetValue(key, out var cached) ? cached : null;

                UIElement content = bitmap is not null
                    ? new Image { Source = bitmap, Stretch = Stretch.UniformToFill }
                    : TileText(Path.GetFileName(path));

                var tile = NewTile(large, Path.GetFileName(path), content);
                // The index is copied into a local so that each click handler captures its own
                // value and not the shared loop variable.
                var index = i;

                tile.MouseLeftButtonUp += (_, _) => OpenViewer(items, index, date);

                panel.Children.Add(tile);
            }
        }
        catch (Exception ex)
        {
            // A failure only logs a warning, and the panel keeps whatever it held at that point.
            Logger.Warn("FarmGent could not show the photos from Q: " + ex.Message);
        }
    }

    // --- + Lists ----------------------------------------------------------------------------------------------

    /// <summary>Moves a list item up or down among its siblings by the given amount. The item gets a position
    /// between its new neighbours; when there is no room left between them, the whole list is spaced out again.</summary>
    async Task MoveItemAsync(FarmListItem item, int amount)
    {
        var siblings = SiblingsOf(item);
        var from = siblings.FindIndex(other => other.Id == item.Id);
        var to = from + amount;

        if (from < 0 || to < 0 || to >= siblings.Count)
            return;

        // For siblings A, B, C with B moved by +1: from=1 and to=2, order becomes A, C, B, before
        // is C and after is null.
        var order = siblings.Where(other => other.Id != item.Id).ToList();
        order.Insert(to, item);

        var before = to > 0 ? order[to - 1] : null;
        var after = to < order.Count - 1 ? order[to + 1] : null;

        var position = FarmGentService.PositionBetween(before?.Position, after?.Position);

        if (position is { } value)
        {
            await PatchItemAsync(item, new FarmListPatch { Position = value });
            return;
        }

        if (!ListsWritable)
            return;

        _listBusy = true;
        ShowListError(null);

        try
        {
            var all = ListItems
                .Where(other => other.Kind == item.Kind && other.Id != item.Id)
                .OrderBy(other => other, FarmGentService.ListOrder)
                .ToList();

            // Renumbering covers every item of the same Kind in ListOrder, not only the siblings.
            // The item goes just before its new following neighbour, or last when there is none; a
            // -1 from FindIndex becomes 0.
            var at = after == null ? all.Count : Math.Max(0, all.FindIndex(other => other.Id == after.Id));
            all.Insert(at, item);

            for (var i = 0; i < all.Count; i++)
            {
                // Positions become 1024, 2048, 3072 and so on. Items already at their value are
                // not sent.
                double spaced = (i + 1) * 1024;

                if (all[i].Position == spaced)
                    continue;

                // Updates are sent one at a time, so a failure stops the loop with earlier updates
                // already written.
                await _service.UpdateListItemAsync(all[i].Id, new FarmListPatch { Position = spaced }, all[i].Revision);
            }
        }
        catch (FarmGentConflictException ex)
        {
            ShowListError(ex.Message);
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            ShowListError("Not moved: " + ex.Message);
        }
        finally
        {
            _listBusy = false;
            await ReloadAfterListChangeAsync();
        }
    }

    /// <summary>Sends a change of one list item to the cloud and reloads the lists afterwards. Returns whether the
    /// change was saved; a refused change is shown as a list error.</summary>
    async Task<bool> PatchItemAsync(FarmListItem item, FarmListPatch patch)
    {
        // Returns false without reloading.
        if (!ListsWritable)
            return false;

        _listBusy = true;
        ShowListError(null);

        try
        {
            // The item's Revision is sent with the change, and a conflict arrives as
            // FarmGentConflictException.
            await _service.UpdateListItemAsync(item.Id, patch, item.Revision);
            return true;
        }
        catch (FarmGentConflictException ex)
        {
            ShowListError(ex.Message);
            return false;
        }
        catch (ArgumentException ex)
        {
            ShowListError(ex.Message);
            return false;
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            ShowListError("Not changed: " + ex.Message);
            return false;
        }
        finally
        {
            _listBusy = false;
            // The result reaches the caller only after this reload finishes.
            await ReloadAfterListChangeAsync();
        }
    }
}
