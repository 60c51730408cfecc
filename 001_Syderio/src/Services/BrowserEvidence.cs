using System.Text.RegularExpressions;

namespace Syderio.Services;

/// <summary>
/// Best visible web address from browser chrome/window title. The domain and
/// project URL remain separate: a host says which site, while the URL can
/// identify a project within that site.
/// </summary>
public static class BrowserEvidence
{
    public static string? DomainOf(string? value)
    {
        var url = (value ?? "").Trim();
        // Window titles with spaces are not treated as addresses.
        if (url.Length == 0 || url.Any(char.IsWhiteSpace)) return null;
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) url = url[(scheme + 3)..];
        var end = url.IndexOfAny(['/', '?', '#']);
        if (end >= 0) url = url[..end];
        // Anything before the last '@' is user info, removed so the host is not taken from it.
        var auth = url.LastIndexOf('@');
        if (auth >= 0) url = url[(auth + 1)..];
        // This cut happens after the path is removed, so only a port suffix on the host is
        // stripped.
        var port = url.LastIndexOf(':');
        if (port >= 0) url = url[..port];
        url = url.Trim('.').ToLowerInvariant();
        if (url == "localhost") return url;
        // Requires at least one dot and a letters-only last label of two or more, so "example.com"
        // passes but a bare word or an IP address returns null.
        return Regex.IsMatch(url, @"^[a-z0-9-]+(\.[a-z0-9-]+)*\.[a-z]{2,}$") ? url : null;
    }

    /// <summary>
    /// Document URLs are retained only for the allow-listed SharePoint and
    /// Google Docs hosts, over https. The query string
    /// is intentionally removed because it can contain credentials or tokens.
    /// </summary>
    public static string? SanitiseProjectUrl(string? value)
    {
        // Plain http and relative values are rejected outright.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
        var host = uri.Host.ToLowerInvariant();
        var allowed = host.EndsWith(".sharepoint.com", StringComparison.Ordinal) ||
                      host == "sharepoint.com" ||
                      host == "docs.google.com";
        if (!allowed) return null;
        // Only scheme, host and unescaped path are rebuilt, so the query string, fragment, user
        // info and port never survive.
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        // Caps the path at 240 characters.
        if (path.Length > 240) path = path[..240];
        return $"https://{host}{path}";
    }
}

/// <summary>
/// Teams meeting detection for reminder suppression, from the window title or
/// a Leave/Hang up button in classic and new Teams. The result is cached for
/// 15 seconds so the lookup can stay on render hot paths.
/// </summary>
public static class TeamsMeetingDetector
{
    private static readonly object Gate = new();
    private static DateTime _checkedAt;
    private static bool _lastResult;

    /// <summary>Cached result for up to 15 seconds. The probe runs off the caller
    /// thread and gets one second, so a wedged automation query cannot stall rendering.</summary>
    public static bool IsActive()
    {
        lock (Gate)
        {
            // Within 15 seconds of the last probe the cached answer is returned without any
            // process or automation work.
            if (DateTime.Now - _checkedAt < TimeSpan.FromSeconds(15)) return _lastResult;
            // The timestamp is set before probing, so a slow or failed probe is not retried for
            // another 15 seconds.
            _checkedAt = DateTime.Now;
            var probe = Task.Run(Probe);
            // A probe that does not finish within one second counts as no meeting and keeps
            // running in the background.
            _lastResult = probe.Wait(TimeSpan.FromSeconds(1)) && probe.Result;
            return _lastResult;
        }
    }

    private static bool Probe()
    {
        foreach (var name in new[] { "ms-teams", "Teams" })
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
        using (p)
        {
            try
            {
                var title = p.MainWindowTitle ?? "";
                // Any title containing "call" or "meeting" counts, which is a cheaper check than
                // walking the automation tree.
                if (title.Contains("meeting", StringComparison.OrdinalIgnoreCase) || title.Contains("call", StringComparison.OrdinalIgnoreCase)) return true;
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                var root = System.Windows.Automation.AutomationElement.FromHandle(p.MainWindowHandle);
                if (root == null) continue;
                foreach (System.Windows.Automation.AutomationElement button in root.FindAll(
                    System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.PropertyCondition(
                        System.Windows.Automation.AutomationElement.ControlTypeProperty,
                        System.Windows.Automation.ControlType.Button)))
                {
                    var text = "";
                    // Reading a button's name can throw while the window changes, so it falls back
                    // to empty text.
                    try { text = button.Current.Name ?? ""; } catch { }
                    if (text.StartsWith("Leave", StringComparison.OrdinalIgnoreCase) || text.StartsWith("Hang up", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
        }
        return false;
    }
}
