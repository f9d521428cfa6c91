/*
 * Fans out text lines to registered listeners, either one line at a time through Broadcast or by
 * reading a stream with LineReader until it ends. Listeners are kept in a list guarded by a lock.
 * Broadcast iterates a cached array copy of that list, so subscribing or unsubscribing never
 * disturbs a delivery already in progress. CreateBroadcastLinesTask runs the reading loop on its
 * own long-running task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox;

public sealed class LineBroadcaster
{
    private readonly List<System.Action<string, CancellationToken>> _subscribers =
        new List<System.Action<string, CancellationToken>>();
    private readonly object _monitor = new object();
    /// <summary>
    /// Copy of _subscribers used by Broadcast; null means stale, and Subscribe and Unsubscribe
    /// reset it so the next Broadcast rebuilds it.
    /// </summary>
    private System.Action<string, CancellationToken>[] _subscribersSnapshot;

    public void Subscribe(System.Action<string, CancellationToken> listener)
    {
        if (listener is not null)
        {
            lock (_monitor)
            {
                _subscribers.Add(listener);
                _subscribersSnapshot = null;
            }
        }
    }

    public void Unsubscribe(System.Action<string, CancellationToken> listener)
    {
        if (listener is not null)
        {
            lock (_monitor)
            {
                // Remove drops only the first matching entry, so a listener added twice receives
                // each line twice and needs two calls to be removed.
                _subscribers.Remove(listener);
                _subscribersSnapshot = null;
            }
        }
    }

    public void Broadcast(string line, CancellationToken cancellation)
    {
        var snapshot = _subscribersSnapshot;
        if (snapshot is null)
        {
            lock (_monitor)
            {
                // Checked again under the lock because another thread may have rebuilt the copy
                // between the unlocked read and taking _monitor.
                if (_subscribersSnapshot is null)
                    _subscribersSnapshot = _subscribers.ToArray();
                snapshot = _subscribersSnapshot;
            }
        }
        foreach (var subscriber in snapshot)
        {
            try
            {
                subscriber(line, cancellation);
            }
            catch (Exception ex)
            {
                // A throwing listener is logged and skipped, so the remaining listeners still
                // receive the line.
                Tracer.Warn("Ignoring subscriber failure", ex, this);
            }
        }
    }

    public void BroadcastLines(ControlledStream stream, CancellationToken cancellation)
    {
        // leaveOpen keeps the caller's stream open after the reader is disposed; the loop ends
        // when ReadLine returns null at end of stream.
        using var reader = new LineReader(stream, leaveOpen: true);
        while (reader.ReadLine(cancellation) is { } line)
        {
            Broadcast(line, cancellation);
        }
    }

    public Task CreateBroadcastLinesTask(ControlledStream stream, CancellationToken cancellation)
    {
        var task = new Task(() => BroadcastLines(stream, cancellation), cancellation,
            TaskCreationOptions.LongRunning);
        task.Start();
        return task;
    }
}
