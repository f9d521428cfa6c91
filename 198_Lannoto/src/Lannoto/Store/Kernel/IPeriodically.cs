/*
 * Starts calling an action on a fixed period under a name, returning an id that StopCalling takes.
 */
using Lannoto.Common.Tracing.Sources;
using System;
namespace Lannoto.Store.Kernel
{
    public interface IPeriodically
    {
        long CallPeriodically(Action action, TimeSpan period, string name, ITraceSource traceSource = null);
        bool StopCalling(long actionId);
    }
}
