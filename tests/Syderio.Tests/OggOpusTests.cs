using System.Buffers.Binary;
using System.Text;
using NAudio.Wave;
using Syderio.Modules.AiAssistant.Services;
using Xunit;

namespace Syderio.Tests;

public class OggOpusTests
{
    [Fact]
    public async Task AToneCompressedForWhisperIsOggOpusWhosePagesAllCheck()
    {
        string folder = Directory.CreateTempSubdirectory("syderio-ogg-").FullName;
        string wav = Path.Combine(folder, "tone.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
        {
            // Three seconds of a 440 Hz tone at 16 kHz.
            var tone = new short[48000];
            for (int i = 0; i < tone.Length; i++)
            {
                tone[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0));
            }
            writer.WriteSamples(tone, 0, tone.Length);
        }

        string? ogg = await AudioCompressor.CompressForWhisperAsync(wav);

        Assert.NotNull(ogg);
        var pages = ReadPages(File.ReadAllBytes(ogg));
        Assert.Equal(0x02, pages[0].Flags);
        Assert.Equal("OpusHead", Encoding.ASCII.GetString(pages[0].Body, 0, 8));
        Assert.Equal("OpusTags", Encoding.ASCII.GetString(pages[1].Body, 0, 8));
        Assert.All(pages, page => Assert.Equal(page.StoredCrc, page.ComputedCrc));
        Assert.Equal(0x04, pages[^1].Flags & 0x04);
        // The last granule position, less the pre-skip, is the tone's length at 48 kHz.
        int preSkip = BinaryPrimitives.ReadUInt16LittleEndian(pages[0].Body.AsSpan(10, 2));
        Assert.Equal(3 * 48000, pages[^1].Granule - preSkip);
    }

    private sealed record Page(byte Flags, long Granule, byte[] Body, uint StoredCrc, uint ComputedCrc);

    /// <summary>Splits an Ogg file into pages, working out each page's CRC-32 (polynomial 0x04C11DB7).</summary>
    private static List<Page> ReadPages(byte[] file)
    {
        var pages = new List<Page>();
        for (int at = 0; at < file.Length;)
        {
            Assert.Equal("OggS", Encoding.ASCII.GetString(file, at, 4));
            int segments = file[at + 26];
            int bodyLength = 0;
            for (int i = 0; i < segments; i++)
            {
                bodyLength += file[at + 27 + i];
            }
            int length = 27 + segments + bodyLength;
            byte[] page = file.AsSpan(at, length).ToArray();
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(22, 4));
            page[22] = page[23] = page[24] = page[25] = 0;
            uint crc = 0;
            foreach (byte b in page)
            {
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            pages.Add(new Page(page[5], BinaryPrimitives.ReadInt64LittleEndian(page.AsSpan(6, 8)),
                page.AsSpan(27 + segments).ToArray(), stored, crc));
            at += length;
        }
        return pages;
    }
}
