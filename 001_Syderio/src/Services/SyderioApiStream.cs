using System.Net.Http;
namespace Syderio.Services;

/// <summary>
/// The body of a streamed Syderio API reply. It owns the response, the client and the body timer
/// the request used, and disposes them with the stream.
/// </summary>
public sealed class SyderioApiStream : Stream
{
    private readonly Stream _body;
    private readonly HttpResponseMessage _response;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _bodyTimer;

    public SyderioApiStream(Stream body, HttpResponseMessage response, HttpClient http, CancellationTokenSource bodyTimer)
    {
        _body = body;
        _response = response;
        _http = http;
        _bodyTimer = bodyTimer;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => _body.Read(buffer, offset, count);

    // Every read also honours the body timer, so a stream that stalls past its timeout ends.
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _bodyTimer.Token);
        return await _body.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _body.Dispose();
            _response.Dispose();
            _http.Dispose();
            _bodyTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
