using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Syderio.Services;

/// <summary>
/// The result of testing the FloBooks server, kept so a refusal can say what
/// went wrong instead of only ever saying "can't be reached".
/// </summary>
public sealed record FloBooksProbe(bool Reachable, TimeSpan Took, string Detail)
{
    /// <summary>
    /// A plain sentence for the log and a helpdesk call, e.g.
    /// "not reachable at url in 2000 ms: try 1 ...".
    /// </summary>
    public string Describe(string url) =>
        $"{(Reachable ? "reachable" : "not reachable")} at {url} in {(int)Took.TotalMilliseconds} ms" +
        (string.IsNullOrEmpty(Detail) ? "" : ": " + Detail);
}

/// <summary>
/// Where the FloBooks server lives, whether it can be reached right now, and
/// how it is opened. FloBooks runs on a server only, so opening it refuses
/// while the server cannot be reached.
/// </summary>
public static class FloBooksLink
{
    /// <summary>
    /// App settings key for a different address.
    /// </summary>
    public const string SettingKey = "flobooks.url";

    /// <summary>
    /// Used whenever the setting is missing or is not an http or https address.
    /// </summary>
    public const string DefaultUrl = "https://books.example:5180";

    public const string Title    = "FloBooks";
    public const string Subtitle = "Your books, from bank statements to financials";
    public const string UnreachableMessage =
        "FloBooks can't be reached. Check you're on the office network or Tailscale is switched on.";

    /// <summary>
    /// Where the web view keeps its profile for FloBooks, separate from other windows.
    /// </summary>
    public static string WebProfileFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Syderio", "WebView2", Title);

    /// <summary>
    /// Socket connect attempts before the server is reported unreachable.
    /// </summary>
    public const int ProbeAttempts = 2;

    /// <summary>
    /// The setting if it is a usable web address, otherwise the default.
    /// </summary>
    public static string ResolveUrl(string? setting)
    {
        var s = (setting ?? "").Trim();
        // The trimmed setting is returned as typed, not the parsed Uri's normalised form.
        return Uri.TryCreate(s, UriKind.Absolute, out var u) &&
               (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? s
            : DefaultUrl;
    }

    /// <summary>
    /// Whether a navigation should open in the window itself: same scheme,
    /// host and port, or an about:, data: or blob: address.
    /// </summary>
    public static bool StaysInside(string floBooksUrl, string target)
    {
        // An unparsable address on either side keeps the navigation out of the window.
        if (!Uri.TryCreate(floBooksUrl, UriKind.Absolute, out var home)) return false;
        if (!Uri.TryCreate(target, UriKind.Absolute, out var there))      return false;

        // about:, blob: and data: URIs never leave the page.
        if (there.Scheme == "about" || there.Scheme == "data" || there.Scheme == "blob") return true;

        return string.Equals(home.Scheme, there.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(home.Host,   there.Host,   StringComparison.OrdinalIgnoreCase) &&
               home.Port == there.Port;
    }

    /// <summary>
    /// Whether to override a certificate problem for a request: only over
    /// HTTPS and only for the FloBooks address the window was opened on.
    /// </summary>
    public static bool AllowCertificateFor(string floBooksUrl, string requestUri) =>
        Uri.TryCreate(requestUri, UriKind.Absolute, out var there) &&
        there.Scheme == Uri.UriSchemeHttps &&
        StaysInside(floBooksUrl, requestUri);

    /// <summary>
    /// Per attempt, not in total: two attempts can take about 4 seconds before reporting
    /// unreachable.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Tests whether the server accepts a connection, trying up to
    /// <paramref name="attempts"/> times, each with its own timeout. The
    /// <paramref name="connect"/> seam replaces the real socket connect.
    /// </summary>
    public static async Task<FloBooksProbe> ProbeAsync(
        string url,
        TimeSpan timeout,
        Func<string, int, CancellationToken, Task>? connect = null,
        int attempts = ProbeAttempts)
    {
        var sw = Stopwatch.StartNew();
        // Anything other than http or https fails at once without a connect attempt.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
            return new FloBooksProbe(false, sw.Elapsed, "not a web address");

        connect ??= ConnectAsync;

        var detail = "";
        // At least one attempt is made even when attempts is zero or negative.
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            // A fresh token per attempt, so each try gets the full timeout.
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await connect(u.Host, u.Port, cts.Token).ConfigureAwait(false);
                // A success after a failure keeps the earlier reasons, e.g. "answered on try 2
                // after: try 1 no answer within 2000 ms".
                return new FloBooksProbe(true, sw.Elapsed,
                    i == 0 ? "" : $"answered on try {i + 1} after: {detail}");
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException or ArgumentException)
            {
                // Other exception types are not caught and reach the caller instead of counting as
                // unreachable.
                var reason = ex is OperationCanceledException
                    ? $"no answer within {(int)timeout.TotalMilliseconds} ms"
                    : ex.GetType().Name + ": " + ex.Message;
                detail = detail.Length == 0 ? $"try {i + 1} {reason}" : detail + $"; try {i + 1} {reason}";
            }
        }
        return new FloBooksProbe(false, sw.Elapsed, detail);
    }

    private static async Task ConnectAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();      // Fresh socket every attempt: never reuses a dead one.
        await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Yes/no reachability test; see <see cref="ProbeAsync"/>.
    /// </summary>
    public static async Task<bool> IsReachableAsync(string url, TimeSpan timeout) =>
        (await ProbeAsync(url, timeout).ConfigureAwait(false)).Reachable;

    /// <summary>
    /// The one door for opening FloBooks: check that the server is there
    /// first, and only then hand the address on. Returns the message to show
    /// when it isn't, otherwise null.
    /// </summary>
    public static async Task<string?> OpenAsync(string? setting, Func<string, Task<bool>> probe, Action<string> launch)
    {
        var url = ResolveUrl(setting);
        // The address is probed before launch, so launch is never called for an unreachable
        // server.
        if (!await probe(url)) return UnreachableMessage;
        launch(url);
        return null;
    }

    /// <summary>
    /// Opens FloBooks in the computer's default browser.
    /// </summary>
    public static void LaunchInDefaultBrowser(string url)
    {
        // UseShellExecute makes the shell open the address instead of treating it as a file.
        var start = new ProcessStartInfo(url) { UseShellExecute = true };
        // Process.Start can return null when the shell reuses an existing process; the handle is
        // not needed either way.
        Process.Start(start)?.Dispose();
    }
}
