using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syderio.Helpers;

namespace Syderio.Modules.FarmGent.Views;

/// <summary>
/// The day's pictures one at a time, full size, starting at the one clicked. Previous and Next
/// (or the arrow keys) step through them; Escape closes.
/// </summary>
public sealed class FarmGentPictureViewer : Window
{
    private readonly IReadOnlyList<FarmPictureItem> _items;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _caption = new() { Foreground = Brushes.White, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)), TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Button _previous = new() { Content = "Previous", Padding = new Thickness(10, 4, 10, 4) };
    private readonly Button _next = new() { Content = "Next", Padding = new Thickness(10, 4, 10, 4) };
    private CancellationTokenSource? _loading;
    private int _index;

    public FarmGentPictureViewer(Window? owner, string title, IReadOnlyList<FarmPictureItem> items, int index)
    {
        _items = items;
        _index = Math.Clamp(index, 0, items.Count - 1);
        Owner = owner;
        Title = title;
        Width = 1000;
        Height = 720;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(21, 21, 33));

        var bar = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(_previous, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        bar.Children.Add(_previous);
        bar.Children.Add(_next);
        bar.Children.Add(_caption);
        _previous.Click += (_, _) => Show(_index - 1);
        _next.Click += (_, _) => Show(_index + 1);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        var stage = new Grid();
        stage.Children.Add(_image);
        stage.Children.Add(_status);
        root.Children.Add(stage);
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left) Show(_index - 1);
            else if (e.Key == Key.Right) Show(_index + 1);
            else if (e.Key == Key.Escape) Close();
        };
        Closed += (_, _) => _loading?.Cancel();
        Loaded += (_, _) => Show(_index);
    }

    private async void Show(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        _index = index;
        _loading?.Cancel();
        var loading = _loading = new CancellationTokenSource();
        var item = _items[index];
        _caption.Text = $"{item.Name} ({index + 1} of {_items.Count})";
        _previous.IsEnabled = index > 0;
        _next.IsEnabled = index < _items.Count - 1;
        _image.Source = null;
        _status.Text = item.Status?.Invoke() ?? "Loading...";
        _status.Visibility = Visibility.Visible;
        try
        {
            byte[]? bytes = item.Path is { } path
                ? await Task.Run(() => File.ReadAllBytes(path), loading.Token)
                : item.LoadBytes is { } load ? await load(loading.Token) : null;
            // A newer picture was asked for while this one loaded.
            if (loading.IsCancellationRequested) return;
            if (bytes is null)
            {
                _status.Text = "This picture could not be fetched.";
                return;
            }
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes, writable: false);
            image.EndInit();
            image.Freeze();
            _image.Source = image;
            _status.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent could not show the picture {item.Name}: {ex.Message}");
            if (!loading.IsCancellationRequested) _status.Text = "This picture could not be shown.";
        }
    }
}
