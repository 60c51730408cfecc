/*
 * Builds vector icons for sync storages and returns them as sized Image elements. Nas and
 * GenericCloud each build their drawing once under a shared lock, freeze it and cache it, so later
 * calls return that same instance. Create picks the icon for a StorageKind, taking the OneDrive
 * and Google Drive marks from FloSyncLogos. The CloudProvider overload first maps the provider to
 * a StorageKind and treats any other provider as network storage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;
namespace Syderio.Modules.FloSync.Views;
/// <summary>
/// Icons for sync storages that are not branded cloud services: a network drive, and a generic
/// cloud service. OneDrive and Google Drive use the branded marks in <see cref="FloSyncLogos"/> instead.
/// </summary>
internal static class FloSyncStorageIcons
{
    /// <summary>
    /// The path lies in a 24 by 24 coordinate space, matching the bounds GenericCloud adds, and is
    /// passed through FloSyncLogos.Normalize before parsing.
    /// </summary>
    private const string CloudPath = "M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 "
        + "10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z";
    /// <summary>
    /// One lock guards both caches; the check and the build both happen inside it, so concurrent
    /// first calls still produce a single cached instance.
    /// </summary>
    private static readonly object Gate = new();
    private static DrawingImage? _nas;
    private static DrawingImage? _cloud;
    /// <summary>
    /// A network drive, drawn as three small server chassis, each with a drive slot and a green
    /// status light. Built once and cached.
    /// </summary>
    public static DrawingImage Nas()
    {
        lock (Gate)
        {
            if (_nas is not null) return _nas;
            var drawing = new DrawingGroup();
            drawing.Children.Add(Round(3, 3, 50, 38, 6, Solid("#475569")));
            // Chassis tops step by 9.5 and each is 8 high, leaving a 1.5 gap between them.
            foreach (var top in new[] { 8.5, 18.0, 27.5 })
            {
                drawing.Children.Add(Round(8, top, 40, 8, 2, Solid("#94A3B8")));
                // The slot's centre is top + 3.2 + 0.8 = top + 4, level with the status light's
                // centre.
                drawing.Children.Add(Round(11, top + 3.2, 14, 1.6, 0.8, Solid("#64748B")));
                drawing.Children.Add(new GeometryDrawing(Solid("#22C55E"), null,
                    Frozen(new EllipseGeometry(new Point(43, top + 4), 1.7, 1.7))));
            }
            drawing.Children.Add(Round(17, 38, 22, 3, 1.5, Solid("#334155")));
            // A transparent rectangle fixes the drawing's extent at 56 by 44, so the icon keeps
            // its margins when stretched.
            drawing.Children.Add(Bounds(0, 0, 56, 44));
            // Freezing makes the drawing immutable, which allows the cached image to be shared
            // across threads.
            drawing.Freeze();
            _nas = new DrawingImage(drawing);
            _nas.Freeze();
            return _nas;
        }
    }
    public static DrawingImage GenericCloud()
    {
        lock (Gate)
        {
            if (_cloud is not null) return _cloud;
            var drawing = new DrawingGroup();
            var geometry = Geometry.Parse(FloSyncLogos.Normalize(CloudPath));
            geometry.Freeze();
            drawing.Children.Add(new GeometryDrawing(Solid("#9CA3AF"), null, geometry));
            drawing.Children.Add(Bounds(0, 0, 24, 24));
            drawing.Freeze();
            _cloud = new DrawingImage(drawing);
            _cloud.Freeze();
            return _cloud;
        }
    }
    public static FrameworkElement Create(StorageKind kind, double width, double height)
    {
        // Any kind not listed, not only a generic cloud kind, gets the grey cloud.
        DrawingImage source = kind switch
        {
            StorageKind.OneDrive => FloSyncLogos.Drawing(CloudProvider.OneDrive),
            StorageKind.GoogleDrive => FloSyncLogos.Drawing(CloudProvider.GoogleDrive),
            StorageKind.NetworkStorage => Nas(),
            _ => GenericCloud()
        };
        // Not hit-testable, so clicks pass through to the element that hosts the icon.
        var image = new Image
        {
            Source = source,
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        return image;
    }
    public static FrameworkElement Create(CloudProvider provider, double width, double height)
    {
        // Providers other than OneDrive and Google Drive get the network drive icon, not the
        // generic cloud.
        var kind = provider switch
        {
            CloudProvider.OneDrive => StorageKind.OneDrive,
            CloudProvider.GoogleDrive => StorageKind.GoogleDrive,
            _ => StorageKind.NetworkStorage
        };
        return Create(kind, width, height);
    }
    private static GeometryDrawing Round(double x, double y, double w, double h, double r, Brush fill) =>
        new(fill, null, Frozen(new RectangleGeometry(new Rect(x, y, w, h), r, r)));
    private static GeometryDrawing Bounds(double x, double y, double w, double h) =>
        new(Brushes.Transparent, null, Frozen(new RectangleGeometry(new Rect(x, y, w, h))));
    /// <summary>
    /// Freezes in place and returns the same object, so geometries can be frozen inline inside
    /// constructor calls.
    /// </summary>
    private static T Frozen<T>(T g) where T : Freezable { g.Freeze(); return g; }
    private static Brush Solid(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
