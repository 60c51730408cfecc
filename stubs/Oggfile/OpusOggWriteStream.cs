// Stands in for Concentus.Oggfile's OpusOggWriteStream (package "Concentus.Oggfile", not served by
// any registry): PCM in, Ogg Opus file out (RFC 7845), the Opus packets made by the Concentus
// encoder it is given.
using System.Buffers.Binary;
using System.Text;

namespace Concentus.Oggfile;

public class OpusOggWriteStream
{
    /// <summary>Granule positions count samples at 48 kHz, whatever rate the encoder runs at.</summary>
    private const int GranuleRate = 48000;
    private const int MaximumPacketBytes = 4000;

    private readonly IOpusEncoder _encoder;
    private readonly Stream _output;
    private readonly bool _leaveOpen;
    private readonly IResampler? _resampler;
    private readonly int _inputSampleRate;
    private readonly int _channels;
    private readonly int _frameSize;
    private readonly short[] _frame;
    private readonly byte[] _packetBuffer = new byte[MaximumPacketBytes];
    private readonly int _serial = Random.Shared.Next();
    private readonly int _preSkip;
    private readonly List<byte[]> _pagePackets = new();
    private int _pageLacingValues;
    private int _frameFill;
    private int _pageNumber;
    private long _inputSamples;
    private long _encodedSamples;
    private long _lastGranule;
    private bool _finished;

    /// <summary>
    /// Writes the OpusHead and OpusTags header pages at once. Samples come in at inputSampleRate
    /// (the encoder's own rate when 0) and are resampled to the encoder's rate when it differs, at
    /// resamplerQuality (0 to 10).
    /// </summary>
    public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream, OpusTags? fileTags = null,
        int inputSampleRate = 0, int resamplerQuality = 5, bool leaveOpen = false)
    {
        _encoder = encoder;
        _output = outputStream;
        _leaveOpen = leaveOpen;
        _channels = encoder.NumChannels;
        _inputSampleRate = inputSampleRate > 0 ? inputSampleRate : encoder.SampleRate;
        if (_inputSampleRate != encoder.SampleRate)
        {
            _resampler = ResamplerFactory.CreateResampler(_channels, _inputSampleRate, encoder.SampleRate, resamplerQuality);
        }
        // 20 ms frames.
        _frameSize = encoder.SampleRate / 50;
        _frame = new short[_frameSize * _channels];
        // The encoder's lookahead is the delay before its output lines up with its input; players
        // drop that many samples (in 48 kHz units) from the start.
        _preSkip = encoder.Lookahead * (GranuleRate / encoder.SampleRate);

        WritePage(OggPage.BeginningOfStream, 0, new[] { OpusHead() });
        WritePage(0, 0, new[] { OpusTagsPacket(fileTags) });
    }

    /// <summary>
    /// Adds count samples from data at offset; with several channels they are interleaved and count
    /// covers all of them.
    /// </summary>
    public void WriteSamples(short[] data, int offset, int count)
    {
        if (_finished)
        {
            throw new InvalidOperationException("The Ogg Opus stream has been finished.");
        }
        _inputSamples += count / _channels;
        if (_resampler == null)
        {
            AddToFrames(data.AsSpan(offset, count));
            return;
        }
        Resample(data.AsSpan(offset, count));
    }

    /// <summary>
    /// Encodes what is left, padded with silence so that the encoder's lookahead comes out too,
    /// and writes the last page, whose granule position marks where the real audio ends.
    /// </summary>
    public void Finish()
    {
        if (_finished)
        {
            return;
        }
        if (_resampler != null)
        {
            // Silence pushed through the resampler brings out the input still held in it.
            Resample(new short[_resampler.InputLatency * _channels]);
        }
        long wanted = (long)Math.Ceiling(_inputSamples * (double)_encoder.SampleRate / _inputSampleRate) + _encoder.Lookahead;
        while (_encodedSamples + _frameFill < wanted || _frameFill > 0)
        {
            Array.Clear(_frame, _frameFill * _channels, _frame.Length - _frameFill * _channels);
            _frameFill = _frameSize;
            EncodeFrame();
        }
        // An earlier page can end past the real audio when the last padding frame had to start a
        // new page; the last page's position never goes below it.
        long endGranule = Math.Max(_lastGranule,
            _preSkip + (long)Math.Round(_inputSamples * (double)GranuleRate / _inputSampleRate));
        WritePage(OggPage.EndOfStream, endGranule, _pagePackets);
        _pagePackets.Clear();
        _output.Flush();
        _finished = true;
        if (!_leaveOpen)
        {
            _output.Dispose();
        }
    }

    private void Resample(Span<short> input)
    {
        short[] resampled = new short[input.Length * 2 + _frame.Length];
        while (input.Length >= _channels)
        {
            int inLength = input.Length / _channels;
            int outLength = resampled.Length / _channels;
            _resampler!.ProcessInterleaved(input, ref inLength, resampled, ref outLength);
            AddToFrames(resampled.AsSpan(0, outLength * _channels));
            input = input.Slice(inLength * _channels);
            if (inLength == 0 && outLength == 0)
            {
                break;
            }
        }
    }

    private void AddToFrames(ReadOnlySpan<short> samples)
    {
        while (samples.Length > 0)
        {
            int take = Math.Min(samples.Length, (_frameSize - _frameFill) * _channels);
            samples.Slice(0, take).CopyTo(_frame.AsSpan(_frameFill * _channels));
            _frameFill += take / _channels;
            samples = samples.Slice(take);
            if (_frameFill == _frameSize)
            {
                EncodeFrame();
            }
        }
    }

    /// <summary>
    /// Encodes the full frame into one packet. A page is written before the packet would take the
    /// page past 255 lacing values; its granule position counts every sample of the packets it
    /// holds.
    /// </summary>
    private void EncodeFrame()
    {
        int length = _encoder.Encode(_frame, _frameSize, _packetBuffer, _packetBuffer.Length);
        _frameFill = 0;
        int lacing = length / 255 + 1;
        if (_pageLacingValues + lacing > 255)
        {
            WritePage(0, Granule(_encodedSamples), _pagePackets);
            _pagePackets.Clear();
            _pageLacingValues = 0;
        }
        _pagePackets.Add(_packetBuffer.AsSpan(0, length).ToArray());
        _pageLacingValues += lacing;
        _encodedSamples += _frameSize;
    }

    private long Granule(long encoderSamples) => _preSkip + encoderSamples * (GranuleRate / _encoder.SampleRate);

    private void WritePage(byte flags, long granule, IReadOnlyList<byte[]> packets)
    {
        OggPage.Write(_output, flags, granule, _serial, _pageNumber++, packets);
        _lastGranule = granule;
    }

    /// <summary>
    /// The identification header: "OpusHead", version 1, channel count, pre-skip, the input's
    /// sample rate, output gain 0 and channel mapping family 0 (mono or stereo).
    /// </summary>
    private byte[] OpusHead()
    {
        byte[] head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1;
        head[9] = (byte)_channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10, 2), (ushort)_preSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12, 4), (uint)_inputSampleRate);
        BinaryPrimitives.WriteInt16LittleEndian(head.AsSpan(16, 2), 0);
        head[18] = 0;
        return head;
    }

    /// <summary>
    /// The comment header: "OpusTags", the vendor string (the encoder's version) and the comments,
    /// each as a 32-bit little-endian length and UTF-8 text.
    /// </summary>
    private byte[] OpusTagsPacket(OpusTags? tags)
    {
        using var packet = new MemoryStream();
        packet.Write("OpusTags"u8);
        WriteText(packet, _encoder.GetVersionString());
        var comments = (tags?.Fields ?? new Dictionary<string, string>())
            .Select(field => field.Key + "=" + field.Value).ToList();
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)comments.Count);
        packet.Write(count);
        foreach (string comment in comments)
        {
            WriteText(packet, comment);
        }
        return packet.ToArray();
    }

    private static void WriteText(Stream packet, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)bytes.Length);
        packet.Write(length);
        packet.Write(bytes);
    }
}
