/*
 * Subscription side of an event, without the ability to raise it.
 */
using System;

namespace Lannoto.Store.Tubes
{
    public interface IEventSource<TEventArgs>
    {
        void AddHandler(EventHandler<TEventArgs> handler);
        bool RemoveHandler(EventHandler<TEventArgs> handler);
    }
}
