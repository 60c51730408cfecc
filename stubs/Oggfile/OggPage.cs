// Part of the stand-in for Concentus.Oggfile (package "Concentus.Oggfile", not served by any
// registry): the Ogg page layout (RFC 3533) its writer and reader share.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

internal static class OggPage
{
    /// <summary>Header type flags: a packet continued from the last page, first page, last page.</summary>
    internal const byte Continued = 0x01;
    internal const byte BeginningOfStream = 0x02;
    internal const byte EndOfStream = 0x04;

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Ogg's page checksum: CRC-32 with polynomial 0x04C11DB7, initial value 0, bits not reflected
    /// and no final inversion, over the whole page with its checksum field set to zero.
    /// </summary>
    internal static uint Crc(ReadOnlySpan<byte> page)
    {
        uint crc = 0;
        foreach (byte b in page)
        {
            crc = (crc << 8) ^ CrcTable[((crc >> 24) ^ b) & 0xFF];
        }
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i << 24;
            for (int bit = 0; bit < 8; bit++)
            {
                r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            }
            table[i] = r;
        }
        return table;
    }

    /// <summary>
    /// Writes one page: "OggS", version 0, flags, granule position, stream serial, page number,
    /// checksum, the lacing values and the packet data. Each packet of n bytes is laced as n / 255
    /// values of 255 and a last value of n % 255 (0 when n is a multiple of 255).
    /// </summary>
    internal static void Write(Stream output, byte flags, long granulePosition, int serial, int pageNumber, IReadOnlyList<byte[]> packets)
    {
        var lacing = new List<byte>();
        int bodyLength = 0;
        foreach (byte[] packet in packets)
        {
            for (int left = packet.Length; ; left -= 255)
            {
                if (left >= 255)
                {
                    lacing.Add(255);
                    continue;
                }
                lacing.Add((byte)left);
                break;
            }
            bodyLength += packet.Length;
        }
        if (lacing.Count > 255)
        {
            throw new ArgumentException("Too many lacing values for one Ogg page.", nameof(packets));
        }
        byte[] page = new byte[27 + lacing.Count + bodyLength];
        "OggS"u8.CopyTo(page);
        page[4] = 0;
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6, 8), granulePosition);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(14, 4), serial);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(18, 4), pageNumber);
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        int at = 27 + lacing.Count;
        foreach (byte[] packet in packets)
        {
            packet.CopyTo(page, at);
            at += packet.Length;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22, 4), Crc(page));
        output.Write(page, 0, page.Length);
    }
}
