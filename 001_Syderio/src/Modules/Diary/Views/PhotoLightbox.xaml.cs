using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// On-demand full-resolution viewer for a diary's photos (strip stays low-res).
/// Prefers the local OneDrive folder copy when reachable, falls back to the
/// diary-photos bucket's full-res object. Read-only: no caption editing,
/// no move/delete — the strip owns all of that.
/// </summary>
public partial class PhotoLightbox : Window
{
    private const string Bucket = "diary-photos";

    private readonly StorageHelper _storage;
    private readonly DiaryTarget _target;
    private readonly IReadOnlyList<DiaryPhoto> _photos;
    private int _index;

    // Set when the local OneDrive file wasn't there — lets a final miss say
    // "here's where it was expected" instead of a bare placeholder.
    private string? _lastMissingLocalPath;

    // Bumped for each ShowCurrentAsync call so an older load that finishes late is dropped.
    private int _loadGeneration;

    public PhotoLightbox(StorageHelper storage, DiaryTarget target,
                         IReadOnlyList<DiaryPhoto> photos, int startIndex)
    {
        InitializeComponent();
        _storage = storage;
        _target = target;
        _photos = photos;
        // Keeps the index in range for any startIndex; with an empty list it becomes 0 and
        // ShowCurrentAsync returns before indexing.
        _index = Math.Clamp(startIndex, 0, Math.Max(0, photos.Count - 1));

        Loaded += async (_, _) => await ShowCurrentAsync();
    }

    private async Task ShowCurrentAsync()
    {
        // Must run before _photos[_index], which would throw on an empty list.
        if (_photos.Count == 0)
        {
            TxtStatus.Text = "No photos to show.";
            TxtStatus.Visibility = Visibility.Visible;
            return;
        }

        var generation = ++_loadGeneration;
        var photo = _photos[_index];

        Title = $"Photo {_index + 1} of {_photos.Count}";
        BtnPrev.IsEnabled = _index > 0;
        BtnNext.IsEnabled = _index < _photos.Count - 1;
        TxtCaption.Text = string.IsNullOrWhiteSpace(photo.Caption) ? "" : photo.Caption;
        TxtMeta.Text = BuildMeta(photo);

        // The previous image is cleared first so a slow load never shows the prior photo under the
        // new title and caption.
        ImgPhoto.Source = null;
        TxtStatus.Text = "Loading…";
        TxtStatus.Visibility = Visibility.Visible;
        // Reset for each photo so a missing-file message from an earlier photo cannot carry over.
        _lastMissingLocalPath = null;

        var bmp = await ResolveBitmapAsync(photo);
        if (generation != _loadGeneration) return;
        if (bmp == null)
        {
            // Neither full-res route had it. Fall back to the bucket thumbnail so
            // the actual photo still shows instead of a bare "Photo unavailable".
            TxtStatus.Text = "Full-res unavailable. Loading thumbnail…";
            // The thumbnail is a last resort; if it also fails, the missing-local-path message or
            // "Photo unavailable" follows.
            if (!string.IsNullOrWhiteSpace(photo.ThumbnailPath))
            {
                var thumbBytes = await _storage.DownloadBytesAsync(Bucket, photo.ThumbnailPath!);
                if (generation != _loadGeneration) return;
                if (thumbBytes != null) bmp = PhotoStrip.BytesToBitmap(thumbBytes);
            }
        }

        if (bmp != null)
        {
            ImgPhoto.Source = bmp;
            TxtStatus.Visibility = Visibility.Collapsed;
        }
        else if (_lastMissingLocalPath != null)
        {
            // The local file was expected here but is missing, so point the
            // curator to the relink flow instead of a bare miss.
            TxtStatus.Text = $"Not found at {_lastMissingLocalPath} — has it moved? Relink the project's folders in Settings → Projects.";
        }
        else
        {
            TxtStatus.Text = "Photo unavailable.";
        }
    }

    /// <summary>
    /// Local OneDrive copy first (fast, works offline), full-res bucket download
    /// second. A local read failure falls through to the bucket rather than
    /// surfacing a raw exception — the UI stays calm.
    /// </summary>
    private async Task<BitmapSource?> ResolveBitmapAsync(DiaryPhoto photo)
    {
        // The local path is only tried when both the folder and filename are known; otherwise it
        // goes straight to the bucket.
        if (!string.IsNullOrWhiteSpace(_target.SavePath)
            && !string.IsNullOrWhiteSpace(photo.OneDriveFilename))
        {
            var localPath = Path.Combine(_target.SavePath!, photo.OneDriveFilename!);
            if (File.Exists(localPath))
            {
                try
                {
                    var bytes = await File.ReadAllBytesAsync(localPath);
                    return PhotoStrip.BytesToBitmap(bytes);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PhotoLightbox local-read failed: {ex.Message}");
                }
            }
            else
            {
                // Only a file that does not exist is recorded; a file that exists but fails to
                // read just falls through to the bucket.
                _lastMissingLocalPath = localPath;
            }
        }

        if (!string.IsNullOrWhiteSpace(photo.FullResPath))
        {
            var bytes = await _storage.DownloadBytesAsync(Bucket, photo.FullResPath!);
            if (bytes != null) return PhotoStrip.BytesToBitmap(bytes);
        }

        return null;
    }

    private static string BuildMeta(DiaryPhoto p)
    {
        var parts = new List<string>();
        if (p.CapturedAt is { } at)
            parts.Add($"captured {at.ToLocalTime():g}");
        if (p.FullResBytes is { } bytes and > 0)
            parts.Add($"{bytes / 1024} KB");
        // GPS is shown only when both coordinates are present.
        if (p.GpsLat is { } lat && p.GpsLon is { } lon)
            parts.Add($"GPS {lat:0.0000}, {lon:0.0000}");
        if (!string.IsNullOrWhiteSpace(p.OneDriveFilename))
            parts.Add($"file {p.OneDriveFilename}");
        return string.Join("  ·  ", parts);
    }

    private async void BtnPrev_Click(object sender, RoutedEventArgs e)
    {
        if (_index <= 0) return;
        _index--;
        await ShowCurrentAsync();
    }

    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_index >= _photos.Count - 1) return;
        _index++;
        await ShowCurrentAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left:
                // Marked handled so the arrow keys step photos instead of moving focus between
                // buttons.
                e.Handled = true;
                await Step(-1);
                break;
            case Key.Right:
                e.Handled = true;
                await Step(1);
                break;
            case Key.Escape:
                Close();
                break;
        }
    }

    private async Task Step(int delta)
    {
        var next = _index + delta;
        // Out-of-range steps are ignored, so Left on the first photo and Right on the last do
        // nothing.
        if (next < 0 || next >= _photos.Count) return;
        _index = next;
        await ShowCurrentAsync();
    }
}
