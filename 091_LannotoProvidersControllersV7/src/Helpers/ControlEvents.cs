/*
 * Polls an operation controller about once a second on a background thread that the constructor
 * starts, and turns its pending abort, pause and resume requests and its throttle value into
 * StateChange and Throttle events. The loop remembers the last state and throttle it reported and
 * raises an event only when the polled value differs, so each change fires once. Handler
 * exceptions are traced and swallowed. Stop or Dispose sets a flag that ends the loop after its
 * current pass.
 */
using System;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.ControllersV7.Helpers
{
    public class ControlEvents : IControlEvents, IDisposable
    {
        public event EventHandler<ControlEventArgs> StateChange;
        public event EventHandler<ThrottleEventArgs> Throttle;

        private readonly ILogProvider logger;
        /// <summary>
        /// Written by Stop and read by the polling thread. Nothing resets it, so once set the loop
        /// ends and is never restarted.
        /// </summary>
        private bool die = false;

        private ControlEventArgs.State currentState = ControlEventArgs.State.Running;

        public ControlEventArgs.State CurrentState => currentState;

	    public ControlEvents(IOperationController controller, ILogProvider logger)
        {
            this.logger = logger;
            // The controller travels as the thread's start argument. Polling begins before any
            // handler can subscribe, and while StateChange has no handler currentState is left
            // unchanged, so a pending change is raised once a handler is attached.
            Threads.Create(MonitorAndRaiseControlEvents, "MonitorAndRaiseControlEvents").Start(controller);
        }
        
        public void Stop()
        {
            die = true;
        }

        private void MonitorAndRaiseControlEvents(object controllerObject)
        {
            var controller = (IOperationController) controllerObject;
            var nextState = currentState;
            var currentThrottle = 0;

            while (!die)
            {
                // Abort takes priority and is accepted from Running or Paused. Pause is accepted
                // only from Running, and resume only from Paused. With nothing pending, nextState
                // keeps its last value and no event is raised.
                if (CurrentState != ControlEventArgs.State.Aborted && controller.IsAbortPending())
                {
                    nextState = ControlEventArgs.State.Aborted;
                }
                else if (CurrentState == ControlEventArgs.State.Running && controller.IsPausePending())
                {
                    nextState = ControlEventArgs.State.Paused;
                }
                else if (CurrentState == ControlEventArgs.State.Paused && controller.IsResumePending())
                {
                    nextState = ControlEventArgs.State.Running;
                }

                // currentThrottle starts at 0, so a first reading of 500000 raises a 0 to 500000
                // event, while a reading of 0 raises nothing.
                var nextThrottle = controller.GetThrottle();

                RaiseStateChangeEvent(ref currentState, nextState);
                RaiseThrottleEvent(ref currentThrottle, nextThrottle);

                if (die)
                {
                    break;
                }

                // This sleep bounds how quickly abort, pause and throttle changes are noticed.
                Thread.Sleep(1000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void RaiseStateChangeEvent(ref ControlEventArgs.State currentState, ControlEventArgs.State newState)
        {
            var handler = StateChange;

            if (handler != null && currentState != newState)
            {
                try
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), String.Format("State change from {0} to {1}", currentState, newState));
                    handler(this, new ControlEventArgs(currentState, newState));
                }
                catch (Exception ex)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                }
                finally
                {
                    // Remember that we don't want this to change back to the same state that triggered the event,
                    // because we may set this again before the operation has had a chance to handle the event,
                    // which will trigger the event handler again
                    currentState = newState;
                }
            }
        }

        private void RaiseThrottleEvent(ref int currentBytesPerSecond, int newBytesPerSecond)
        {
            var handler = Throttle;

            if (handler != null && currentBytesPerSecond != newBytesPerSecond)
            {
                try
                {
                    handler(this, new ThrottleEventArgs(currentBytesPerSecond, newBytesPerSecond));
                }
                catch (Exception ex)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                }
                finally
                {
                    // Set in finally so a handler that throws is not called again for the same
                    // value.
                    currentBytesPerSecond = newBytesPerSecond;
                }
            }
        }
    }
}
