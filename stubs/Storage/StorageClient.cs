// Stands in for the Supabase C# client's storage client (package "storage-csharp", not served by any
// registry): files in a project's buckets, under /storage/v1/object/<bucket>/<path>.
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace Supabase.Storage;

public class StorageClient
{
    private readonly SupabaseConnection _connection;

    internal StorageClient(SupabaseConnection connection)
    {
        _connection = connection;
    }

    /// <summary>The files of one bucket.</summary>
    public StorageBucket From(string bucketId)
    {
        return new StorageBucket(_connection, bucketId);
    }
}

public class StorageBucket
{
    private readonly SupabaseConnection _connection;
    private readonly string _bucketId;

    internal StorageBucket(SupabaseConnection connection, string bucketId)
    {
        _connection = connection;
        _bucketId = bucketId;
    }

    /// <summary>
    /// Stores data at path (POST /storage/v1/object/bucket/path) and returns the stored object's
    /// key. A refusal, e.g. an existing file without Upsert, throws.
    /// </summary>
    public async Task<string> Upload(byte[] data, string supabasePath, FileOptions? options = null)
    {
        options ??= new FileOptions();
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(options.ContentType);
        var reply = await _connection.SendAsync(HttpMethod.Post, ObjectPath(supabasePath), content,
            headers: new[] { new KeyValuePair<string, string>("x-upsert", options.Upsert ? "true" : "false") })
            .ConfigureAwait(false);
        ThrowIfRefused(reply.Status, reply.Body);
        try
        {
            return SupabaseConnection.ParseJson(reply.Body).Value<string>("Key") ?? _bucketId + "/" + supabasePath;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return _bucketId + "/" + supabasePath;
        }
    }

    /// <summary>
    /// Reads the file at path (GET /storage/v1/object/bucket/path), reporting the share read so far
    /// (0 to 100) to onProgress.
    /// </summary>
    public async Task<byte[]> Download(string supabasePath, EventHandler<float>? onProgress = null)
    {
        var reply = await _connection.SendAsync(HttpMethod.Get, ObjectPath(supabasePath), null, onProgress: onProgress)
            .ConfigureAwait(false);
        ThrowIfRefused(reply.Status, reply.Body);
        return reply.Bytes;
    }

    /// <summary>Each part of the path is escaped; the slashes between them stay.</summary>
    private string ObjectPath(string supabasePath) =>
        "/storage/v1/object/" + Uri.EscapeDataString(_bucketId) + "/"
        + string.Join("/", supabasePath.Split('/').Select(Uri.EscapeDataString));

    private static void ThrowIfRefused(int status, string body)
    {
        if (status < 200 || status > 299)
        {
            throw new HttpRequestException($"Storage request failed: {status} {body}".Trim(), null,
                (System.Net.HttpStatusCode)status);
        }
    }
}
