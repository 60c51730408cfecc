/*
 * Shows a day's farm pictures from the cloud as tiles, and also covers local photo thumbnails, the
 * daily report tab, jumping to a record and a few shared text styles. A timer calls
 * CloudPollAsync, which lists the day's pictures, asks the farm once for each original that is not
 * yet ready, downloads ready ones three at a time and decodes thumbnails off the UI thread.
 * Downloaded bytes and decoded thumbnails are kept in caches shared with the full-size viewer, and
 * those caches are trimmed back to the current day when over their limits. Each await is followed
 * by a check against _summaryVersion, so work for a day that is no longer shown is dropped.
 * _requestedPictures is shared with the viewer, so a picture is requested at most once while its
 * id stays in that set.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClosedXML.Excel;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Syderio.Services;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingContentAlignment = System.Drawing.ContentAlignment;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSystemFonts = System.Drawing.SystemFonts;
using DrawingSize = System.Drawing.Size;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView : UserControl
{
    private static readonly TimeSpan Sast = TimeSpan.FromHours(2);
    /// <summary>
    /// Formats the report title, so the day and month names come out in British English whatever
    /// the machine's culture is.
    /// </summary>
    private static readonly CultureInfo EnGb = CultureInfo.GetCultureInfo("en-GB");

    // 24 hour times, and a decimal written with a comma
    private static readonly Regex Time24 =
        new(@"^([01]?[0-9]|2[0-3]):([0-5][0-9])$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches, for example, " -12,5 " but not "12," or ",5", as digits are needed on both sides of
    /// the comma.
    /// </summary>
    private static readonly Regex CommaDecimal =
        new(@"^\s*-?[0-9]+,[0-9]+\s*$", RegexOptions.CultureInvariant);

    private static readonly TimeSpan CloudPollEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds the viewer's wait in ViewerBytesAsync; with its three second pause between listings
    /// that is at most about a hundred rounds.
    /// </summary>
    private static readonly TimeSpan CloudPollFor = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One day's photo section as built on screen, with the size and source it was built for.
    /// </summary>
    private sealed class PhotoCache
    {
        public DateOnly Date { get; init; }
        public bool Large { get; init; }
        public bool Cloud { get; init; }
        public required WrapPanel Panel { get; init; }
        public required FrameworkElement Heading { get; init; }
        public CloudPicturesState? CloudState { get; set; }
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// The cloud pictures of one day. Version is compared with _summaryVersion after every await,
    /// Tiles maps a picture id to its tile, and Busy stops two syncs overlapping on the same state.
    /// </summary>
    private sealed class CloudPicturesState
    {
        public int Version { get; set; }
        public DateOnly Date { get; init; }
        public required WrapPanel Panel { get; init; }
        public required FrameworkElement Heading { get; init; }
        /// <summary>
        /// A function rather than a fixed element, so the note is looked up when tiles are built;
        /// it may give null.
        /// </summary>
        public required Func<TextBlock?> EmptyNote { get; set; }
        public bool Large { get; init; }
        public DateTime Deadline { get; set; }
        public List<FarmCloudPicture> Pictures { get; set; } = [];
        public Dictionary<Guid, Border> Tiles { get; } = [];
        public bool Busy { get; set; }
    }

    /// <summary>
    /// Stops the timer when there is no state, the day has changed, the deadline has passed or
    /// nothing is pending, and otherwise runs one sync.
    /// </summary>
    private async Task CloudPollAsync()
    {
        var state = _cloudState;
        if (state is null || state.Version != _summaryVersion || DateTime.UtcNow > state.Deadline ||
            !HasPendingPictures(state))
        {
            _cloudTimer.Stop();
            return;
        }

        await SyncCloudAsync(state);

        // Stop polling once nothing is pending any more
        if (!HasPendingPictures(state))
        {
            _cloudTimer.Stop();
        }
    }

    private async Task SyncCloudAsync(CloudPicturesState state)
    {
        // A tick that arrives while an earlier sync is still awaiting returns at once.
        if (state.Busy)
        {
            return;
        }

        state.Busy = true;
        try
        {
            // At most two listing passes; the second runs only when a request came back "ready",
            // so that status shows now rather than on the next tick.
            for (var pass = 0; pass < 2; pass++)
            {
                var pictures = await _service.ListDayPicturesAsync(state.Date);
                if (state.Version != _summaryVersion)
                {
                    return;
                }

                state.Pictures = pictures;
                BuildCloudTiles(state);

                var listAgain = false;
                // Pictures already queued or processing are not asked for again. A request that
                // throws is only logged, and its id stays in _requestedPictures, so it is not
                // retried.
                foreach (var pic in pictures.Where(p => !p.IsReady &&
                         p.OriginalStatus is not ("queued" or "processing")))
                {
                    if (!_requestedPictures.Add(pic.Id))
                    {
                        continue;
                    }
                    try
                    {
                        if (await _service.RequestPictureAsync(pic.Id) == "ready")
                        {
                            listAgain = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"FarmGent could not ask for picture {pic.Name}: {ex.Message}");
                    }
                }

                if (!listAgain)
                {
                    break;
                }
            }

            // Trims before downloading, so new bytes for this day are never the ones evicted.
            TrimCloudCaches(state);
            var width = TileSize(state.Large).Edge;
            // Up to three downloads run at once; cached thumbnails and decoding do not take the
            // gate.
            var gate = new SemaphoreSlim(3);
            await Task.WhenAll(state.Pictures.Select(async pic =>
            {
                if (_cloudThumbs.ContainsKey((pic.Id, width)))
                {
                    SetCloudTile(state, pic);
                    return;
                }

                // Only ready pictures are downloaded. A failed download leaves no entry, so the
                // next sync tries it again.
                if (!_cloudBytes.ContainsKey(pic.Id) && pic.IsReady)
                {
                    await gate.WaitAsync();
                    try
                    {
                        _cloudBytes[pic.Id] = await _service.DownloadPictureAsync(pic.OriginalObjectKey);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"FarmGent could not download picture {pic.Name}: {ex.Message}");
                    }
                    finally
                    {
                        gate.Release();
                    }
                }

                if (_cloudBytes.TryGetValue(pic.Id, out var bytes))
                {
                    // Decodes on the thread pool. A picture that will not decode stores null, so
                    // later passes skip straight to SetCloudTile, which then shows the text label.
                    _cloudThumbs[(pic.Id, width)] = await Task.Run(() => DecodeThumb(bytes, width));
                }
                if (state.Version == _summaryVersion)
                {
                    SetCloudTile(state, pic);
                }
            }));
        }
        finally
        {
            state.Busy = false;
        }
    }

    /// <summary>
    /// Rebuilds only when the set of ids has changed, so the same pictures in another order keep
    /// their tiles. An empty listing clears the panel but leaves the heading and note as they were.
    /// </summary>
    private void BuildCloudTiles(CloudPicturesState state)
    {
        var keys = state.Pictures.Select(p => p.Id).ToList();
        if (keys.Count == state.Tiles.Count && keys.All(state.Tiles.ContainsKey))
        {
            return;
        }

        state.Panel.Children.Clear();
        state.Tiles.Clear();
        if (state.Pictures.Count == 0)
        {
            return;
        }

        state.Heading.Visibility = Visibility.Visible;
        var note = state.EmptyNote();
        if (note is not null)
        {
            note.Visibility = Visibility.Collapsed;
        }

        var date = state.Date;
        for (var i = 0; i < state.Pictures.Count; i++)
        {
            var pic = state.Pictures[i];
            var tile = NewTile(state.Large, pic.Name, TileText("Fetching..."));
            // The loop variable is shared across iterations, so each handler needs its own copy of
            // the index.
            var index = i;
            // Reads state.Pictures when clicked, so the viewer gets the latest listing.
            tile.MouseLeftButtonUp += (_, _) =>
                OpenViewer(CloudViewerItems(state.Pictures, date), index, date);
            state.Panel.Children.Add(tile);
            state.Tiles[pic.Id] = tile;
        }
    }

    /// <summary>
    /// Shows the decoded thumbnail when there is one, and otherwise the name with a fetching or
    /// failed line. Nothing is replaced when the tile already shows the same thing.
    /// </summary>
    private void SetCloudTile(CloudPicturesState state, FarmCloudPicture pic)
    {
        if (!state.Tiles.TryGetValue(pic.Id, out var tile))
        {
            return;
        }

        var width = TileSize(state.Large).Edge;
        if (_cloudThumbs.TryGetValue((pic.Id, width), out var thumb) && thumb is not null)
        {
            if (tile.Child is Image image && ReferenceEquals(image.Source, thumb))
            {
                return;
            }
            tile.Child = new Image { Source = thumb, Stretch = Stretch.UniformToFill };
            return;
        }

        // No local copy yet, and this picture has finished trying. Say so,
        // so the evening is not spent waiting on a tile that never arrives
        var label = pic.Name + (pic.IsFailed ? "\nCould not be fetched" : "\nFetching...");
        if (tile.Child is TextBlock text && text.Text == label)
        {
            return;
        }
        tile.Child = TileText(label);
    }

    // Pictures are held in memory, but not without limit. At the cap the
    // ones not belonging to this day go, and anything evicted is simply
    // downloaded again
    private void TrimCloudCaches(CloudPicturesState state)
    {
        // Trimming only drops pictures outside the current day, so if this day alone is over the
        // limit the caches stay over it.
        if (_cloudBytes.Count <= CloudCacheLimit && _cloudThumbs.Count <= ThumbCacheLimit)
        {
            return;
        }

        var keep = state.Pictures.Select(p => p.Id).ToHashSet();
        foreach (var key in _cloudBytes.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _cloudBytes.Remove(key);
        }
        // Thumbnails are keyed by id and width, so this drops every size of an evicted picture.
        foreach (var key in _cloudThumbs.Keys.Where(k => !keep.Contains(k.Id)).ToList())
        {
            _cloudThumbs.Remove(key);
        }
    }

    /// <summary>
    /// Each item loads its bytes only when the viewer asks, and the status text depends on whether
    /// the bytes are cached at that moment.
    /// </summary>
    private List<FarmPictureItem> CloudViewerItems(IReadOnlyList<FarmCloudPicture> pictures, DateOnly date) =>
        pictures.Select(pic => new FarmPictureItem
        {
            Name = pic.Name,
            LoadBytes = ct => ViewerBytesAsync(pic, date, ct),
            Status = () => _cloudBytes.ContainsKey(pic.Id)
                ? "Loading..."
                : "Fetching this picture from the farm archive. It usually takes about a minute..."
        }).ToList();

    // Waits until there is something to show, asking the farm for the
    // original and polling while it is on its way. Null means it failed,
    // or the wait ran out
    private async Task<byte[]?> ViewerBytesAsync(FarmCloudPicture first, DateOnly date, CancellationToken ct)
    {
        // For example, a picture with status "failed" that has not been requested here falls
        // through, is requested once, and only on the next round returns null.
        if (_cloudBytes.TryGetValue(first.Id, out var cached))
        {
            return cached;
        }

        FarmCloudPicture current = first;
        var until = DateTime.UtcNow + CloudPollFor;
        while (DateTime.UtcNow < until)
        {
            // Cancelling, here or during the delay, throws rather than returning null. Errors from
            // the download and listing calls are not caught here either.
            ct.ThrowIfCancellationRequested();
            // Another screen, or a thumbnail pass, may have the bytes by now
            if (_cloudBytes.TryGetValue(first.Id, out cached))
            {
                return cached;
            }
            // The farm has given up on it, and asking again cannot help
            if (current.IsFailed && _requestedPictures.Contains(first.Id))
            {
                return null;
            }

            if (current.IsReady)
            {
                var bytes = await _service.DownloadPictureAsync(current.OriginalObjectKey, ct);
                _cloudBytes[first.Id] = bytes;
                return bytes;
            }

            // Ask once
            if (current.OriginalStatus is not ("queued" or "processing") &&
                _requestedPictures.Add(first.Id))
            {
                await _service.RequestPictureAsync(first.Id, ct);
            }

            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            var latest = await _service.ListDayPicturesAsync(date, ct);
            // If the new listing no longer has this picture, the last known record is kept.
            current = latest.FirstOrDefault(p => p.Id == first.Id) ?? current;
        }
        return null;
    }

    /// <summary>
    /// When the cache plus the coming additions would go over the limit, everything not in keepKeys
    /// goes. Paths are compared ignoring case, and the cache may still be over the limit
    /// afterwards.
    /// </summary>
    private void TrimThumbCache(int adding, IEnumerable<string> keepKeys)
    {
        if (_thumbCache.Count + adding <= ThumbCacheLimit)
        {
            return;
        }
        var keep = new HashSet<string>(keepKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in _thumbCache.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _thumbCache.Remove(key);
        }
    }

    // The modified time belongs in the key, or a photo the farm edits would
    // carry on showing its old self
    private static string ThumbKey(string path, int width)
    {
        // Gives a key of the form path|ticks|width. When the time cannot be read, the key falls
        // back to path|width.
        try
        {
            return path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + width;
        }
        catch
        {
            return path + "|" + width;
        }
    }

    private static BitmapSource? LoadThumb(string path, int decodeWidth)
    {
        try
        {
            // Opens the photo without blocking another process that is writing, renaming or
            // deleting it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return DecodeStream(stream, decodeWidth);
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not read the photo {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    private static BitmapSource? DecodeThumb(byte[] bytes, int decodeWidth)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return DecodeStream(stream, decodeWidth);
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not decode a cloud picture: {ex.Message}");
            return null;
        }
    }

    // OnLoad reads the whole stream now, so the caller's handle can go
    // straight after. The decoded image keeps the width that was asked for
    private static BitmapSource DecodeStream(Stream stream, int decodeWidth)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Setting only the width keeps the aspect ratio, as the height is scaled to match.
        image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing lets a bitmap decoded on the thread pool be used by the UI thread.
        image.Freeze();
        return image;
    }

    private static void OpenWithShell(string path)
    {
        try
        {
            // Shell execute opens a folder in the file browser and a file in its associated
            // program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not open {path}: {ex.Message}");
            MessageBox.Show($"Could not open {path}.\n\n{ex.Message}", "FarmGent",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Does nothing when the record is already open, or when leaving the current entry is not
    /// confirmed.
    /// </summary>
    private async Task JumpToAsync(FarmRecord record)
    {
        if (_entry is not null && _entry.Id == record.Id)
        {
            return;
        }
        if (!await ConfirmLeaveAsync())
        {
            return;
        }
        ShowTab(BtnTabDiary);
        // Another section is switched to with the record's id; within the same section the entry
        // is shown and the list rendered again.
        if (record.Entity != _section)
        {
            SelectSection(record.Entity, record.Id);
        }
        else
        {
            ShowEntry(record);
            RenderEntries();
        }
    }

    private void BtnOpenQ_Click(object sender, RoutedEventArgs e)
    {
        var folder = _service.QFolder;
        if (folder is null)
        {
            return;
        }
        // Say so when the drive is missing, rather than opening nothing
        if (!Directory.Exists(folder))
        {
            MessageBox.Show(Window.GetWindow(this),
                folder + " is not available on this computer. Check that the Q drive is connected.",
                "FarmGent", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenWithShell(folder);
    }

    private async Task RenderReportAsync()
    {
        // Captured so a report read for a day the user has since left is discarded.
        var date = _date;
        var file = FarmGentDayLabel.Format(date) + "-farmgent.txt";
        TxtReportTitle.Text = $"Daily report for " +
            $"{date.ToDateTime(TimeOnly.MinValue).ToString("dddd d MMMM yyyy", EnGb)} ({file})";
        var folder = _service.QFolder;
        BtnOpenQ.IsEnabled = folder is not null;

        // The read runs off the UI thread. A null result picks a message: no folder known, folder
        // present but no report yet, or folder not reachable.
        var text = await System.Threading.Tasks.Task.Run(() => _service.ReadDailyReport(date));
        if (date != _date)
        {
            return;
        }

        TxtReport.Text = text
            ?? (folder is null
                ? "No Q folder is known for this farm."
                : Directory.Exists(folder)
                    ? "The server has not written the report for this day yet."
                    : folder + " is not available on this computer.");
    }

    /// <summary>
    /// Builds a new brush on each call.
    /// </summary>
    private static Brush Muted() => new SolidColorBrush(Color.FromRgb(156, 163, 175));

    private static System.Windows.Controls.TextBlock Muted(string text) => new()
    {
        Text = text,
        Foreground = Muted(),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    };

    private static System.Windows.Controls.TextBlock Heading(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 10, 0, 4)
    };

    private sealed partial class SectionItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Id and Label are fixed at construction; Count and CountBackground can change only from
        /// inside the class.
        /// </summary>
        public SectionItem(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }

        public string Count { get; private set; } = "0";
        public Brush CountBackground { get; private set; } = Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
