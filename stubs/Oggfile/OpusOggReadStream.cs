// Stands in for Concentus.Oggfile's OpusOggReadStream (package "Concentus.Oggfile", not served by
// any registry): reads an Ogg Opus file (RFC 7845) page by page, checking each page's checksum, and
// decodes its packets with the Concentus decoder it is given.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

public class OpusOggReadStream
{
    private const int GranuleRate = 48000;

    private readonly IOpusDecoder _decoder;
    private readonly Stream _input;
    private readonly Queue<byte[]> _packets = new();
    private readonly MemoryStream _partialPacket = new();
    private readonly short[] _pcm;
    private readonly int _maximumFrame;
    private int? _serial;
    private bool _ended;
    private int _pagesRead;
    private int _preSkip;
    private long _lastGranule;
    private long _endGranule = long.MaxValue;
    private long _position;

    /// <summary>
    /// Reads the OpusHead and OpusTags headers and, when the stream can seek, the last page's
    /// granule position (then goes back to the first audio page). A file that is not Ogg Opus
    /// leaves no packets to read and says why in LastError.
    /// </summary>
    public OpusOggReadStream(IOpusDecoder decoder, Stream oggStream)
    {
        _decoder = decoder;
        _input = oggStream;
        // The longest Opus packet is 120 ms.
        _maximumFrame = decoder.SampleRate * 120 / 1000;
        _pcm = new short[_maximumFrame * decoder.NumChannels];

        byte[]? head = NextRawPacket();
        if (head == null || head.Length < 19 || !head.AsSpan(0, 8).SequenceEqual("OpusHead"u8))
        {
            Stop(LastError ?? "The stream does not start with an OpusHead header.");
            return;
        }
        _preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10, 2));
        byte[]? tags = NextRawPacket();
        if (tags == null || tags.Length < 8 || !tags.AsSpan(0, 8).SequenceEqual("OpusTags"u8))
        {
            Stop(LastError ?? "The OpusTags header is missing.");
            return;
        }
        if (_input.CanSeek)
        {
            ReadEndGranule();
        }
    }

    /// <summary>
    /// The playing length in 48 kHz samples: the last page's granule position less the pre-skip.
    /// When the stream cannot seek it grows as pages are read.
    /// </summary>
    public long GranuleCount => Math.Max(0, _lastGranule - _preSkip);

    /// <summary>Whether another audio packet can be read.</summary>
    public bool HasNextPacket
    {
        get
        {
            while (_packets.Count == 0 && !_ended)
            {
                ReadPage();
            }
            return _packets.Count > 0;
        }
    }

    /// <summary>Why reading or decoding stopped, or null.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Decodes the next packet to interleaved PCM at the decoder's rate. The pre-skip is dropped
    /// from the start and the audio past the last page's granule position from the end, so a
    /// packet may give fewer samples than it holds, or none. Null when there is no packet or it
    /// cannot be decoded (see LastError).
    /// </summary>
    public short[]? DecodeNextPacket()
    {
        if (!HasNextPacket)
        {
            return null;
        }
        byte[] packet = _packets.Dequeue();
        int samples;
        try
        {
            samples = _decoder.Decode(packet, _pcm, _maximumFrame, false);
        }
        catch (OpusException ex)
        {
            LastError = "An Opus packet could not be decoded: " + ex.Message;
            return null;
        }
        int scale = GranuleRate / _decoder.SampleRate;
        long start = _position;
        long end = _position + (long)samples * scale;
        _position = end;
        long keepFrom = Math.Max(start, _preSkip);
        long keepTo = Math.Min(end, _endGranule);
        if (keepTo <= keepFrom)
        {
            return Array.Empty<short>();
        }
        int channels = _decoder.NumChannels;
        int first = (int)((keepFrom - start) / scale);
        int last = (int)((keepTo - start) / scale);
        return _pcm.AsSpan(first * channels, (last - first) * channels).ToArray();
    }

    /// <summary>Closes the underlying stream.</summary>
    public void Close()
    {
        _ended = true;
        _input.Dispose();
    }

    private void Stop(string error)
    {
        LastError = error;
        _ended = true;
        _packets.Clear();
    }

    /// <summary>A header packet, read before any audio.</summary>
    private byte[]? NextRawPacket()
    {
        while (_packets.Count == 0 && !_ended)
        {
            ReadPage();
        }
        return _packets.Count > 0 ? _packets.Dequeue() : null;
    }

    /// <summary>
    /// Reads ahead to the last page for its granule position, then returns to where audio begins.
    /// The scan stops at the first damaged page, which reading will stop at too.
    /// </summary>
    private void ReadEndGranule()
    {
        long resumeAt = _input.Position;
        int pagesRead = _pagesRead;
        while (!_ended)
        {
            ReadPage(collectPackets: false);
        }
        _input.Position = resumeAt;
        _pagesRead = pagesRead;
        _ended = false;
    }

    /// <summary>
    /// Reads one page of the first logical stream, checks its capture pattern and checksum, and
    /// queues the packets it completes. Pages of other streams are passed over.
    /// </summary>
    private void ReadPage(bool collectPackets = true)
    {
        byte[] header = new byte[27];
        int got = _input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        if (got == 0)
        {
            _ended = true;
            if (_pagesRead == 0)
            {
                LastError = "The stream is empty.";
            }
            return;
        }
        if (got < header.Length || !header.AsSpan(0, 4).SequenceEqual("OggS"u8) || header[4] != 0)
        {
            Stop($"Ogg page {_pagesRead} is not a valid page.");
            return;
        }
        byte flags = header[5];
        long granule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6, 8));
        int serial = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(14, 4));
        uint checksum = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(22, 4));
        byte[] lacing = new byte[header[26]];
        int bodyLength = 0;
        if (_input.ReadAtLeast(lacing, lacing.Length, throwOnEndOfStream: false) < lacing.Length)
        {
            Stop($"Ogg page {_pagesRead} is cut short.");
            return;
        }
        foreach (byte value in lacing)
        {
            bodyLength += value;
        }
        byte[] body = new byte[bodyLength];
        if (_input.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) < body.Length)
        {
            Stop($"Ogg page {_pagesRead} is cut short.");
            return;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(22, 4), 0);
        byte[] page = new byte[header.Length + lacing.Length + body.Length];
        header.CopyTo(page, 0);
        lacing.CopyTo(page, header.Length);
        body.CopyTo(page, header.Length + lacing.Length);
        if (OggPage.Crc(page) != checksum)
        {
            Stop($"Ogg page {_pagesRead} has a bad checksum.");
            return;
        }
        _pagesRead++;

        _serial ??= serial;
        if (serial != _serial)
        {
            return;
        }
        if (collectPackets)
        {
            CollectPackets(flags, lacing, body);
        }
        // -1 marks a page on which no packet ends.
        if (granule != -1)
        {
            _lastGranule = Math.Max(_lastGranule, granule);
        }
        if ((flags & OggPage.EndOfStream) != 0)
        {
            _endGranule = granule;
            _ended = true;
        }
    }

    /// <summary>Queues the packets a page completes; one may have begun on the page before.</summary>
    private void CollectPackets(byte flags, byte[] lacing, byte[] body)
    {
        if ((flags & OggPage.Continued) == 0)
        {
            // A packet left open by the last page was never finished.
            _partialPacket.SetLength(0);
        }
        int at = 0;
        foreach (byte value in lacing)
        {
            _partialPacket.Write(body, at, value);
            at += value;
            if (value < 255)
            {
                _packets.Enqueue(_partialPacket.ToArray());
                _partialPacket.SetLength(0);
            }
        }
    }
}
