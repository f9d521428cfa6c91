/*
 * Turns polled controller requests into events. The constructor starts a named background thread
 * that, about once a second, asks the controller for pending abort, pause and resume requests and
 * for its throttle. It derives the next state and raises StateChange or Throttle when a value
 * differs from the last one delivered. Handlers run on that thread. Stop or Dispose only sets a
 * flag that the loop checks, so the thread ends within about one sleep interval.
 */
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class ControlEvents : IControlEvents, IDisposable
    {
        private readonly ILogProvider logger;

        public ControlEventArgs.State CurrentState
        {
            get
            {
                return currentState;
            }
        }

        private bool die;
        private ControlEventArgs.State currentState;

        public event EventHandler<ControlEventArgs> StateChange;
        public event EventHandler<ThrottleEventArgs> Throttle;

        public ControlEvents(IOperationController controller, ILogProvider logger)
        {
            this.logger = logger;
            // The thread starts during construction, so polling may begin before any handler
            // subscribes.
            Threads.Create(MonitorAndRaiseControlEvents, nameof(MonitorAndRaiseControlEvents)).Start(controller);
        }

        public void Stop()
        {
            die = true;
        }

        private void MonitorAndRaiseControlEvents(object controllerObject)
        {
            IOperationController controller = (IOperationController)controllerObject;

            ControlEventArgs.State newState = currentState;
            int currentThorttle = 0;

            while (!die)
            {
                // Check the new state
                if (currentState != ControlEventArgs.State.Aborting && controller.IsAbortPending())
                {
                    // Abort wins and applies from any state but Aborting; pause is taken only from
                    // Started and resume only from Paused, so a pause request while Paused changes
                    // nothing.
                    newState = ControlEventArgs.State.Aborting;
                }
                else if (currentState is ControlEventArgs.State.Started && controller.IsPausePending())
                {
                    newState = ControlEventArgs.State.Paused;
                }
                else if (currentState is ControlEventArgs.State.Paused && controller.IsResumePending())
                {
                    newState = ControlEventArgs.State.Started;
                }

                // Check the new throttle
                int newThrottle = controller.GetThrottle();

                // Raise events
                RaiseStateChangeEvent(ref currentState, newState);
                RaiseThrottleEvent(ref currentThorttle, newThrottle);

                // Rechecking here lets a Stop issued while events are raised end the loop without
                // the one-second sleep.
                if (die)
                {
                    break;
                }

                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Calls <see cref="Stop"/>.
        /// Added to move the control events object to a using block.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private void RaiseStateChangeEvent(ref ControlEventArgs.State currentState, ControlEventArgs.State newState)
        {
            EventHandler<ControlEventArgs> localStateChange = StateChange;
            // With no subscriber the state is not advanced, so the pending change is raised once a
            // handler subscribes.
            if (localStateChange != null && currentState != newState)
            {
                try
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"State change from {currentState} to {newState}");
                    localStateChange(this, new ControlEventArgs(currentState, newState));
                }
                catch (Exception ex)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                }
                finally
                {
                    // Runs even when a handler throws (the exception is only logged), so the same
                    // change is not raised again every second.
                    currentState = newState;
                }
            }
        }

        private void RaiseThrottleEvent(ref int currentBytesPerSecond, int newBytesPerSecond)
        {
            EventHandler<ThrottleEventArgs> localThrottle = Throttle;
            // The last value starts at 0, so a first throttle of 500 raises an event with old
            // value 0 and new value 500, while a throttle of 0 raises nothing.
            if (localThrottle != null && currentBytesPerSecond != newBytesPerSecond)
            {
                try
                {
                    localThrottle(this, new ThrottleEventArgs(currentBytesPerSecond, newBytesPerSecond));
                }
                catch (Exception ex)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                }
                finally
                {
                    currentBytesPerSecond = newBytesPerSecond;
                }
            }
        }
    }
}
