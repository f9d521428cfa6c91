/*
 * Reads ASCII text lines from a ControlledStream, blocking on its ReadAsync with an optional
 * timeout. Bytes are pulled into one fixed 2 MiB buffer. Each ReadLine first moves unconsumed
 * read-ahead bytes to the front of that buffer, then scans to CR, LF or end of stream. A CR ending
 * is remembered in _skipLF so that a following LF can be dropped on the next call.
 */
using System;
using System.Threading;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox;

public sealed class LineReader : StreamHolder<ControlledStream>
{
    public const char CR = '\r';
    public const char LF = '\n';
    public const int MaxLineSizeInBytes = 2 * 1024 * 1024;

    public static readonly System.Text.Encoding Encoder = System.Text.Encoding.ASCII;

    /// <summary>
    /// A whole line plus any read-ahead bytes must fit here; ReadByte throws once the buffer fills
    /// without a terminator.
    /// </summary>
    private readonly byte[] _buffer = new byte[MaxLineSizeInBytes];

    private bool _skipLF;
    private int _bufferSize;
    private int _bufferPos;

    public LineReader(ControlledStream stream, bool leaveOpen = false)
        : base(stream, leaveOpen) { }

    private int ReadByte(CancellationToken cancellation, TimeSpan? timeout = null)
    {
        cancellation.ThrowIfCancellationRequested();
        if (_bufferPos == _bufferSize)
        {
            var count = MaxLineSizeInBytes - _bufferPos;
            if (count <= 0)
                throw new InvalidOperationException(
                    $"Line exceeds maximum size ({MaxLineSizeInBytes} B)");
            count = Stream.ReadAsync(_buffer, _bufferPos, count, cancellation, timeout
                ?? System.Threading.Timeout.InfiniteTimeSpan).GetAwaiter().GetResult();
            if (count == 0) return -1;
            _bufferSize += count;
        }
        return _buffer[_bufferPos++];
    }

    public string ReadLine(CancellationToken cancellation, TimeSpan? timeout = null)
    {
        if (_bufferPos > 0)
        { // Shift data still in buffer to the beginning.
            System.Buffer.BlockCopy(_buffer, _bufferPos, _buffer, 0, _bufferSize - _bufferPos);
            _bufferSize -= _bufferPos;
            _bufferPos = 0;
        }

        var ch = ReadByte(cancellation, timeout);
        int start = 0;
        // Completes a CRLF pair whose CR ended the previous line; start = 1 keeps the LF out of
        // the result.
        if (_skipLF && ch == LF)
        {
            start = 1;
            ch = ReadByte(cancellation, timeout);
        }
        // Null comes back only at end of stream before any byte of a new line; an empty line
        // yields an empty string.
        if (ch == -1) return null;
        while (ch != -1 && ch != CR && ch != LF)
            ch = ReadByte(cancellation, timeout);
        _skipLF = ch == CR;
        // Drops the terminator: for "ab\r", _bufferPos is 3, so count is 2.
        var count = _bufferPos - start - (ch == -1 ? 0 : 1);
        return Encoder.GetString(_buffer, start, count);
    }
}
