/*
 * Guards a download against size and cancellation. Every write first reserves its byte count
 * against byteLimit and checks the constructor token, and only then forwards the bytes to the
 * inner stream. Async writes also honour the per-call token through a linked source.
 */
namespace ZALDEREL.Checklist.Application.Updates;

/// <summary>
/// Write-only view of a download target that refuses a byte past the limit and stops on the
/// token, so a server cannot send more than the manifest announced.
/// </summary>
public sealed class BoundedUpdateStream(Stream inner, long byteLimit, CancellationToken cancellationToken) : Stream
{
    /// <summary>
    /// Counted before the inner write, so it covers all bytes passed on.
    /// </summary>
    private long _written;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _written;
    public override long Position { get => _written; set => throw new NotSupportedException(); }

    /// <summary>
    /// The array overload goes through the span path so the limit still applies.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Reserve(buffer.Length);
        inner.Write(buffer);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
    {
        Reserve(buffer.Length);
        // Cancelling either the download token or the caller's token stops the inner write.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, token);
        await inner.WriteAsync(buffer, linked.Token);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        WriteAsync(buffer.AsMemory(offset, count), token).AsTask();

    public override void Flush() => inner.Flush();

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private void Reserve(int count)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reaching the limit exactly is allowed. With a limit of 100 and 90 written, 10 more bytes
        // pass but 11 throw, and nothing reaches the inner stream.
        if (_written + count > byteLimit)
            throw new InvalidDataException("update_download_oversize");
        _written += count;
    }
}
