/*
 * Writes UTF-8 text to a ControlledStream, and WriteLine appends the chosen line ending (CRLF
 * unless one is given) and flushes after every line. Each call blocks until the stream's async
 * write or flush completes.
 */
using System;
using System.Threading;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox;

public sealed class LineWriter : StreamHolder<ControlledStream>
{
    public static readonly string LineEndingCRLF = "\r\n";
    public static readonly string LineEndingLF = "\n";
    public readonly string LineEnding;
    public readonly System.Text.Encoding Encoder = System.Text.Encoding.UTF8;

    public LineWriter(ControlledStream stream, string lineEnding, bool leaveOpen = false)
      : base(stream, leaveOpen)
    {
        LineEnding = lineEnding ?? throw new ArgumentNullException(nameof(lineEnding));
    }

    public LineWriter(ControlledStream stream, bool leaveOpen = false)
      : this(stream, LineEndingCRLF, leaveOpen) { }

    public void Write(string text, CancellationToken cancellation, TimeSpan? timeout = null)
    {
        // Encoding.UTF8.GetBytes emits no byte-order mark, and a null text throws here.
        var buffer = Encoder.GetBytes(text);
        Stream.WriteAsync(buffer, 0, buffer.Length, cancellation, timeout
            ?? System.Threading.Timeout.InfiniteTimeSpan).GetAwaiter().GetResult();
    }

    public void WriteLine(string line, CancellationToken cancellation, TimeSpan? timeout = null)
    {
        // A null line becomes just the line ending, since string concatenation treats null as
        // empty.
        Write(line + LineEnding, cancellation, timeout);
        Flush(cancellation, timeout);
    }

    public void Flush(CancellationToken cancellation, TimeSpan? timeout = null)
    {
        // Skipped when Stream is null.
        Stream?.FlushAsync(cancellation, timeout ?? System.Threading.Timeout.InfiniteTimeSpan)
            .GetAwaiter().GetResult();
    }
}
