using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Computes the whole-file block hash Syncthing records as <c>blocksHash</c>
/// for each file.
///
/// The file is read in blocks, every block is hashed with SHA-256, and the
/// digests of all the blocks, in order, are hashed again with SHA-256 to give
/// the one hash the file is identified by. It depends on where the block
/// boundaries are, which are a function of the file's size: the smallest block
/// size from 128 KiB doubling up to 16 MiB under which the file takes fewer
/// than 2000 blocks.
/// </summary>
public static class BlocksHash
{
    public const int MinBlockSize = 128 * 1024;
    public const int MaxBlockSize = 16 * 1024 * 1024;
    public const int DesiredPerFileBlocks = 2000;

    /// <summary>
    /// The block size Syncthing uses for a file of the given size.
    /// </summary>
    public static int BlockSizeFor(long fileSize)
    {
        var size = MinBlockSize;
        // Example for a 1 GiB file: 128 KiB gives a 250 MiB threshold, 256 KiB gives 500 MiB and
        // 512 KiB gives 1000 MiB. All are below 1 GiB, so the size reaches 1 MiB (about 1024
        // blocks). Files of 2000 × 16 MiB or more stay at 16 MiB.
        while (fileSize >= (long)DesiredPerFileBlocks * size && size < MaxBlockSize)
            size *= 2;
        return size;
    }

    /// <summary>
    /// The block size to try first and then the block sizes either side of it,
    /// in case the copy was hashed with a different boundary.
    /// </summary>
    public static IReadOnlyList<int> SizesToTry(long fileSize)
    {
        var first = BlockSizeFor(fileSize);
        var sizes = new List<int> { first };
        // The neighbours stay within the allowed range, so the list has two entries at either end
        // and three otherwise.
        if (first * 2 <= MaxBlockSize) sizes.Add(first * 2);
        if (first / 2 >= MinBlockSize) sizes.Add(first / 2);
        return sizes;
    }

    /// <summary>
    /// Computes Syncthing's block hash of the stream at the given block size.
    /// Leaves the stream positioned at its end.
    /// </summary>
    public static byte[] Compute(Stream s, int blockSize, CancellationToken ct = default)
    {
        // Only powers of two from 128 KiB to 16 MiB pass, which are exactly the sizes BlockSizeFor
        // can produce.
        if (blockSize is < MinBlockSize or > MaxBlockSize || (blockSize & (blockSize - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(blockSize), "not a Syncthing block size");

        using var file = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[blockSize];
        int n;
        do
        {
            ct.ThrowIfCancellationRequested();
            n = 0;
            // A single Read may return fewer bytes than asked, so the loop fills the whole block
            // before hashing. Without it, the boundaries would shift.
            while (n < blockSize)
            {
                var r = s.Read(buf, n, blockSize - n);
                if (r <= 0) break;
                n += r;
            }
            // When the length is an exact multiple of the block size, the final pass reads 0
            // bytes. That pass is skipped so no empty block's digest is appended.
            if (n == 0) break;
            file.AppendData(SHA256.HashData(buf.AsSpan(0, n)));
        } while (n >= blockSize);

        return file.GetHashAndReset();
    }

    public static byte[] OfFile(string path, int blockSize, CancellationToken ct = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return Compute(fs, blockSize, ct);
    }

    /// <summary>
    /// Compares the stream to a whole-file hash as Syncthing defines it: first
    /// checks that the sizes match, and only then computes the block hash, with
    /// the block size it would itself use and with one either side of that.
    /// Leaves the stream at its start.
    ///
    /// Checking the size first makes a copy that differs in size no more
    /// expensive than a plain size comparison, and an expectation that cannot
    /// be decoded or that has the wrong length fails without reading the file.
    /// </summary>
    public static bool Matches(Stream s, long globalSize, string? globalBlocksHashBase64,
        CancellationToken ct, out int blockSizeUsed)
    {
        blockSizeUsed = 0;
        var size = s.Length;
        if (size != globalSize) return false;
        // Sizes match here, so a zero-length file matches whatever hash was given.
        if (size == 0) return true;            // an empty file has no blocks to hash
        if (string.IsNullOrWhiteSpace(globalBlocksHashBase64)) return false;

        byte[] want;
        try { want = Convert.FromBase64String(globalBlocksHashBase64); }
        catch (FormatException) { return false; }
        // A SHA-256 digest is 32 bytes; any other decoded length can never be equal.
        if (want.Length != 32) return false;

        foreach (var blockSize in SizesToTry(size))
        {
            // Each attempt must start from the beginning, because Compute leaves the stream at its
            // end.
            s.Seek(0, SeekOrigin.Begin);
            if (Compute(s, blockSize, ct).AsSpan().SequenceEqual(want))
            {
                blockSizeUsed = blockSize;
                s.Seek(0, SeekOrigin.Begin);
                return true;
            }
        }
        s.Seek(0, SeekOrigin.Begin);
        return false;
    }

    /// <summary>
    /// The block hash of the file at the block size Syncthing itself would
    /// use, as base64.
    /// </summary>
    public static string StandardBase64(string path, CancellationToken ct = default)
    {
        var blockSize = BlockSizeFor(new FileInfo(path).Length);
        return Convert.ToBase64String(OfFile(path, blockSize, ct));
    }
}
