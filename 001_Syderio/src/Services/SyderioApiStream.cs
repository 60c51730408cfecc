using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Services;

/// <summary>
/// The body of a streamed Syderio answer, read as it arrives. It owns the response, the client
/// that made it and the body timer, and releases all three when it is disposed. A read that runs
/// past the timer is cancelled.
/// </summary>
public sealed class SyderioApiStream : Stream
{
    private readonly Stream _body;
    private readonly HttpResponseMessage _response;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _bodyTimer;

    internal SyderioApiStream(Stream body, HttpResponseMessage response, HttpClient http, CancellationTokenSource bodyTimer)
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

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _bodyTimer.Token);
        return await _body.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
    }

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
