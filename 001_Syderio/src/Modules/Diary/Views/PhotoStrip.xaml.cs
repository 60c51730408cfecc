/*
 * Shows a row of photo thumbnails for one diary target and opens the lightbox when a thumbnail is
 * clicked. LoadAsync switches between the empty message and the scroller, wraps each photo in a
 * PhotoVm bound to Items, then downloads every thumbnail concurrently from the diary-photos
 * bucket. Each download is decoded by BytesToBitmap, which turns the image to its EXIF
 * orientation, and the result is assigned to its PhotoVm, whose change notification refreshes the
 * bound image. Clicks depend on LoadAsync having run, because Photo_Click uses the stored target
 * and view-model list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Thumbnail photo strip used in each entry's detail region. Loads thumbnails
/// in parallel and opens the photo lightbox on click.
/// </summary>
public partial class PhotoStrip : UserControl
{
    /// <summary>
    /// Bucket name sent with every thumbnail path to StorageHelper.
    /// </summary>
    private const string Bucket = "diary-photos";
    private readonly StorageHelper _storage;
    /// <summary>
    /// Set by LoadAsync; while it is null, clicks on thumbnails are ignored.
    /// </summary>
    private DiaryTarget? _target;
    /// <summary>
    /// Replaced on each non-empty load, and its order gives the index handed to the lightbox.
    /// </summary>
    private List<PhotoVm> _vms = new();

    public PhotoStrip(StorageHelper storage)
    {
        InitializeComponent();
        _storage = storage;
    }

    public async Task LoadAsync(IReadOnlyList<DiaryPhoto> photos, DiaryTarget target)
    {
        _target = target;

        if (photos.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            Scroller.Visibility  = Visibility.Collapsed;
            // Clearing the source removes the thumbnails of any earlier load.
            Items.ItemsSource    = null;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        Scroller.Visibility  = Visibility.Visible;

        _vms = photos.Select(p => new PhotoVm(p)).ToList();
        Items.ItemsSource = _vms;

        // Fire all thumbnail downloads in parallel; each updates its own VM.
        await Task.WhenAll(_vms.Select(LoadThumbAsync));
    }

    private async Task LoadThumbAsync(PhotoVm vm)
    {
        // A photo with no thumbnail path gets no download and keeps a null Thumbnail.
        if (string.IsNullOrWhiteSpace(vm.Photo.ThumbnailPath)) return;
        var bytes = await _storage.DownloadBytesAsync(Bucket, vm.Photo.ThumbnailPath!);
        if (bytes is null) return;
        var bmp = BytesToBitmap(bytes);
        // Assigning through the property raises PropertyChanged, so the bound image updates as
        // each download finishes.
        vm.Thumbnail = bmp;
    }

    internal static BitmapSource BytesToBitmap(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // OnLoad reads all pixels up front, so the bitmap stays valid after the MemoryStream is
        // disposed at the end of the method.
        var first = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        // Read the EXIF orientation; unreadable metadata means no turn.
        ushort orientation = 1;
        try
        {
            if (first.Metadata is BitmapMetadata meta
                && meta.ContainsQuery("System.Photo.Orientation")
                && meta.GetQuery("System.Photo.Orientation") is ushort u)
            {
                orientation = u;
            }
        }
        catch { }

        // 6 = rotate 90° CW, 3 = 180°, 8 = 90° CCW; everything else needs no turn.
        double degrees = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (degrees == 0)
        {
            // A frozen bitmap is immutable and can be used from any thread.
            first.Freeze();
            return first;
        }

        // Example: orientation 6 maps to 90 degrees, so a 4000x3000 frame comes out as a 3000x4000
        // bitmap.
        var rotated = new TransformedBitmap(first, new System.Windows.Media.RotateTransform(degrees));
        rotated.Freeze();
        return rotated;
    }

    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the DiaryPhoto it shows.
        if (sender is not Button btn || btn.Tag is not DiaryPhoto photo || _target is null) return;

        var allPhotos = _vms.Select(v => v.Photo).ToList();
        // Position of the clicked photo in the strip, e.g. the third thumbnail gives index 2.
        var index = allPhotos.IndexOf(photo);

        var lightbox = new PhotoLightbox(_storage, _target, allPhotos, index) { Owner = Window.GetWindow(this) };
        lightbox.ShowDialog();
    }

    public sealed class PhotoVm : INotifyPropertyChanged
    {
        private BitmapSource? _thumb;

        public PhotoVm(DiaryPhoto p) => Photo = p;
        public DiaryPhoto Photo { get; }

        public BitmapSource? Thumbnail
        {
            get => _thumb;
            set { _thumb = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail))); }
        }
        /// <summary>
        /// The caption is hidden when it is null, empty or whitespace.
        /// </summary>
        public Visibility HasCaptionVisibility => string.IsNullOrWhiteSpace(Photo.Caption) ? Visibility.Collapsed : Visibility.Visible;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
