/*
 * A named trace source with an adjustable level threshold that publishes trace items to observers
 * and disposes other objects together with itself.
 */
using Lannoto.Common.Tracing.Props;
using System;

namespace Lannoto.Common.Tracing.Sources
{
    
    public interface ITraceSource : ITraceProperties, IDisposable
    {
        string Name { get; }        
        TraceLevel Threshold { get; set; }

        IObservable<TraceItem> TraceItems { get; }

        bool IsEnabledFor(TraceLevel level);

        void AlsoDispose(IDisposable disposable);

        void Dangerous_UncheckedTrace(TraceItem item);
    }

}
