/*
 * VSS settings: snapshot age limit, separate 2012 and 2008 maximum timeouts, an operation timeout
 * and two logging switches.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IVSSOptions : IOptions
    {
        TimeSpan SnapshotNewerThan { get; }
        TimeSpan MaximumTimeout2012 { get; }
        TimeSpan MaximumTimeout2008 { get; }
        TimeSpan MaximumOperationTimeout { get; }
        bool PelveviaDebugLogging { get; }
        bool PelveviaTraceLogging { get; }
    }
}
