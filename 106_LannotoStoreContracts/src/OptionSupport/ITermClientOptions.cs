/*
 * Heartbeat interval for term clients; it does not extend IOptions.
 */
using System;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface ITermClientOptions
    {
        TimeSpan HeartbeatInterval { get; }
    }
}
