/*
 * Publishes state changes and throttle requests as events, and exposes the current state for
 * reading at any time.
 */
using System;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IControlEvents
    {
        event EventHandler<ControlEventArgs> StateChange;
        event EventHandler<ThrottleEventArgs> Throttle;
        ControlEventArgs.State CurrentState { get; }
    }
}
