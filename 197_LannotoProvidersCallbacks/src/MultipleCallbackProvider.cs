namespace Lannoto.Providers.Callbacks
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    using Lannoto.Contracts.Data.Callbacks;
    using Lannoto.Contracts.Interfaces.Callbacks;
    using Lannoto.Contracts.Interfaces.Logging;

    /// <summary>
    /// Callback provider that can handle multiple consoles connecting from multiple servers.
    /// </summary>
    public class MultipleCallbackProvider : ICallbackProvider
    {
        /// <summary>
        /// The log provider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Whether or not the console is currently connected.
        /// </summary>
        private bool consoleConnected;

        /// <summary>
        /// Collection of sessions and their associated callback id's that are sent to consoles.
        /// </summary>
        private readonly ConcurrentDictionary<string, SessionCallback> sessionCallbacks;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultipleCallbackProvider"/> class.
        /// </summary>
        /// <param name="logProvider">
        /// The log provider.
        /// </param>
        public MultipleCallbackProvider(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.sessionCallbacks = new ConcurrentDictionary<string, SessionCallback>();

            // The 30-second interval means a session is dropped between 60 and 60.5 minutes after
            // its last poll. The timer is held only by this local variable and is never stopped or
            // disposed here.
            Timer timer = new Timer(30000);
            timer.Elapsed += this.TimerElapsedEvent;
            timer.Start();
        }

        /// <summary>
        /// Remove expired sessions.
        /// </summary>
        private void TimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Walks the indices backwards, from Count-1 down to 0, so that removing an expired
            // entry during the pass does not shift the entries not yet visited. With 3 sessions it
            // visits index 2, then 1, then 0.
            for (int i = this.sessionCallbacks.Count - 1; i >= 0; i--)
            {
                KeyValuePair<string, SessionCallback> l = this.sessionCallbacks.ElementAt(i);
                // A session expires once 60 or more minutes have passed since LastUpdated. Only
                // the fetch and count calls refresh LastUpdated, so adding or clearing items does
                // not keep a session alive.
                if (DateTime.UtcNow.Subtract(l.Value.LastUpdated).TotalMinutes >= 60)
                {
                    SessionCallback removed;
                    this.sessionCallbacks.TryRemove(l.Key, out removed);
                }
            }
        }

        /// <summary>
        /// Updates the current connection status of the console.
        /// </summary>
        /// <param name="connected">
        /// Whether or not the console is currently connected.
        /// </param>
        public void UpdateConsoleConnectionStatus(bool connected)
        {
            // This flag is only stored. None of the queue, fetch or count methods in this class
            // read it.
            this.consoleConnected = connected;
        }

        /// <summary>
        /// Adds a callback provider.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        /// <param name="maximumCallbackQueueLength">
        /// The maximum queue length for callback items waiting to be sent to the console.
        /// </param>
        public void AddCallbackProvider(string sessionId, int maximumCallbackQueueLength = 10000)
        {
            SessionCallback sessionCb = new SessionCallback
                                            {
                                                SessionId = sessionId,
                                                CallbackProvider = new CallbackProvider(maximumCallbackQueueLength, this.logProvider),
                                                LastUpdated = DateTime.UtcNow
                                            };
            // Every new per-session provider starts out marked as connected. This means items
            // queued with onlyAddIfConsoleConnected set to true are accepted for it, whatever the
            // value of this class's own consoleConnected flag.
            sessionCb.CallbackProvider.UpdateConsoleConnectionStatus(true);
            // TryAdd ignores a duplicate sessionId. The session that already exists keeps its
            // queue and its LastUpdated time, and the newly built provider is discarded.
            this.sessionCallbacks.TryAdd(sessionId, sessionCb);
        }

        /// <summary>
        /// Removes an existing session callback.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        public void RemoveCallbackProvider(string sessionId)
        {
            SessionCallback cb;
            this.sessionCallbacks.TryRemove(sessionId, out cb);
        }

        /// <summary>
        /// Returns whether or not a callback session exists.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        public bool CallbackProviderExists(string sessionId)
        {
            return this.sessionCallbacks.ContainsKey(sessionId);
        }

        /// <summary>
        /// Clears all ready to go callback items waiting to be sent to the console.
        /// </summary>
        public void ClearCallbackQueue()
        {
            foreach (KeyValuePair<string, SessionCallback> keyValuePair in this.sessionCallbacks)
            {
                keyValuePair.Value.CallbackProvider.ClearCallbackQueue();
            }
        }

        /// <summary>
        /// Clears all ready to go callback items waiting to be sent to the console for a specific session.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        public void ClearCallbackQueue(string sessionId)
        {
            if (this.sessionCallbacks.TryGetValue(sessionId, out SessionCallback call))
            {
                // A stored value can be null if it was added as null, and the null-conditional
                // operator skips that case.
                call?.CallbackProvider.ClearCallbackQueue();
            }
        }

        /// <summary>
        /// Add a callback item for sending to the console.
        /// </summary>
        /// <param name="argument">
        /// The callback argument.
        /// </param>
        /// <param name="onlyAddIfConsoleConnected">
        /// Whether to only add this callback item to the queue if the console is still connected.
        /// </param>
        public bool AddArgumentToCallbackQueue(CallbackArgument argument, bool onlyAddIfConsoleConnected = true)
        {
            bool success = true;
            foreach (KeyValuePair<string, SessionCallback> keyValuePair in this.sessionCallbacks)
            {
                // Every session is offered the argument, even after one of them refuses it. The
                // result is true only if all sessions accept it, and it is also true when there
                // are no sessions at all.
                if (keyValuePair.Value.CallbackProvider.AddArgumentToCallbackQueue(argument, onlyAddIfConsoleConnected) == false)
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Returns all callback items that were added to the queue and need to be sent to the console.
        /// </summary>
        public Dictionary<string, CallbackArgument> GetCallbackArguments()
        {
            Dictionary<string, CallbackArgument> allcalls = new Dictionary<string, CallbackArgument>();
            foreach (KeyValuePair<string, SessionCallback> keyValuePair in this.sessionCallbacks)
            {
                // Fetching across all sessions counts as a poll by every session, so none of them
                // expires while this method keeps being called.
                keyValuePair.Value.LastUpdated = DateTime.UtcNow;
                foreach (KeyValuePair<string, CallbackArgument> keyValuePairSession in keyValuePair.Value.CallbackProvider.GetCallbackArguments())
                {
                    // Dictionary.Add throws if two sessions return the same key. In that case the
                    // items already gathered are lost to the caller.
                    allcalls.Add(keyValuePairSession.Key, keyValuePairSession.Value);
                }
            }

            return allcalls;
        }

        /// <summary>
        /// Returns all callback items that were added to the queue and need to be sent to the console for a specific session.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        public Dictionary<string, CallbackArgument> GetCallbackArguments(string sessionId)
        {
            // An unknown sessionId leaves call as null. The method then returns null rather than
            // an empty dictionary, and no session's time is refreshed.
            this.sessionCallbacks.TryGetValue(sessionId, out SessionCallback call);
            if (call != null)
            {
                call.LastUpdated = DateTime.UtcNow;
            }

            return call?.CallbackProvider.GetCallbackArguments();
        }

        /// <summary>
        /// Returns the number of callback items currently in the queue that still need to be sent to the console for a specific session.
        /// </summary>
        /// <param name="sessionId">
        /// The callback session.
        /// </param>
        public int CallbackQueueItemCount(string sessionId)
        {
            this.sessionCallbacks.TryGetValue(sessionId, out SessionCallback call);
            if (call != null)
            {
                call.LastUpdated = DateTime.UtcNow;
            }

            // Asking about an unknown session returns 0, which looks the same as a session with an
            // empty queue.
            return call?.CallbackProvider.CallbackQueueItemCount() ?? 0;
        }

        /// <summary>
        /// Returns the number of callback items currently in the queue that still need to be sent to the console over all sessions.
        /// </summary>
        public int CallbackQueueItemCount()
        {
            int count = 0;
            foreach (KeyValuePair<string, SessionCallback> keyValuePair in this.sessionCallbacks)
            {
                // Counting across all sessions also refreshes the LastUpdated time of every
                // session.
                keyValuePair.Value.LastUpdated = DateTime.UtcNow;
                count += keyValuePair.Value.CallbackProvider.CallbackQueueItemCount();
            }

            return count;
        }
    }

    /// <summary>
    /// Keep Alive Class
    /// </summary>
    public class SessionCallback
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the last time the session was updated.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets the callback provider for the session.
        /// </summary>
        public ICallbackProvider CallbackProvider { get; set; }
    }
}
