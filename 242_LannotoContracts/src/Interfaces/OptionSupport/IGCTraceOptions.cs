/*
 * Settings for GC tracing: a slow-collection threshold and a trace interval, both writable.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IGCTraceOptions : IOptions
    {
        TimeSpan SlowGCThreshold { get; set; }
        TimeSpan TraceInterval { get; set; }
    }
}
