// Stands in for the Supabase C# client's storage FileOptions (package "storage-csharp", not served by
// any registry): how an uploaded file is stored.
namespace Supabase.Storage;

public class FileOptions
{
    /// <summary>The stored file's media type, e.g. image/jpeg.</summary>
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>Whether an upload replaces a file already at the path (sent as x-upsert).</summary>
    public bool Upsert { get; set; }
}
