/*
 * Pairs a handler with a trigger that records its trigger time and publishes itself through an
 * observable.
 */
using System;

namespace Lannoto.Contracts.Interfaces.EventHandling
{
    
    public interface IEventHandler
    {
        void OnTriggered(IEventTrigger eventTrigger);
    }

    public interface IEventTrigger
    {
        DateTime TriggerTime { get; }
        IObservable<IEventTrigger> Triggered { get; }
        void Trigger();
    }
}
