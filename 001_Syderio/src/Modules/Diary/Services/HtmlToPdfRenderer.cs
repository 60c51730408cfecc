using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Renders an HTML string to a PDF file via a hidden WebView2 host window.
/// WebView2's PrintToPdfAsync is single-shot per content load, and concurrent
/// renders on the same control race the NavigationCompleted events — so all
/// renders are gated through a single SemaphoreSlim and share one persistent
/// hidden window.
///
/// The window is created lazily on first use.
/// </summary>
public static class HtmlToPdfRenderer
{
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static Window? _hostWindow;
    private static WebView2? _webView;

    public static async Task RenderAsync(string html, string destPath)
    {
        // Held across all retries, so a wedged render blocks every other caller for up to three
        // timeouts plus delays.
        await _gate.WaitAsync();
        try
        {
            Exception? last = null;
            // Three attempts with waits of 500 ms and 1000 ms after the first two failures.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await RenderOnceAsync(html, destPath);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Logger.Warn($"HtmlToPdfRenderer attempt {attempt} failed: {ex.Message}");
                    // Tear down and start a fresh WebView on second failure —
                    // once it's wedged, retrying on the same instance just
                    // doubles the wedge time.
                    if (attempt == 2) DisposeRenderer();
                    await Task.Delay(500 * attempt);
                }
            }
            // Rethrows the last failure after the third attempt; the earlier ones are only logged.
            if (last != null) throw last;
        }
        finally { _gate.Release(); }
    }

    private static async Task RenderOnceAsync(string html, string destPath)
    {
        await EnsureRendererAsync();
        var wv = _webView!;

        // The handler detaches itself on first fire so a later navigation on the shared control
        // cannot complete this render's task.
        var navTcs = new TaskCompletionSource<bool>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
        handler = (_, e) =>
        {
            wv.NavigationCompleted -= handler!;
            navTcs.TrySetResult(e.IsSuccess);
        };
        wv.NavigationCompleted += handler;

        wv.NavigateToString(html);

        // NavigationCompleted normally fires within a few hundred ms for
        // self-contained HTML. The 20s ceiling is a belt-and-braces fallback
        // for rare cases (slow disk under AV scan, etc.).
        var winner = await Task.WhenAny(navTcs.Task, Task.Delay(TimeSpan.FromSeconds(20)));
        // The handler is removed on timeout too, or a late NavigationCompleted would land on a
        // finished task.
        if (winner != navTcs.Task)
        {
            wv.NavigationCompleted -= handler;
            throw new TimeoutException("WebView2 navigation timed out");
        }
        if (!await navTcs.Task)
            throw new InvalidOperationException("WebView2 navigation failed");

        // Tiny settling delay — NavigationCompleted can fire before all
        // images / webfonts have decoded if the HTML references external
        // resources. NavigateToString content is fully self-contained, so
        // this is mostly insurance against future inline-image additions.
        await Task.Delay(250);

        // Page size is in inches: 8.27 × 11.69 is A4, leaving a 7.27 × 10.69 printable area inside
        // the half-inch margins.
        var settings = wv.CoreWebView2.Environment.CreatePrintSettings();
        settings.PageWidth              = 8.27;   // A4 portrait in inches
        settings.PageHeight             = 11.69;
        settings.MarginTop              = 0.5;
        settings.MarginBottom           = 0.5;
        settings.MarginLeft             = 0.5;
        settings.MarginRight            = 0.5;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.Orientation            = CoreWebView2PrintOrientation.Portrait;

        var ok = await wv.CoreWebView2.PrintToPdfAsync(destPath, settings);
        if (!ok) throw new InvalidOperationException("WebView2 PrintToPdfAsync returned false");
    }

    private static async Task EnsureRendererAsync()
    {
        // Reuses the existing control once its core is initialised; after DisposeRenderer both
        // fields are null and a fresh window is built.
        if (_webView?.CoreWebView2 != null) return;

        // Hidden host window. Must exist before WebView2.EnsureCoreWebView2Async
        // because the WebView2 hosting infrastructure binds itself to a parent
        // window at init time. Window is far off-screen and never shown to the
        // user — off-screen positioning avoids ever flashing on a multi-monitor
        // setup.
        _hostWindow = new Window
        {
            Width           = 800,
            Height          = 1100,
            Left            = -32000,
            Top             = -32000,
            ShowInTaskbar   = false,
            WindowStyle     = WindowStyle.None,
            ShowActivated   = false,
            ResizeMode      = ResizeMode.NoResize,
        };

        _webView = new WebView2();
        _hostWindow.Content = _webView;
        // The window must be shown for the control to load its core, even though it sits
        // off-screen.
        _hostWindow.Show();

        await _webView.EnsureCoreWebView2Async();
    }

    /// <summary>
    /// Each teardown step is guarded on its own so a failing Dispose still lets Close run and the
    /// fields reset.
    /// </summary>
    private static void DisposeRenderer()
    {
        try { _webView?.Dispose(); } catch { }
        try { _hostWindow?.Close(); } catch { }
        _webView    = null;
        _hostWindow = null;
    }
}
