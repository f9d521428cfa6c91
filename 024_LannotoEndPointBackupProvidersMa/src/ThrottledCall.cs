/*
 * Debounces calls to one action per distinct parameter. Each Call restarts a one-shot timer for
 * that parameter, and when the timer fires the action runs on the timer thread. Restarts stop once
 * the summed waits reach the maximum, so a steady stream of calls still fires. State for each
 * parameter lives in a dictionary, with a separate slot for null, all guarded by one lock. Calls
 * that arrive while the action is running for that parameter are dropped, not queued.
 */
using Lannoto.Common.Tracing;

using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    public enum AgentNotifType
    {
        AbortJob,
        StartBackup,
        UpdateSettings,
        StartRestore,
        StopBackups,
        ContinueBackups,
        GenerateErrorReport,
        ResetId
    }

    public class ThrottledCall
    {
        private readonly Action<object> func;
        private readonly TimeSpan maxTimeout;
        private readonly TimeSpan waitTimeout;
        private readonly object timerLock = new object();
        /// <summary>
        /// Per-parameter state: running flag, pending one-shot timer, and how much waiting the
        /// calls so far have requested.
        /// </summary>
        internal class CallInstance
        {
            public bool isRunning;
            public object param;
            public Timer timer;
            public TimeSpan totalWait = TimeSpan.Zero;
        }
        private readonly CallInstance nullParamCallInstance = new CallInstance();
        /// <summary>
        /// Keyed by the parameter's own equality; an entry exists from the first Call until its run
        /// finishes.
        /// </summary>
        private readonly Dictionary<object, CallInstance> callInstances = new Dictionary<object, CallInstance>();

        public ThrottledCall(Action<object> func, TimeSpan waitTimeout, TimeSpan maxTimeout)
        {
            this.func = func;
            this.maxTimeout = maxTimeout;
            this.waitTimeout = waitTimeout;
        }

        public void Call(object param)
        {
            lock(timerLock)
            {
                CallInstance instance = null;
                if (param != null)
                {
                    if (callInstances.ContainsKey(param))
                    {
                        instance = callInstances[param];
                    }
                }
                else
                {
                    instance = nullParamCallInstance;
                }

                if (instance == null)
                {
                    instance = new CallInstance() { param = param };
                }

                if (instance.isRunning)
                {
                    return;
                }

                if (instance.timer == null)
                {
                    // A period of -1 makes the timer fire once, after waitTimeout.
                    instance.timer = new Timer(OnTimerElapsed, param, (int)waitTimeout.TotalMilliseconds, -1);
                    if (param != null)
                    {
                        callInstances[param] = instance;
                    }
                }

                // With waitTimeout 1s and maxTimeout 3s, the first two calls bring totalWait to 1s
                // and 2s and each pushes firing back a full second; the third reaches 3s, is not
                // below the maximum, so the timer keeps its current due time.
                instance.totalWait = instance.totalWait.Add(waitTimeout);
                if (instance.totalWait < maxTimeout)
                {
                    instance.timer.Change((int)waitTimeout.TotalMilliseconds, -1);
                }
            }
        }

        private void OnTimerElapsed(object state)
        {
            lock (timerLock)
            {
                CallInstance instance = null;
                if (state == null)
                {
                    instance = nullParamCallInstance;
                }
                else if(callInstances.ContainsKey(state))
                {
                    instance = callInstances[state];
                }
                if (instance != null)
                {
                    // Disposing and setting the flag under the lock makes a concurrent Call see
                    // the run and return instead of touching the disposed timer.
                    instance.timer.Dispose();
                    instance.isRunning = true;
                }
            }

            try
            {
                // Runs outside the lock so Calls for other parameters are not blocked; a failure
                // is only traced.
                func.Invoke(state);
            }
            catch(Exception e)
            {
                Tracer.Warn("Failed to call throttled call", e, this);
            }
            lock (timerLock)
            {
                CallInstance instance = null;
                if (state == null)
                {
                    instance = nullParamCallInstance;
                }
                else if (callInstances.ContainsKey(state))
                {
                    instance = callInstances[state];
                    // Removing the entry and resetting the state lets the next Call start a fresh
                    // cycle with totalWait at zero.
                    callInstances.Remove(state);
                }
                if (instance == null)
                {
                    return;
                }
                instance.isRunning = false;
                instance.totalWait = TimeSpan.Zero;
                instance.timer = null;
            }
        }
    }
}
