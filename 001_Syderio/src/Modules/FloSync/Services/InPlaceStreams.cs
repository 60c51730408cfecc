namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A read-only stream over the data that fills a placeholder: every read is counted, and when the
/// stream is closed the number of bytes delivered is reported once and its owner is disposed.
/// </summary>
public class TrackingStream : Stream
{
    private readonly Stream _inner;
    private readonly IDisposable _owner;
    private readonly long _limit;
    private readonly Action<long> _counted;
    private readonly Action<long> _ended;
    private long _delivered;
    private int _closed;

    /// <summary>Over the body of a stream answer from Syncthing, read to its end.</summary>
    public TrackingStream(FloSyncStreamResponse response, Action<long> counted, Action<long> ended)
        : this(response.Body, response, -1, counted, ended)
    {
    }

    /// <summary>A limit below zero reads the inner stream to its end.</summary>
    protected TrackingStream(Stream inner, IDisposable owner, long limit, Action<long> counted, Action<long> ended)
    {
        _inner = inner;
        _owner = owner;
        _limit = limit;
        _counted = counted;
        _ended = ended;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _delivered; set => throw new NotSupportedException(); }

    private int Allowed(int count) => _limit < 0 ? count : (int)Math.Min(count, _limit - _delivered);

    private int Count(int n)
    {
        if (n > 0)
        {
            _delivered += n;
            _counted(n);
        }
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int allowed = Allowed(count);
        return allowed <= 0 ? 0 : Count(_inner.Read(buffer, offset, allowed));
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        int allowed = Allowed(count);
        return allowed <= 0 ? 0 : Count(await _inner.ReadAsync(buffer.AsMemory(offset, allowed), cancellationToken).ConfigureAwait(false));
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int allowed = Allowed(buffer.Length);
        return allowed <= 0 ? 0 : Count(await _inner.ReadAsync(buffer[..allowed], cancellationToken).ConfigureAwait(false));
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Closed once: the owner goes and the delivered count is reported a single time.
        if (disposing && Interlocked.Exchange(ref _closed, 1) == 0)
        {
            try { _owner.Dispose(); } catch { }
            _ended(_delivered);
        }
        base.Dispose(disposing);
    }
}

/// <summary>A verified local copy read as the content of a placeholder, at most the bytes asked for.</summary>
public sealed class AdoptStream : TrackingStream
{
    public AdoptStream(FileStream file, long count, Action<long> counted, Action<long> ended)
        : base(file, file, count, counted, ended)
    {
    }
}
