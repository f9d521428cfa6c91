/*
 * Extends the WCF client activator so every opened client periodically calls HeartBeat on its
 * channel. AfterOpen starts one timer per client, keyed by the client's instance ID. The channel's
 * Closing, Closed and Faulted events and BeforeClose each stop that timer. Stopping removes the
 * map entry first, so repeated stops and late timer ticks find nothing and do no work. Each tick
 * runs under the trace source captured when the timer was started and holds the timer's lock while
 * it checks state and sends.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;

using Lannoto.Store.Services.Contracts;

using Castle.Core;
using Castle.MicroKernel;

namespace Lannoto.Store.Services.Client.IOC
{
    internal class WcfHeartbeatClientActivator<T>:
        WcfClientActivator<T>
        where T: class, IHeartBeat
    {
        #region Fields

        /// <summary>
        /// One entry per live client; removing an entry from this map is what marks its timer as
        /// stopped.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TimerDetails> heartBeatTimers = new ConcurrentDictionary<Guid, TimerDetails>();

        // ReSharper disable StaticMemberInGenericType
        public static TimeSpan HeartBeartInterval = TimeSpan.FromMinutes(5);
        // ReSharper restore StaticMemberInGenericType

        #endregion

        #region Constructors

        public WcfHeartbeatClientActivator(ComponentModel model,
                                           IKernelInternal kernel,
                                           ComponentInstanceDelegate onCreation,
                                           ComponentInstanceDelegate onDestruction)
            : base(model, kernel, onCreation, onDestruction)
        { }

        #endregion

        #region Methods

        protected override void AfterOpen(WcfClient<T> client)
        {
            base.AfterOpen(client);

            var currentTraceSource = TraceContext.Current.Source;

            StartTimer(client);

            // Several of these events can fire for a single close; StopTimer tolerates the repeats
            // because only the first removal succeeds.
            client.InnerChannel.Closing += (sender, e) =>
            {
                using (new ScopedTraceSource(currentTraceSource))
                {
                    StopTimer(client);
                }
            };
            client.InnerChannel.Closed += (sender, e) =>
            {
                using (new ScopedTraceSource(currentTraceSource))
                {
                    StopTimer(client);
                }
            };
            client.InnerChannel.Faulted += (sender, e) =>
            {
                using (new ScopedTraceSource(currentTraceSource))
                {
                    StopTimer(client);
                }
            };
        }

        protected override void BeforeClose(WcfClient<T> client)
        {
            base.BeforeClose(client);

            // Stops the heartbeat before the base activator closes the client; the channel events
            // will then find the timer already gone.
            StopTimer(client);
        }


        /// <summary>
        /// GetOrAdd makes a second start for the same instance ID reuse the existing entry. With
        /// the default five-minute interval, the first heartbeat goes out five minutes after open
        /// and then every five minutes.
        /// </summary>
        private void StartTimer(WcfClient<T> client)
        {
            // ReSharper disable once UnusedVariable
            var timer = heartBeatTimers.GetOrAdd(client.InstanceId, _1 =>
            {
                Tracer.Info($"Starting heartbeat timer for {client.Name}. Interval={HeartBeartInterval}", this);

                var currentTraceSource = TraceContext.Current.Source;

                return new TimerDetails(new Timer(
                    _2 =>
                    {
                        using (new ScopedTraceSource(currentTraceSource))
                        {
                            OnHeartBeatTimer(client);
                        }
                    },
                    client,
                    HeartBeartInterval,
                    HeartBeartInterval));
            });
        }

        private void StopTimer(WcfClient<T> client)
        {
            string name = client.Name;

            // A false result means another close path already stopped this timer, so there is
            // nothing to dispose.
            var timer = heartBeatTimers.TryRemove(client.InstanceId, out TimerDetails timerDetails);

            if (timer)
            {
                Tracer.Info("Stopping heartbeat timer for " + name, this);

                timerDetails.Dispose();
            }
            else
            {
                Tracer.Trace("Timer for " + name + " already stopped", this);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Every exception is caught and traced so a failed heartbeat
        /// does not escape the timer callback, and the next tick tries again.
        /// </summary>
        private void OnHeartBeatTimer(WcfClient<T> client)
        {
            string name = client.Name;

            Tracer.Verbose("Heartbeat (" + name + ")", this);

            try
            {
                var timerExists = heartBeatTimers.TryGetValue(client.InstanceId, out TimerDetails timerDetails);

                if (timerExists)
                {
                    // The lock keeps ticks for the same client from overlapping when a heartbeat
                    // call takes longer than the interval.
                    lock (timerDetails.SyncLock)
                    {
                        var state = client.State;

                        // if the state is not Opened, it means we have not done
                        // our stop logic, because if we had, the timer would be removed
                        // and the timerExists check would have returned false
                        if (state != CommunicationState.Opened)
                        {
                            Tracer.Trace($"Ignoring timer called in state {state} ({name})", this);
                        }
                        else
                        {
                            Tracer.Trace("Sending heartbeat (" + name + ")", this);

                            client.Channel.HeartBeat();

                            Tracer.Debug("Sent heartbeat (" + name + ")", this);
                        }
                    }
                }
                else
                {
                    Tracer.Trace("Ignoring timer that was stopped (" + name + ")", this);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Heartbeat failed (" + name + ")", ex, this);
            }
        }

        #endregion

        /// <summary>
        /// Pairs a timer with the lock its callbacks share; disposing it disposes only the timer.
        /// </summary>
        public sealed class TimerDetails:
            IDisposable
        {
            #region Fields

            public readonly Timer Timer;
            public readonly object SyncLock = new object();

            #endregion

            #region Constructors

            public TimerDetails(Timer timer)
            {
                Timer = timer;
            }

            #endregion

            #region Methods

            public void Dispose()
            {
                Timer?.Dispose();
            }

            #endregion
        }
    }
}
