using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Syderio.Services;

/// <summary>
/// What one read of latest.json came to: the outcome, the manifest when there was one, and a
/// sentence saying why.
/// </summary>
public sealed record ManifestRead(ManifestReadOutcome Outcome, CloudReleaseManifest? Manifest, string Detail);

/// <summary>
/// The plumbing the two sources share: ask <c>latest.json</c>, and fetch the installer it names
/// if that is the answer.
/// </summary>
public sealed class ReleaseSource
{
    /// <summary>
    /// The website's download folder. Every name a reader asks for is appended to it.
    /// </summary>
    public const string WebsiteBaseUrl = "https://syderio.example/downloads/";

    /// <summary>
    /// The installer file the website offers.
    /// </summary>
    public const string WebsiteInstallerName = "SydeRio-Setup.exe";

    /// <summary>
    /// The ceiling on latest.json, so that a "manifest" cannot be spent as a large download.
    /// </summary>
    public const int MaximumManifestBytes = 64 * 1024;

    private readonly Func<Task<HttpClient?>> _open;
    private readonly Func<string, string> _url;
    private readonly bool _bustCache;

    private ReleaseSource(UpdateSource kind, string name, string installerName,
                          bool alwaysDemandsSignature, bool bustCache,
                          Func<Task<HttpClient?>> open, Func<string, string> url)
    {
        Kind = kind;
        Name = name;
        InstallerName = installerName;
        AlwaysDemandsSignature = alwaysDemandsSignature;
        _bustCache = bustCache;
        _open = open;
        _url = url;
    }

    public UpdateSource Kind { get; }

    /// <summary>"the release bucket" / "the website" - for the messages and for the audit reading
    /// why a check failed.</summary>
    public string Name { get; }

    /// <summary>The installer file this source is asked for.</summary>
    public string InstallerName { get; }

    /// <summary>Whether an offer from this source must always carry a signature.</summary>
    public bool AlwaysDemandsSignature { get; }

    /// <summary>The bucket, read with the signed-in session. The token is refreshed before each
    /// request, and nothing is asked while no one is signed in.</summary>
    public static ReleaseSource Bucket(Func<SupabaseClient?> client) => new(
        UpdateSource.Bucket, "the release bucket", "Syderio-Setup.exe", false, false,
        async () =>
        {
            var c = client();
            if (c is null || !c.IsSignedIn) return null;
            await c.EnsureFreshTokenAsync().ConfigureAwait(false);
            return c.CreateAuthenticatedHttp();
        },
        name => "/storage/v1/object/authenticated/syderio-releases/" + Uri.EscapeDataString(name));

    /// <summary>
    /// The website. A fresh client every call, because it is anonymous and holds no session.
    /// </summary>
    /// <remarks>
    /// The address must be https and end with a slash, because every name is appended to it.
    /// </remarks>
    public static ReleaseSource Website(Func<HttpClient>? http = null,
                                        string baseUrl = WebsiteBaseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || !baseUrl.EndsWith('/'))
            throw new ArgumentException("The website address must be an https address that ends with a slash.", nameof(baseUrl));

        return new(
            UpdateSource.Website, "the website", WebsiteInstallerName, true, true,
            () => Task.FromResult<HttpClient?>((http ?? NewWebsiteClient)()),
            name => baseUrl + Uri.EscapeDataString(name));
    }

    /// <summary>
    /// An anonymous client without cookies that names itself as the updater, so the site does
    /// not take it for an unknown crawler.
    /// </summary>
    private static HttpClient NewWebsiteClient()
    {
        var http = new HttpClient(new HttpClientHandler { UseCookies = false });
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Syderio-Updater/" +
            (typeof(ReleaseSource).Assembly.GetName().Version?.ToString() ?? "0"));
        return http;
    }

    /// <summary>
    /// Ask <c>latest.json</c>, and say precisely what the answer was. A throw from the client or
    /// the network is <b>not</b> what this source had to say - it could not be heard - so it is
    /// reported as unreachable rather than blaming the server for a lost connection.
    /// </summary>
    public async Task<ManifestRead> ReadManifestAsync(TimeSpan timeout, CancellationToken stop)
    {
        HttpClient? http;
        // Opening the client can itself throw, for example while refreshing the bucket token. That
        // is reported as unreachable, because the source was never heard. Cancellation is let
        // through so that the caller's stop still ends the call.
        try { http = await _open().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(ManifestReadOutcome.Unreachable, null,
                $"{Name} could not be asked: {ex.Message}");
        }
        // A null client means the source cannot be asked at all, such as the bucket while no one
        // is signed in. That is distinct from being unreachable.
        if (http is null)
            return new(ManifestReadOutcome.NotAvailable, null, $"{Name} cannot be asked now.");

        // The client is disposed here on every path. The bucket hands out a new authenticated
        // client per call, and the website builds one unless a factory was passed in.
        using var owned = http;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
        limit.CancelAfter(timeout);
        // The linked token carries the deadline and joins it with the caller's stop. The client's
        // own timeout is switched off so that only one clock can end the request.
        owned.Timeout = Timeout.InfiniteTimeSpan;

        try
        {
            var url = _url("latest.json");
            // The tick count makes each website URL unique, so a cache in between cannot answer
            // with an older latest.json.
            if (_bustCache) url += "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await owned.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(ManifestReadOutcome.Unreachable, null,
                    $"latest.json on {Name} could not be read ({(int)response.StatusCode}).");

            // ResponseHeadersRead leaves the body unread, so the size ceiling is applied while
            // streaming rather than after the whole body is buffered.
            var json = await ReadLimitedAsync(response.Content, MaximumManifestBytes, limit.Token).ConfigureAwait(false);
            if (json is null)
                return new(ManifestReadOutcome.Invalid, null,
                    $"latest.json on {Name} is larger than {MaximumManifestBytes} bytes.");

            // The parser receives this source's installer name, so a manifest naming another file
            // is rejected as invalid.
            if (!CloudReleasePolicy.TryParseManifest(json, InstallerName, out var manifest, out var problem)
                || manifest is null)
                return new(ManifestReadOutcome.Invalid, null, $"{Name}: {problem}");

            return new(ManifestReadOutcome.Read, manifest, $"{Name} offers version {manifest.Version}.");
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // This cancellation came from the linked timeout, not the caller, so it is reported as
            // too slow. A cancellation the caller asked for falls through and propagates.
            return new(ManifestReadOutcome.Unreachable, null,
                $"latest.json on {Name} took too long to read.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            return new(ManifestReadOutcome.Unreachable, null, $"{Name} could not be reached: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetch and verify exactly the offer <see cref="ReadManifestAsync"/> just heard.
    /// </summary>
    public async Task<(CloudDownloadOutcome Outcome, long Length, string Detail)> DownloadAsync(
        CloudReleaseManifest manifest, string partialPath, TimeSpan timeout, CancellationToken stop)
    {
        using var download = CancellationTokenSource.CreateLinkedTokenSource(stop);
        download.CancelAfter(timeout);
        try
        {
            // Unlike the manifest read, opening happens inside the try. A throw while opening is
            // therefore reported through the failure branch below, and the partial file is
            // removed.
            var http = await _open().ConfigureAwait(false);
            if (http is null)
                return (CloudDownloadOutcome.Failed, 0, $"{Name} cannot be asked now.");

            using var client = http;
            client.Timeout = Timeout.InfiniteTimeSpan;

            // Where the cache is bypassed, the query is the digest's leading sixteen characters,
            // so a cached copy of a different build is never served for this offer.
            var path = _url(InstallerName);
            // Slicing assumes the digest has at least sixteen characters, or it throws. It relies
            // on the manifest parser having checked this.
            if (_bustCache) path += "?v=" + manifest.Sha256[..16];
            using var response = await client.GetAsync(path,
                HttpCompletionOption.ResponseHeadersRead, download.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (CloudDownloadOutcome.Failed, 0,
                    $"{InstallerName} could not be downloaded from {Name} ({(int)response.StatusCode}).");

            // The announced length is the cheap early exit for a truncated or swapped object;
            // the check made while copying is what actually decides.
            if (response.Content.Headers.ContentLength is long announced && announced != manifest.Size)
                return (CloudDownloadOutcome.Mismatch, 0,
                    $"{Name} announces {announced} bytes for {InstallerName}, latest.json says {manifest.Size}.");

            using var source = await response.Content.ReadAsStreamAsync(download.Token).ConfigureAwait(false);
            var (outcome, length) = await CloudReleaseUpdater.CopyAndVerifyAsync(
                source, partialPath, manifest, download.Token, stop).ConfigureAwait(false);

            return outcome switch
            {
                CloudDownloadOutcome.Verified => (outcome, length,
                    $"{InstallerName} {manifest.Version} downloaded from {Name} and verified ({length} bytes)."),
                CloudDownloadOutcome.Mismatch => (outcome, length,
                    $"the download from {Name} does not match latest.json (length {length}, expected {manifest.Size})."),
                CloudDownloadOutcome.Stalled => (outcome, length,
                    $"the download from {Name} did not finish within {timeout.TotalMinutes:0} minutes."),
                _ => (outcome, length, "the download from " + Name + " failed."),
            };
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // A timeout leaves a partial file that could be mistaken for a finished one, so it is
            // deleted before reporting a stall.
            TryDelete(partialPath);
            return (CloudDownloadOutcome.Stalled, 0,
                $"the download from {Name} did not finish within {timeout.TotalMinutes:0} minutes.");
        }
        catch (OperationCanceledException)
        {
            // The partial file is removed when the caller cancels too, but the cancellation is
            // rethrown because the caller asked for it.
            TryDelete(partialPath);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            TryDelete(partialPath);
            return (CloudDownloadOutcome.Failed, 0, "the download from " + Name + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Read at most <paramref name="maximumBytes"/>; <c>null</c> when there is more.
    /// </summary>
    private static async Task<string?> ReadLimitedAsync(HttpContent content, int maximumBytes, CancellationToken token)
    {
        // An announced length over the ceiling is refused before any byte is read. A missing or
        // false header is still caught by the loop.
        if (content.Headers.ContentLength is long announced && announced > maximumBytes) return null;

        using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the buffer never grows past the ceiling. A body
            // of exactly 65536 bytes passes, and 65537 returns null.
            if (buffer.Length + read > maximumBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer may be larger than the data written, so only Length bytes are decoded. A
        // leading byte order mark is dropped so the JSON parser does not see it.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length).TrimStart('\uFEFF');
    }

    private static void TryDelete(string path)
    {
        // Deletion is best effort. A file that is locked or denied stays behind rather than hiding
        // the outcome being reported.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
