/*
 * Hosts the FloBooks web app in an embedded WebView2 under a title bar with Reload and Open in
 * browser buttons. Whenever there is no page to show, a message panel takes the page's place.
 * LoadAsync drives each attempt: it reads the setting through the supplied delegate, resolves an
 * address, probes it, starts the web view through EnsureWebAsync and navigates. The outcome
 * arrives later in OnNavigationCompleted, which chooses between the page and a message. The event
 * handlers use the address in _url to judge certificates and to decide which links stay in the
 * panel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Syderio.Modules.FloBooks.Views;

// The in-app web surface for FloBooks.
//
// A failure never renders a broken page: if FloBooks cannot be reached or the web view cannot
// start, the panel shows a plain message and a retry action instead.
// A certificate problem is only waved through where FloBooksLink allows it for the current address.
public sealed class FloBooksView : UserControl
{
    /// <summary>
    /// Called on every load rather than once, so a changed setting takes effect at the next Reload
    /// or Try again.
    /// </summary>
    private readonly Func<string> _readSetting;
    private readonly WebView2 _web;
    private readonly Border _messagePanel;
    private readonly TextBlock _message;
    private readonly Button _retry;
    /// <summary>
    /// Holds the address last resolved by LoadAsync. It starts at a built-in address so Open in
    /// browser has a target before the first load.
    /// </summary>
    private string _url;
    /// <summary>
    /// Set only after the web view has started and its handlers are attached. A failed start leaves
    /// it false, so the next load tries again.
    /// </summary>
    private bool _webReady;
    /// <summary>
    /// Guards LoadAsync against re-entry: a click that arrives while a load is awaiting is ignored,
    /// not queued.
    /// </summary>
    private bool _loading;

    public FloBooksView(Func<string> readSetting)
    {
        _readSetting = readSetting;
        Background = Brushes.White;
        _url = "https://office-pc.example:5180";

        // The web view stays hidden until there is a page worth showing.
        _web = new WebView2 { Visibility = Visibility.Collapsed };

        _message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
            TextAlignment = TextAlignment.Center,
            MaxWidth = 480,
        };
        _retry = new Button { Content = "Try again", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        _retry.Click += async (_, _) => await LoadAsync(force: true);

        var openOutside = new Button { Content = "Open in browser", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        // Prefers the page the web view is on now, so the user's current FloBooks page opens.
        // Falls back to _url when there is no source yet.
        openOutside.Click += (_, _) => OpenOutside(_web.Source?.ToString() ?? _url);

        var reload = new Button { Content = "Reload", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        // Reload and Try again both force a fresh probe and navigation, even when the same address
        // is already showing.
        reload.Click += async (_, _) => await LoadAsync(force: true);

        var title = new TextBlock
        {
            Text = "FloBooks",
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
        };
        var caption = new TextBlock
        {
            Text = "Your books, from bank statements to financials",
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0xB5, 0xFD)),
        };

        var header = new DockPanel { Margin = new Thickness(12, 6, 8, 6), LastChildFill = false };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(title);
        left.Children.Add(caption);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(reload);
        right.Children.Add(openOutside);
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        header.Children.Add(left);
        header.Children.Add(right);

        var messageStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        messageStack.Children.Add(_message);
        messageStack.Children.Add(_retry);
        // Shares grid row 1 with the web view. ShowMessage and OnNavigationCompleted set both
        // visibilities together, so the message and the page swap places.
        _messagePanel = new Border { Child = messageStack, Background = Brushes.White };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var bar = new Border { Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x3E)), Child = header };
        Grid.SetRow(bar, 0);
        Grid.SetRow(_web, 1);
        Grid.SetRow(_messagePanel, 1);
        root.Children.Add(bar);
        root.Children.Add(_web);
        root.Children.Add(_messagePanel);
        Content = root;

        ShowMessage("Opening FloBooks…", retry: false);
        // Loaded can fire again each time the control re-enters the visual tree. With force:
        // false, LoadAsync skips the work when the same address is already on screen.
        Loaded += async (_, _) => await LoadAsync(force: false);
    }

    public async Task LoadAsync(bool force)
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var url = FloBooksLink.ResolveUrl(_readSetting());
            // Skips only when nothing would change: the web view has started, the page is visible
            // and the address matches ignoring case. A page hidden behind a message is always
            // loaded again.
            if (!force && _webReady && _web.Visibility == Visibility.Visible && string.Equals(url, _url, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _url = url;
            ShowMessage("Opening FloBooks…", retry: false);

            // The probe runs before the web view is touched. An unreachable server therefore gets
            // the network hint rather than a browser error, and the runtime is not started for
            // nothing.
            var probe = await FloBooksLink.ProbeAsync(url, FloBooksLink.ProbeTimeout);
            Logger.Info("[FloBooks] " + probe.Describe(url));
            if (!probe.Reachable)
            {
                ShowMessage("FloBooks can't be reached. Check you're on the office network or Tailscale is switched on.", retry: true);
                return;
            }
            // EnsureWebAsync shows its own message on failure, so this only stops.
            if (!await EnsureWebAsync())
            {
                return;
            }
            // Navigate returns at once. The opening message stays up until OnNavigationCompleted
            // reports the result.
            _web.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloBooks] load: " + ex.Message);
            // Any other failure, including one from ResolveUrl or the probe, ends in the same
            // retryable message.
            ShowMessage("FloBooks can't be reached. Check you're on the office network or Tailscale is switched on.", retry: true);
        }
        finally
        {
            // Cleared in finally, so neither an exception nor an early return locks out later
            // loads.
            _loading = false;
        }
    }

    private async Task<bool> EnsureWebAsync()
    {
        if (_webReady)
        {
            return true;
        }
        try
        {
            // Created before the environment because the environment uses this folder as its user
            // data folder, which keeps the browser profile between runs.
            Directory.CreateDirectory(FloBooksLink.WebProfileFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: FloBooksLink.WebProfileFolder);
            await _web.EnsureCoreWebView2Async(environment);

            var core = _web.CoreWebView2;
            core.Settings.IsPasswordAutosaveEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            // These handlers are attached only here; the _webReady check above keeps them from
            // being added twice.
            core.ServerCertificateErrorDetected += OnCertificateError;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindow;
            core.NavigationCompleted += OnNavigationCompleted;
            _webReady = true;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloBooks] web view: " + ex.Message);
            // The missing-runtime case is recognised by type name, which gives it its own message
            // without referencing the exception type.
            var missingRuntime = ex.GetType().Name.Contains("WebView2RuntimeNotFound", StringComparison.Ordinal);
            ShowMessage(missingRuntime
                ? "FloBooks needs the Microsoft Edge WebView2 Runtime, which is not on this PC. Use Open in browser for now."
                : "FloBooks could not open inside Syderio. Use Open in browser for now.", retry: true);
            return false;
        }
    }

    private void OnCertificateError(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // Judged against the address FloBooks was opened at, not against the page that raised the
        // error.
        var trusted = FloBooksLink.AllowCertificateFor(_url, e.RequestUri);
        // AlwaysAllow lets this certificate through for the rest of the session. Default leaves
        // WebView2 to handle the error as usual.
        e.Action = trusted ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Default;
        if (!trusted)
        {
            Logger.Warn($"[FloBooks] certificate refused for {e.RequestUri} ({e.ErrorStatus})");
        }
    }

    // A link that leaves FloBooks does not navigate the panel away; it opens outside the app.
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Links that StaysInside accepts navigate as normal. Any other link is cancelled and
        // handed to OpenOutside.
        if (FloBooksLink.StaysInside(_url, e.Uri))
        {
            return;
        }
        e.Cancel = true;
        OpenOutside(e.Uri);
    }

    private void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marked handled in every case, so WebView2 opens no window of its own. Inside links load
        // in the panel instead.
        e.Handled = true;
        if (FloBooksLink.StaysInside(_url, e.Uri))
        {
            _web.CoreWebView2.Navigate(e.Uri);
            return;
        }
        OpenOutside(e.Uri);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A cancelled navigation, such as one that OnNavigationStarting sent outside, counts as
        // success, so the page stays rather than an error.
        if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            _web.Visibility = Visibility.Visible;
            _messagePanel.Visibility = Visibility.Collapsed;
            return;
        }
        Logger.Warn("[FloBooks] page did not load: " + e.WebErrorStatus);
        ShowMessage("FloBooks can't be reached. Check you're on the office network or Tailscale is switched on.", retry: true);
    }

    private void ShowMessage(string text, bool retry)
    {
        _message.Text = text;
        _retry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        _messagePanel.Visibility = Visibility.Visible;
        // The web view is collapsed as well, so the message is never drawn beneath a page.
        _web.Visibility = Visibility.Collapsed;
    }

    private static void OpenOutside(string? url)
    {
        try
        {
            // Only absolute http, https and mailto addresses are launched; anything else is
            // dropped without a word.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeMailto))
            {
                FloBooksLink.LaunchInDefaultBrowser(url!);
            }
        }
        catch (Exception ex)
        {
            // Launch failures are only logged, so a click or a link never throws from here.
            Logger.Warn("[FloBooks] open outside: " + ex.Message);
        }
    }
}
