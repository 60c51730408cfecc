// Part of the stand-in for the Supabase C# client (package "Supabase", not served by any registry):
// the one HTTP connection its auth, PostgREST and storage parts share.
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Supabase;

/// <summary>
/// Sends requests to the project URL with the apikey header and a bearer token: the signed-in
/// user's access token when there is one, else the anon key, as a Supabase server expects.
/// </summary>
internal sealed class SupabaseConnection
{
    private readonly HttpClient _http;

    internal SupabaseConnection(string url, string key, HttpMessageHandler? handler)
    {
        Url = url.TrimEnd('/');
        Key = key;
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
    }

    internal string Url { get; }

    internal string Key { get; }

    /// <summary>The signed-in user's access token, set by the auth part.</summary>
    internal string? AccessToken { get; set; }

    /// <summary>
    /// Sends a request to Url + pathAndQuery. With asUser false the bearer is the anon key even
    /// when a user is signed in (sign-in and sign-up requests).
    /// </summary>
    internal async Task<(int Status, string Body, byte[] Bytes)> SendAsync(
        HttpMethod method, string pathAndQuery, HttpContent? content, bool asUser = true,
        IEnumerable<KeyValuePair<string, string>>? headers = null, string? bearer = null,
        EventHandler<float>? onProgress = null)
    {
        using var request = new HttpRequestMessage(method, Url + pathAndQuery) { Content = content };
        request.Headers.TryAddWithoutValidation("apikey", Key);
        string token = bearer ?? (asUser && !string.IsNullOrEmpty(AccessToken) ? AccessToken : Key);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (headers != null)
        {
            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        byte[] bytes = await ReadAllAsync(response.Content, onProgress).ConfigureAwait(false);
        return ((int)response.StatusCode, System.Text.Encoding.UTF8.GetString(bytes), bytes);
    }

    /// <summary>
    /// Parses a JSON reply keeping text as text: a string that looks like a date is not turned into
    /// a DateTime on the way (the model's own property type decides).
    /// </summary>
    internal static JToken ParseJson(string body)
    {
        using var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None };
        return JToken.Load(reader);
    }

    /// <summary>
    /// Reads the whole reply, reporting the share read so far (0 to 100) when the length is known.
    /// </summary>
    private static async Task<byte[]> ReadAllAsync(HttpContent content, EventHandler<float>? onProgress)
    {
        long? length = content.Headers.ContentLength;
        using var input = await content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            output.Write(buffer, 0, read);
            if (onProgress != null && length is > 0)
            {
                onProgress(null, (float)(output.Length * 100.0 / length.Value));
            }
        }
        return output.ToArray();
    }
}
