/*
 * Aborts and ends an operation controller when a client that has started sending keep-alives stops
 * sending them. Start runs a one-minute timer and disposes it when the controller raises
 * ReadyEvent, and HandleKeepAliveFromClient records the time of each keep-alive. On each tick, if
 * five or more minutes have passed since the last keep-alive, the controller is aborted and ended,
 * and this happens only once.
 */
using System;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    public class DefaultKeepAliveOperationController : IKeepAliveOperationController
    {
        public readonly ILogProvider Logger;
        private DateTime lastUpdate;

        private System.Timers.Timer keepAliveTimer;
        private bool selfAborted;
        /// <summary>
        /// Self-abort stays off until the first client keep-alive, so a client that never sends one
        /// never triggers a timeout.
        /// </summary>
        private bool selfAbortEnabled = false;

        private IOffsiteServerOperationController controller;

        public DefaultKeepAliveOperationController(ILogProvider logger)
        {
            Logger = logger;
        }

        public void Start(IOffsiteServerOperationController operationController)
        {
            lastUpdate = DateTime.UtcNow;
            keepAliveTimer = new System.Timers.Timer(60 * 1000);
            keepAliveTimer.Elapsed += KeepAliveTimerElapsedEvent;

            keepAliveTimer.Start();

            operationController.ReadyEvent.Triggered.Subscribe(x => keepAliveTimer.Dispose());

            this.controller = operationController;
        }

        public InstructionResponse HandleKeepAliveFromClient()
        {
            selfAbortEnabled = true;
            lastUpdate = DateTime.UtcNow;
            return new InstructionResponse();
        }

        private void KeepAliveTimerElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                // For example, after a keep-alive at minute 0 the first tick at least 5 minutes
                // later aborts, and selfAborted stops any later tick from repeating it.
                if (DateTime.UtcNow.Subtract(lastUpdate).TotalMinutes >= 5 && !selfAborted && selfAbortEnabled)
                {
                    selfAborted = true;

                    Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Aborting job due to timeout");

                    controller.Abort();
                    // End is called synchronously, so the controller's cleanup runs on the timer
                    // thread before this handler returns.
                    controller.End(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Job could not be aborted due to timeout", ex);
            }
        }
    }
}
