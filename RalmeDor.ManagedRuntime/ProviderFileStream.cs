/*
 * Wraps a FileStream as a read-only stream and ties a runtime file handle to the wrapper's
 * lifetime. Reads, seeks and position changes pass straight through to the inner stream, while
 * writes and SetLength throw NotSupportedException. Disposing the wrapper disposes the inner
 * stream and then releases the handle through NativeExtensionContext with the stored UI
 * dispatcher.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed class ProviderFileStream : Stream
{
    private FileStream _inner;
    private ulong _handle;
    private IUiDispatcher _ui;
    private int _released;

    public ProviderFileStream(FileStream inner, ulong handle, IUiDispatcher ui)
    {
        _inner = inner;
        _handle = handle;
        _ui = ui;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    /// <summary>
    /// CanWrite reports false whatever mode the inner stream was opened with, matching the throwing
    /// Write and SetLength.
    /// </summary>
    public override bool CanWrite => false;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }
    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);
    public override int ReadByte() => _inner.ReadByte();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => _inner.ReadAsync(buffer, cancellationToken);
    public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
        => _inner.CopyToAsync(destination, bufferSize, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    /// <summary>
    /// Flush does nothing, because nothing is ever written through this wrapper.
    /// </summary>
    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException("Provider file streams are read-only.");
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Provider file streams are read-only.");

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
        finally
        {
            // The release sits in finally, so it still runs if disposing the inner stream throws.
            // The interlocked exchange lets only the first disposing call release the handle.
            // Finalizer calls, where disposing is false, never release it.
            if (disposing && Interlocked.Exchange(ref _released, 1) is 0)
                NativeExtensionContext.ReleaseRuntimeFile(_ui, _handle);
        }
    }
}
