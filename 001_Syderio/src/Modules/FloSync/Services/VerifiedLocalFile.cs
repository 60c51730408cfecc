/*
 * Opens a local file only if its size and block hash match the server's. It then keeps the file
 * open with read sharing only, so no other writer can change the checked bytes before CopyTo
 * streams them. The caller owns the result and must dispose it.
 */
using System.IO;

namespace Syderio.Modules.FloSync.Services;

public sealed class VerifiedLocalFile : IDisposable
{
    VerifiedLocalFile(FileStream stream, string blocksHash, int blockSize)
    {
        Stream = stream;
        Path = stream.Name;
        Size = stream.Length;
        this.BlocksHash = blocksHash;
        BlockSize = blockSize;
    }
    public string Path { get; }
    public long Size { get; }
    public string BlocksHash { get; }
    public int BlockSize { get; }
    internal FileStream Stream { get; }
    public static VerifiedLocalFile? TryOpen(string path, long serverSize, string serverBlocksHash, CancellationToken ct, out string reason)
    {
        reason = "";
        FileStream? opened = null;
        try
        {
            if (CloudFilesInPlace.IsPlaceholderWithoutData(path)) { reason = "its data is not on this computer (it is online only in another sync tool)"; return null; }
            opened = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.SequentialScan);
            if (opened.Length != serverSize) { reason = "its size is not the server's"; opened.Dispose(); return null; }
            if (!Syderio.Modules.FloSync.Services.BlocksHash.Matches(opened, serverSize, serverBlocksHash, ct, out var blockSize)) { reason = "its contents are not the server's"; opened.Dispose(); return null; }
            var verified = new VerifiedLocalFile(opened, serverSize == 0 ? null! : serverBlocksHash, blockSize);
            // Clearing opened hands the stream over to the result, so finally does not close it.
            opened = null;
            return verified;
        }
        catch (UnauthorizedAccessException) { reason = "it cannot be read (access is denied)"; }
        catch (IOException) { reason = "it is open in another program that may change it"; }
        finally { opened?.Dispose(); }
        // Reached only after a caught exception, with reason already set.
        return null;
    }
    public void CopyTo(Stream destination)
    {
        // Seeking to the start both before and after lets every call copy the whole file.
        Stream.Seek(0, SeekOrigin.Begin);
        Stream.CopyTo(destination);
        Stream.Seek(0, SeekOrigin.Begin);
    }
    public void Dispose() { try { Stream.Dispose(); } catch { } }
}
