/*
 * Collects callback arguments in an in-memory queue that producers fill and a consumer drains in
 * one batch. Adds are refused once the queue exceeds its limit or, by default, while the console
 * is marked disconnected. The list is only touched under one lock, and draining swaps in a fresh
 * list.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.Callbacks
{
    public class CallbackProvider : ICallbackProvider
    {
        private readonly int _maximumCallbackQueueLength;
        private readonly ITraceSource Tracer;

        public CallbackProvider(int maximumCallbackQueueLength = 10000)
        {
            _maximumCallbackQueueLength = maximumCallbackQueueLength;
            // The trace source is fixed at construction from whatever trace context is current
            // then.
            Tracer = TraceContext.Current.Source;
        }

        private List<CallbackArgument> _callbackArguments = new List<CallbackArgument>();
        private readonly object _callbackArgumentsMutex = new object();

        private bool _consoleConnected;

        public void UpdateConsoleConnectionStatus(bool connected)
        {
            // Only a real change of state is traced, so repeated reports of the same status log
            // nothing.
            if (_consoleConnected != connected)
            {
                _consoleConnected = connected;
                Tracer.Debug("Console " + (connected ? "connected" : "disconnected"), this);
            }
        }

        public void ClearCallbackQueue()
        {
            lock (_callbackArgumentsMutex)
            {
                Tracer.Debug("Clear queue", this);
                _callbackArguments.Clear();
            }
        }

        public bool AddArgumentToCallbackQueue(CallbackArgument argument, bool onlyAddIfConsoleConnected = true)
        {
            if (argument == null)
            {
                throw new ArgumentNullException("argument");
            }

            lock (_callbackArgumentsMutex)
            {
                // The test is strictly greater, so the queue can hold one more than the limit:
                // with 10000, adds succeed until the count reaches 10001.
                if (_callbackArguments.Count > _maximumCallbackQueueLength)
                {
                    Tracer.Warn($"{argument.CallbackType} callback queue limit reached, DISCARDING", this);
                    return false;
                }

                if (onlyAddIfConsoleConnected &&
                    !_consoleConnected)
                {
                    Tracer.Debug($"{argument.CallbackType} console not connected, DISCARDING", this);
                    return false;
                }

                _callbackArguments.Add(argument);

                Tracer.Debug($"{argument.CallbackType} added, count={_callbackArguments.Count}", this);

                return true;
            }
        }

        public IReadOnlyList<CallbackArgument> GetCallbackArguments()
        {
            lock (_callbackArgumentsMutex)
            {
                // The list is handed out and replaced rather than copied, so the caller owns it
                // and later adds go to the new list; an empty queue returns an empty list, not
                // null.
                var callbackArguments = _callbackArguments;
                _callbackArguments = new List<CallbackArgument>();
                if (callbackArguments.Count > 0)
                {
                    Tracer.Debug($"Dispatching {callbackArguments.Count} arguments", this);
                }

                return callbackArguments;
            }
        }
    }
}
