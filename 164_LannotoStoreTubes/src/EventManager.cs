/*
 * Keeps a list of handlers for one event type and calls them in the order they were added. Invoke
 * runs every handler even when earlier ones throw and logs each failure. It then either swallows
 * the failures or throws them together as one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Tubes
{
    public class EventManager<TEventArgs> : IEventSource<TEventArgs>
    {
        /// <summary>
        /// Duplicates are allowed: a handler added twice runs twice, and RemoveHandler takes out
        /// only the first match.
        /// </summary>
        List<EventHandler<TEventArgs>> StateChangeHandlers = new List<EventHandler<TEventArgs>>();

        public void AddHandler(EventHandler<TEventArgs> handler)
        {
            StateChangeHandlers.Add(handler);
        }

        public bool RemoveHandler(EventHandler<TEventArgs> handler)
        {
            return StateChangeHandlers.Remove(handler);
        }

        public void Clear()
        {
            StateChangeHandlers.Clear();
        }

        public void Invoke(object sender, TEventArgs eventArgs, bool swallowErrors)
        {
            List<Exception> exceptions = null;
            // Iterates a snapshot, so a handler may add or remove handlers without breaking this
            // loop; such changes apply from the next Invoke.
            foreach (var handler in StateChangeHandlers.ToArray())
            {
                try
                {
                    handler?.Invoke(sender, eventArgs);
                }
                catch (Exception ex)
                {
                    Tracer.Warn($"Error invoking event handler {handler}", ex, this);
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex);
                }
            }
            if (exceptions != null)
            {
                if (swallowErrors)
                {
                    Tracer.Info("Swallowing errors", this);
                }
                else
                {
                    Tracer.Info("Throwing errors", this);
                    throw new AggregateException(exceptions);
                }
            }
        }
    }
}
